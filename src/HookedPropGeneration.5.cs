/*
 * Keeps the per-occurrence state for hooked prop generation and tears down what that generation
 * produced. Declaration precomputes trigger counts and compact index maps for an occurrence's
 * zones. Record holds bit-packed occupancy and consumption arrays with their commands. Ledger
 * groups the records under a revision and clock anchor. Teardown runs through RetireLocal, which
 * RetireRoot and Release call for each output: each step's exception is collected and all are
 * thrown together at the end, so one failed step does not skip the rest. Room custom properties
 * are cleared through Photon with an expected-value check, under string keys built from batch keys
 * and actor numbers.
 */
using ExitGames.Client.Photon;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using Peak;
using Peak.Quicksave;
using Photon.Pun;
using Photon.Realtime;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library;

internal sealed partial class HookedPropGeneration
{
    /// <summary>
    /// Immutable flow start value. It is compared through the Equals below, field by field, because
    /// the struct defines no equality operators.
    /// </summary>
    internal readonly struct FlowPresentationStart
    {
        internal int GenerationRevision { get; }
        internal double StartClock { get; }
        internal long Revision { get; }
        internal bool RestoreEndpoint { get; }

        internal FlowPresentationStart(int GenerationRevision, double StartClock, long Revision,
            bool RestoreEndpoint)
        {
            this.GenerationRevision = GenerationRevision;
            this.StartClock = StartClock;
            this.Revision = Revision;
            this.RestoreEndpoint = RestoreEndpoint;
        }

        /// <summary>
        /// StartClock is compared exactly, so two starts whose clocks differ in any bit are
        /// different.
        /// </summary>
        internal bool Equals(FlowPresentationStart Other)
        {
            return GenerationRevision == Other.GenerationRevision &&
                StartClock == Other.StartClock && Revision == Other.Revision &&
                RestoreEndpoint == Other.RestoreEndpoint;
        }
    }

    internal readonly struct FogCommand
    {
        internal bool Target { get; }
        internal float StartCoverage { get; }
        internal double StartClock { get; }
        internal float CoverDelaySeconds { get; }
        internal long Revision { get; }

        internal FogCommand(bool Target, float StartCoverage, double StartClock,
            float CoverDelaySeconds, long Revision)
        {
            this.Target = Target;
            this.StartCoverage = StartCoverage;
            this.StartClock = StartClock;
            this.CoverDelaySeconds = CoverDelaySeconds;
            this.Revision = Revision;
        }

        /// <summary>
        /// Every field must match. StartCoverage and StartClock use exact floating-point equality.
        /// </summary>
        internal bool Equals(FogCommand Other)
        {
            return Target == Other.Target && StartCoverage == Other.StartCoverage &&
                StartClock == Other.StartClock && CoverDelaySeconds == Other.CoverDelaySeconds &&
                Revision == Other.Revision;
        }
    }

    /// <summary>
    /// Per-declaration lookup data built once from the zone list: trigger totals, compact target
    /// arrays, and maps from authoring objects and indices to positions in those arrays.
    /// </summary>
    private sealed class Declaration
    {
        internal FeatureOccurrence Occurrence { get; }
        internal BiomeAuthoringContract Authoring { get; }
        internal GeneratedPropAssetCatalog Catalog { get; }
        internal EffectZoneAuthoringContract[] Zones { get; }
        internal ResolvedEffectZone[][] ResolvedZones { get; }
        internal IReadOnlyList<FogZoneAuthoringContract> FogZones { get; }

        /// <summary>
        /// Zero when the authoring has neither fixed nor generated flows. Otherwise it is one, plus
        /// one per hooked target when flows are generated. For example, generated flows with 3
        /// targets give 4, and fixed flows alone give 1.
        /// </summary>
        internal int FlowPublicationCount => !Authoring.HasFixedFlows && !Authoring.HasGeneratedFlows ? 0 :
            1 + (Authoring.HasGeneratedFlows ? Occurrence.HookedTargets.Length : 0);

