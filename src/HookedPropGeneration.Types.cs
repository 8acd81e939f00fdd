/*
 * Defines the data carriers for hooked prop generation and three Harmony patches that tie it to
 * the game's save and fake-item interaction. Record holds per-occurrence arrays and is changed by
 * making a modified Copy rather than by editing in place. Ledger groups records with a revision
 * and clock data, and Publication pairs a ledger with the hashtables sent alongside it.
 * LocalOutput, RpcSnapshot, Acknowledgement and PropertyReservation carry the state of a locally
 * produced batch and its RPC delivery. The patches send saving and item interaction through the
 * current run's HookedGeneration whenever a run exists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using ExitGames.Client.Photon;
using PendingGeneratedBatch =
    JALLETIX.Library.ViewBatchSynchronization.PendingViewBatch;

namespace JALLETIX.Library;

internal sealed partial class HookedPropGeneration {
    /// <summary>
    /// Holds one occurrence's state as parallel arrays plus initialization flags for the base, fog,
    /// native-source and interaction channels.
    /// </summary>
    private sealed class Record {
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

        /// <summary>
        /// Stores every argument by reference without copying. Initialized and FogInitialized are
        /// optional and default to false, so they come last.
        /// </summary>
        internal Record(int[] Desired, int[] Committed,
            byte[] Occupied, byte[] Consumed,
            string[][] TrackerIds,
            byte[] FogConsumed, FogCommand[] FogCommands,
            byte[] FogOccupied,
            FlowPresentationStart[] FlowStarts,
            byte[] NativeSourceConsumed,
            NativeSourceCommand[] NativeSourceCommands,
            byte[] NativeSourceOccupied,
            bool NativeSourceInitialized,
            byte[] InteractionConsumed,
            PropInteractionIntent[] PropIntents,
            byte[] InteractionOccupied,
            bool InteractionInitialized,
            bool Initialized = false,
            bool FogInitialized = false) {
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
        /// Clones each array so the new record's arrays can be replaced or written without touching
        /// this one. Array.Clone is shallow: the inner arrays of TrackerIds and the
        /// NativeSourceCommand objects (a class) stay shared, while struct elements are copied by
        /// value. A null flag keeps the current value; for example, Copy(FogInitialized: true)
        /// changes only that flag.
        /// </summary>
        internal Record Copy(
            bool? Initialized = null,
            bool? FogInitialized = null,
            bool? NativeSourceInitialized = null,
            bool? InteractionInitialized = null) => new(
            (int[])Desired.Clone(),
            (int[])Committed.Clone(),
            (byte[])Occupied.Clone(),
            (byte[])Consumed.Clone(),
            (string[][])TrackerIds.Clone(),
            (byte[])FogConsumed.Clone(),
            (FogCommand[])FogCommands.Clone(),
            (byte[])FogOccupied.Clone(),
            (FlowPresentationStart[])FlowStarts.Clone(),
            (byte[])NativeSourceConsumed.Clone(),
            (NativeSourceCommand[])NativeSourceCommands.Clone(),
            (byte[])NativeSourceOccupied.Clone(),
            NativeSourceInitialized ?? this.NativeSourceInitialized,
            (byte[])InteractionConsumed.Clone(),
            (PropInteractionIntent[])PropIntents.Clone(),
            (byte[])InteractionOccupied.Clone(),
            InteractionInitialized ?? this.InteractionInitialized,
            Initialized ?? this.Initialized,
            FogInitialized ?? this.FogInitialized);

    }

    /// <summary>
    /// The reference point that NativeSourceCommand.Adopt checks a command against, carrying the
    /// generation revision and start clock to fall back on.
    /// </summary>
    internal readonly struct FlowPresentationStart {
        internal FlowPresentationStart(
            int GenerationRevision,
            double StartClock,
            long Revision,
            bool RestoreEndpoint) {
            this.GenerationRevision = GenerationRevision;
            this.StartClock = StartClock;
            this.Revision = Revision;
            this.RestoreEndpoint = RestoreEndpoint;
        }

        internal int GenerationRevision { get; }
        internal double StartClock { get; }
        internal long Revision { get; }
        internal bool RestoreEndpoint { get; }

        /// <summary>
        /// Compares all four fields with ==; a NaN StartClock never compares equal, even to itself.
        /// </summary>
        internal bool Equals(FlowPresentationStart Other) =>
            GenerationRevision == Other.GenerationRevision &&
            StartClock == Other.StartClock &&
            Revision == Other.Revision &&
            RestoreEndpoint == Other.RestoreEndpoint;
    }

    /// <summary>
    /// Fog transition parameters: target state, starting coverage and clock, cover delay, and the
    /// revision that issued it.
    /// </summary>
    internal readonly struct FogCommand(bool Target,
        float StartCoverage, double StartClock,
        float CoverDelaySeconds, long Revision) {
        internal bool Target { get; } = Target;
        internal float StartCoverage { get; } = StartCoverage;
        internal double StartClock { get; } = StartClock;
        internal float CoverDelaySeconds { get; } = CoverDelaySeconds;
        internal long Revision { get; } = Revision;
        internal bool Equals(FogCommand Other) =>
            Target == Other.Target &&
            StartCoverage == Other.StartCoverage &&
            StartClock == Other.StartClock &&
            CoverDelaySeconds == Other.CoverDelaySeconds &&
            Revision == Other.Revision;
    }

    /// <summary>
    /// Identifies a record and target index being prepared under a given revision.
    /// </summary>
    private readonly struct Preparation(int RecordIndex, int TargetIndex,
        int Revision) {
        internal int RecordIndex { get; } = RecordIndex;
        internal int TargetIndex { get; } = TargetIndex;
        internal int Revision { get; } = Revision;
    }

    private readonly struct OutputEffects(bool Weather,
        bool SpecialDay, bool Geometry, bool Lighting) {
        internal bool Weather { get; } = Weather;
        internal bool SpecialDay { get; } = SpecialDay;
        internal bool Geometry { get; } = Geometry;
        internal bool Lighting { get; } = Lighting;
    }

    /// <summary>
    /// Immutable snapshot of all records under one revision, together with the clock epoch and
    /// anchor and an optional checkpoint restore clock.
    /// </summary>
    private sealed class Ledger(long Revision,
        Record[] Records, long ClockEpoch,
        uint ClockAnchor, double? CheckpointRestoreClock,
        Preparation? Preparing = null) {
        internal long Revision { get; } = Revision;
        internal long ClockEpoch { get; } = ClockEpoch;
        internal uint ClockAnchor { get; } = ClockAnchor;
        internal double? CheckpointRestoreClock { get; } =
            CheckpointRestoreClock;
        internal Record[] Records { get; } = Records;

        /// <summary>
        /// A null slot marks a retired occurrence and throws InvalidOperationException. An index
        /// outside the array throws IndexOutOfRangeException from the array access itself.
        /// </summary>
        internal Record ActiveRecord(int Index) =>
            Records[Index]
            ?? throw new InvalidOperationException(
                "Hooked generation references a retired occurrence.");
        internal Preparation? Preparing { get; } = Preparing;
    }

    /// <summary>
    /// Couples a ledger with its encoded value, the expected and new property hashtables, and
    /// whether it is the journal head.
    /// </summary>
    private sealed class Publication(Ledger Ledger,
        object[] Value, Hashtable Expected,
        Hashtable Properties, bool JournalHead) {
        internal Ledger Ledger { get; } = Ledger;
        internal object[] Value { get; } = Value;
        internal Hashtable Expected { get; } = Expected;
        internal Hashtable Properties { get; } = Properties;
        internal bool JournalHead { get; } = JournalHead;
    }

    /// <summary>
    /// Tracks one locally produced batch from its key, revision and hash through initialization and
    /// RPC delivery.
    /// </summary>
    private sealed class LocalOutput(GeneratedBatchKey Key, int Revision,
        PendingGeneratedBatch Batch, object[] Target,
        byte[] Hash, GeneratedRpcDeferral.BatchCatalog Seed, int[] RequiredActors,
        string[] TrackerIds, int MaximumCatalogBytes) {
        /// <summary>
        /// Starts empty for each output; it is keyed by int.
        /// </summary>
        internal Dictionary<int, object> ReplayedRegistrations { get; } = [];
        internal GeneratedBatchKey Key { get; } = Key;
        internal int Revision { get; } = Revision;
        internal PendingGeneratedBatch Batch { get; } = Batch;
        internal object[] Target { get; } = Target;
        internal byte[] Hash { get; } = Hash;
        internal GeneratedRpcDeferral.BatchCatalog Seed { get; } = Seed;
        internal int[] RequiredActors { get; } = RequiredActors;
        internal int MaximumCatalogBytes { get; } = MaximumCatalogBytes;
        /// <summary>
        /// ViewIds and FakeIds are read once from Batch.Batch at construction, so later changes to
        /// the batch's lists do not show up here.
        /// </summary>
        internal int[] ViewIds { get; } = Batch.Batch.Views
            .Select(View => View.ViewID).ToArray();
        internal int[] FakeIds { get; } = Batch.Batch.FakeItems
            .Select(Item => Item.index).ToArray();
        /// <summary>
        /// Captures FakeItemManager.Instance when the output is built, not when it is used.
        /// </summary>
        internal FakeItemManager FakeRegistry { get; } =
            FakeItemManager.Instance;
        internal string[] TrackerIds { get; } = TrackerIds;
        internal bool Initialized { get; set; }
        internal bool MasterInitialized { get; set; }
        /// <summary>
        /// Starts as an empty array, so reading it before any assignment is never null.
        /// </summary>
        internal int[] Delivered { get; set; } = [];
        internal bool LocalReplaySent { get; set; }
        internal object[] RpcSource { get; set; }
        internal GeneratedRpcDeferral.BatchCatalog RpcCatalog { get; set; }
        internal object[] RpcMutation { get; set; }

        internal GeneratedPropOutputCapture Origins { get; set; }
        /// <summary>
        /// Mob state per int key as a generation and mode pair, beside the set of actors in
        /// MobActors.
        /// </summary>
        internal Dictionary<int,
            (int Generation, int Mode)> MobStates { get; }
            = [];
        internal HashSet<int> MobActors { get; } = [];
    }

    /// <summary>
    /// Revision, hash and initialization flag reported for a batch.
    /// </summary>
    private readonly struct Acknowledgement(int Revision,
        byte[] Hash, bool Initialized) {
        internal int Revision { get; } = Revision;
        internal byte[] Hash { get; } = Hash;
        internal bool Initialized { get; } = Initialized;
    }

    /// <summary>
    /// Freezes RPC delivery state. Hash and Delivered are cloned, so later edits to the caller's
    /// arrays do not change the snapshot. Source and Catalog are kept by reference. A null Hash or
    /// Delivered throws when the snapshot is built.
    /// </summary>
    private sealed class RpcSnapshot(object[] Source, GeneratedBatchKey Key,
        int Revision, byte[] Hash, GeneratedRpcDeferral.BatchCatalog Catalog,
        int[] Delivered, int MaximumCatalogBytes) {
        internal object[] Source { get; } = Source;
        internal GeneratedBatchKey Key { get; } = Key;
        internal int Revision { get; } = Revision;
        internal byte[] Hash { get; } = (byte[])Hash.Clone();
        internal GeneratedRpcDeferral.BatchCatalog Catalog { get; } = Catalog;
        internal int[] Delivered { get; } = (int[])Delivered.Clone();
        internal int MaximumCatalogBytes { get; } = MaximumCatalogBytes;
    }

    /// <summary>
    /// Records held versus actual byte counts for a property write, along with the source version
    /// and the pending and confirmed RPC snapshots.
    /// </summary>
    private readonly struct PropertyReservation(int HeldBytes,
        int ActualBytes, object SourceVersion,
        RpcSnapshot Rpc, RpcSnapshot ConfirmedRpc) {
        internal int HeldBytes { get; } = HeldBytes;
        internal int ActualBytes { get; } = ActualBytes;
        /// <summary>
        /// Derived from the pending snapshot's catalog limit, and 0 when Rpc is null.
        /// </summary>
        internal int RequiredBytes => Rpc?.MaximumCatalogBytes ?? 0;
        internal object SourceVersion { get; } = SourceVersion;
        internal RpcSnapshot Rpc { get; } = Rpc;
        internal RpcSnapshot ConfirmedRpc { get; } = ConfirmedRpc;
    }

    /// <summary>
    /// Fog-like command with per-group data: Generations and StartCoverages are indexed by group
    /// number.
    /// </summary>
    internal sealed class NativeSourceCommand {
        internal bool Target { get; }
        internal double StartClock { get; }
        internal long Revision { get; }
        private readonly int[] Generations;
        private readonly float[] StartCoverages;
        internal NativeSourceCommand(bool Target, double StartClock,
            long Revision, int[] Generations, float[] StartCoverages) {
            this.Target = Target;
            this.StartClock = StartClock;
            this.Revision = Revision;
            this.Generations = Generations;
            this.StartCoverages = StartCoverages;
        }

        /// <summary>
        /// Fixed positional order: Target, StartClock, Revision, Generations, StartCoverages. Any
        /// decoder must read the same order. The arrays go in by reference.
        /// </summary>
        internal object[] Encode() =>
            [Target, StartClock, Revision, Generations, StartCoverages];

        /// <summary>
        /// Group must be a valid index into both arrays. The command is exact when the group's
        /// generation equals the start's revision and the command did not begin before it. Example:
        /// Generations[2]=5, Start.GenerationRevision=5, StartClock 10.0 against 8.0 adopts
        /// StartCoverages[2] at clock 10.0. With generation 4 it adopts from clock 8.0, at coverage
        /// 1 only if RestoreEndpoint and Target are both true, and 0 otherwise.
        /// </summary>
        internal void Adopt(ref JalletixPresentationCoverage Coverage,
            FlowPresentationStart Start, int Group,
            float CoverDelaySeconds, double Now) {
            bool exact = Generations[Group] ==
                    Start.GenerationRevision &&
                StartClock >= Start.StartClock;
            Coverage.Adopt(Target,
                exact
                    ? StartCoverages[Group]
                    : Start.RestoreEndpoint && Target ? 1f : 0f,
                exact ? StartClock : Start.StartClock,
                CoverDelaySeconds, Now);
        }

        /// <summary>
        /// Compares the arrays element by element rather than by reference, so two separately built
        /// commands with equal contents are equal.
        /// </summary>
        internal bool Equals(NativeSourceCommand Other) =>
            Target == Other.Target &&
            StartClock == Other.StartClock &&
            Revision == Other.Revision &&
            Generations.AsSpan().SequenceEqual(Other.Generations) &&
            StartCoverages.AsSpan().SequenceEqual(
                Other.StartCoverages);
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original SaveNow. With no run, or an inactive
    /// one, the game saves normally. Otherwise HookedGeneration.SaveNow decides whether the
    /// original runs.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.SaveNow))]
    private static class SavePatch {
        [HarmonyPrefix]
        private static bool Prefix() {
            MapRun Run = Map.CurrentRun;
            return Run is not { Active: true } ||
                Run.HookedGeneration.SaveNow();
        }
    }

    [HarmonyPatch(typeof(FakeItem), nameof(FakeItem.IsInteractible))]
    private static class FakeItemInteractionPatch {
        [HarmonyPostfix]
        private static void Postfix(FakeItem __instance,
            ref bool __result) {
            // The &= can only turn true into false. With no current run the ?? true leaves the
            // game's answer unchanged.
            __result &= Map.CurrentRun?.HookedGeneration
                .InteractionReady(__instance.transform) ?? true;
        }
    }
    /// <summary>
    /// Repeats the IsInteractible check on Interact, so a call that bypasses the interactible check
    /// is still skipped until InteractionReady allows it.
    /// </summary>
    [HarmonyPatch(typeof(FakeItem), nameof(FakeItem.Interact))]
    private static class FakeItemPickupPatch {
        [HarmonyPrefix]
        private static bool Prefix(FakeItem __instance)
            => Map.CurrentRun?.HookedGeneration
                .InteractionReady(__instance.transform) ?? true;
    }
}
