/*
 * Keeps the transition state of a map run and patches MapHandler.GoToSegment with Harmony so that
 * segment changes follow the run's slot layout. The GoToSegment transpiler swaps the native
 * forward-only guard for CanTransition and passes the transition coroutine through
 * WrapTransitionGeneration before it starts. The transpiler on that coroutine's MoveNext replaces
 * tracked-view clearing, terminal-role guards, the outgoing deactivation and the two
 * current-segment activations with helpers in this class and in other classes.
 * ActivateTransitionSegment then ties each activation to campfire binding, light projection and
 * occurrence commit, and ActivatedPresentationIndex carries state between
 * SelectCurrentLightProjection and ResetState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace JALLETIX.Library;

internal sealed class MapTransitionCoordinator
{
    /// <summary>
    /// Keyed by segment, so each segment holds at most one queued jump; QueuedJump.Merge is the
    /// means of folding further requests for that segment into it.
    /// </summary>
    internal SortedDictionary<Segment, QueuedJump> PendingJumps { get; } = [];
    /// <summary>
    /// A SortedDictionary, so enumeration visits queued transitions in ascending key order.
    /// </summary>
    internal SortedDictionary<int, QueuedTransition> QueuedTransitions { get; } = [];
    internal int RequestedDirectAdvance { get; set; } = -1;
    /// <summary>
    /// Index whose presentation SelectCurrentLightProjection last published; it stays -1 until
    /// then, so the first ready activation of any valid index publishes.
    /// </summary>
    private int ActivatedPresentationIndex = -1;
    internal TransitionLease Lease { get; set; }
    internal bool RunFinished { get; set; }
    internal bool RunFinishRequested { get; set; }
    internal bool ReplayingJump { get; set; }
    /// <summary>
    /// Returns every field to its initial value, with the lease at Idle and both indices at -1, so
    /// the next ready activation publishes again.
    /// </summary>
    internal void ResetState()
    {
        PendingJumps.Clear();
        QueuedTransitions.Clear();
        Lease = TransitionLease.Idle;
        RunFinished = false;
        RunFinishRequested = false;
        ReplayingJump = false;
        RequestedDirectAdvance = -1;
        ActivatedPresentationIndex = -1;
    }
    internal enum QueuedTransitionKind { Campfire, DirectAdvance }
    internal readonly struct QueuedTransition(QueuedTransitionKind Kind, int CompletedIndex)
    {
        internal QueuedTransitionKind Kind { get; } = Kind;
        internal int CompletedIndex { get; } = CompletedIndex;
    }
    /// <summary>
    /// The collection expression copies Players into a new set, so later changes to the caller's
    /// set do not reach the queued jump.
    /// </summary>
    internal sealed class QueuedJump(Segment Segment, HashSet<int> Players, bool SendToEveryone, bool UpdateFog)
    {
        internal Segment Segment { get; } = Segment;
        internal HashSet<int> Players { get; } = [..Players];
        internal bool SendToEveryone { get; private set; } = SendToEveryone;
        internal bool UpdateFog { get; private set; } = UpdateFog;
        /// <summary>
        /// Unions the player sets and ORs both flags, so a merge can widen the recipients or turn a
        /// flag on but never turn one off.
        /// </summary>
        internal void Merge(HashSet<int> Players, bool SendToEveryone, bool UpdateFog)
        {
            this.Players.UnionWith(Players);
            this.SendToEveryone |= SendToEveryone;
            this.UpdateFog |= UpdateFog;
        }
    }
    /// <summary>
    /// Reserved and Active must carry a non-negative destination; Idle is the default value with
    /// destination 0, and ReplayScheduled carries -1.
    /// </summary>
    internal readonly struct TransitionLease
    {
        private TransitionLease(State Current, int DestinationIndex)
        {
            // The `is Reserved or Active` pattern binds before &&, so only those two states are
            // range-checked: Reserved(-1) throws, while ReplayScheduled with -1 passes.
            if (Current is State.Reserved or State.Active && DestinationIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(DestinationIndex));
            this.Current = Current;
            this.DestinationIndex = DestinationIndex;
        }
        internal enum State { Idle, Reserved, Active, ReplayScheduled }
        internal State Current { get; }
        internal int DestinationIndex { get; }
        internal static TransitionLease Idle => default;
        internal static TransitionLease Reserved(int DestinationIndex) =>
            new(State.Reserved, DestinationIndex);
        internal static TransitionLease Active(int DestinationIndex) =>
            new(State.Active, DestinationIndex);
        internal static TransitionLease ReplayScheduled => new(State.ReplayScheduled, -1);
    }
    /// <summary>
    /// Jumps may change only while the run is active, no feature mutation or blocked generation is
    /// in progress, and the lease is Idle; any Reserved, Active or ReplayScheduled lease closes it.
    /// </summary>
    internal static bool JumpMutationOpen(MapRun Run)
    {
        return Run.Active
            && !Run.FeatureMutationActive
            && !Run.HookedGeneration.TransitionBlocked
            && Run.Transitions.Lease.Current == TransitionLease.State.Idle;
    }
    /// <summary>
    /// Stands in for the native `Target &gt; Current` check. With the map active, Target must equal
    /// the navigation role of the slot right after Current: with 4 slots and Current 2, slot 3
    /// decides; Current 3 gives 4 &lt; 4, which is false. Otherwise the native comparison is kept.
    /// </summary>
    internal static bool CanTransition(Segment Target, int Current)
    {
        return Map.Active
            ? Current >= 0
                && Current + 1 < Map.Slots.Length
                && Target == Map.Slots[Current + 1].NavigationRole
            : (int)Target > Current;
    }
    /// <summary>
    /// Sits between the transition factory and StartCoroutine, so the coroutine that starts is the
    /// wrapper while the map is active and the original otherwise.
    /// </summary>
    private static IEnumerator WrapTransitionGeneration(IEnumerator Original)
    {
        return Map.Active ? LazySlotGenerator.WaitForTransitionGeneration(Original) : Original;
    }
    /// <summary>
    /// Index of the last slot, which is -1 when there are no slots.
    /// </summary>
    internal static int RunTerminalIndex() => Map.Slots.Length - 1;
    /// <summary>
    /// Stands in for both native ActivateCurrentSegment calls in the transition coroutine; its
    /// static parameter takes the MapHandler that the instance call had on the stack.
    /// </summary>
    private static void ActivateTransitionSegment(MapHandler Handler)
    {
        MapRun run = Map.CurrentRun;
        bool managed = run is not null && run.Active && run.Owns(Handler);
        if (managed)
        {
            int target = Handler.currentSegment;
            if (target >= 0 && target < run.Slots.Length)
            {
                MapSlot slot = run.Slots[target];
                // An unreleased Nadir slot has its container switched on before the native
                // activation runs; a missing container throws instead of being skipped.
                if (!slot.Released && slot.Source is NadirLayoutSegmentSource)
                {
                    if (!slot.Container)
                        throw new InvalidOperationException(
                            "The transitioning Nadir slot lost its container.");
                    slot.Container.gameObject.SetActive(true);
                }
            }
        }
        Handler.ActivateCurrentSegment();
        // Handlers that the active run does not own get only the native activation.
        if (!managed) return;
        Campfire.Bind(Handler.currentSegment);
        // Occurrence state is committed only when a new presentation was published, so activating
        // the same index again does not commit twice.
        if (SelectCurrentLightProjection(Handler)) CommitCurrentOccurrence(Handler);
    }
    /// <summary>
    /// Reconciles the void controller, sounds, voice clone and campfire outputs for the handler's
    /// current segment. It dereferences Map.CurrentRun without a null check, so a run must exist.
    /// </summary>
    internal static void CommitCurrentOccurrence(MapHandler Handler)
    {
        MapRun run = Map.CurrentRun;
        int index = Handler.currentSegment;
        NadirRuntime.ReconcileVoidController(run, index);
        Sounds.Commit(run, index);
        GloomVoiceRuntime.PublishCurrentGloomVoiceClone();
        run.Peak.Campfire.ReconcileCurrentOutputs();
    }
    /// <summary>
    /// Returns false for handlers the run does not own, for out-of-range or released slots, and
    /// when the selected slot is not ready or its projection is not prepared. The readiness checks
    /// use run.SelectedActiveSlot, not the slot at index.
    /// </summary>
    internal static bool SelectCurrentLightProjection(MapHandler Handler)
    {
        MapRun run = Map.CurrentRun;
        if (run is null || !run.Active || !run.Owns(Handler)) return false;
        int index = Handler.currentSegment;
        if (index < 0 || index >= run.Slots.Length || run.Slots[index].Released) return false;
        LazySlotGenerator.RequestCurrentLightRebake(run, index);
        MapSlot slot = run.SelectedActiveSlot;
        if (slot is null || !run.IsOccurrenceReady(slot.Occurrence)
            || !run.LightVolumes.ProjectionPrepared(slot))
            return false;
        // The projection is selected on every call that gets this far; only the publishing steps
        // below are limited to once per index.
        run.LightVolumes.SelectProjection(run, index);
        if (run.Transitions.ActivatedPresentationIndex == index) return false;
        NadirRuntime.PublishInSpace(run, index);
        FogCutoutProjection.SelectProjection(run.Slots[index]);
        SpecialDayProjection.Reconcile();
        run.Transitions.ActivatedPresentationIndex = index;
        return true;
    }

    /// <summary>
    /// Replaces List&lt;PhotonView&gt;.Clear in the transition coroutine. Instead of emptying the
    /// list, it drops destroyed views and views not within 60 units of any live player character.
    /// Walking backwards keeps RemoveAt from shifting entries not yet visited. With no characters
    /// every view is dropped, the same result as Clear.
    /// </summary>
    private static void RetainNearbyTrackedViews(List<PhotonView> Views)
    {
        List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
        for (int index = Views.Count - 1; index >= 0; index--)
        {
            PhotonView view = Views[index];
            if (!view)
            {
                Views.RemoveAt(index);
                continue;
            }
            bool retained = false;
            foreach (Character character in characters)
            {
                if (character && Vector3.Distance(view.transform.position, character.Center) < 60f)
                {
                    retained = true;
                    break;
                }
            }
            if (!retained) Views.RemoveAt(index);
        }
    }
    /// <summary>
    /// Replaces the matched segment-parent SetActive(false) site. The match requires a literal 0,
    /// so a true value means the target IL no longer fits, and it throws. If the Nadir runtime does
    /// not take the deactivation, placement execution deactivates the object and validates it.
    /// </summary>
    internal static void SetOutgoingTransitionActive(GameObject Value, bool IsActive)
    {
        if (IsActive)
            throw new InvalidOperationException(
                "MapHandler.GoToSegment's outgoing segment deactivation became an activation.");
        if (NadirRuntime.TryDeactivateOutgoingTransition(Value)) return;
        PlacementExecution.SetActiveAndValidate(Value, false);
    }
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GoToSegment),
        [typeof(Segment)])]
    private static class TransitionPatch
    {
        /// <summary>
        /// Looks for a load of the transition request, ldarg.0, a load of currentSegment and bgt,
        /// which leaves (request, current) on the stack. The bgt becomes a call to CanTransition on
        /// those two values, and a brtrue to the old target is inserted after it, so the branch is
        /// taken exactly when CanTransition returns true.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions)
        {
            List<CodeInstruction> codes = new(Instructions);
            MapTransitionAdapter adapter = MapTransitionAdapter.Instance;
            MethodInfo canTransition =
                typeof(MapTransitionCoordinator).GetMethod(nameof(CanTransition),
                    BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(
                    typeof(MapTransitionCoordinator).FullName, nameof(CanTransition));
            MethodInfo coroutineStarter = AccessTools.DeclaredMethod(typeof(MonoBehaviour),
                nameof(MonoBehaviour.StartCoroutine), [typeof(IEnumerator)])
                ?? throw new MissingMethodException(typeof(MonoBehaviour).FullName,
                    nameof(MonoBehaviour.StartCoroutine));
            MethodInfo wrapGenerator = typeof(MapTransitionCoordinator).GetMethod(
                nameof(WrapTransitionGeneration),
                BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(
                    typeof(MapTransitionCoordinator).FullName,
                    nameof(WrapTransitionGeneration));
            // Each rewrite must match exactly once. A second match throws AmbiguousMatchException
            // and a missing one throws after the loop, so a change in GoToSegment's shape fails at
            // patch time.
            bool guard = false;
            bool call = false;
            for (int index = 0; index < codes.Count; index++)
            {
                if (index >= 3
                    && codes[index - 3].LoadsField(adapter.TransitionRequest)
                    && codes[index - 2].opcode == OpCodes.Ldarg_0
                    && codes[index - 1].LoadsField(Map.CurrentSegmentField)
                    && (codes[index].opcode == OpCodes.Bgt
                        || codes[index].opcode == OpCodes.Bgt_S))
                {
                    if (guard)
                        throw new AmbiguousMatchException(
                            "MapHandler.GoToSegment transition guard was ambiguous.");
                    object branchTarget = codes[index].operand;
                    codes[index].opcode = OpCodes.Call;
                    codes[index].operand = canTransition;
                    // ++index steps past the inserted brtrue so it is not scanned again.
                    codes.Insert(++index,
                        new CodeInstruction(OpCodes.Brtrue, branchTarget));
                    guard = true;
                    continue;
                }
                if (index + 1 < codes.Count
                    && codes[index].Calls(adapter.TransitionFactory)
                    && codes[index + 1].Calls(coroutineStarter))
                {
                    if (call)
                        throw new AmbiguousMatchException(
                            "MapHandler.GoToSegment transition coroutine call was ambiguous.");
                    // The call inserted after the factory receives the IEnumerator just returned
                    // and hands its result to StartCoroutine.
                    codes.Insert(++index,
                        new CodeInstruction(OpCodes.Call, wrapGenerator));
                    call = true;
                }
            }
            if (!guard || !call)
                throw new MissingMethodException(
                    "MapHandler.GoToSegment transition guard or coroutine call was not found.");
            return codes;
        }
    }
    [HarmonyPatch]
    private static class TransitionActivationPatch
    {
        /// <summary>
        /// Targets the coroutine MoveNext method that MapTransitionAdapter supplies.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return MapTransitionAdapter.Instance.TransitionMoveNext;
        }
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions)
        {
            List<CodeInstruction> codes = new(Instructions);
            MethodInfo clear = AccessTools.DeclaredMethod(
                typeof(List<PhotonView>), nameof(List<PhotonView>.Clear))
                ?? throw new MissingMethodException("List<PhotonView>.Clear was not found.");
            MethodInfo retain = typeof(MapTransitionCoordinator).GetMethod(
                nameof(RetainNearbyTrackedViews),
                BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(typeof(MapTransitionCoordinator).FullName,
                    nameof(RetainNearbyTrackedViews));
            bool found = false;
            for (int index = 0; index < codes.Count; index++)
            {
                if (!codes[index].Calls(clear)) continue;
                if (found)
                    throw new AmbiguousMatchException(
                        "MapHandler.GoToSegment tracked-view cleanup was ambiguous.");
                codes[index].opcode = OpCodes.Call;
                codes[index].operand = retain;
                found = true;
            }
            bool spawnTracker = SpawnTrackerTransaction.ReplaceTargetPeakSpawnerAppend(codes);
            bool nativeTerminalGuards = ReplaceTransitionNativeRoleGuards(codes);
            int outgoing = ReplaceOutgoingTransitionDeactivation(codes);
            int current = ReplaceTransitionSegmentActivations(codes);
            int ordinary = PlacementExecution.ReplaceSetActive(codes);
            // Requires exactly one outgoing deactivation, exactly two current-segment activations
            // and at least one ordinary SetActive site; any other count throws.
            if (outgoing != 1 || current != 2 || ordinary == 0)
                throw new MissingMethodException(
                    "MapHandler.GoToSegment's outgoing segment, current-segment, or ordinary " +
                    "activation sites changed.");
            if (!found || !spawnTracker || !nativeTerminalGuards)
                throw new MissingMethodException(
                    "MapHandler.GoToSegment tracked-view cleanup or native terminal-role " +
                    "adapters were not found.");
            return codes;
        }
    }
    /// <summary>
    /// Finds forward branches that compare the transition request with the constant 4 and sorts
    /// each guarded block. An origin-role block loads WallPreviousField and calls
    /// GameObject.SetActive; a fog-role block calls OrbFogHandler.SetFogOrigin. A call to
    /// NavigationRoles.TargetHasNativeRole is inserted before the branch and consumes the two
    /// compared values. beq becomes brtrue and bne becomes brfalse, which keeps the branch sense
    /// with the new test. Returns true only if one guard of each kind was rewritten.
    /// </summary>
    private static bool ReplaceTransitionNativeRoleGuards(List<CodeInstruction> Codes)
    {
        MapTransitionAdapter adapter = MapTransitionAdapter.Instance;
        MethodInfo fogSynchronizer = AccessTools.DeclaredMethod(typeof(OrbFogHandler),
            "SetFogOrigin", [typeof(int)]) ?? throw new MissingMethodException(
            typeof(OrbFogHandler).FullName, "SetFogOrigin");
        MethodInfo targetHasRole = ((Func<Segment, Segment, bool>)
            NavigationRoles.TargetHasNativeRole).Method;
        bool replacedOrigin = false, replacedFog = false;
        for (int cursor = 0; cursor + 3 < Codes.Count; cursor++)
        {
            if (!Codes[cursor + 1].LoadsField(adapter.TransitionRequest)
                || !MapTransitionAdapter.LoadsInt(Codes[cursor + 2], 4)
                || !(MapTransitionAdapter.IsEqualBranch(Codes[cursor + 3].opcode)
                    || MapTransitionAdapter.IsNotEqualBranch(Codes[cursor + 3].opcode)))
                continue;
            int target = MapTransitionAdapter.BranchTargetIndex(Codes,
                Codes[cursor + 3].operand);
            // A target at or before the branch leaves no forward block to scan, so the site is
            // skipped.
            if (target <= cursor + 3) continue;
            bool originRole = false, fogRole = false;
            for (int index = cursor + 4; index < target; index++)
            {
                originRole |= Codes[index].LoadsField(adapter.WallPreviousField);
                fogRole |= Codes[index].Calls(fogSynchronizer);
            }
            if (originRole)
            {
                bool effect = false;
                for (int index = cursor + 4; index < target; index++)
                    effect |= Codes[index].Calls(adapter.GameObjectSetActive);
                originRole &= effect;
            }
            if (!originRole && !fogRole) continue;
            // A block that matches both roles, or a second block for a role already replaced,
            // throws.
            if ((originRole && replacedOrigin) || (fogRole && replacedFog)
                || (originRole && fogRole))
                throw new AmbiguousMatchException(
                    "MapHandler.GoToSegment's native terminal-role guards were ambiguous.");
            CodeInstruction original = Codes[cursor + 3];
            Codes.Insert(cursor + 3, new CodeInstruction(OpCodes.Call, targetHasRole));
            if (MapTransitionAdapter.IsNotEqualBranch(original.opcode))
                original.opcode = original.opcode == OpCodes.Bne_Un_S
                    ? OpCodes.Brfalse_S : OpCodes.Brfalse;
            else
                original.opcode = original.opcode == OpCodes.Beq_S
                    ? OpCodes.Brtrue_S : OpCodes.Brtrue;
            replacedOrigin |= originRole;
            replacedFog |= fogRole;
            // Moves past the inserted call so the rewritten branch is not matched again.
            cursor += 3;
        }
        return replacedOrigin && replacedFog;
    }
    /// <summary>
    /// Matches the sequence segment-parent getter, load 0, GameObject.SetActive, and turns that
    /// call into a static call to SetOutgoingTransitionActive, which takes the same GameObject and
    /// bool from the stack. Returns the number of sites; the caller requires exactly 1.
    /// </summary>
    private static int ReplaceOutgoingTransitionDeactivation(List<CodeInstruction> Codes)
    {
        MapTransitionAdapter adapter = MapTransitionAdapter.Instance;
        MethodInfo helper = ((Action<GameObject, bool>)SetOutgoingTransitionActive).Method;
        int replaced = 0;
        for (int cursor = 2; cursor < Codes.Count; cursor++)
        {
            if (!Codes[cursor].Calls(adapter.GameObjectSetActive)
                || !MapTransitionAdapter.LoadsInt(Codes[cursor - 1], 0)
                || !Codes[cursor - 2].Calls(adapter.SegmentParentGetter))
                continue;
            Codes[cursor].opcode = OpCodes.Call;
            Codes[cursor].operand = helper;
            replaced++;
        }
        return replaced;
    }
    /// <summary>
    /// Turns every native ActivateCurrentSegment call into ActivateTransitionSegment, whose
    /// MapHandler parameter takes the instance call's receiver. Returns the count; the caller
    /// requires exactly 2.
    /// </summary>
    private static int ReplaceTransitionSegmentActivations(List<CodeInstruction> Codes)
    {
        MapTransitionAdapter adapter = MapTransitionAdapter.Instance;
        MethodInfo helper = ((Action<MapHandler>)ActivateTransitionSegment).Method;
        int replaced = 0;
        foreach (CodeInstruction code in Codes)
        {
            if (!code.Calls(adapter.NativeActivateCurrentSegmentMethod)) continue;
            code.opcode = OpCodes.Call;
            code.operand = helper;
            replaced++;
        }
        return replaced;
    }
}