        internal int ActionCount { get; }
        internal int FogActionCount { get; }
        internal int NativeSourceActionCount { get; }
        internal int ActorSourceActionCount { get; }
        internal int InteractionActionCount { get; }
        internal PropInteractionContract[] PropTargets { get; }
        internal BiomeAuthoringContract.SourceActivationTarget[] SourceTargets { get; }
        internal Dictionary<EffectZoneAuthoringContract, int> ZoneIndices { get; } =
            new Dictionary<EffectZoneAuthoringContract, int>();
        internal Dictionary<PropInteractionContract, int> PropIndices { get; } =
            new Dictionary<PropInteractionContract, int>();
        internal Dictionary<int, int> NativeSourceIndices { get; } = new Dictionary<int, int>();
        internal bool[] Observed { get; }
        internal bool ObservedInitialized { get; set; }
        internal bool[] FogObserved { get; }
        internal bool FogObservedInitialized { get; set; }
        internal bool[] NativeSourceObserved { get; }
        internal bool NativeSourceObservedInitialized { get; set; }
        internal bool[] InteractionObserved { get; }
        internal bool InteractionObservedInitialized { get; set; }

        internal Declaration(FeatureOccurrence Occurrence,
            BiomeAuthoringContract Authoring,
            GeneratedPropAssetCatalog Catalog, EffectZoneAuthoringContract[] Zones,
            ResolvedEffectZone[][] ResolvedZones,
            IReadOnlyList<FogZoneAuthoringContract> FogZones)
        {
            this.Occurrence = Occurrence;
            this.Authoring = Authoring;
            this.Catalog = Catalog;
            this.Zones = Zones;
            this.ResolvedZones = ResolvedZones;
            this.FogZones = FogZones;
            // Sums each trigger kind across all zones. It also records each zone's position, and
            // Dictionary.Add throws if the same zone key appears twice.
            for (var I = 0; I < Zones.Length; I++)
            {
                ActionCount += Zones[I].PropTriggers.Count;
                FogActionCount += Zones[I].FogTriggers.Count;
                NativeSourceActionCount += Zones[I].NativeSourceTriggers.Count;
                ActorSourceActionCount += Zones[I].ActorSourceActionCount;
                InteractionActionCount += Zones[I].InteractionTriggers.Count;
                ZoneIndices.Add(Zones[I], I);
            }
            Observed = new bool[Zones.Length];
            FogObserved = new bool[Zones.Length];
            // The native-source and interaction observation arrays stay empty when no zone has
            // that kind of trigger. The prop and fog arrays always get one slot per zone.
            NativeSourceObserved = NativeSourceActionCount == 0 ? Array.Empty<bool>() : new bool[Zones.Length];
            var ReferencedSources = new HashSet<int>();
            foreach (var Zone in Zones)
                foreach (var Action in Zone.NativeSourceTriggers) ReferencedSources.Add(Action.TargetIndex);
            // Keeps only the activation targets that some native-source trigger references, in
            // authoring order. NativeSourceIndices then maps each TargetIndex to its compact
            // position, and Add throws if two kept targets share a TargetIndex.
            SourceTargets = ReferencedSources.Count == 0 ? Array.Empty<BiomeAuthoringContract.SourceActivationTarget>() :
                Authoring.SourceActivationTargets.Where(Source =>
                    ReferencedSources.Contains(Source.TargetIndex)).ToArray();
            for (var I = 0; I < SourceTargets.Length; I++)
                NativeSourceIndices.Add(SourceTargets[I].TargetIndex, I);
            InteractionObserved = InteractionActionCount == 0 ? Array.Empty<bool>() : new bool[Zones.Length];
            var Referenced = new HashSet<int>();
            foreach (var Zone in Zones)
                foreach (var Action in Zone.InteractionTriggers)
                    Referenced.Add(Action.TargetIndex);
            // Compacts the referenced interaction contracts in authoring order. For example,
            // references {1, 4} give PropTargets [contract1, contract4], with PropIndices
            // contract1→0 and contract4→1.
            PropTargets = new PropInteractionContract[Referenced.Count];
            var Count = 0;
            for (var I = 0; I < Authoring.PropInteractionContracts.Count; I++)
            {
                if (!Referenced.Contains(I)) continue;
                var Target = Authoring.PropInteractionContracts[I];
                PropTargets[Count] = Target;
                PropIndices.Add(Target, Count++);
            }
        }
    }

    /// <summary>
    /// One declaration's state. Its byte arrays are bit sets read and written by Get and Set, one
    /// bit per slot.
    /// </summary>
    private sealed class Record
    {
        internal int[] Desired { get; }
        internal int[] Committed { get; }
        internal byte[] Occupied { get; }
        internal byte[] Consumed { get; }
        internal bool Initialized { get; }
        internal string[][] TrackerIds { get; }
        internal byte[] FogConsumed { get; }
        internal FogCommand[] FogCommands { get; }
        internal byte[] FogOccupied { get; }
        internal bool FogInitialized { get; }
        internal FlowPresentationStart[] FlowStarts { get; }
        internal byte[] NativeSourceConsumed { get; }
        internal NativeSourceCommand[] NativeSourceCommands { get; }
        internal byte[] NativeSourceOccupied { get; }
        internal bool NativeSourceInitialized { get; }
        internal byte[] InteractionConsumed { get; }
        internal PropInteractionIntent[] PropIntents { get; }
        internal byte[] InteractionOccupied { get; }
        internal bool InteractionInitialized { get; }

