/*
 * Handles the lifetime side of hooked prop generation. It checks the target and RPC room
 * properties against the current ledger and captures ledger records into quicksave entries. It
 * also defers a requested save until the generation state is stable. Local outputs are retired one
 * at a time: per batch key, per owning root, per released occurrence, and all at once on release,
 * when the master client also removes its room properties. Tracker identities are kept as sorted,
 * canonical, single-owner lists, so materialized trackers and unmaterialized spawn histories can
 * be matched against them. Room properties are named by fixed-prefix keys, and consumed flags are
 * stored as packed bitsets.
 */
using JALLETIX.Library;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library
{
    internal sealed partial class HookedPropGeneration
    {
        /// <summary>
        /// Walks every hooked target of every declaration and checks that its descriptor and RPC
        /// room properties agree with the ledger record. Every pair, present or absent, is
        /// collected into one table so RequireBudget can judge the retained set as a whole. Any
        /// inconsistency throws instead of being repaired.
        /// </summary>
        private void ObserveRetainedTargets(Ledger Ledger)
        {
            // Keys for absent properties are stored with null values, so Retained holds both keys
            // for every target.
            var Retained = new Hashtable();
            for (var Request = 0; Request < Declarations.Length; Request++)
            {
                var Targets = Declarations[Request].Occurrence.HookedTargets;
                for (var Target = 0; Target < Targets.Length; Target++)
                {
                    var Key = GeneratedBatchKey.Hooked(Declarations[Request].Occurrence.RequestIndex, Target);
                    var Descriptor = Room.CustomProperties[TargetKey(Key)];
                    var BytesValue = Room.CustomProperties[RpcKey(Key)];
                    var Record = Ledger.Records[Request];
                    // Both properties absent is accepted unless the record claims a committed
                    // revision and no loaded quicksave explains the gap.
                    if (Descriptor == null && BytesValue == null)
                    {
                        if (Record != null && Record.Committed[Target] > 0 &&
                            !MissingSavedTransport(Key, Record.Committed[Target]))
                        {
                            throw new InvalidOperationException("Committed Hooked generation transport is missing.");
                        }
                    }
                    else
                    {
                        // Because && binds tighter than ||, a revision that differs from the
                        // record only passes when the ledger is preparing exactly this record,
                        // target and revision. The descriptor must also be an 11-element array
                        // whose slot 5 holds a positive int revision, and the RPC bytes must be
                        // present beside it.
                        if (Record is null || Descriptor is not object[] D || D.Length != 11 ||
                            BytesValue is null || D[5] is not int CommittedRevision ||
                            CommittedRevision <= 0 || CommittedRevision != Record.Committed[Target] &&
                            !(Ledger.Preparing is Preparation P && P.RecordIndex == Request && P.TargetIndex == Target &&
                                P.Revision == CommittedRevision))
                            throw new InvalidOperationException(
                                "Hooked generation transport has incomplete or foreign siblings.");
                        // ReadTarget is called only for its validation of the stored pair at this
                        // revision, and its outputs are discarded.
                        ReadTarget(Key, CommittedRevision, out _, out _, out _, out _);
                    }
                    Retained[TargetKey(Key)] = Descriptor;
                    Retained[RpcKey(Key)] = BytesValue;
                }
            }
            RequireBudget(Retained, null, true);
        }

        /// <summary>
        /// Returns true when a missing transport is explained by a save. That means no retained RPC
        /// bytes exist for the key, and the loaded quicksave's entry for this request records the
        /// same committed revision for the target. Only the first save entry with a matching
        /// request index is consulted.
        /// </summary>
        private bool MissingSavedTransport(GeneratedBatchKey Key, int Revision)
        {
            if (RetainedPropertyBytes.ContainsKey(RpcKey(Key)))
                return false;
            // With no loaded layout the loop runs over an empty array and the method returns
            // false.
            foreach (var Saved in Run.Ingress.LoadedQuicksaveLayout?.hookedGeneration ??
                Array.Empty<MapQuicksave.HookedGenerationSave>())
                if (Saved.requestIndex == Key.RequestIndex)
                    return Saved.committed[Key.TargetIndex] == Revision;
            return false;
        }

        /// <summary>
        /// Builds one save entry per declaration whose record is still live. Request indices whose
        /// record has been cleared are reported through Retired instead. Arrays are cloned so later
        /// ledger changes do not alter the snapshot.
        /// </summary>
        internal MapQuicksave.HookedGenerationSave[] CaptureQuicksave(double Clock,
            out int[] Retired)
        {
            // Saving outside a stable state could capture a half-applied ledger, so it is refused.
            if (!Stable)
                throw new InvalidOperationException("Hooked generation has no stable logical save snapshot.");
            var States = new List<MapQuicksave.HookedGenerationSave>();
            var RetiredRequests = new List<int>();
            for (var Request = 0; Request < Declarations.Length; Request++)
            {
                var Declaration = Declarations[Request];
                // Declarations that have no hooked targets, fog zones, source targets or prop
                // targets hold no state worth saving and appear in neither output.
                if (Declaration.Occurrence.HookedTargets.Length == 0 && Declaration.FogZones.Count == 0 &&
                    Declaration.SourceTargets.Length == 0 && Declaration.PropTargets.Length == 0)
                    continue;
                var Record = Current.Records[Request];
                // A null record means the occurrence was retired, as RetireCompletedOccurrences
                // does, so only its request index is kept.
                if (Record is null)
                {
                    RetiredRequests.Add(Declaration.Occurrence.RequestIndex);
                    continue;
                }
                var Trackers = new MapQuicksave.HookedTrackerIdsSave[Record.TrackerIds.Length];
                for (var Target = 0; Target < Trackers.Length; Target++)
                    Trackers[Target] = new MapQuicksave.HookedTrackerIdsSave
                    {
                        ids = (string[])Record.TrackerIds[Target].Clone(),
                    };
                // Fog commands are packed into one byte each: 0 when the revision is 0 (no
                // command), 2 when Target is true, otherwise 1.
                var FogTargets = new byte[Record.FogCommands.Length];
                for (var Target = 0; Target < FogTargets.Length; Target++)
                    FogTargets[Target] = Record.FogCommands[Target].Revision == 0
                        ? (byte)0
                        : Record.FogCommands[Target].Target ? (byte)2 : (byte)1;
                // Native source commands use the same encoding, with a null command as 0.
                var SourceTargets = new byte[Record.NativeSourceCommands.Length];
                for (var Target = 0; Target < SourceTargets.Length; Target++)
                    SourceTargets[Target] = Record.NativeSourceCommands[Target] is { } Command
                        ? Command.Target ? (byte)2 : (byte)1
                        : (byte)0;
                // Each intent is rebased by minus Clock before encoding, and a null intent becomes
                // an empty payload.
                var Intents = new MapQuicksave.PropIntentSave[Record.PropIntents.Length];
                for (var Target = 0; Target < Intents.Length; Target++)
                    Intents[Target] = new MapQuicksave.PropIntentSave
                    {
                        payload = Record.PropIntents[Target]?.Rebase(-Clock).Encode() ?? Array.Empty<byte>(),
                    };
                States.Add(new MapQuicksave.HookedGenerationSave
                {
                    requestIndex = Declaration.Occurrence.RequestIndex,
                    desired = (int[])Record.Desired.Clone(),
                    committed = (int[])Record.Committed.Clone(),
                    consumed = (byte[])Record.Consumed.Clone(),
                    initialized = Record.Initialized,
                    trackerIds = Trackers,
                    fogConsumed = (byte[])Record.FogConsumed.Clone(),
                    fogTargets = FogTargets,
                    fogInitialized = Record.FogInitialized,
                    sourceConsumed = (byte[])Record.NativeSourceConsumed.Clone(),
                    sourceTargets = SourceTargets,
                    sourceInitialized = Record.NativeSourceInitialized,
                    interactionConsumed = (byte[])Record.InteractionConsumed.Clone(),
                    propIntents = Intents,
                    interactionInitialized = Record.InteractionInitialized,
                });
            }
            Retired = RetiredRequests.ToArray();
            return States.ToArray();
        }

        /// <summary>
        /// Returns true when the caller may go ahead: a save is already in progress or the state is
        /// stable. Returns false when a save is already pending, or has just been marked pending,
        /// because the state is not yet stable. A failed, released or no-longer-owned run throws
        /// the writer's cancellation instead.
        /// </summary>
        internal bool SaveNow()
        {
            if (Saving)
                return true;
            if (Failed || Released || !Run.Network.OwnsCurrentRun)
                throw MapRun.FeatureWriter.Cancelled();
            if (SavePending)
                return false;
            if (Stable)
                return true;
            // Marking the save pending lets a later CompleteSave perform it once Stable holds.
            SavePending = true;
            return false;
        }

        /// <summary>
        /// Binds the pending save to one campfire and tries to finish it at once. If the state is
        /// not stable, it stays pending with the campfire recorded.
        /// </summary>
        internal void SaveOrDefer(global::Campfire Campfire)
        {
            // Unity's object-to-bool conversion treats a destroyed campfire as absent, so only a
            // live, different campfire is a conflict.
            if (SaveCampfire && SaveCampfire != Campfire)
                throw new InvalidOperationException("A pending quicksave belongs to another campfire transition.");
            SaveCampfire = Campfire;
            SavePending = true;
            CompleteSave();
        }

        /// <summary>
        /// Does nothing until a save is pending and the state is stable. The quicksave UI is shown
        /// only for campfire-bound saves.
        /// </summary>
        private void CompleteSave()
        {
            if (!SavePending || !Stable)
                return;
            // Saving makes SaveNow report success while Peak.Quicksave.SaveNow runs, instead of
            // queuing a second save.
            Saving = true;
            try
            {
                Peak.Quicksave.SaveNow();
                // Ownership is checked again after the save, because the run can lose ownership
                // during it.
                if (!Run.Network.OwnsCurrentRun)
                    throw MapRun.FeatureWriter.Cancelled();
                if (SaveCampfire)
                    GUIManager.instance.Quicksave();
            }
            finally
            {
                // The flags are cleared even when the save throws, so a failed save is dropped
                // rather than retried by a later CompleteSave.
                Saving = false;
                SavePending = false;
                SaveCampfire = null;
            }
        }

        /// <summary>
        /// Indexes each photon view of a newly registered output so a view can be traced back to
        /// its output. AckValue is reset because the set of outputs changed.
        /// </summary>
        private void AddViews(LocalOutput Output)
        {
            AckValue = null;
            foreach (var View in Output.Batch.Batch.Views)
                Views.Add(View, Output);
        }

        /// <summary>
        /// Removes one output and undoes its registrations. Every step runs inside Isolate, so one
        /// failure does not skip the rest, and all failures are rethrown together at the end. A key
        /// with no output is a silent no-op, so retiring twice is harmless. EndSourceLifetime false
        /// keeps the root's actors and prop interactions alive.
        /// </summary>
        private void RetireLocal(GeneratedBatchKey Key, bool EndSourceLifetime = true)
        {
            if (!Outputs.Remove(Key, out var Output))
                return;
            AckValue = null;
            var Failures = new List<Exception>();
            // The target is looked up before any cleanup, because the root references below come
            // from the declaration, not from the removed output.
            var Target = Declarations[RecordIndex(Key.RequestIndex)].Occurrence.HookedTargets[Key.TargetIndex];
            // Scene-bound registries are only touched while the scene still exists. Registries
            // keyed by a destroyed root are left to the run's release, and RetireRoot's
            // NativeFeatureGeneration.Clear retires the grouper's other registries and flows.
            if (!Run.SceneGone && Target.Root)
            {
                // The root is captured while it still exists. Unity's bool check on Target.Root
                // skips roots that are already destroyed.
                Isolate(() => Run.NativeSpawns.RetireOutputs(Target.Root.gameObject));
            }
            if (EndSourceLifetime && Target.Root)
            {
                Isolate(() => Target.Occurrence.RetireActors(Target.Root.gameObject));
                Isolate(() => Run.PropInteractions.Retire(Target.Root.gameObject));
            }
            foreach (var View in Output.Batch.Batch.Views)
            {
                Views.Remove(View);
                // View IDs go back to Photon only after the view is dropped from the local index.
                Isolate(() => PhotonNetwork.UnAllocateViewID(View.ViewID));
            }
            Isolate(() => GeneratedRpcDeferral.ReleaseRegisteredBatch(Output.Batch.Batch.Views));
            FakeItemManager Fake;
            List<FakeItem> Fakes;
            // Fake items are detached from the registry's list whenever both the registry and its
            // list exist.
            if ((Fake = Output.FakeRegistry) is not null && (Fakes = Fake.allFakeItems) != null)
            {
                foreach (var F in Output.Batch.Batch.FakeItems)
                    Fakes.Remove(F);
                // Hidden fake IDs are purged only while this run is still Map.CurrentRun and the
                // output actually recorded fake IDs. A HashSet turns RemoveAll into a linear pass.
                if (Map.CurrentRun == Run && Output.FakeIds.Length > 0 && Fake.fakeItemData.hiddenItems is { } Hidden)
                {
                    var Ids = new HashSet<int>(Output.FakeIds);
                    Hidden.RemoveAll(Ids.Contains);
                }
            }
            if (Failures.Count > 0) throw new AggregateException("Hooked output retirement failed.", Failures);

            void Isolate(Action Action)
            {
                try { Action(); }
                catch (Exception E) { Failures.Add(E); }
            }
        }

        /// <summary>
        /// Retires every tracked target root that lies under Root. It retires local outputs, clears
        /// the grouper's native generation and releases the geometry budget for each one. The owned
        /// roots are listed first because TargetRoots is changed inside the loop. Each root is
        /// removed from tracking even when its cleanup throws, and the collected failures are
        /// rethrown as one aggregate.
        /// </summary>
        internal void RetireRoot(GameObject Root)
        {
            var Roots = new List<Transform>();
            foreach (var Owned in TargetRoots)
                if (TransformOwnership.Contains(Root.transform, Owned.Key))
                    Roots.Add(Owned.Key);
            var Failures = new List<Exception>();
            foreach (var Owner in Roots)
            {
                var Target = TargetRoots[Owner];
                try { RetireLocal(Target.BatchKey); } catch (Exception E) { Failures.Add(E); }
                try
                {
                    NativeFeatureGeneration.Clear(Target.Grouper);
                    Target.Occurrence.GeometryBudget.ReleaseNativeOutput(Target);
                }
                catch (Exception E) { Failures.Add(E); }
                TargetRoots.Remove(Owner);
            }
            if (Failures.Count > 0)
                throw new AggregateException("Hooked source retirement failed.", Failures);
        }

        /// <summary>
        /// Clears the records of occurrences that have been released and publishes a new ledger
        /// revision. The published property table sets each of their target and RPC keys to null,
        /// which Photon treats as removal. This runs only when no publication, preparation or
        /// routine is in flight. It returns false when nothing was retired or Publish declines.
        /// </summary>
        private bool RetireCompletedOccurrences()
        {
            if (Current is null || Pending != null || Current.Preparing != null || Routine != null)
                return false;
            Record[] Records = null;
            var Refreshed = new Hashtable();
            for (var Request = 0; Request < Declarations.Length; Request++)
            {
                if (Current.Records[Request] is null || !OccurrenceReleased(Declarations[Request].Occurrence))
                    continue;
                (Records ??= (Record[])Current.Records.Clone())[Request] = null;
                foreach (var Target in Declarations[Request].Occurrence.HookedTargets)
                {
                    Refreshed[TargetKey(Target.BatchKey)] = null;
                    Refreshed[RpcKey(Target.BatchKey)] = null;
                }
            }
            // The checked increment throws on revision overflow instead of wrapping back to a
            // lower revision. Clock epoch, anchor and restore clock are carried forward unchanged.
            return Records != null && Publish(new Ledger(checked(Current.Revision + 1), Records,
                    Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock), Refreshed);
        }

        /// <summary>
        /// Tears the whole generation down. It cancels, retires every local output, has the master
        /// client remove the shared room properties, and then resets all local state. Each failure,
        /// including one left from Cancel, is collected so cleanup continues, and all of them are
        /// thrown together at the end.
        /// </summary>
        internal void Release()
        {
            Cancel();
            var Failures = new List<Exception>();
            if (CancellationFailure != null)
                Failures.Add(CancellationFailure);
            // Outputs.Keys is copied because RetireLocal removes entries while the loop runs.
            foreach (var Key in new List<GeneratedBatchKey>(Outputs.Keys))
                try { RetireLocal(Key); } catch (Exception E) { Failures.Add(E); }
            // Room cleanup is limited to the master client, joined to this same room, while the
            // control property still has this protocol's header.
            if (Room != null && PhotonNetwork.IsMasterClient &&
                PhotonNetwork.NetworkClientState == ClientState.Joined &&
                Room == PhotonNetwork.CurrentRoom && Room.CustomProperties[ControlKey] is object[] ControlState &&
                Header(ControlState, ControlProtocol))
            {
                var Removed = new Hashtable { [ControlKey] = null };
                foreach (var Declaration in Declarations)
                    foreach (var Target in Declaration.Occurrence.HookedTargets)
                    {
                        Removed[TargetKey(Target.BatchKey)] = null;
                        Removed[RpcKey(Target.BatchKey)] = null;
                    }
                // Acknowledgement entries are found by the same prefix that AckKey builds, and
                // only those that carry the ack protocol header are removed.
                foreach (DictionaryEntry Entry in Room.CustomProperties)
                    if (Entry.Key is string Id &&
                        Id.StartsWith("af.jalletix.library/state/hooked-prop-generation-target-ack/",
                            StringComparison.Ordinal) && Entry.Value is object[] Attestation &&
                        Header(Attestation, AckProtocol))
                        Removed[Id] = null;
                // The second table makes the write expect the control value to still be
                // ControlState, so no other party's newer control state is removed.
                if (!Room.SetCustomProperties(Removed, new Hashtable { [ControlKey] = ControlState }))
                    Failures.Add(new InvalidOperationException("Hooked room property cleanup was rejected."));
            }
            TargetRoots.Clear();
            ActiveCapture = null;
            RecordIndices.Clear();
            Declarations = Array.Empty<Declaration>();
            RetainedPropertyBytes.Clear();
            // Reserving zero gives back this generation's replay budget share.
            Run.ReplayBudget.Reserve(this, 0, null);
            ActorAcknowledgements.Clear();
            AckValue = null;
            Current = null;
            CurrentValue = null;
            if (Failures.Count > 0)
                throw new AggregateException("Hooked generation cleanup failed.", Failures);
        }

        /// <summary>
        /// Routine is cleared before it is disposed, so code run during disposal sees no active
        /// routine. The finally block disposes the writer even when the routine's disposal throws.
        /// </summary>
        private void CancelRoutine()
        {
            var Active = Routine;
            Routine = null;
            try
            {
                if (Active is IDisposable Disposable)
                    Disposable.Dispose();
            }
            finally
            {
                Writer?.Dispose();
                Writer = null;
            }
        }

        /// <summary>
        /// Stops all in-flight work and marks the generation released, which makes later SaveNow
        /// calls throw. A cleanup failure is not thrown here. It is stored in CancellationFailure,
        /// merged with any earlier failure, and Release reports it.
        /// </summary>
        internal void Cancel()
        {
            Released = true;
            SavePending = false;
            SaveCampfire = null;
            Edges.Clear();
            Pending = null;
            AckPublication.Reset();
            // The resolved-zone arrays are emptied in place, so anything holding a declaration's
            // ResolvedZones sees the cleared zones.
            foreach (var Declaration in Declarations)
                for (var Target = 0; Target < Declaration.ResolvedZones.Length; Target++)
                    Declaration.ResolvedZones[Target] = Array.Empty<ResolvedEffectZone>();
            try
            {
                CancelRoutine();
            }
            catch (Exception E)
            {
                CancellationFailure = CancellationFailure is null
                    ? E
                    : new AggregateException("Hooked generation cancellation and support cleanup failed.",
                        CancellationFailure, E);
            }
        }

        /// <summary>
        /// Scans every component under the target root, inactive ones included, and keeps only
        /// generated output. Root becomes true as soon as any generated component exists. Storm,
        /// Tropics and Volume record whether wind-related, special-day or valid light-volume
        /// renderer components are among them.
        /// </summary>
        private OutputEffects CaptureEffects(HookedPropTarget Target)
        {
            var Storm = false;
            var Tropics = false;
            var Volume = false;
            var Root = false;
            foreach (var Component in Target.Root.GetComponentsInChildren<Component>(true))
                if (NativeCollision.IsGeneratedOutput(Target.Root, Component.transform))
                {
                    Root = true;
                    Storm |= Component is StormVisual or RootsWind or DisableIfWindActive or
                        WindAffectedStatusEmitter;
                    Tropics |= Component is SpecialDayZone;
                    if (Component is MeshRenderer Renderer)
                        Volume |= Run.LightVolumes.OwnedVolume.CheckRendererValid(Renderer);
                }
            return new(Storm, Tropics, Root, Volume);
        }

        /// <summary>
        /// Only the first slot's occurrence is checked for committed outputs, together with clock
        /// readiness and the absence of a routine or feature mutation.
        /// </summary>
        internal bool InitialOutputsReady() =>
            Run.PresentationClockReady &&
            Routine == null && !Run.FeatureMutationActive && CommittedOutputsReady(Run.Slots[0].Occurrence);

        /// <summary>
        /// The target's stable key and the revision are mixed into the occurrence seed, so each
        /// target and each revision gets its own deterministic seed.
        /// </summary>
        private static int SeedFor(HookedPropTarget Target, FeatureOccurrence Occurrence, int Revision) =>
            FeatureGeneration.FeatureSeed(Occurrence.GenerationSeed, Revision,
                "hooked-prop-generation/v1/" + Target.Contract.StableTargetKey);

        /// <summary>
        /// SHA-256 of the Photon-serialized value, so identical arrays hash the same on every
        /// client.
        /// </summary>
        private static byte[] Hash(object[] Value)
        {
            using var Sha = SHA256.Create();
            return Sha.ComputeHash(GeneratedRpcDeferral.SerializePhotonValue(Value));
        }

        /// <summary>
        /// Byte count of a bitset: for example, 10 flags need (10 + 7) / 8 = 2 bytes, and 0 flags
        /// need 0 bytes.
        /// </summary>
        private static byte[] Bits(int Count) => new byte[(Count + 7) / 8];

        private static string[][] EmptyTrackerIds(int Count)
        {
            var Result = new string[Count][];
            for (var Target = 0; Target < Result.Length; Target++)
                Result[Target] = Array.Empty<string>();
            return Result;
        }

        private static object[] EncodeTrackerIds(string[][] Values)
        {
            var Result = new object[Values.Length];
            for (var Index = 0; Index < Values.Length; Index++) Result[Index] = Values[Index];
            return Result;
        }

        /// <summary>
        /// Returns null when the identities are valid, otherwise a failure message. Valid means at
        /// most 1023 entries, none at revision 0, each exactly 32 lowercase hex characters,
        /// strictly ascending in ordinal order, and not already owned. Owners is shared across
        /// targets, so a repeated ID in another target is caught. IDs are added to it as they pass,
        /// even if a later entry fails.
        /// </summary>
        internal static string TrackerIdentityFailure(string[] Ids, int Revision, HashSet<string> Owners)
        {
            if (Ids == null || Revision == 0 && Ids.Length != 0 || Ids.Length > 1023)
                return "Hooked tracker identities have an invalid revision or count.";
            string Previous = null;
            foreach (var Id in Ids)
            {
                // The strict ordinal ordering also rules out duplicates, and it is what makes the
                // BinarySearch in TrackerMaterialized valid.
                if (Id == null || Id.Length != 32 || Previous != null &&
                    string.CompareOrdinal(Previous, Id) >= 0)
                    return "Hooked tracker identities are missing, duplicate, or unordered.";
                foreach (var C in Id)
                    if ((C < '0' || C > '9') && (C < 'a' || C > 'f'))
                        return "Hooked tracker identity is not a canonical Hash128.";
                if (!Owners.Add(Id))
                    return "Hooked tracker identity has multiple target owners.";
                Previous = Id;
            }
            return null;
        }

        private static bool SameTrackerIds(string[] Left, string[] Right)
        {
            if (Left.Length != Right.Length) return false;
            for (var Index = 0; Index < Left.Length; Index++)
                if (Left[Index] != Right[Index]) return false;
            return true;
        }

        private void RetireSavedHistory(string[] Ids)
        {
            if (Run.Ingress.SavedSpawnHistories is not { } Saved) return;
            foreach (var Id in Ids) Saved.Remove(Hash128.Parse(Id));
        }

        /// <summary>
        /// A tracker that has appeared for the committed revision of its target no longer needs its
        /// saved spawn history, so that entry is dropped. Trackers from other revisions or unknown
        /// IDs leave the history in place.
        /// </summary>
        internal void TrackerMaterialized(Peak.SpawnedItemTracker Tracker)
        {
            if (Current == null || !TryGetSourceLifetime(Tracker.transform, out var Target, out var Revision))
                return;
            var Record = Current.Records[RecordIndex(Target.Occurrence.RequestIndex)];
            if (Record?.Committed[Target.TargetIndex] == Revision &&
                Array.BinarySearch(Record.TrackerIds[Target.TargetIndex],
                    Tracker.SpawnerId.ToString(), StringComparer.Ordinal) >= 0)
                Run.Ingress.SavedSpawnHistories?.Remove(Tracker.SpawnerId);
        }

        /// <summary>
        /// Copies saved spawn histories of trackers that never appeared back into Progress. An
        /// existing entry with the same spawner ID is replaced, and a new one is appended
        /// otherwise. The index of existing entries is built lazily, on the first ID that has a
        /// saved history.
        /// </summary>
        internal void CarryUnmaterializedHistories(ref Peak.Quicksave.RunProgress Progress)
        {
            if (Current == null || Run.Ingress.SavedSpawnHistories is not { } Saved)
                return;
            Dictionary<Hash128, int> Indices = null;
            foreach (var Record in Current.Records)
                if (Record != null)
                    foreach (var Ids in Record.TrackerIds)
                        foreach (var Text in Ids)
                        {
                            var Id = Hash128.Parse(Text);
                            if (!Saved.TryGetValue(Id, out var Spawned)) continue;
                            Indices ??= new(Progress.spawnHistory.Count);
                            // The index is filled from the existing list only while it is empty.
                            // Every append then adds its own entry, so the index stays in line
                            // with the list.
                            if (Indices.Count == 0)
                                for (var Index = 0; Index < Progress.spawnHistory.Count; Index++)
                                    Indices.Add(Progress.spawnHistory[Index].spawnerId, Index);
                            var History = new Peak.Quicksave.RunProgress.SpawnHistory
                            {
                                spawnerId = Id,
                                spawnedItems = Spawned.ToArray(),
                            };
                            if (Indices.TryGetValue(Id, out var Index2))
                                Progress.spawnHistory[Index2] = History;
                            else
                            {
                                Indices.Add(Id, Progress.spawnHistory.Count);
                                Progress.spawnHistory.Add(History);
                            }
                        }
            // The cached lookup is cleared whenever the index was created, because spawnHistory
            // may have been edited directly.
            if (Indices != null) Progress._spawnHistoryLookup = null;
        }

        /// <summary>
        /// Forgets a departed actor's acknowledgement and per-output registrations. The master
        /// client also removes that actor's ack room property, with the current attestation as the
        /// expected value, so only the value read here is removed.
        /// </summary>
        internal void PlayerLeft(int Actor)
        {
            ActorAcknowledgements.Remove(Actor);
            foreach (var Output in Outputs.Values)
            {
                Output.ReplayedRegistrations.Remove(Actor);
                Output.MobActors.Remove(Actor);
            }
            if (Room != null && PhotonNetwork.IsMasterClient &&
                Room.CustomProperties[AckKey(Actor)] is object[] Attestation &&
                Header(Attestation, AckProtocol) && !Room.SetCustomProperties(
                    new Hashtable { [AckKey(Actor)] = null }, new Hashtable { [AckKey(Actor)] = Attestation }))
                throw new InvalidOperationException("Hooked departed-actor acknowledgement cleanup was rejected.");
        }

        /// <summary>
        /// Reads bit Index % 8 of byte Index / 8: for example, Index 10 reads mask 4 in byte 1.
        /// </summary>
        private static bool Get(byte[] Values, int Index) => (Values[Index / 8] & (1 << (Index % 8))) != 0;

        private static void Set(byte[] Values, int Index, bool Value)
        {
            if (Value)
                Values[Index / 8] |= (byte)(1 << (Index % 8));
            else
                Values[Index / 8] &= (byte)~(1 << (Index % 8));
        }

        /// <summary>
        /// A bitset is valid when its length fits Count exactly and the unused high bits of the
        /// last byte are zero. For example, with Count 10 the array has 2 bytes and the last byte
        /// shifted right by 2 must be 0.
        /// </summary>
        private static bool ValidBits(byte[] Values, int Count) =>
            Values.Length == (Count + 7) / 8 && (Count % 8 == 0 || Values[^1] >> Count % 8 == 0);

        // Canonical: "105/002".
        private static string Suffix(GeneratedBatchKey Key) =>
            Key.RequestIndex.ToString("D3", System.Globalization.CultureInfo.InvariantCulture) + "/" +
                Key.TargetIndex.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Together with RpcKey, this gives each target two room properties that share one suffix,
        /// so both can be set, checked or removed as a pair.
        /// </summary>
        private static string TargetKey(GeneratedBatchKey Key) =>
            "af.jalletix.library/state/hooked-prop-generation-target/" + Suffix(Key);

        private static string RpcKey(GeneratedBatchKey Key) =>
            "af.jalletix.library/state/hooked-prop-generation-rpc/" + Suffix(Key);

        private static string AckKey(int Actor) =>
            "af.jalletix.library/state/hooked-prop-generation-target-ack/" +
                Actor.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Per-request view of authored zones, built once from one occurrence. It holds the action
        /// totals, the observation flags and compact index maps for the native source targets and
        /// prop interaction targets that the zones actually reference.
        /// </summary>
        private sealed class Declaration
        {
            internal Declaration(FeatureOccurrence Occurrence, BiomeAuthoringContract Authoring,
                GeneratedPropAssetCatalog Catalog, EffectZoneAuthoringContract[] Zones,
                ResolvedEffectZone[][] ResolvedZones, IReadOnlyList<FogZoneAuthoringContract> FogZones)
            {
                this.Occurrence = Occurrence;
                this.Authoring = Authoring;
                this.Catalog = Catalog;
                this.Zones = Zones;
                this.ResolvedZones = ResolvedZones;
                this.FogZones = FogZones;
                for (var Zone = 0; Zone < Zones.Length; Zone++)
                {
                    ActionCount += Zones[Zone].PropTriggers.Count;
                    FogActionCount += Zones[Zone].FogTriggers.Count;
                    NativeSourceActionCount += Zones[Zone].NativeSourceTriggers.Count;
                    ActorSourceActionCount += Zones[Zone].ActorSourceActionCount;
                    InteractionActionCount += Zones[Zone].InteractionTriggers.Count;
                    // Dictionary.Add throws if the same zone contract appears twice, so each zone
                    // has exactly one index.
                    ZoneIndices.Add(Zones[Zone], Zone);
                }
                Observed = new bool[Zones.Length];
                FogObserved = new bool[Zones.Length];
                // The observation arrays stay empty when no trigger of that kind exists, so they
                // are allocated only when needed.
                NativeSourceObserved = NativeSourceActionCount == 0 ? Array.Empty<bool>() : new bool[Zones.Length];
                var ReferencedSources = new HashSet<int>();
                foreach (var Zone in Zones)
                    foreach (var Trigger in Zone.NativeSourceTriggers)
                        ReferencedSources.Add(Trigger.TargetIndex);
                // Only source targets named by some trigger are kept, in authoring order, and
                // NativeSourceIndices maps each authored TargetIndex to its compact position.
                SourceTargets = ReferencedSources.Count == 0
                    ? Array.Empty<BiomeAuthoringContract.SourceActivationTarget>()
                    : Authoring.SourceActivationTargets
                        .Where(Source => ReferencedSources.Contains(Source.TargetIndex)).ToArray();
                for (var Source = 0; Source < SourceTargets.Length; Source++)
                    NativeSourceIndices.Add(SourceTargets[Source].TargetIndex, Source);
                InteractionObserved = InteractionActionCount == 0 ? Array.Empty<bool>() : new bool[Zones.Length];
                var ReferencedProps = new HashSet<int>();
                foreach (var Zone in Zones)
                    foreach (var Trigger in Zone.InteractionTriggers)
                        ReferencedProps.Add(Trigger.TargetIndex);
                // Prop targets are also compacted in authoring order. For example, if triggers
                // reference contracts 4 and 1, PropTargets is [contract 1, contract 4] and
                // PropIndices maps them to 0 and 1.
                PropTargets = new PropInteractionContract[ReferencedProps.Count];
                var Next = 0;
                for (var Index = 0; Index < Authoring.PropInteractionContracts.Count; Index++)
                    if (ReferencedProps.Contains(Index))
                    {
                        var Contract = Authoring.PropInteractionContracts[Index];
                        PropTargets[Next] = Contract;
                        PropIndices.Add(Contract, Next++);
                    }
            }

            internal Dictionary<EffectZoneAuthoringContract, int> ZoneIndices { get; } = new();
            internal Dictionary<PropInteractionContract, int> PropIndices { get; } = new();
            internal Dictionary<int, int> NativeSourceIndices { get; } = new();
            internal FeatureOccurrence Occurrence { get; }
            internal BiomeAuthoringContract Authoring { get; }
            internal GeneratedPropAssetCatalog Catalog { get; }
            internal EffectZoneAuthoringContract[] Zones { get; }
            internal ResolvedEffectZone[][] ResolvedZones { get; }
            internal IReadOnlyList<FogZoneAuthoringContract> FogZones { get; }

            /// <summary>
            /// 0 when the authoring has no flows. Otherwise it is one publication plus one per
            /// hooked target when flows are generated: for example, 3 targets with generated flows
            /// give 4, and fixed flows alone give 1.
            /// </summary>
            internal int FlowPublicationCount =>
                !Authoring.HasFixedFlows && !Authoring.HasGeneratedFlows
                    ? 0
                    : 1 + (Authoring.HasGeneratedFlows ? Occurrence.HookedTargets.Length : 0);

            internal int ActionCount { get; }
            internal int FogActionCount { get; }
            internal int NativeSourceActionCount { get; }
            internal int ActorSourceActionCount { get; }
            internal int InteractionActionCount { get; }
            internal PropInteractionContract[] PropTargets { get; }
            internal BiomeAuthoringContract.SourceActivationTarget[] SourceTargets { get; }
            internal bool[] Observed { get; }
            internal bool ObservedInitialized { get; set; }
            internal bool[] FogObserved { get; }
            internal bool FogObservedInitialized { get; set; }
            internal bool[] NativeSourceObserved { get; }
            internal bool NativeSourceObservedInitialized { get; set; }
            internal bool[] InteractionObserved { get; }
            internal bool InteractionObservedInitialized { get; set; }
        }
    }
}
