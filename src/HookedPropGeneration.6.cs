/*
 * Holds the nested data types and Harmony hooks for hooked prop generation. A Ledger hands out
 * live records and throws on retired ones, and Publication, LocalOutput, Acknowledgement,
 * RpcSnapshot and PropertyReservation carry the state of one generated batch between steps.
 * NativeSourceCommand packs a presentation start into an object array and later applies it to a
 * coverage value for one group. The patches send Quicksave.SaveNow and FakeItem interaction
 * through the current run's HookedGeneration, so saving and pickup can be held back while
 * generation is in progress.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library
{
    internal sealed partial class HookedPropGeneration
    {
        private sealed partial class Ledger
        {
            /// <summary>
            /// Gets the record at a slot; a slot holding null counts as retired, and asking for it
            /// throws instead of passing null on to the caller.
            /// </summary>
            internal Record ActiveRecord(int Index)
            {
                return Records[Index]
                    ?? throw new InvalidOperationException("Hooked generation references a retired occurrence.");
            }

            internal Preparation? Preparing { get; }
        }

        private sealed class Publication
        {
            /// <summary>
            /// Bundles the values published together for one ledger; the arrays and hashtables are
            /// stored as given, not copied.
            /// </summary>
            internal Publication(Ledger Ledger, object[] Value, Hashtable Expected, Hashtable Properties, bool JournalHead)
            {
                this.Ledger = Ledger;
                this.Value = Value;
                this.Expected = Expected;
                this.Properties = Properties;
                this.JournalHead = JournalHead;
            }

            internal Ledger Ledger { get; }

            internal object[] Value { get; }

            internal Hashtable Expected { get; }

            internal Hashtable Properties { get; }

            internal bool JournalHead { get; }
        }

        private sealed class LocalOutput
        {
            /// <summary>
            /// Keyed by int; Delivered starts as an empty array, not null, so callers can read its
            /// length before anything is delivered.
            /// </summary>
            internal Dictionary<int, object> ReplayedRegistrations { get; } = new Dictionary<int, object>();

            internal int[] Delivered { get; set; } = Array.Empty<int>();

            internal Dictionary<int, (int Key, int Generation)> MobStates { get; } = new Dictionary<int, (int, int)>();

            internal HashSet<int> MobActors { get; } = new HashSet<int>();

            /// <summary>
            /// Flattens the batch's view IDs and fake item indices into plain arrays once, here, so
            /// ViewIds and FakeIds follow the order of Batch.Batch.Views and FakeItems as they were
            /// at construction. FakeRegistry likewise captures the FakeItemManager instance current
            /// at this moment.
            /// </summary>
            internal LocalOutput(
                GeneratedBatchKey Key,
                int Revision,
                ViewBatchSynchronization.PendingViewBatch Batch,
                object[] Target,
                byte[] Hash,
                GeneratedRpcDeferral.BatchCatalog Seed,
                int[] RequiredActors,
                string[] TrackerIds,
                int MaximumCatalogBytes)
            {
                this.Key = Key;
                this.Revision = Revision;
                this.Batch = Batch;
                this.Target = Target;
                this.Hash = Hash;
                this.Seed = Seed;
                this.RequiredActors = RequiredActors;
                this.TrackerIds = TrackerIds;
                this.MaximumCatalogBytes = MaximumCatalogBytes;
                ViewIds = new int[Batch.Batch.Views.Length];
                for (int Index = 0; Index < ViewIds.Length; Index++)
                    ViewIds[Index] = Batch.Batch.Views[Index].ViewID;
                FakeIds = new int[Batch.Batch.FakeItems.Length];
                for (int Index = 0; Index < FakeIds.Length; Index++)
                    FakeIds[Index] = Batch.Batch.FakeItems[Index].index;
                FakeRegistry = FakeItemManager.Instance;
            }

            internal GeneratedBatchKey Key { get; }

            internal int Revision { get; }

            internal ViewBatchSynchronization.PendingViewBatch Batch { get; }

            internal object[] Target { get; }

            internal byte[] Hash { get; }

            internal GeneratedRpcDeferral.BatchCatalog Seed { get; }

            internal int[] RequiredActors { get; }

            internal int MaximumCatalogBytes { get; }

            internal int[] ViewIds { get; }

            internal int[] FakeIds { get; }

            internal FakeItemManager FakeRegistry { get; }

            internal string[] TrackerIds { get; }

            /// <summary>
            /// Initialized, MasterInitialized and LocalReplaySent start false, and the Rpc* and
            /// Origins properties start null until set from outside.
            /// </summary>
            internal bool Initialized { get; set; }

            internal bool MasterInitialized { get; set; }

            internal bool LocalReplaySent { get; set; }

            internal object[] RpcSource { get; set; }

            internal GeneratedRpcDeferral.BatchCatalog RpcCatalog { get; set; }

            internal object[] RpcMutation { get; set; }

            internal GeneratedPropOutputCapture Origins { get; set; }
        }

        private readonly struct Acknowledgement
        {
            internal Acknowledgement(int Revision, byte[] Hash, bool Initialized)
            {
                this.Revision = Revision;
                this.Hash = Hash;
                this.Initialized = Initialized;
            }

            internal int Revision { get; }

            internal byte[] Hash { get; }

            internal bool Initialized { get; }
        }

        /// <summary>
        /// Freezes the RPC side of a batch: Hash and Delivered are cloned so later changes to the
        /// caller's arrays leave the snapshot unchanged, while Source and Catalog are kept by
        /// reference. A null Hash or Delivered throws here.
        /// </summary>
        private sealed class RpcSnapshot
        {
            internal RpcSnapshot(
                object[] Source,
                GeneratedBatchKey Key,
                int Revision,
                byte[] Hash,
                GeneratedRpcDeferral.BatchCatalog Catalog,
                int[] Delivered,
                int MaximumCatalogBytes)
            {
                this.Source = Source;
                this.Key = Key;
                this.Revision = Revision;
                this.Hash = (byte[])Hash.Clone();
                this.Catalog = Catalog;
                this.Delivered = (int[])Delivered.Clone();
                this.MaximumCatalogBytes = MaximumCatalogBytes;
            }

            internal object[] Source { get; }

            internal GeneratedBatchKey Key { get; }

            internal int Revision { get; }

            internal byte[] Hash { get; }

            internal GeneratedRpcDeferral.BatchCatalog Catalog { get; }

            internal int[] Delivered { get; }

            internal int MaximumCatalogBytes { get; }
        }

        private readonly struct PropertyReservation
        {
            internal PropertyReservation(int HeldBytes, int ActualBytes, object SourceVersion, RpcSnapshot Rpc, RpcSnapshot ConfirmedRpc)
            {
                this.HeldBytes = HeldBytes;
                this.ActualBytes = ActualBytes;
                this.SourceVersion = SourceVersion;
                this.Rpc = Rpc;
                this.ConfirmedRpc = ConfirmedRpc;
            }

            internal int HeldBytes { get; }

            internal int ActualBytes { get; }

            /// <summary>
            /// Falls back to 0 when there is no Rpc snapshot; otherwise the snapshot's catalog byte
            /// limit.
            /// </summary>
            internal int RequiredBytes => Rpc?.MaximumCatalogBytes ?? 0;

            internal object SourceVersion { get; }

            internal RpcSnapshot Rpc { get; }

            internal RpcSnapshot ConfirmedRpc { get; }
        }

        internal sealed class NativeSourceCommand
        {
            /// <summary>
            /// Both arrays are indexed by group in Adopt, so they are expected to cover every group
            /// passed there.
            /// </summary>
            private readonly int[] Generations;
            private readonly float[] StartCoverages;

            internal NativeSourceCommand(bool Target, double StartClock, long Revision, int[] Generations, float[] StartCoverages)
            {
                this.Target = Target;
                this.StartClock = StartClock;
                this.Revision = Revision;
                this.Generations = Generations;
                this.StartCoverages = StartCoverages;
            }

            internal bool Target { get; }

            internal double StartClock { get; }

            internal long Revision { get; }

            /// <summary>
            /// Element order is Target, StartClock, Revision, Generations, StartCoverages; any
            /// decoder must read them in this order. The arrays go in by reference.
            /// </summary>
            internal object[] Encode()
            {
                return new object[] { Target, StartClock, Revision, Generations, StartCoverages };
            }

            internal void Adopt(
                ref JalletixPresentationCoverage Coverage,
                FlowPresentationStart Start,
                int Group,
                float CoverDelaySeconds,
                double Now)
            {
                // The stored per-group coverage is used only if this command was built for the
                // same generation and is not older than the start. Example: Generations[Group]=5,
                // Start.GenerationRevision=5, StartClock 10.0 and Start.StartClock 9.5 give the
                // stored coverage and clock 10.0. If the generation is 4 instead, coverage becomes
                // 1 when Start.RestoreEndpoint and Target are both true, otherwise 0, with the
                // start's clock.
                bool ExactGeneration = Generations[Group] == Start.GenerationRevision && StartClock >= Start.StartClock;
                Coverage.Adopt(
                    Target,
                    ExactGeneration ? StartCoverages[Group] : Start.RestoreEndpoint && Target ? 1f : 0f,
                    ExactGeneration ? StartClock : Start.StartClock,
                    CoverDelaySeconds,
                    Now);
            }

            /// <summary>
            /// Compares all five fields, the arrays element by element; floats and the clock must
            /// match exactly, and a null Other throws.
            /// </summary>
            internal bool Equals(NativeSourceCommand Other)
            {
                return Target == Other.Target && StartClock == Other.StartClock && Revision == Other.Revision
                    && Generations.AsSpan().SequenceEqual(Other.Generations)
                    && StartCoverages.AsSpan().SequenceEqual(Other.StartCoverages);
            }
        }

        [HarmonyPatch(typeof(Quicksave), nameof(Quicksave.SaveNow))]
        private static class SavePatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                MapRun Run = Map.CurrentRun;
                // Returning false skips the game's SaveNow. With no run, or an inactive one,
                // saving proceeds as usual; otherwise the run's HookedGeneration.SaveNow decides.
                return Run == null || !Run.Active || Run.HookedGeneration.SaveNow();
            }
        }

        [HarmonyPatch(typeof(FakeItem), nameof(FakeItem.IsInteractible))]
        private static class FakeItemInteractionPatch
        {
            [HarmonyPostfix]
            private static void Postfix(FakeItem __instance, ref bool __result)
            {
                // Can only turn a true result into false; with no current run, the game's own
                // result stands.
                __result &= Map.CurrentRun?.HookedGeneration.InteractionReady(__instance.transform) ?? true;
            }
        }

        [HarmonyPatch(typeof(FakeItem), nameof(FakeItem.Interact))]
        private static class FakeItemPickupPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(FakeItem __instance)
            {
                // Returning false cancels the pickup. This mirrors the interactibility postfix, so
                // an item that shows as not interactible also cannot be picked up.
                return Map.CurrentRun?.HookedGeneration.InteractionReady(__instance.transform) ?? true;
            }
        }
    }
}