        internal Record(int[] Desired, int[] Committed, byte[] Occupied,
            byte[] Consumed, string[][] TrackerIds, byte[] FogConsumed,
            FogCommand[] FogCommands, byte[] FogOccupied, FlowPresentationStart[] FlowStarts,
            byte[] NativeSourceConsumed, NativeSourceCommand[] NativeSourceCommands,
            byte[] NativeSourceOccupied, bool NativeSourceInitialized,
            byte[] InteractionConsumed, PropInteractionIntent[] PropIntents,
            byte[] InteractionOccupied, bool InteractionInitialized,
            bool Initialized = false, bool FogInitialized = false)
        {
            this.Desired = Desired;
            this.Committed = Committed;
            this.Occupied = Occupied;
            this.Consumed = Consumed;
            this.Initialized = Initialized;
            this.TrackerIds = TrackerIds;
            this.FogConsumed = FogConsumed;
            this.FogCommands = FogCommands;
            this.FogOccupied = FogOccupied;
            this.FogInitialized = FogInitialized;
            this.FlowStarts = FlowStarts;
            this.NativeSourceConsumed = NativeSourceConsumed;
            this.NativeSourceCommands = NativeSourceCommands;
            this.NativeSourceOccupied = NativeSourceOccupied;
            this.NativeSourceInitialized = NativeSourceInitialized;
            this.InteractionConsumed = InteractionConsumed;
            this.PropIntents = PropIntents;
            this.InteractionOccupied = InteractionOccupied;
            this.InteractionInitialized = InteractionInitialized;
        }

        /// <summary>
        /// Builds a new Record with fresh outer arrays, so writes to the copy's elements leave the
        /// original unchanged. Array.Clone is shallow, so the inner string arrays of TrackerIds are
        /// still shared. Each initialized flag is replaced only when its argument is non-null.
        /// </summary>
        internal Record Copy(bool? Initialized = null, bool? FogInitialized = null, bool? NativeSourceInitialized = null,
            bool? InteractionInitialized = null)
        {
            var Desired = (int[])this.Desired.Clone();
            var Committed = (int[])this.Committed.Clone();
            var Occupied = (byte[])this.Occupied.Clone();
            var Consumed = (byte[])this.Consumed.Clone();
            var TrackerIds = (string[][])this.TrackerIds.Clone();
            var FogConsumed = (byte[])this.FogConsumed.Clone();
            var FogCommands = (FogCommand[])this.FogCommands.Clone();
            var FogOccupied = (byte[])this.FogOccupied.Clone();
            var FlowStarts = (FlowPresentationStart[])this.FlowStarts.Clone();
            var NativeSourceConsumed = (byte[])this.NativeSourceConsumed.Clone();
            var NativeSourceCommands = (NativeSourceCommand[])this.NativeSourceCommands.Clone();
            var NativeSourceOccupied = (byte[])this.NativeSourceOccupied.Clone();
            var NativeInitialized = NativeSourceInitialized ?? this.NativeSourceInitialized;
            var InteractionConsumed = (byte[])this.InteractionConsumed.Clone();
            var PropIntents = (PropInteractionIntent[])this.PropIntents.Clone();
            var InteractionOccupied = (byte[])this.InteractionOccupied.Clone();
            var ActionInitialized = InteractionInitialized ?? this.InteractionInitialized;
            return new Record(Desired, Committed, Occupied, Consumed, TrackerIds,
                FogConsumed, FogCommands, FogOccupied, FlowStarts, NativeSourceConsumed,
                NativeSourceCommands, NativeSourceOccupied, NativeInitialized,
                InteractionConsumed, PropIntents, InteractionOccupied, ActionInitialized,
                Initialized ?? this.Initialized, FogInitialized ?? this.FogInitialized);
        }
    }

    private sealed partial class Ledger
    {
        internal long Revision { get; }
        internal long ClockEpoch { get; }
        internal uint ClockAnchor { get; }
        internal double? CheckpointRestoreClock { get; }
        internal Record[] Records { get; }

