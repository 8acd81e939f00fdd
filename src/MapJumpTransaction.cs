/*
 * Hooks the game's MapHandler.JumpToSegmentLogic with Harmony so segment jumps follow the run's
 * published layout. The prefix lets a jump run, drops it, or queues it until the target slot's
 * occurrence is ready and its light projection is prepared. The transpiler rewrites the method's
 * IL so index, role, progress, scout-statue, SetActive and Peak-respawn sites call the helpers
 * here. State created by the prefix travels through Harmony's __state to the postfix, which
 * commits the transition, and to the finalizer, which rolls it back on failure. Projection
 * preparation runs as a coroutine that replays queued jumps once it succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace JALLETIX.Library;

internal static class MapJumpTransaction
{
	/// <summary>
	/// If either lookup returns null, static initialization throws, so the first use of this class
	/// fails instead of the scan below simply finding nothing.
	/// </summary>
	private static readonly MethodInfo PreviousScoutStatueGetter =
		AccessTools.PropertyGetter(typeof(MapHandler), nameof(MapHandler.PreviousScoutStatue)) ??
		throw new MissingMethodException(typeof(MapHandler).FullName, "PreviousScoutStatue.get");
	private static readonly MethodInfo RespawnChestBreakMethod =
		AccessTools.DeclaredMethod(typeof(RespawnChest), nameof(RespawnChest.Break), Type.EmptyTypes) ??
		throw new MissingMethodException(typeof(RespawnChest).FullName, nameof(RespawnChest.Break));

	/// <summary>
	/// Carries one jump from prefix to postfix or finalizer, and owns the outgoing voice clone's
	/// exit deferral: the constructor begins it and ReleaseOutgoing ends it.
	/// </summary>
	private sealed class GloomJumpState
	{
		internal MapRun Run { get; }
		internal int OutgoingIndex { get; }
		private GloomVoiceRuntime.GloomVoiceClone Outgoing;
		/// <summary>
		/// Set only by MarkTransitionCommitted; the finalizer aborts the authoring transition only
		/// while this is still false.
		/// </summary>
		internal bool TransitionCommitted { get; private set; }

		internal GloomJumpState(MapRun Run, GloomVoiceRuntime.GloomVoiceClone Outgoing, int OutgoingIndex)
		{
			this.Run = Run;
			this.Outgoing = Outgoing;
			this.OutgoingIndex = OutgoingIndex;
			// A null clone is allowed; no deferral begins and ReleaseOutgoing later returns null.
			Outgoing?.BeginExitDeferral();
		}

		internal void MarkTransitionCommitted()
		{
			if (TransitionCommitted) {
				throw new InvalidOperationException("A map jump transition was committed more than once.");
			}
			TransitionCommitted = true;
		}

		/// <summary>
		/// The first call clears the field and ends the deferral, and later calls return null, so
		/// postfix and finalizer can both call it while the deferral ends once.
		/// </summary>
		internal GloomVoiceRuntime.GloomVoiceClone ReleaseOutgoing()
		{
			GloomVoiceRuntime.GloomVoiceClone Removed = Outgoing;
			if (Removed == null) {
				return null;
			}
			Outgoing = null;
			Removed.EndExitDeferral();
			return Removed;
		}
	}

	/// <summary>
	/// Stands in for the method's comparison of the requested segment against a constant. Without a
	/// layout it is plain equality. With one, Peak matches only Peak, and any other request must
	/// decode to an in-range slot whose source resolves to a behavior with the given role.
	/// Undecodable requests, out-of-range indices and unresolved behaviors all yield false.
	/// </summary>
	private static bool IsJumpRole(Segment Requested, Segment Role)
	{
		if (!Map.HasPublishedLayout) {
			return Requested == Role;
		}
		if (Requested == Segment.Peak) {
			return Role == Segment.Peak;
		}
		if (!NavigationRoles.TryDecode(Requested, out int Index)) {
			return false;
		}
		if (Index < 0 || Index >= Map.Slots.Length) {
			return false;
		}
		NativeCompatibility? Behavior = LayoutSegmentBehavior.Resolve(Map.Slots[Index].Source);
		return Behavior.HasValue && Behavior.Value.Role == Role;
	}

	/// <summary>
	/// Replaces the method's own target-index expression; with a published layout it also stores
	/// the index in currentSegment before the rest of the method runs.
	/// </summary>
	private static int ResolveJumpIndex(Segment Requested)
	{
		int Index = JumpTargetIndex(Requested);
		if (Map.HasPublishedLayout) {
			Map.Owner.currentSegment = Index;
		}
		return Index;
	}

	/// <summary>
	/// Without a layout, Peak maps to 4, Void to the last handler segment (a handler with 6
	/// segments gives 5), and other values to their enum number. With a layout, navigation-encoded
	/// requests give their slot index, Peak asks PeakLifecycle, and Void must match exactly one
	/// controller segment.
	/// </summary>
	internal static int JumpTargetIndex(Segment Requested)
	{
		MapHandler Owner = MapHandler.Instance;
		if (!Owner) {
			throw new InvalidOperationException("PEAK's map handler is unavailable during a segment jump.");
		}
		if (!Map.HasPublishedLayout) {
			return Requested switch {
				Segment.Peak => 4,
				Segment.Void => Owner.segments.Length - 1,
				_ => (int)Requested
			};
		}
		// Only the upper bound is checked here; an index equal to Slots.Length throws.
		if (NavigationRoles.TryDecode(Requested, out int Index)) {
			if (Index >= Map.Slots.Length) {
				throw new InvalidOperationException(
					$"Map segment navigation index {Index} is outside the published layout.");
			}
			return Index;
		}
		if (Requested == Segment.Peak) {
			return PeakLifecycle.PeakSlot();
		}
		if (Requested == Segment.Void) {
			int Controller = -1;
			for (int Candidate = 0; Candidate < Owner.segments.Length; ++Candidate) {
				if (!NadirRuntime.IsVoidControllerIndex(Owner, Candidate)) {
					continue;
				}
				// A second controller candidate throws rather than picking one.
				if (Controller >= 0) {
					throw new InvalidOperationException("PEAK's VOID controller segment is ambiguous.");
				}
				Controller = Candidate;
			}
			if (Controller < 0) {
				throw new InvalidOperationException("PEAK's VOID controller segment is absent from the published handler.");
			}
			return Controller;
		}
		throw new InvalidOperationException($"PEAK's special segment role {Requested} has no navigation adapter.");
	}

	/// <summary>
	/// Called in place of the native Break call, with the statue already on the stack; Unity's bool
	/// conversion skips null or destroyed statues.
	/// </summary>
	private static void BreakPreviousScoutStatue(RespawnChest Statue)
	{
		if (Statue) {
			Statue.Break();
		}
	}

	/// <summary>
	/// Returns true when the jump may proceed now: the index lies past the run's slots or the
	/// projection is already prepared. Otherwise a coroutine is started and false is returned so
	/// the caller queues the jump.
	/// </summary>
	internal static bool PrepareJumpProjection(MapRun Run, int Index)
	{
		if (Index >= Run.Slots.Length || Run.LightVolumes.JumpProjectionPrepared(Run.Slots[Index])) {
			return true;
		}
		// The coroutine owns and disposes this writer; it is disposed here only if starting the
		// coroutine throws.
		MapRun.FeatureWriter Writer = Run.AcquireWriter();
		try {
			Plugin.StartRoutine(PrepareJumpProjectionRoutine(Run, Writer, Run.Slots[Index]));
		} catch {
			Writer.Dispose();
			throw;
		}
		return false;
	}

	// Patches every MapHandler.JumpToSegmentLogic invocation.
	[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.JumpToSegmentLogic))]
	private static class WaterJumpPatch
	{
		/// <summary>
		/// The original runs only when BeginJumpState is reached. A released target drops the
		/// request. A request for a segment already queued merges its arguments into that entry and
		/// is dropped.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static bool Prefix(
			Segment __0,
			HashSet<int> __1,
			bool __2,
			bool __3,
			out GloomJumpState __state)
		{
			__state = null;
			MapRun Run = Map.CurrentRun;
			// No active run, or a queued jump being replayed, bypasses all gating.
			if (Run is not { Active: true } || Run.Transitions.ReplayingJump) {
				return BeginJumpState(ref __state);
			}
			int TargetIndex = JumpTargetIndex(__0);
			if (TargetIndex < Run.Slots.Length && Run.Slots[TargetIndex].Released) {
				return false;
			}
			// TryGetValue leaves Queued null when nothing is pending for this segment.
			Run.Transitions.PendingJumps.TryGetValue(__0, out MapTransitionCoordinator.QueuedJump Queued);
			Queued?.Merge(__1, __2, __3);
			// A deferred slot is generated first; if that ends the run, the request is dropped.
			if (TargetIndex < Run.Slots.Length && Run.IsDeferredSlot(TargetIndex)) {
				LazySlotGenerator.GenerateLazySlot(TargetIndex);
				if (!Run.Active) {
					return false;
				}
			}
			// An already queued request absorbs this one and waits for its replay.
			if (Queued != null) {
				return false;
			}
			// PrepareJumpProjection is reached only once mutation is open and the occurrence is
			// ready, because && and || short-circuit.
			if (MapTransitionCoordinator.JumpMutationOpen(Run) &&
				(TargetIndex >= Run.Slots.Length ||
				 Run.IsOccurrenceReady(Run.Slots[TargetIndex].Occurrence) &&
				 PrepareJumpProjection(Run, TargetIndex))) {
				return BeginJumpState(ref __state);
			}
			// Keyed by requested segment; later requests for that segment merge into this entry.
			Run.Transitions.PendingJumps.Add(__0, new MapTransitionCoordinator.QueuedJump(__0, __1, __2, __3));
			return false;
		}

		/// <summary>
		/// Each rewrite reports whether it found its site, and any missing site throws, so the
		/// patch is either applied fully or fails.
		/// </summary>
		[HarmonyTranspiler]
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
		{
			List<CodeInstruction> Codes = new(Instructions);
			MapTransitionAdapter Adapter = MapTransitionAdapter.Instance;
			InsertJumpCurrentPresentation(Codes);

			bool VoidSuppression = NadirRuntime.ReplaceVoidSuppression(Codes);
			bool SegmentActivatesParent = ReplaceOrdinarySegmentSetActive(Codes);
			bool SpawnerTail = SpawnTrackerTransaction.ReplaceJumpPeakSpawnerAppend(Codes);
			bool PeakRespawnPosition = ReplaceJumpPeakRespawn(Codes);
			bool NadirGuard = NadirRuntime.ReplaceNadirJumpGuard(Codes);
			Action<RespawnChest> BreakPrevious = BreakPreviousScoutStatue;
			MethodInfo BreakPreviousMethod = BreakPrevious.Method;
			Func<Segment, int> MapLogicalIndex = ResolveJumpIndex;
			MethodInfo MapLogicalIndexMethod = MapLogicalIndex.Method;
			Func<Segment, Segment, bool> RoleAdapter = IsJumpRole;
			MethodInfo RoleAdapterMethod = RoleAdapter.Method;
			MethodInfo JumpToProgressSegment = Adapter.JumpToProgressSegment;
			Func<int, int> ProgressIndex = ProgressProjection.ExpandedProgressIndex;
			MethodInfo ProgressIndexMethod = ProgressIndex.Method;
			bool LogicalIndex = false;
			bool ProgressIndexed = false;
			bool RoleProjection = false;
			bool ScoutBreak = false;
			// Matches the PreviousScoutStatue getter immediately followed by Break; the call
			// becomes static with the same stack argument, and a second match throws.
			for (int Index = 1; Index < Codes.Count; ++Index) {
				if (!Codes[Index - 1].Calls(PreviousScoutStatueGetter) ||
					!Codes[Index].Calls(RespawnChestBreakMethod))
					continue;
				if (ScoutBreak) {
					throw new AmbiguousMatchException(
						"MapHandler.JumpToSegmentLogic's previous scout statue break was ambiguous.");
				}
				Codes[Index].opcode = OpCodes.Call;
				Codes[Index].operand = BreakPreviousMethod;
				ScoutBreak = true;
			}

			// Replace the whole ternary, not only its Peak branch.
			for (int Index = 0; Index + 6 < Codes.Count; ++Index) {
				if (Codes[Index].opcode != OpCodes.Ldarg_0 ||
					!MapTransitionAdapter.LoadsInt(Codes[Index + 1], 5) ||
					!MapTransitionAdapter.LoadsLocalOne(Codes[Index + 3].opcode) ||
					Codes[Index + 4].opcode != OpCodes.Ldc_I4_1 ||
					Codes[Index + 5].opcode != OpCodes.Sub ||
					!MapTransitionAdapter.StoresLocalOne(Codes[Index + 6].opcode))
					continue;
				if (LogicalIndex) {
					throw new AmbiguousMatchException(
						$"{nameof(MapHandler)}.{nameof(MapHandler.JumpToSegmentLogic)}'s logical-index adapter was ambiguous.");
				}
				Codes[Index + 1].opcode = OpCodes.Call;
				Codes[Index + 1].operand = MapLogicalIndexMethod;
				Codes[Index + 2].opcode = OpCodes.Stloc_1;
				Codes[Index + 2].operand = null;
				Codes.RemoveRange(Index + 3, 4);
				LogicalIndex = true;
				break;
			}

			// Matches local 1 and a float constant passed to JumpToProgressSegment, and inserts
			// ExpandedProgressIndex after the local load so the index is mapped before the call.
			// ++Index steps past the shifted call.
			for (int Index = 2; Index < Codes.Count; ++Index) {
				if (!Codes[Index].Calls(JumpToProgressSegment) ||
					!MapTransitionAdapter.LoadsLocalOne(Codes[Index - 2].opcode) ||
					Codes[Index - 1].opcode != OpCodes.Ldc_R4)
					continue;
				if (ProgressIndexed) {
					throw new AmbiguousMatchException(
						"MapHandler.JumpToSegmentLogic's progress index was ambiguous.");
				}
				Codes.Insert(Index - 1, new CodeInstruction(OpCodes.Call, ProgressIndexMethod));
				ProgressIndexed = true;
				++Index;
			}

			// Must run after the ternary rewrite: that site's constant 5 is now a call, so it no
			// longer looks like a role test.
			for (int Index = 0; Index + 2 < Codes.Count; ++Index) {
				if (Codes[Index].opcode != OpCodes.Ldarg_0)
					continue;
				CodeInstruction RoleBranch = Codes[Index + 2];
				bool StandardRole =
					MapTransitionAdapter.LoadsInt(Codes[Index + 1], 5) &&
					(MapTransitionAdapter.IsEqualBranch(RoleBranch.opcode) ||
					 MapTransitionAdapter.IsNotEqualBranch(RoleBranch.opcode));
				if (!StandardRole)
					continue;
				// With IsJumpRole inserted, the stack holds a bool, so beq becomes brtrue and bne
				// becomes brfalse, keeping the short or long form. Index += 2 skips the inserted
				// call.
				Codes.Insert(Index + 2, new CodeInstruction(OpCodes.Call, RoleAdapterMethod));
				RoleBranch.opcode = MapTransitionAdapter.IsNotEqualBranch(RoleBranch.opcode)
					? RoleBranch.opcode == OpCodes.Bne_Un_S
						? OpCodes.Brfalse_S
						: OpCodes.Brfalse
					: RoleBranch.opcode == OpCodes.Beq_S
						? OpCodes.Brtrue_S
						: OpCodes.Brtrue;
				RoleProjection = true;
				Index += 2;
			}

			if (!ScoutBreak) {
				throw new MissingMethodException(
					"MapHandler.JumpToSegmentLogic's previous scout statue break was not found.");
			}
			// Invariants that are no longer present mean PEAK's method was rewritten more
			// broadly than this adapter tested; do not silently drop native jump behavior.
			if (!VoidSuppression || !NadirGuard || !SegmentActivatesParent ||
				!SpawnerTail || !PeakRespawnPosition ||
				!LogicalIndex || !ProgressIndexed || !RoleProjection) {
				throw new MissingMethodException(
					$"{nameof(MapHandler)}.{nameof(MapHandler.JumpToSegmentLogic)} activation sites or role guards were not found.");
			}
			return Codes;
		}

		/// <summary>
		/// Harmony skips this when the original throws. The transition is marked committed before
		/// the voice release and the checkpoint steps, so a later throw in the finalizer does not
		/// abort an already committed transition.
		/// </summary>
		[HarmonyPostfix]
		private static void Postfix(GloomJumpState __state)
		{
			if (__state == null) {
				return;
			}
			NadirRuntime.RetainJumpedNadir(__state.OutgoingIndex);
			MapEnvironmentProjection.SyncWater();
			AuthoringRuntime.CommitTransition();
			__state.MarkTransitionCommitted();
			GloomVoiceRuntime.GloomVoiceClone Voice = __state.ReleaseOutgoing();
			int CurrentIndex = Map.Index;
			// For example, a clone spanning slots 2 to 4 is dismissed after a jump to 5 and kept
			// after a jump to 3.
			if (Voice != null && (CurrentIndex < Voice.FirstSlot || CurrentIndex > Voice.LastSlot)) {
				GloomVoiceRuntime.DismissGloomVoiceClone(Voice);
			}
			Map.CurrentRun?.Quicksave.AdvanceRestoredHostCampfireRetention(CurrentIndex);
			SpawnTrackerTransaction.ActivateBaseCheckpoint(CurrentIndex);
			ReleasedSlotRetirement.ReleaseOldZones();
			MapRun CompletedRun = __state.Run;
			// Follow-up work runs only if the run that started the jump is still current.
			if (CompletedRun != null && Map.CurrentRun == CompletedRun) {
				NativeContentTools.ObserveReadyCurrent(CompletedRun);
				LazySlotGenerator.PrefetchNext(CompletedRun);
			}
		}

		/// <summary>
		/// Whatever is returned is rethrown. Cleanup failures are wrapped in an AggregateException
		/// together with the original rather than replacing it.
		/// </summary>
		[HarmonyFinalizer]
		private static Exception Finalizer(Exception __exception, GloomJumpState __state)
		{
			if (__exception == null || __state == null) {
				return __exception;
			}
			Exception Result = __exception;
			try {
				__state.ReleaseOutgoing();
				if (!__state.TransitionCommitted && Map.CurrentRun == __state.Run) {
					AuthoringRuntime.AbortTransition();
				}
			} catch (Exception Cleanup) {
				Result = new AggregateException("Map segment transition and visual rollback both failed.", __exception, Cleanup);
			}
			MapRun RunState = __state.Run;
			if (RunState != null && RunState.Active && Map.CurrentRun == RunState) {
				try {
					LazySlotGenerator.AbortLazyGeneration(RunState, Map.Index, "Map jump failed", Result);
				} catch (Exception Cleanup) {
					Result = new AggregateException("Map jump failure and run cleanup both failed.", Result, Cleanup);
				}
			}
			return Result;
		}

		/// <summary>
		/// Captures Map.Index before the jump changes it; the postfix passes it to
		/// RetainJumpedNadir. Returning true lets the original run.
		/// </summary>
		internal static bool BeginJumpState(ref GloomJumpState State)
		{
			State = new GloomJumpState(
				Map.CurrentRun,
				GloomVoiceRuntime.CaptureCurrentGloomVoiceClone(),
				Map.Index);
			AuthoringRuntime.BeginTransition();
			return true;
		}
	}

	/// <summary>
	/// The writer is disposed in the finally block, whether the projection completes, throws or is
	/// disposed early.
	/// </summary>
	private static IEnumerator PrepareJumpProjectionRoutine(
		MapRun Run,
		MapRun.FeatureWriter Writer,
		MapSlot TargetSlot)
	{
		FeatureGeneration.Operation Generation = Run.Features.BeginOperation();
		IEnumerator Projection = FeatureGeneration.RunFeatureRoot(
			PrepareJumpProjectionRoot(Run, Writer, TargetSlot, Generation), Generation, Writer);
		try {
			while (Projection.MoveNext()) {
				yield return Projection.Current;
			}
		} finally {
			try {
				(Projection as IDisposable)?.Dispose();
			} finally {
				Writer.Dispose();
			}
		}
		// A recorded failure aborts lazy generation if the run is still current and active, and is
		// then rethrown. On success, queued jumps are replayed.
		Exception Failure = Generation.Failure;
		if (Failure != null) {
			if (Map.CurrentRun == Run && Run.Active) {
				LazySlotGenerator.AbortLazyGeneration(
					Run,
					TargetSlot.Index,
					"Map jump light preparation failed",
					Failure);
			}
			ExceptionPropagation.Throw(Failure);
		}
		if (Map.CurrentRun == Run && Run.Active) {
			Run.Network.DeferredOperations.ReplayPendingJumps();
		}
	}

	/// <summary>
	/// Chooses a full rebake when the slot needs one, otherwise a fallback page. The resume action
	/// from ActivateLazyGeneration always runs.
	/// </summary>
	private static IEnumerator PrepareJumpProjectionRoot(
		MapRun Run,
		MapRun.FeatureWriter Writer,
		MapSlot TargetSlot,
		FeatureGeneration.Operation Generation)
	{
		Writer.RequireCurrent();
		Action ResumeGeneration = LazySlotGenerator.ActivateLazyGeneration(TargetSlot.Index, true);
		try {
			IEnumerator LightSetup = Run.LightVolumes.NeedsRebake(TargetSlot)
				? new LightVolumeRebake(Run.LightVolumes, Run, TargetSlot, true, Writer).Execute()
				: Run.LightVolumes.PrepareFallbackPage(Run, TargetSlot, Writer.RequireCurrent);
			IEnumerator Feature = FeatureGeneration.RunFeatureRoot(LightSetup, Generation, Writer);
			try {
				while (Feature.MoveNext()) {
					yield return Feature.Current;
				}
			} finally {
				(Feature as IDisposable)?.Dispose();
			}
		} finally {
			try {
				ResumeGeneration?.Invoke();
			} catch (Exception Cleanup) {
				// If resuming fails after the projection also failed, both errors are reported
				// together.
				Exception Failure = Generation.Failure;
				if (Failure != null) {
					throw new AggregateException(
						"Map jump light preparation and activation cleanup both failed.",
						Failure,
						Cleanup);
				}
				throw;
			}
		}
	}

	/// <summary>
	/// Inserted into the transpiled method. It commits the current occurrence only when the light
	/// projection selection succeeds.
	/// </summary>
	private static void PublishJumpCurrentPresentation()
	{
		MapHandler Handler = Map.Owner;
		if (!Handler) {
			return;
		}
		if (MapTransitionCoordinator.SelectCurrentLightProjection(Handler)) {
			MapTransitionCoordinator.CommitCurrentOccurrence(Handler);
		}
	}

	/// <summary>
	/// Exactly one boundary must match: the IsMasterClient check, a brfalse, one instruction, the
	/// segment parent getter, and GetComponentsInChildren&lt;ISpawner&gt;.
	/// </summary>
	private static void InsertJumpCurrentPresentation(List<CodeInstruction> Codes)
	{
		MethodInfo IsMasterClient = AccessTools.PropertyGetter(typeof(PhotonNetwork), "IsMasterClient");
		MethodInfo CurrentSegmentGetter = MapTransitionAdapter.Instance.SegmentParentGetter;
		MethodInfo CommitLocalCurrentProjection = new Action(PublishJumpCurrentPresentation).Method;
		int Boundary = -1;
		for (int Index = 0; Index + 4 < Codes.Count; ++Index) {
			if (!Codes[Index].Calls(IsMasterClient) ||
				Codes[Index + 1].opcode != OpCodes.Brfalse &&
				Codes[Index + 1].opcode != OpCodes.Brfalse_S ||
				!Codes[Index + 3].Calls(CurrentSegmentGetter))
				continue;
			MethodInfo ChildLookup = Codes[Index + 4].operand as MethodInfo;
			if (ChildLookup is not { Name: nameof(GameObject.GetComponentsInChildren) } ||
				!ChildLookup.IsGenericMethod ||
				ChildLookup.GetGenericArguments()[0] != typeof(ISpawner))
				continue;
			if (Boundary >= 0) {
				throw new AmbiguousMatchException(
					$"{nameof(MapHandler)}.{nameof(MapHandler.JumpToSegmentLogic)}'s current presentation boundary was ambiguous.");
			}
			Boundary = Index;
		}
		if (Boundary < 0) {
			throw new MissingMethodException(
				$"{nameof(MapHandler)}.{nameof(MapHandler.JumpToSegmentLogic)}'s current presentation boundary was not found.");
		}
		// Placed before the master-client check, so it runs whichever way that branch goes; moving
		// the labels makes branches that targeted the check run it too.
		CodeInstruction Publish = new(OpCodes.Call, CommitLocalCurrentProjection);
		Publish.labels.AddRange(Codes[Boundary].labels);
		Codes[Boundary].labels.Clear();
		Codes.Insert(Boundary, Publish);
	}

	// Route segment parent/campfire and wall pre-hide SetActive calls through
	// SetActiveAndValidate.
	private static bool ReplaceOrdinarySegmentSetActive(List<CodeInstruction> Codes)
	{
		MapTransitionAdapter Adapter = MapTransitionAdapter.Instance;
		MethodInfo Validate = new Action<GameObject, bool>(PlacementExecution.SetActiveAndValidate).Method;
		bool Activated = false;
		bool Deactivated = false;
		// Only SetActive calls with a constant bool argument qualify. The static call takes the
		// same (GameObject, bool) stack. Success requires at least one true site and one false
		// site.
		for (int Index = 2; Index < Codes.Count; ++Index) {
			if (!Codes[Index].Calls(Adapter.GameObjectSetActive) ||
				!MapTransitionAdapter.LoadsBoolean(Codes[Index - 1], out bool Value))
				continue;
			bool SegmentActivation = Codes[Index - 2].Calls(Adapter.SegmentParentGetter) ||
				Codes[Index - 2].Calls(Adapter.SegmentCampfireGetter);
			bool PreHide = Index >= 3 && Codes[Index - 2].Calls(Adapter.GameObjectGetter) &&
				(Codes[Index - 3].LoadsField(Adapter.WallNextField, false) ||
				 Codes[Index - 3].LoadsField(Adapter.WallPreviousField, false));
			if (!SegmentActivation && !PreHide)
				continue;
			Codes[Index].opcode = OpCodes.Call;
			Codes[Index].operand = Validate;
			Activated |= Value;
			Deactivated |= !Value;
		}
		return Activated && Deactivated;
	}

	// Replace the read of MapHandler's Peak respawn transform position with the
	// contextual Peak respawn position.
	private static bool ReplaceJumpPeakRespawn(List<CodeInstruction> Codes)
	{
		MapTransitionAdapter Adapter = MapTransitionAdapter.Instance;
		MethodInfo Respawn = new Func<Vector3>(PeakLifecycle.PeakRespawnPosition).Method;
		int Found = -1;
		for (int Index = 1; Index + 1 < Codes.Count; ++Index) {
			if (!Codes[Index - 1].Calls(Adapter.MapHandlerSingletonGetter) ||
				!Codes[Index].LoadsField(Adapter.RespawnThePeakField, false) ||
				!Codes[Index + 1].Calls(Adapter.TransformPositionGetter))
				continue;
			if (Found >= 0) {
				throw new AmbiguousMatchException(
					$"{nameof(MapHandler)}.{nameof(MapHandler.JumpToSegmentLogic)}'s contextual Peak respawn was ambiguous.");
			}
			Found = Index - 1;
		}
		if (Found < 0) {
			return false;
		}
		// Replace MapHandler.Instance with the static adapter, then x.position with its value.
		Codes[Found].opcode = OpCodes.Call;
		Codes[Found].operand = Respawn;
		// Labels and exception blocks of the two removed instructions move to the kept call so
		// that branches and try boundaries stay intact.
		Codes[Found].labels.AddRange(Codes[Found + 1].labels);
		Codes[Found].labels.AddRange(Codes[Found + 2].labels);
		Codes[Found].blocks.AddRange(Codes[Found + 1].blocks);
		Codes[Found].blocks.AddRange(Codes[Found + 2].blocks);
		Codes.RemoveRange(Found + 1, 2);
		return true;
	}
}
