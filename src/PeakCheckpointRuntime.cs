/*
 * Binds the Scout Statues that stand on Peak bridge slots of a map run to checkpoint records and
 * changes how those statues behave through Harmony patches. Configure builds one record per slot
 * that has a bridge target, indexed both by slot position and by statue. Lookups succeed only
 * while the owning run is the current map run with a published layout. Each statue patch first
 * resolves its statue through TryGetCurrent and keeps the game's own behaviour when no checkpoint
 * matches. For Scouts Honor checkpoints, the native FX routine is wrapped so that its completion
 * is published from the master client, and the native master-only reward gate is replaced with a
 * check that skips the reward for those checkpoints.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class PeakCheckpointRuntime
{
    /// <summary>
    /// Passed by name to PhotonView.RPC in RecoverAuthority, so it has to match the method the
    /// insert-amulet patch intercepts.
    /// </summary>
    private const string InsertAmuletRpc = nameof(ScoutStatue.RPC_InsertAmulet);
    /// <summary>
    /// Used both to recognise a held item by its amulet index and as the matching RPC_InsertAmulet
    /// argument, which the insert patch treats separately from the -1 and -2 arguments.
    /// </summary>
    private const int StrangeGemAmuletIndex = 99;

    /// <summary>
    /// Configure picks ScoutsHonor only when the next slot is a Nadir segment that requires Scouts
    /// Honor; every other bridge slot is Direct.
    /// </summary>
    internal enum PeakCheckpointMode : byte
    {
        Direct,
        ScoutsHonor
    }

    /// <summary>
    /// Per-slot record that ties a bridge target, its statue's PhotonView and its mode to the
    /// readiness and FX state that gate completion interaction.
    /// </summary>
    internal sealed class PeakCheckpoint
    {
        /// <summary>
        /// Counts wrapped Scouts Honor FX routines that are still running. It is raised when the
        /// routine is created and lowered in the wrapper's finally block.
        /// </summary>
        private int HonorFxInFlightCount;

        internal PeakCheckpoint(int Index, bool HasSuccessor, MapSlot.PeakBridgeTarget Target, PhotonView View,
            PeakCheckpointMode Mode)
        {
            this.Index = Index;
            this.HasSuccessor = HasSuccessor;
            // The checked addition throws OverflowException for Index int.MaxValue. -1 marks that
            // there is no successor.
            SuccessorIndex = HasSuccessor ? checked(Index + 1) : -1;
            this.Target = Target ?? throw new ArgumentNullException(nameof(Target));
            // The view must sit on the statue's own GameObject. Unity's bool conversion also
            // rejects a destroyed view.
            if (!View || View.gameObject != Target.Statue.gameObject)
                throw new InvalidOperationException("A Peak checkpoint Scout Statue has no owned PhotonView.");
            this.View = View;
            this.Mode = Mode;
        }

        internal int Index { get; }

        internal bool HasSuccessor { get; }

        internal int SuccessorIndex { get; }

        internal MapSlot.PeakBridgeTarget Target { get; }

        internal ScoutStatue Statue => Target.Statue;

        internal PhotonView View { get; }

        internal PeakCheckpointMode Mode { get; }

        /// <summary>
        /// Set only through MarkReady, which refuses Direct mode. Nothing here sets it back to
        /// false.
        /// </summary>
        internal bool Ready { get; private set; }

        internal int HonorFxInFlight => HonorFxInFlightCount;

        internal bool HonorCompletionProjected { get; private set; }

        /// <summary>
        /// True only when the FX object exists and is itself active. A parent that is inactive does
        /// not make this false.
        /// </summary>
        internal bool HonorFxVisualComplete => Statue.scoutsHonorActivateFX &&
                                               Statue.scoutsHonorActivateFX.activeSelf;

        /// <summary>
        /// Direct checkpoints can always be completed. Scouts Honor ones need readiness, no FX
        /// routine running, and completion already projected.
        /// </summary>
        internal bool CompletionInteractionReady => Mode == PeakCheckpointMode.Direct ||
                                                    (Ready && HonorFxInFlightCount == 0 && HonorCompletionProjected);

        internal void BeginHonorFx()
        {
            HonorFxInFlightCount = checked(HonorFxInFlightCount + 1);
        }

        internal void EndHonorFx()
        {
            // Rejects a call with no matching BeginHonorFx, so the count never goes below zero.
            if (HonorFxInFlightCount <= 0)
                throw new InvalidOperationException("A Peak checkpoint completed an unowned Scouts Honor FX routine.");
            --HonorFxInFlightCount;
        }

        /// <summary>
        /// Builds a bitmask in which each value must lie in 0..3 and appear once. Example:
        /// {2,0,3,1} gives masks 4, 5, 13 and 15, which returns true. {0,0,1,2} returns false at
        /// the second 0, and {0,1,2,5} returns false at 5.
        /// </summary>
        internal bool HasFourDistinctAmulets()
        {
            int[] Amulets = RequireAmulets();
            int Mask = 0;
            foreach (int Amulet in Amulets)
            {
                if (Amulet < 0 || Amulet > 3 || (Mask & (1 << Amulet)) != 0) return false;
                Mask |= 1 << Amulet;
            }

            return Mask == 15;
        }

        /// <summary>
        /// Can be called more than once. The amulet fill and MarkReady happen only the first time,
        /// and the -2 insert is replayed whenever the FX object is not active.
        /// </summary>
        internal void ApplyHonorCompletion()
        {
            if (Mode != PeakCheckpointMode.ScoutsHonor)
                throw new InvalidOperationException("A direct Peak checkpoint received Scouts Honor completion.");
            if (!Ready)
            {
                int[] Amulets = RequireAmulets();
                // Writes 0,1,2,3 into the statue's array, so that HasFourDistinctAmulets passes
                // afterwards.
                for (int Position = 0; Position < Amulets.Length; ++Position) Amulets[Position] = Position;
                MarkReady();
                Statue.OnAmuletsChanged();
            }

            // Calls the RPC method directly on this client instead of sending it over the network.
            // The insert patch lets -2 through for Scouts Honor checkpoints.
            if (!HonorFxVisualComplete) Statue.RPC_InsertAmulet(-2);
            HonorCompletionProjected = true;
        }

        /// <summary>
        /// Mirrors the ledger into the statue's slots. Positions below Ledger.Count take the
        /// ledger's canonical types and the rest get -1. Example: with Count 2, slots 0 and 1 come
        /// from the ledger and slots 2 and 3 become -1.
        /// </summary>
        internal void ApplyBestowProjection(PeakBestowLedger Ledger)
        {
            if (Ledger.CheckpointIndex != Index)
                throw new InvalidOperationException("A Peak bestow ledger targeted another checkpoint.");
            int[] Amulets = RequireAmulets();
            bool Changed = false;
            for (int Position = 0; Position < Amulets.Length; ++Position)
            {
                int ExpectedType = Position < Ledger.Count ? Ledger.CanonicalTypeAt(Position) : -1;
                if (Amulets[Position] == ExpectedType) continue;
                Amulets[Position] = ExpectedType;
                Changed = true;
            }

            // A full ledger marks the checkpoint ready. Because MarkReady throws for Direct mode,
            // a four-entry ledger for a Direct checkpoint fails here.
            if (Ledger.Count == 4) MarkReady();
            // The statue is notified only when a slot value actually changed.
            if (Changed) Statue.OnAmuletsChanged();
        }

        /// <summary>
        /// Returns the array the statue's field refers to, so writes through it change the statue's
        /// state directly.
        /// </summary>
        private int[] RequireAmulets()
        {
            int[]? Amulets = Statue.hasAmulets;
            if (Amulets is not { Length: 4 })
                throw new InvalidOperationException(
                    "A Peak checkpoint Scout Statue lost its canonical amulet state.");
            return Amulets;
        }

        private void MarkReady()
        {
            if (Mode != PeakCheckpointMode.ScoutsHonor)
                throw new InvalidOperationException("A direct Peak checkpoint cannot accept Scouts Honor readiness.");
            Ready = true;
        }
    }

    /// <summary>
    /// The run this runtime belongs to. Every lookup checks that it is still Map.CurrentRun.
    /// </summary>
    private readonly MapRun Owner;
    private NativeCampfireCheckpoint? NativeCampfire;
    /// <summary>
    /// Maps a statue to its checkpoint for the patches, which only receive the statue instance.
    /// </summary>
    private readonly Dictionary<ScoutStatue, PeakCheckpoint> CheckpointIndex = new();
    /// <summary>
    /// Indexed by slot position. An entry is null for slots without a bridge target and for slots
    /// removed by RetireSlot.
    /// </summary>
    private PeakCheckpoint?[] Checkpoints = Array.Empty<PeakCheckpoint>();
    /// <summary>
    /// Runs parallel to Checkpoints and flags ScoutsHonor mode. RetireSlot does not clear it; only
    /// ReleaseState and Configure replace it.
    /// </summary>
    private bool[] HonorSlots = Array.Empty<bool>();

    internal PeakCheckpointRuntime(MapRun Owner)
    {
        this.Owner = Owner ?? throw new ArgumentNullException(nameof(Owner));
    }

    /// <summary>
    /// True only when no campfire, slot array or statue binding is held, which is the case before
    /// Configure and after ReleaseState.
    /// </summary>
    internal bool Unconfigured => NativeCampfire is null && Checkpoints.Length == 0 && CheckpointIndex.Count == 0;

    internal NativeCampfireCheckpoint? ConfiguredCampfire => NativeCampfire;

    /// <summary>
    /// An index outside the array counts as no honor requirement rather than throwing.
    /// </summary>
    internal bool HonorRequired(int Index)
    {
        return Index >= 0 && Index < HonorSlots.Length && HonorSlots[Index];
    }

    internal void ApplyHonorCompletion(int Index)
    {
        // TryGet also requires the current run and a published layout, so a stale or retired slot
        // throws here.
        if (!TryGet(Index, out PeakCheckpoint? Checkpoint) || !HonorRequired(Index))
            throw new InvalidOperationException("Scouts Honor completion targeted a non-honor checkpoint.");
        Checkpoint.ApplyHonorCompletion();
    }

    internal bool HasCheckpoint(int Index)
    {
        return Index >= 0 && Index < Checkpoints.Length && Checkpoints[Index] is not null;
    }

    /// <summary>
    /// When it succeeds, SuccessorIndex is always Index + 1, as set in the PeakCheckpoint
    /// constructor.
    /// </summary>
    internal bool TryGetSuccessorIndex(int Index, out int SuccessorIndex)
    {
        SuccessorIndex = -1;
        if (!HasCheckpoint(Index) || !Checkpoints[Index]!.HasSuccessor) return false;
        SuccessorIndex = Checkpoints[Index]!.SuccessorIndex;
        return true;
    }

    /// <summary>
    /// Resolves every slot that has a bridge target and checks its statue's PhotonView and four
    /// amulet slots. The new arrays are swapped in after the loop. Dictionary.Add throws for a
    /// statue that is already bound.
    /// </summary>
    internal void Configure(PreparedMap Prepared, NativeCampfireCheckpoint Campfire)
    {
        if (Campfire is null) throw new ArgumentNullException(nameof(Campfire));
        NativeCampfire = Campfire;
        MapSlot[] Slots = Prepared.Slots;
        PeakCheckpoint?[] Resolved = new PeakCheckpoint[Slots.Length];
        bool[] Honor = new bool[Slots.Length];
        for (int Index = 0; Index < Slots.Length; ++Index)
        {
            MapSlot Slot = Slots[Index];
            MapSlot.PeakBridgeTarget? Target = Slot.BridgeTarget;
            if (Target is null) continue;

            // The last slot never has a successor.
            bool HasSuccessor = Index + 1 < Slots.Length;
            // A slot with a Peak attachment must be followed directly by a Nadir segment, unless
            // it is the last slot.
            if (HasSuccessor && Slot.PeakAttachment && Slots[Index + 1].Source is not NadirLayoutSegmentSource)
                throw new InvalidOperationException(
                    "A full Peak checkpoint requires an immediate Nadir successor.");
            ScoutStatue Key = Target.Statue;
            PhotonView View = Key.GetComponent<PhotonView>() ??
                              throw new InvalidOperationException(
                                  "A Peak checkpoint Scout Statue has no PhotonView.");
            int[]? Amulets = Key.hasAmulets;
            if (Amulets is not { Length: 4 })
                throw new InvalidOperationException(
                    "A Peak checkpoint Scout Statue must own four canonical amulet slots.");
            // Example: slot 3 whose slot 4 is a Nadir source with NadirRequiresScoutsHonor set
            // becomes ScoutsHonor; the same slot followed by a Nadir that does not require it
            // becomes Direct.
            PeakCheckpointMode Mode = HasSuccessor && Slots[Index + 1].Source is NadirLayoutSegmentSource &&
                                      Slots[Index + 1].NadirRequiresScoutsHonor
                ? PeakCheckpointMode.ScoutsHonor
                : PeakCheckpointMode.Direct;
            PeakCheckpoint Checkpoint = new(Index, HasSuccessor, Target, View, Mode);
            Resolved[Index] = Checkpoint;
            Honor[Index] = Mode == PeakCheckpointMode.ScoutsHonor;
            CheckpointIndex.Add(Key, Checkpoint);
        }

        Checkpoints = Resolved;
        HonorSlots = Honor;
    }

    /// <summary>
    /// Turns on each bound statue, but only for the current run while it is publishing. Each statue
    /// must still match its slot's staged target and have a registered view; any mismatch throws.
    /// </summary>
    internal void EnableBridgeStatues()
    {
        if (!ReferenceEquals(Map.CurrentRun, Owner) || !Owner.Publishing)
            throw new InvalidOperationException(
                "Bridge Scout Statues can only activate for the current published map run.");
        foreach (PeakCheckpoint? Candidate in Checkpoints)
        {
            if (Candidate is null) continue;
            MapSlot Slot = Owner.Slots[Candidate.Index];
            MapSlot.PeakBridgeTarget Target = Candidate.Target;
            // The slot must be unreleased, its root must still exist, validation must give back
            // this exact statue, and the slot must still hold this target object.
            if (Slot.Released || !Target.Root ||
                !ReferenceEquals(NativeFixtures.ValidateBridgeStatue(Target.Root, false, false), Target.Statue) ||
                !ReferenceEquals(Slot.BridgeTarget, Target))
                throw new InvalidOperationException("A bound Peak Bridge Scout Statue lost its staged owner.");
            RequirePublishedView(Target.Statue, Candidate.View);
            Target.Statue.enabled = true;
        }
    }

    internal NativeCampfireCheckpoint RequireCampfire()
    {
        return NativeCampfire ??
               throw new InvalidOperationException("The active Peak checkpoint lost PEAK's Beach campfire contract.");
    }

    /// <summary>
    /// Unlike the index overload, this also checks that the slot still holds the same bridge
    /// target, so bindings whose slot was restaged are rejected.
    /// </summary>
    internal bool TryGet(ScoutStatue Statue, out PeakCheckpoint? Checkpoint)
    {
        Checkpoint = null;
        // Unity's bool check on Statue turns away a destroyed statue before the dictionary is
        // consulted.
        return ReferenceEquals(Map.CurrentRun, Owner) &&
               Owner.HasPublishedLayout &&
               Statue &&
               CheckpointIndex.TryGetValue(Statue, out Checkpoint) &&
               Checkpoint.Index >= 0 &&
               Checkpoint.Index < Owner.Slots.Length &&
               ReferenceEquals(Owner.Slots[Checkpoint.Index].BridgeTarget, Checkpoint.Target);
    }

    /// <summary>
    /// Succeeds for any live entry in Checkpoints while this run is current with a published
    /// layout. It does not compare bridge targets.
    /// </summary>
    internal bool TryGet(int Index, out PeakCheckpoint? Checkpoint)
    {
        Checkpoint = null;
        return ReferenceEquals(Map.CurrentRun, Owner) &&
               Owner.HasPublishedLayout &&
               Index >= 0 && Index < Checkpoints.Length && (Checkpoint = Checkpoints[Index]) is not null;
    }

    /// <summary>
    /// True only for the checkpoint of the slot the map is on, while the run is active. The slot
    /// and any successor must be unreleased, the bridge target unchanged, and the statue enabled
    /// and active in the hierarchy.
    /// </summary>
    internal bool IsCurrent(PeakCheckpoint Checkpoint)
    {
        return ReferenceEquals(Map.CurrentRun, Owner) &&
               Owner.Active &&
               Checkpoint.Index == Map.Index &&
               Checkpoint.Index >= 0 && Checkpoint.Index < Owner.Slots.Length &&
               !Owner.Slots[Checkpoint.Index].Released &&
               (!Checkpoint.HasSuccessor ||
                (Checkpoint.SuccessorIndex == Checkpoint.Index + 1 &&
                 Checkpoint.SuccessorIndex < Owner.Slots.Length &&
                 !Owner.Slots[Checkpoint.SuccessorIndex].Released)) &&
               ReferenceEquals(Owner.Slots[Checkpoint.Index].BridgeTarget, Checkpoint.Target) &&
               Checkpoint.Statue &&
               Checkpoint.Statue.enabled && Checkpoint.Statue.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Combines checkpoint state with the campfire's range check for this index. Every condition
    /// has to hold.
    /// </summary>
    internal bool AdmissionSatisfied(int Index)
    {
        return TryGet(Index, out PeakCheckpoint? Checkpoint) &&
               IsCurrent(Checkpoint) &&
               Checkpoint.CompletionInteractionReady &&
               Owner.Peak.Campfire.EveryoneInRange(Index);
    }

    /// <summary>
    /// On the master client, re-sends the -1 insert to all clients for a ready Scouts Honor
    /// checkpoint that has four distinct amulets, no FX routine running and no completion
    /// projected.
    /// </summary>
    internal void RecoverAuthority()
    {
        if (!PhotonNetwork.IsMasterClient ||
            !TryGet(Map.Index, out PeakCheckpoint? Checkpoint) ||
            Checkpoint.Mode != PeakCheckpointMode.ScoutsHonor ||
            !Checkpoint.Ready ||
            Checkpoint.HonorFxInFlight != 0 ||
            Checkpoint.HonorCompletionProjected ||
            !Checkpoint.HasFourDistinctAmulets()) return;

        RequirePublishedView(Checkpoint.Statue, Checkpoint.View)
            .RPC(InsertAmuletRpc, RpcTarget.All, -1);
    }

    /// <summary>
    /// Removes the statue binding and the slot entry. Out-of-range or already empty indexes are
    /// ignored.
    /// </summary>
    internal void RetireSlot(int Index)
    {
        if (Index < 0 || Index >= Checkpoints.Length ||
            Checkpoints[Index] is not { } Checkpoint) return;
        CheckpointIndex.Remove(Checkpoint.Statue);
        Checkpoints[Index] = null;
    }

    /// <summary>
    /// Drops every binding and the campfire, which returns the runtime to the Unconfigured state.
    /// </summary>
    internal void ReleaseState()
    {
        NativeCampfire = null;
        Checkpoints = Array.Empty<PeakCheckpoint>();
        HonorSlots = Array.Empty<bool>();
        CheckpointIndex.Clear();
    }

    /// <summary>
    /// Static entry point for the patches. It resolves through the current run's own runtime, not
    /// through any particular instance.
    /// </summary>
    private static bool TryGetCurrent(ScoutStatue Statue, out PeakCheckpointRuntime? Runtime,
        out PeakCheckpoint? Checkpoint)
    {
        Runtime = null;
        Checkpoint = null;
        MapRun? Run = Map.CurrentRun;
        if (Run is null || !Run.Peak.Checkpoints.TryGet(Statue, out Checkpoint)) return false;
        Runtime = Run.Peak.Checkpoints;
        return true;
    }

    /// <summary>
    /// The view must belong to the statue's GameObject, have a positive ViewID, and be the instance
    /// PhotonNetwork has registered for that ID.
    /// </summary>
    private static PhotonView RequirePublishedView(ScoutStatue Statue, PhotonView View)
    {
        if (!Statue || !View || View.gameObject != Statue.gameObject || View.ViewID <= 0 ||
            !ReferenceEquals(PhotonNetwork.GetPhotonView(View.ViewID), View))
            throw new InvalidOperationException(
                "A bound Peak checkpoint Scout Statue has no published PhotonView.");
        return View;
    }

    /// <summary>
    /// True when the interactor holds a live item whose AmuletBase index is StrangeGemAmuletIndex,
    /// at a current Scouts Honor checkpoint that is not ready yet.
    /// </summary>
    private bool CanReturnStrangeGem(PeakCheckpoint Checkpoint, Character Interactor)
    {
        return IsCurrent(Checkpoint) &&
               Checkpoint.Mode == PeakCheckpointMode.ScoutsHonor &&
               !Checkpoint.Ready &&
               Interactor &&
               Interactor.data.currentItem is { } Item && Item && Item.TryGetComponent(out AmuletBase Amulet) &&
               Amulet.amuletIndex == StrangeGemAmuletIndex;
    }

    /// <summary>
    /// Yields the native routine's steps unchanged. The finally block runs when the routine ends
    /// normally, throws, or when this iterator is disposed. Completion handling follows only a
    /// normal end.
    /// </summary>
    private IEnumerator FollowScoutsHonorCompletion(PeakCheckpoint Checkpoint, IEnumerator Routine)
    {
        bool Completed = false;
        try
        {
            while (Routine.MoveNext()) yield return Routine.Current;
            Completed = true;
        }
        finally
        {
            try
            {
                // The nested try makes sure EndHonorFx runs even if disposing the inner routine
                // throws.
                if (Routine is IDisposable Disposable) Disposable.Dispose();
            }
            finally
            {
                Checkpoint.EndHonorFx();
            }
        }

        if (Completed) OnScoutsHonorFxCompleted(Checkpoint);
    }

    /// <summary>
    /// Master client only, and skipped once completion is projected. If the run or slot moved on,
    /// it returns quietly. Any exception, including a failed publish, aborts lazy generation for
    /// this checkpoint's index.
    /// </summary>
    private void OnScoutsHonorFxCompleted(PeakCheckpoint Checkpoint)
    {
        if (!PhotonNetwork.IsMasterClient || Checkpoint.HonorCompletionProjected) return;
        try
        {
            // Throwing inside the try sends this case to the abort handler instead of to the
            // caller.
            if (!Checkpoint.Ready || !Checkpoint.HasFourDistinctAmulets())
                throw new InvalidOperationException(
                    "Scouts Honor FX completed before the fourth accepted submission.");
            if (!ReferenceEquals(Map.CurrentRun, Owner) || !Owner.Active || Checkpoint.Index < 0 ||
                Checkpoint.Index >= Owner.Slots.Length || Owner.Slots[Checkpoint.Index].Released ||
                !ReferenceEquals(Owner.Slots[Checkpoint.Index].BridgeTarget, Checkpoint.Target)) return;
            if (!Owner.Peak.PublishHonorCompletion(Checkpoint.Index))
                throw new InvalidOperationException("Scouts Honor completion could not be published.");
        }
        catch (Exception Error)
        {
            LazySlotGenerator.AbortLazyGeneration(Checkpoint.Index,
                "Scouts Honor presentation completion failed", Error);
        }
    }

    /// <summary>
    /// The native reward runs on the master client only, for statues that are not current
    /// checkpoints, and for direct checkpoints.
    /// </summary>
    private static bool ShouldRunNativeScoutsHonorReward(ScoutStatue Statue)
    {
        // Called from the patched iterator in place of the IsMasterClient getter, with the
        // iterator's own statue as the argument.
        return PhotonNetwork.IsMasterClient &&
               (!TryGetCurrent(Statue, out _, out PeakCheckpoint? Checkpoint) ||
                Checkpoint!.Mode != PeakCheckpointMode.ScoutsHonor);
    }

    /// <summary>
    /// Resolved when the type is first initialised. A missing method throws at that point, so the
    /// patches that depend on it fail early.
    /// </summary>
    private static readonly MethodInfo ScoutsHonorRoutineMethod = AccessTools.DeclaredMethod(typeof(ScoutStatue),
                                                                      nameof(ScoutStatue.
                                                                          ActivateScoutsHonorFXRoutine),
                                                                      Type.EmptyTypes) ??
                                                                  throw new MissingMethodException(
                                                                      typeof(ScoutStatue).FullName,
                                                                      nameof(ScoutStatue.
                                                                          ActivateScoutsHonorFXRoutine));

    /// <summary>
    /// Gets the MoveNext of the enumerator class that stands behind the FX iterator method. This is
    /// the method the transpiler rewrites.
    /// </summary>
    private static readonly MethodInfo ScoutsHonorMoveNextMethod =
        AccessTools.EnumeratorMoveNext(ScoutsHonorRoutineMethod) ??
        throw new MissingMethodException("Peak.ScoutStatue Scouts Honor iterator was not found.");

    /// <summary>
    /// For current checkpoints, the native gem spawn runs only when the reward keeps the statue gem
    /// at that index. Other statues are not changed.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.SpawnGem_Master))]
    private static class BridgeStatueGemGenerationPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance)
        {
            return !TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime, out PeakCheckpoint? Checkpoint) ||
                   Runtime!.Owner.Peak.Reward.RetainsStatueGem(Checkpoint!.Index);
        }
    }

    /// <summary>
    /// Filters inserts on bound statues. Direct blocks all of them. For Scouts Honor, the gem index
    /// passes only before readiness, -2 always passes, and other values except -1 are dropped.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.RPC_InsertAmulet), typeof(int))]
    private static class BridgeStatueInsertAmuletPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance, int __0)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime, out PeakCheckpoint? Checkpoint))
                return true;
            if (Checkpoint!.Mode == PeakCheckpointMode.Direct) return false;
            if (__0 == StrangeGemAmuletIndex) return !Checkpoint.Ready && Runtime!.IsCurrent(Checkpoint);
            if (__0 == -2) return true;
            if (__0 != -1) return false;
            if (Checkpoint.HonorFxInFlight != 0 || Checkpoint.HonorCompletionProjected) return false;
            // Other clients accept -1 once no FX routine is running and completion is not
            // projected. The master also checks that the checkpoint is current, ready and has four
            // distinct amulets.
            return !PhotonNetwork.IsMasterClient ||
                   (Runtime!.IsCurrent(Checkpoint) && Checkpoint.Ready && Checkpoint.HasFourDistinctAmulets());
        }
    }

    /// <summary>
    /// Wraps the FX routine of Scouts Honor checkpoints. The in-flight count rises here, when the
    /// routine is created, not when it first runs.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.ActivateScoutsHonorFXRoutine))]
    private static class ScoutsHonorGenerationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ScoutStatue __instance, ref IEnumerator __result)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime,
                    out PeakCheckpoint? Checkpoint) ||
                Checkpoint!.Mode != PeakCheckpointMode.ScoutsHonor) return;
            if (__result is null)
                throw new InvalidOperationException(
                    "Peak.ScoutStatue returned no Scouts Honor generation routine.");
            Checkpoint.BeginHonorFx();
            __result = Runtime!.FollowScoutsHonorCompletion(Checkpoint, __result);
        }
    }

    /// <summary>
    /// Rewrites the FX iterator so that its single IsMasterClient branch calls
    /// ShouldRunNativeScoutsHonorReward with the iterator's statue instead.
    /// </summary>
    [HarmonyPatch]
    private static class ScoutsHonorRewardReplacementPatch
    {
        private static MethodBase TargetMethod()
        {
            return ScoutsHonorMoveNextMethod;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            List<CodeInstruction> Code = new(Instructions);
            Type OwnerType = ScoutsHonorMoveNextMethod.DeclaringType ??
                             throw new MissingMemberException(
                                 "Peak.ScoutStatue Scouts Honor iterator type is unavailable.");
            FieldInfo? OwnerField = AccessTools.DeclaredField(OwnerType, "<>4__this");
            if (OwnerField is null || OwnerField.FieldType != typeof(ScoutStatue))
                throw new MissingFieldException(OwnerType.FullName, "<>4__this");
            MethodInfo IsMasterClient = AccessTools.PropertyGetter(typeof(PhotonNetwork), "IsMasterClient") ??
                                        throw new MissingMethodException(typeof(PhotonNetwork).FullName,
                                            "IsMasterClient.get");
            MethodInfo Replacement =
                new Func<ScoutStatue, bool>(ShouldRunNativeScoutsHonorReward).Method;
            int GateIndex = -1;
            // The loop stops one instruction early, because each match needs a following
            // instruction to check as the branch.
            for (int Index = 0; Index + 1 < Code.Count; ++Index)
                if (Code[Index].Calls(IsMasterClient))
                {
                    // A second IsMasterClient call makes the gate ambiguous and stops the patch.
                    if (GateIndex >= 0)
                        throw new AmbiguousMatchException(
                            "Scouts Honor's final master reward gate was ambiguous.");
                    if (Code[Index + 1].opcode != OpCodes.Brfalse &&
                        Code[Index + 1].opcode != OpCodes.Brfalse_S)
                        throw new MissingMethodException(
                            "Scouts Honor's final master reward branch was not found.");
                    GateIndex = Index;
                }

            if (GateIndex < 0)
                throw new MissingMethodException("Scouts Honor's final master reward gate was not found.");
            // Jumps and exception blocks that started at the old getter call are moved onto the
            // new first instruction, so control still reaches the gate through the added loads.
            CodeInstruction ReceiverLoad = new(OpCodes.Ldarg_0);
            ReceiverLoad.labels.AddRange(Code[GateIndex].labels);
            Code[GateIndex].labels.Clear();
            ReceiverLoad.blocks.AddRange(Code[GateIndex].blocks);
            Code[GateIndex].blocks.Clear();
            Code.InsertRange(GateIndex, new[]
            {
                ReceiverLoad,
                new CodeInstruction(OpCodes.Ldfld,
                    OwnerField)
            });
            // After two instructions are inserted, the original getter call sits at GateIndex + 2.
            // It is changed into a call to the replacement, which takes the statue the added loads
            // just pushed.
            Code[GateIndex + 2].opcode = OpCodes.Call;
            Code[GateIndex + 2].operand = Replacement;
            return Code;
        }
    }

    /// <summary>
    /// For current checkpoints, interactable means that a gem return, a bestow or a reward use is
    /// available. A bound statue that is not current is never interactable.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.IsConstantlyInteractable))]
    private static class PeakCheckpointInteractiblePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance, Character interactor, ref bool __result)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime, out PeakCheckpoint? Checkpoint))
                return true;
            if (!Runtime!.IsCurrent(Checkpoint!))
            {
                __result = false;
                return false;
            }

            __result = Runtime.CanReturnStrangeGem(Checkpoint, interactor) ||
                       Runtime.Owner.Peak.Bestow.CanBestowPeakAmulet(Checkpoint, interactor) ||
                       Runtime.Owner.Peak.Reward.CanUse(Checkpoint.Index);
            return false;
        }
    }

    /// <summary>
    /// Routes a finished cast. A gem return falls through to the native insert, a bestow takes
    /// precedence over a reward, and the native handler is skipped otherwise.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.Interact_CastFinished))]
    private static class PeakCheckpointInteractionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance, Character interactor)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime, out PeakCheckpoint? Checkpoint))
                return true;
            if (!Runtime!.IsCurrent(Checkpoint!)) return false;
            if (Runtime.CanReturnStrangeGem(Checkpoint, interactor)) return true;
            if (Runtime.Owner.Peak.Bestow.CanBestowPeakAmulet(Checkpoint, interactor))
                Runtime.Owner.Peak.Bestow.RequestPeakBestow(Checkpoint, interactor);
            else if (Runtime.Owner.Peak.Reward.CanUse(Checkpoint.Index))
                Runtime.Owner.Peak.Reward.Interact(Checkpoint.Index, interactor);
            return false;
        }
    }

    /// <summary>
    /// Keeps the native text while the local character can return a gem or bestow. Reward text
    /// appears only when the reward can be used.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.GetInteractionText))]
    private static class PeakCheckpointInteractionTextPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance, ref string __result)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime,
                    out PeakCheckpoint? Checkpoint) || !Runtime!.IsCurrent(Checkpoint!)) return true;
            Character? Local = Character.localCharacter;
            if (Local && (Runtime.CanReturnStrangeGem(Checkpoint, Local) ||
                          Runtime.Owner.Peak.Bestow.CanBestowPeakAmulet(Checkpoint, Local))) return true;
            if (!Runtime.Owner.Peak.Reward.CanUse(Checkpoint.Index)) return true;
            __result = Runtime.Owner.Peak.Reward.InteractionText(Checkpoint.Index);
            return false;
        }
    }

    /// <summary>
    /// Uses the same rule as the interaction text, but for the displayed name.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.GetName))]
    private static class PeakCheckpointNamePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance, ref string __result)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime,
                    out PeakCheckpoint? Checkpoint) || !Runtime!.IsCurrent(Checkpoint!)) return true;
            Character? Local = Character.localCharacter;
            if (Local && (Runtime.CanReturnStrangeGem(Checkpoint, Local) ||
                          Runtime.Owner.Peak.Bestow.CanBestowPeakAmulet(Checkpoint, Local))) return true;
            if (!Runtime.Owner.Peak.Reward.CanUse(Checkpoint.Index)) return true;
            __result = Runtime.Owner.Peak.Reward.Name(Checkpoint.Index);
            return false;
        }
    }

    /// <summary>
    /// Native timing applies to gem returns and bestows. Reward timing is used only when the reward
    /// can be used for this interactor.
    /// </summary>
    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.GetInteractTime))]
    private static class PeakCheckpointInteractTimePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScoutStatue __instance, Character interactor, ref float __result)
        {
            if (!TryGetCurrent(__instance, out PeakCheckpointRuntime? Runtime,
                    out PeakCheckpoint? Checkpoint) ||
                !Runtime!.IsCurrent(Checkpoint!) ||
                Runtime.CanReturnStrangeGem(Checkpoint, interactor) ||
                Runtime.Owner.Peak.Bestow.CanBestowPeakAmulet(Checkpoint, interactor)) return true;
            if (!Runtime.Owner.Peak.Reward.CanUse(Checkpoint.Index)) return true;
            __result = Runtime.Owner.Peak.Reward.InteractTime(Checkpoint.Index, interactor);
            return false;
        }
    }
}

/// <summary>
/// Stores two per-slot byte arrays of equal length as given, without copying them.
/// </summary>
internal readonly struct PeakQuicksaveState
{
    internal PeakQuicksaveState(byte[] States, byte[] Outputs)
    {
        // A null array throws here through the Length access, before any length comparison.
        if (States.Length != Outputs.Length)
            throw new ArgumentException("Peak quicksave arrays do not match.");
        this.States = States;
        this.Outputs = Outputs;
    }

    internal byte[] States { get; }

    internal byte[] Outputs { get; }

    /// <summary>
    /// Both arrays start zero-filled. A negative SlotCount throws OverflowException when the arrays
    /// are allocated.
    /// </summary>
    internal static PeakQuicksaveState Empty(int SlotCount)
    {
        return new PeakQuicksaveState(new byte[SlotCount], new byte[SlotCount]);
    }
}