        /// <summary>
        /// Preparing defaults to null, which marks a ledger with no preparation under way.
        /// </summary>
        internal Ledger(long Revision, Record[] Records, long ClockEpoch,
            uint ClockAnchor, double? CheckpointRestoreClock,
            Preparation? Preparing = null)
        {
            this.Revision = Revision;
            this.Records = Records;
            this.Preparing = Preparing;
            this.ClockEpoch = ClockEpoch;
            this.ClockAnchor = ClockAnchor;
            this.CheckpointRestoreClock = CheckpointRestoreClock;
        }
    }

    /// <summary>
    /// Identifies one target being prepared: which record, which target, and the revision it is
    /// being prepared for.
    /// </summary>
    private readonly struct Preparation
    {
        internal int RecordIndex { get; }
        internal int TargetIndex { get; }
        internal int Revision { get; }

        internal Preparation(int RecordIndex, int TargetIndex, int Revision)
        {
            this.RecordIndex = RecordIndex;
            this.TargetIndex = TargetIndex;
            this.Revision = Revision;
        }
    }

    /// <summary>
    /// Which effect kinds a target's generated output touches. CaptureEffects fills it in.
    /// </summary>
    private readonly struct OutputEffects
    {
        internal bool Weather { get; }
        internal bool SpecialDay { get; }
        internal bool Geometry { get; }
        internal bool Lighting { get; }

        internal OutputEffects(bool Weather, bool SpecialDay, bool Geometry, bool Lighting)
        {
            this.Weather = Weather;
            this.SpecialDay = SpecialDay;
            this.Geometry = Geometry;
            this.Lighting = Lighting;
        }
    }

    /// <summary>
    /// Does nothing when Key has no local output. The entry is removed from Outputs before any
    /// teardown step runs, and each step then goes through Try so later steps still run after one
    /// fails.
    /// </summary>
    private void RetireLocal(GeneratedBatchKey Key, bool EndSourceLifetime = true)
    {
        if (!Outputs.Remove(Key, out var Output)) return;
        AckValue = null;
        var Failures = new List<Exception>();
        var Target = Declarations[RecordIndex(Key.RequestIndex)].Occurrence.HookedTargets[Key.TargetIndex];
        // Native collision registrations are only unregistered while the scene still exists.
        if (!Run.SceneGone)
        {
            Try(() => NativeCollision.UnregisterBarriers(Output.NativeSection));
            Try(() => NativeCollision.UnregisterTriggerZones(Output.NativeSection));
            Try(() => NativeCollision.UnregisterSources(Output.NativeSection));
            Try(() => NativeCollision.UnregisterActors(Output.NativeSection));
        }
        // Passing false keeps the spawner's presentation lifetime and the batch's supplied
        // geometry lifetime alive.
        if (EndSourceLifetime)
        {
            Try(Target.Spawner.EndGeneratedPresentationLifetime);
            Try(Output.Batch.InvalidateSuppliedGeometryLifetime);
        }
        Try(() =>
        {
            // Recycles the output's own staged vegetation requests when it has them, and otherwise
            // the shared pending requests.
            var Recycled = Output.StagedVegetationRequests ?? PendingVegetationRequests;
            if (Recycled != null)
                Run.RecyclePendingVegetationRequests(Recycled);
        });
        // Each network view is taken out of Views before its network identity is retired in the
        // room.
        foreach (var View in Output.Batch.Batch.Views)
        {
            Views.Remove(View);
            Try(() => GeneratedNetworkIdentity.RetireLocal(Run.Room!, View));
        }
        Try(Output.NativeSlicePublication.Destroy);
        var FakeRegistry = Output.FakeRegistry;
        // Fake items are always removed from the registry. Hidden-item entries are removed only
        // while the map's current run is still this run and the output owns fake ids.
        if (FakeRegistry?.allFakeItems is { } FakeItems)
        {
            foreach (var Fake in Output.Batch.Batch.FakeItems)
                FakeItems.Remove(Fake);
            if (Map.CurrentRun == Run && Output.FakeIds.Length > 0 &&
                FakeRegistry.fakeItemData.hiddenItems is { } Hidden)
            {
                // A HashSet keeps RemoveAll at one lookup per hidden entry.
                var Ids = new HashSet<int>(Output.FakeIds);
                Hidden.RemoveAll(Ids.Contains);
            }
        }
        if (Failures.Count > 0)
            throw new AggregateException("Hooked output retirement failed.", Failures);

        // Runs one teardown step and records its exception instead of letting it propagate.
        void Try(Action Action)
        {
            try
            {
                Action();
            }
            catch (Exception E)
            {
                Failures.Add(E);
            }
        }
    }

    /// <summary>
    /// Retires every target root under Root. The owned transforms are gathered first so TargetRoots
    /// is not changed while it is being enumerated. Each entry is removed even when its retirement
    /// steps fail, and all failures are thrown together at the end.
    /// </summary>
    internal void RetireRoot(GameObject Root)
    {
        var Owned = new List<Transform>();
        foreach (var Pair in TargetRoots)
            if (TransformOwnership.Contains(Root.transform, Pair.Key))
                Owned.Add(Pair.Key);
        var Failures = new List<Exception>();
        foreach (var Transform in Owned)
        {
            var Target = TargetRoots[Transform];
            try
            {
                RetireLocal(Target.BatchKey);
            }
            catch (Exception E)
            {
                Failures.Add(E);
            }
            try
            {
                NativeFeatureGeneration.Clear(Target.Grouper);
                Target.Occurrence.GeometryBudget.ReleaseNativeOutput(Target);
            }
            catch (Exception E)
            {
                Failures.Add(E);
            }
            TargetRoots.Remove(Transform);
        }
        if (Failures.Count > 0)
            throw new AggregateException("Hooked source retirement failed.", Failures);
    }

    /// <summary>
    /// Drops the records of occurrences that have been released, but only when nothing is pending,
    /// preparing or running. It returns false when nothing was cleared.
    /// </summary>
    private bool RetireCompletedOccurrences()
    {
        if (Current == null || Pending != null || Current.Preparing != null ||
            Routine != null)
            return false;
        Record[]? Cleared = null;
        var Properties = new Hashtable();
        for (var Declaration = 0; Declaration < Declarations.Length; Declaration++)
            if (Current.Records[Declaration] != null &&
                OccurrenceReleased(Declarations[Declaration].Occurrence))
            {
                // The records array is cloned only on the first match, so the published ledger
                // never shares a mutated array with Current.
                Cleared ??= (Record[])Current.Records.Clone();
                Cleared[Declaration] = null;
                foreach (var Target in Declarations[Declaration].Occurrence.HookedTargets)
                {
                    // A null value deletes the room property, which clears the target and RPC
                    // entries of every hooked target in the released occurrence.
                    Properties[TargetKey(Target.BatchKey)] = null;
                    Properties[RpcKey(Target.BatchKey)] = null;
                }
            }
        // The new ledger reuses the current clock fields under the next revision, and the checked
        // increment throws on overflow. The result is whatever Publish returns.
        return Cleared != null && Publish(new Ledger(checked(Current.Revision + 1),
            Cleared, Current.ClockEpoch, Current.ClockAnchor,
            Current.CheckpointRestoreClock), Properties);
    }

    internal void Release()
    {
        // Cancel runs first so no routine is live while outputs are retired.
        Cancel();
        var Failures = new List<Exception>();
        if (CancellationFailure is { } Failure) Failures.Add(Failure);
        // Iterates over a snapshot of the keys because RetireLocal removes entries from Outputs.
        foreach (var LocalKey in new List<GeneratedBatchKey>(Outputs.Keys))
            try
            {
                RetireLocal(LocalKey);
            }
            catch (Exception RetireFailure)
            {
                Failures.Add(RetireFailure);
            }
        // Room cleanup is attempted only by the master client while joined to this same room, and
        // only when the control property still carries the expected protocol header.
        if (Room is { } GenerationRoom && PhotonNetwork.IsMasterClient &&
            PhotonNetwork.NetworkClientState == ClientState.Joined &&
            PhotonNetwork.CurrentRoom == GenerationRoom &&
            GenerationRoom.CustomProperties[ControlKey] is object?[] CurrentControl &&
            Header(CurrentControl, ControlProtocol))
        {
            var Cleanup = new Hashtable { [ControlKey] = null };
            foreach (var Declaration in Declarations)
                foreach (var Target in Declaration.Occurrence.HookedTargets)
                {
                    Cleanup[TargetKey(Target.BatchKey)] = null;
                    Cleanup[RpcKey(Target.BatchKey)] = null;
                }
            // Also deletes every actor acknowledgement property whose value carries the
            // acknowledgement header.
            foreach (DictionaryEntry Entry in GenerationRoom.CustomProperties)
                if (Entry.Key is string Key &&
                    Key.StartsWith("af.jalletix.library/state/hooked-prop-generation-target-ack/",
                        StringComparison.Ordinal) &&
                    Entry.Value is object?[] Ack && Header(Ack, AckProtocol))
                    Cleanup[Key] = null;
            // The expected-properties argument makes this a compare-and-set: Photon rejects the
            // update if the control value changed after it was read.
            if (!GenerationRoom.SetCustomProperties(Cleanup,
                    new Hashtable { [ControlKey] = CurrentControl }))
                Failures.Add(new InvalidOperationException(
                    "Hooked room property cleanup was rejected."));
        }
        // Local state is cleared whether or not any earlier step failed. The collected failures
        // are thrown only afterwards.
        TargetRoots.Clear();
        ActiveCapture = null;
        RecordIndices.Clear();
        Declarations = Array.Empty<Declaration>();
        RetainedPropertyBytes.Clear();
        Run.ReplayBudget.Reserve(this, 0, null);
        ActorAcknowledgements.Clear();
        AckValue = null;
        Current = null;
        CurrentValue = null;
        if (Failures.Count > 0)
            throw new AggregateException("Hooked generation cleanup failed.", Failures);
    }

    /// <summary>
    /// Routine is cleared before it is disposed, and the writer is disposed in finally, so both are
    /// released even when the routine's Dispose throws.
    /// </summary>
    private void CancelRoutine()
    {
        var Dormant = Routine;
        Routine = null;
        try
        {
            if (Dormant is IDisposable Disposable) Disposable.Dispose();
        }
        finally
        {
            Writer?.Dispose();
            Writer = null;
        }
    }

    /// <summary>
    /// Marks the generation released and drops pending saves, edges and acknowledgement
    /// publication. Every resolved zone list is emptied in place inside the shared Declaration
    /// arrays.
    /// </summary>
    internal void Cancel()
    {
        Released = true;
        SavePending = false;
        SaveCampfire = null;
        Edges.Clear();
        Pending = null;
        AckPublication.Reset();
        foreach (var Declaration in Declarations)
            for (var Zone = 0; Zone < Declaration.ResolvedZones.Length; Zone++)
                Declaration.ResolvedZones[Zone] = Array.Empty<ResolvedEffectZone>();
        try
        {
            CancelRoutine();
        }
        catch (Exception Failure)
        {
            CancellationFailure = CancellationFailure == null ? Failure :
                new AggregateException(
                    "Hooked generation cancellation and support cleanup failed.",
                    CancellationFailure,
                    Failure);
        }
    }

    /// <summary>
    /// Scans every component under the root, inactive ones included, and counts only those
    /// NativeCollision reports as generated output. Any such component sets Geometry. The listed
    /// wind and storm types set Weather, SpecialDayZone sets SpecialDay, and a MeshRenderer
    /// accepted by the owned light volume sets Lighting.
    /// </summary>
    private OutputEffects CaptureEffects(HookedPropTarget Target)
    {
        var WeatherVisual = false;
        var SpecialDayOwned = false;
        var GeometryOwned = false;
        var LightingOwned = false;
        foreach (var Component in Target.Root.GetComponentsInChildren<Component>(true))
            if (NativeCollision.IsGeneratedOutput(Target.Root, Component.transform))
            {
                GeometryOwned = true;
                WeatherVisual |= Component is StormVisual or RootsWind or
                    DisableIfWindActive or WindAffectedStatusEmitter;
                SpecialDayOwned |= Component is SpecialDayZone;
                LightingOwned |= Component is MeshRenderer Visual &&
                    Run.LightVolumes.OwnedVolume.CheckRendererValid(Visual);
            }
        return new OutputEffects(WeatherVisual, SpecialDayOwned, GeometryOwned, LightingOwned);
    }

    /// <summary>
    /// Readiness checks only the committed outputs of the first slot's occurrence.
    /// </summary>
    internal bool InitialOutputsReady() =>
        Run.PresentationClockReady && Routine == null && !Run.FeatureMutationActive &&
        CommittedOutputsReady(Run.Slots[0].Occurrence);

    /// <summary>
    /// The seed depends on the occurrence seed, the revision and the target's stable key. Changing
    /// the versioned prefix string changes every derived seed.
    /// </summary>
    private static int SeedFor(HookedPropTarget Target, FeatureOccurrence Occurrence,
        int Revision) =>
        FeatureGeneration.FeatureSeed(Occurrence.GenerationSeed, Revision,
            "hooked-prop-generation/v1/" + Target.Contract.StableTargetKey);

    /// <summary>
    /// SHA-256 over the Photon serialization of the value, producing a 32-byte digest.
    /// </summary>
    private static byte[] Hash(object?[] Value)
    {
        using var Sha = SHA256.Create();
        return Sha.ComputeHash(GeneratedRpcDeferral.SerializePhotonValue(Value));
    }

    /// <summary>
    /// Rounds up to whole bytes, one bit per slot. For example, Count 9 gives 2 bytes and Count 0
    /// gives none.
    /// </summary>
    private static byte[] Bits(int Count) => new byte[(Count + 7) / 8];
    private static string[][] EmptyTrackerIds(int Count)
    {
        var Value = new string[Count][];
        for (var I = 0; I < Value.Length; I++) Value[I] = Array.Empty<string>();
        return Value;
    }

    /// <summary>
    /// Wraps each id array as an object element for Photon. The inner arrays are not copied.
    /// </summary>
    private static object?[] EncodeTrackerIds(string[][] Values)
    {
        var Result = new object?[Values.Length];
        for (var I = 0; I < Values.Length; I++) Result[I] = Values[I];
        return Result;
    }

    /// <summary>
    /// Returns null when the ids are valid, or else the first failure message. The &amp;&amp; binds
    /// tighter than ||, so revision 0 must carry no ids, and at most 1023 ids are allowed.
    /// </summary>
    internal static string? TrackerIdentityFailure(string[]? Ids, int Revision,
        HashSet<string> Owners)
    {
        if (Ids == null || Revision == 0 && Ids.Length != 0 || Ids.Length > 1023)
            return "Hooked tracker identities have an invalid revision or count.";
        string? Previous = null;
        foreach (var TrackerId in Ids)
        {
            // Each id must be 32 characters and strictly greater than the previous one in ordinal
            // order. That rules out duplicates and keeps the list ready for the binary search in
            // TrackerMaterialized.
            if (TrackerId == null || TrackerId.Length != 32 ||
                Previous != null && StringComparer.Ordinal.Compare(Previous, TrackerId) >= 0)
                return "Hooked tracker identities are missing, duplicate, or unordered.";
            foreach (var C in TrackerId)
            {
                // Only lowercase hexadecimal digits are accepted. Uppercase letters fail.
                var Hexadecimal = C switch
                {
                    >= '0' and <= '9' => true,
                    >= 'a' and <= 'f' => true,
                    _ => false,
                };
                if (!Hexadecimal)
                    return "Hooked tracker identity is not a canonical Hash128.";
            }
            // Owners is shared across targets, so an id claimed by an earlier target fails here.
            // Ids checked before a failure stay in Owners.
            if (!Owners.Add(TrackerId))
                return "Hooked tracker identity has multiple target owners.";
            Previous = TrackerId;
        }
        return null;
    }

    /// <summary>
    /// Element-by-element string equality in order. Arrays holding the same ids in a different
    /// order compare unequal.
    /// </summary>
    private static bool SameTrackerIds(string[] Left, string[] Right)
    {
        if (Left.Length != Right.Length) return false;
        for (var I = 0; I < Left.Length; I++)
            if (Left[I] != Right[I]) return false;
        return true;
    }

    /// <summary>
    /// Parses each stored id as a Hash128 and removes its saved history. It does nothing when there
    /// are no saved histories.
    /// </summary>
    private void RetireSavedHistory(string[] Ids)
    {
        var Histories = Run.Ingress.SavedSpawnHistories;
        if (Histories == null) return;
        foreach (var Id in Ids) Histories.Remove(Hash128.Parse(Id));
    }

    /// <summary>
    /// Removes a tracker's saved history only when the tracker belongs to a source lifetime whose
    /// token equals the committed value for its target, and its spawner id is listed for that
    /// target.
    /// </summary>
    internal void TrackerMaterialized(SpawnedItemTracker Tracker)
    {
        if (Current == null ||
            !TryGetSourceLifetime(Tracker.transform, out var Target, out var Token))
            return;
        var Record = Current.Records[RecordIndex(Target.Occurrence.RequestIndex)];
        // BinarySearch relies on the ascending ordinal order that TrackerIdentityFailure enforces
        // on each id list.
        if (Record == null || Record.Committed[Target.TargetIndex] != Token ||
            Array.BinarySearch(Record.TrackerIds[Target.TargetIndex],
                Tracker.SpawnerId.ToString(), StringComparer.Ordinal) < 0)
            return;
        Run.Ingress.SavedSpawnHistories?.Remove(Tracker.SpawnerId);
    }

    /// <summary>
    /// Writes every tracked id that still has a saved history into Progress.spawnHistory. An entry
    /// with the same spawner id is replaced, and otherwise a new entry is appended.
    /// </summary>
    internal void CarryUnmaterializedHistories(ref RunProgress Progress)
    {
        if (Current == null ||
            Run.Ingress.SavedSpawnHistories is not { } Histories)
            return;
        Dictionary<Hash128, int>? Indices = null;
        foreach (var Record in Current.Records)
            if (Record != null)
                foreach (var Ids in Record.TrackerIds)
                    foreach (var Text in Ids)
                    {
                        var Id = Hash128.Parse(Text);
                        if (Histories.TryGetValue(Id, out var Items))
                        {
                            // The spawner-id index is built only on the first hit. Indices.Add
                            // throws if Progress already holds two entries with the same spawner
                            // id.
                            if (Indices == null)
                            {
                                Indices = new Dictionary<Hash128, int>(Progress.spawnHistory.Count);
                                for (var I = 0; I < Progress.spawnHistory.Count; I++)
                                    Indices.Add(Progress.spawnHistory[I].spawnerId, I);
                            }
                            var History = new RunProgress.SpawnHistory
                            {
                                spawnerId = Id,
                                spawnedItems = Items.ToArray(),
                            };
                            if (Indices.TryGetValue(Id, out var Existing))
                                Progress.spawnHistory[Existing] = History;
                            else
                            {
                                Indices.Add(Id, Progress.spawnHistory.Count);
                                Progress.spawnHistory.Add(History);
                            }
                        }
                    }
        // The cached lookup is dropped only after at least one entry was written or replaced.
        if (Indices != null) Progress._spawnHistoryLookup = null;
    }

    /// <summary>
    /// Forgets the departed actor's acknowledgement and per-output registrations. The master client
    /// also deletes the actor's acknowledgement property with a compare-and-set against the old
    /// value, and throws if Photon rejects it.
    /// </summary>
    internal void PlayerLeft(int Actor)
    {
        ActorAcknowledgements.Remove(Actor);
        foreach (var Local in Outputs.Values)
        {
            Local.ReplayedRegistrations.Remove(Actor);
            Local.MobActors.Remove(Actor);
        }
        if (Room != null && PhotonNetwork.IsMasterClient &&
            Room.CustomProperties[AckKey(Actor)] is object?[] Old &&
            Header(Old, AckProtocol) &&
            !Room.SetCustomProperties(new Hashtable { [AckKey(Actor)] = null },
                new Hashtable { [AckKey(Actor)] = Old }))
            throw new InvalidOperationException(
                "Hooked departed-actor acknowledgement cleanup was rejected.");
    }

    /// <summary>
    /// Bits are packed least significant first within each byte. For example, index 10 reads byte 1
    /// with mask 1 &lt;&lt; 2.
    /// </summary>
    private static bool Get(byte[] Values, int Index) =>
        (Values[Index / 8] & 1 << (Index % 8)) != 0;

    private static void Set(byte[] Values, int Index, bool Value)
    {
        if (Value)
            Values[Index / 8] |= (byte)(1 << (Index % 8));
        else
            Values[Index / 8] &= (byte)~(1 << (Index % 8));
    }

    /// <summary>
    /// The length must equal Bits(Count), and the unused high bits of the last byte must be zero.
    /// For example, Count 10 needs 2 bytes, and the second byte shifted right by 2 must be 0.
    /// </summary>
    private static bool ValidBits(byte[] Values, int Count) =>
        Values.Length == (Count + 7) / 8 && (Count % 8 == 0 || Values[^1] >> (Count % 8) == 0);

    /// <summary>
    /// Zero-pads each index to three digits. For example, request 2 and target 15 give "002/015";
    /// values above 999 simply get more digits.
    /// </summary>
    private static string Suffix(GeneratedBatchKey Key) =>
        Key.RequestIndex.ToString("D3", CultureInfo.InvariantCulture) + "/" +
        Key.TargetIndex.ToString("D3", CultureInfo.InvariantCulture);
    private static string TargetKey(GeneratedBatchKey Key) =>
        "af.jalletix.library/state/hooked-prop-generation-target/" + Suffix(Key);
    private static string RpcKey(GeneratedBatchKey Key) =>
        "af.jalletix.library/state/hooked-prop-generation-rpc/" + Suffix(Key);
    /// <summary>
    /// Release matches these acknowledgement keys by the same prefix.
    /// </summary>
    private static string AckKey(int Actor) =>
        "af.jalletix.library/state/hooked-prop-generation-target-ack/" +
        Actor.ToString(CultureInfo.InvariantCulture);
}
