/*
 * Builds and drives campfire fixtures for one map run. Configure clones a native campfire
 * prototype into each slot that has a bridge target, adds marshmallow bushes and a new backpack
 * spawner, and indexes every fixture by slot, by campfire and by output spawner. Publish and the
 * Bind methods then attach the campfires, and lighting is allowed only after master-client checks
 * against the checkpoint runtime and the run's Peak completion state. Each fixture's outputs are
 * reconciled as a bitmask, with one bit per marshmallow and then the backpack. Harmony prefixes
 * send native spawner calls and campfire interaction through the run found via Map.CurrentRun.
 */
#nullable disable

using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
#nullable enable

namespace JALLETIX.Library;

internal sealed class PeakCampfireRuntime {
	private readonly MapRun Owner;
	private readonly PeakCheckpointRuntime Checkpoints;
	/// <summary>
	/// Indexed by slot index; a null entry means the slot has no campfire or was retired. After
	/// Configure its length equals the prepared slot count; it is empty before configuration and
	/// after ReleaseState.
	/// </summary>
	private PeakCampfireFixture?[] Fixtures = [];
	/// <summary>
	/// Reverse lookup used by the light RPC check and the interaction patches to tell owned
	/// campfires from native ones.
	/// </summary>
	private readonly Dictionary<global::Campfire, PeakCampfireFixture> FixtureIndex = new();
	/// <summary>
	/// Holds every marshmallow bush and backpack spawner, so the spawn-gate prefixes can recognise
	/// fixture outputs.
	/// </summary>
	private readonly Dictionary<ISpawner, PeakCampfireFixture> OutputIndex = new();
	/// <summary>
	/// Stays set while a requested reconciliation is deferred. It is cleared when a pass runs, on a
	/// non-master client, on authority recovery and on release.
	/// </summary>
	private bool PlayerOutputReconciliationRequested;
	internal PeakCampfireRuntime(MapRun Owner, PeakCheckpointRuntime Checkpoints) {
		this.Owner = Owner ?? throw new ArgumentNullException(nameof(Owner));
		this.Checkpoints = Checkpoints ?? throw new ArgumentNullException(nameof(Checkpoints));
	}
	internal bool Unconfigured => Fixtures.Length == 0 && FixtureIndex.Count == 0 && OutputIndex.Count == 0;
	internal bool HasFixture(int Index) {
		return Index >= 0 && Index < Fixtures.Length && Fixtures[Index] != null;
	}
	internal bool Owns(int Index) {
		return HasFixture(Index);
	}
	internal bool HasPendingPlayerOutputReconciliation => PlayerOutputReconciliationRequested;
	internal void Configure(PreparedMap Prepared, NativePeakCampfireSource? Source) {
		// A second call throws. With zero slots, Fixtures stays empty, so a repeat call is not
		// detected.
		if (Fixtures.Length != 0 || FixtureIndex.Count != 0 || OutputIndex.Count != 0) {
			throw new InvalidOperationException("A map run configured its Peak campfires more than once.");
		}
		Fixtures = new PeakCampfireFixture[Prepared.Slots.Length];
		// Without a source no campfire can be built, so any bridge target is an error; Fixtures
		// stays all null.
		if (Source == null) {
			foreach (MapSlot Slot in Prepared.Slots) {
				if (Slot.BridgeTarget != null) {
					throw new InvalidOperationException("A configured Peak bridge has no native campfire source fixture.");
				}
			}
			return;
		}
		foreach (MapSlot Slot in Prepared.Slots) {
			MapSlot.PeakBridgeTarget? BridgeTarget = Slot.BridgeTarget;
			if (BridgeTarget == null) {
				continue;
			}
			if (!Checkpoints.HasCheckpoint(Slot.Index)) {
				throw new InvalidOperationException("A configured Peak campfire has no checkpoint authority.");
			}
			GameObject Root = NativeFixtures.InstantiateInactivePrototype(Source.CampfireRoot.gameObject, BridgeTarget.Root, Prepared.CreatedObjects);
			// D3 pads the index to three digits: slot 7 becomes JALLETIX_PeakCampfire_007.
			Root.name = $"JALLETIX_PeakCampfire_{Slot.Index:D3}";
			Root.transform.SetPositionAndRotation(BridgeTarget.CampfirePose.position, BridgeTarget.CampfirePose.rotation);
			PhotonCloneIdentity.Reset(Root);
			global::Campfire Campfire = Source.ResolveCampfire(Root.transform);
			Campfire.disableFogFakeMountain = false;
			BerryBush[] Marshmallows = Source.ResolveMarshmallows(Root.transform);
			// The backpack spawner is created new rather than cloned, and it copies the source
			// backpack's prefab and requirements. Its pose is local to the fixture root.
			GameObject BackpackObject = new("Backpack_Spawner");
			Prepared.CreatedObjects.Add(BackpackObject);
			BackpackObject.transform.SetParent(Root.transform, false);
			BackpackObject.transform.localPosition = Source.BackpackPose.position;
			BackpackObject.transform.localRotation = Source.BackpackPose.rotation;
			SingleItemSpawner Backpack = BackpackObject.AddComponent<SingleItemSpawner>();
			Backpack.prefab = Source.Backpack.prefab;
			Backpack.isKinematic = Source.Backpack.isKinematic;
			Backpack.playersInRoomRequirement = Source.Backpack.playersInRoomRequirement;
			Backpack.belowAscentRequirement = Source.Backpack.belowAscentRequirement;
			// The campfire advances to the next slot's navigation role, and the last slot reuses
			// its own. With 3 slots, slot 2 gives 3, which is not < 3, so slot 2's own role is
			// used.
			Campfire.advanceToSegment = Slot.Index + 1 < Prepared.Slots.Length ? Prepared.Slots[Slot.Index + 1].NavigationRole : Slot.NavigationRole;
			PeakCampfireFixture Fixture = new(Slot.Index, Root.transform, Campfire, Marshmallows, Backpack);
			Fixtures[Slot.Index] = Fixture;
			// Dictionary.Add throws on a duplicate key, so a campfire or spawner shared by two
			// slots aborts configuration.
			FixtureIndex.Add(Campfire, Fixture);
			foreach (BerryBush Marshmallow in Marshmallows) {
				OutputIndex.Add(Marshmallow, Fixture);
			}
			OutputIndex.Add(Backpack, Fixture);
			// Activated only after the fixture is built and indexed.
			Root.SetActive(true);
		}
	}
	internal void Publish() {
		if (FixtureIndex.Count == 0) {
			return;
		}
		// A run with no fixtures returns before this check; otherwise the run must be current and
		// in its publishing phase.
		if (Map.CurrentRun != Owner || !Owner.Publishing) {
			throw new InvalidOperationException("Peak campfires can only publish for their owning map run.");
		}
		List<Component> Trackers = new(OutputIndex.Count);
		foreach (PeakCampfireFixture? fixture in Fixtures) {
			if (fixture == null) {
				continue;
			}
			PeakSuccessorRuntime.RequirePublishedViews(fixture.Root, "Peak campfire");
			foreach (BerryBush marshmallow in fixture.Marshmallows) {
				Trackers.Add(marshmallow);
			}
			Trackers.Add(fixture.Backpack);
		}
		// Trackers for every output are prepared in one call before the campfires are bound.
		SpawnTrackerTransaction.PrepareGeneratedSpawnTrackers(Trackers);
		Bind();
	}
	/// <summary>
	/// Prefers the campfire one slot before the target, then the target itself. For target 4 it
	/// checks 3, then 4; on failure CampfireSlot is left at 4.
	/// </summary>
	internal bool TryGetCheckpointSlotForTarget(int TargetSlot, out int CampfireSlot) {
		CampfireSlot = TargetSlot - 1;
		if (HasFixture(CampfireSlot)) {
			return true;
		}
		CampfireSlot = TargetSlot;
		return HasFixture(CampfireSlot);
	}
	/// <summary>
	/// Same order as the live lookup, but the lit state is read from one saved byte per slot, so
	/// the list length must equal the fixture slot count.
	/// </summary>
	internal bool TryGetSavedLitCheckpointForTarget(int TargetSlot, IReadOnlyList<byte> SavedStates, out int CampfireSlot, out Transform? Root, out global::Campfire? Campfire) {
		if (SavedStates.Count != Fixtures.Length) {
			throw new InvalidOperationException("Saved Peak checkpoint state does not match the fixture slots.");
		}
		int SupportSlot = TargetSlot - 1;
		if (TryGetSavedLit(SupportSlot, SavedStates, out PeakCampfireFixture? Fixture)
		 || TryGetSavedLit(TargetSlot, SavedStates, out Fixture)) {
			CampfireSlot = Fixture.Index;
			Root = Fixture.Root;
			Campfire = Fixture.Campfire;
			return true;
		}
		CampfireSlot = -1;
		Root = null;
		Campfire = null;
		return false;
	}
	/// <summary>
	/// Reads the live lit state from Owner.Peak, trying the slot before the target first.
	/// </summary>
	internal bool TryGetLitCheckpointForTarget(int TargetSlot, out int CampfireSlot, out Transform? Root, out global::Campfire? Campfire) {
		if (TryGetLit(TargetSlot - 1, out PeakCampfireFixture? Fixture)
		 || TryGetLit(TargetSlot, out Fixture)) {
			CampfireSlot = Fixture.Index;
			Root = Fixture.Root;
			Campfire = Fixture.Campfire;
			return true;
		}
		CampfireSlot = -1;
		Root = null;
		Campfire = null;
		return false;
	}
	internal void Bind() {
		foreach (PeakCampfireFixture? fixture in Fixtures) {
			// Skips empty slots, campfires that Unity has destroyed (implicit bool conversion) and
			// released slots.
			if (fixture is { Campfire: var Campfire } && Campfire && !Owner.Slots[fixture.Index].Released) {
				JALLETIX.Library.Campfire.Bind(Campfire, fixture.Index);
			}
		}
	}
	internal void Bind(int Index) {
		if (Index < 0 || Index >= Fixtures.Length || Fixtures[Index] is not { Campfire: var Campfire }
		 || !Campfire || Owner.Slots[Index].Released) {
			return;
		}
		JALLETIX.Library.Campfire.Bind(Campfire, Index);
	}
	internal bool EveryoneInRange(int Index) {
		return Index >= 0 && Index < Fixtures.Length
			&& Fixtures[Index] is { Campfire: var Campfire }
			&& Campfire.EveryoneInRange();
	}
	/// <summary>
	/// Master only. The slot must be the current map slot, completion-ready and not yet lit, its
	/// checkpoint current and interaction-ready, and everyone in range. The current output mask is
	/// passed along when completion is published.
	/// </summary>
	internal bool TryAuthorizeLight(int Index) {
		if (!Photon.Pun.PhotonNetwork.IsMasterClient || !CurrentSlot(Index)
		 || !Owner.Peak.CompletionReady(Index) || Owner.Peak.CampfireLit(Index)
		 || !Checkpoints.TryGet(Index, out PeakCheckpointRuntime.PeakCheckpoint? Checkpoint)
		 || !Checkpoints.IsCurrent(Checkpoint) || !Checkpoint.CompletionInteractionReady
		 || !EveryoneInRange(Index)) {
			return false;
		}
		return Owner.Peak.PublishCampfireCompletion(Index, Owner.Peak.CampfireOutputs(Index));
	}
	/// <summary>
	/// Returns false for campfires this runtime does not own. For owned ones, a light must come
	/// while a completion is being applied or after the lit state is recorded, or it throws.
	/// </summary>
	internal bool OnCampfireLight(global::Campfire Campfire) {
		if (!Campfire || !FixtureIndex.TryGetValue(Campfire, out PeakCampfireFixture? Fixture)) {
			return false;
		}
		if (Map.CurrentRun != Owner || !Owner.HasPublishedLayout) {
			throw new InvalidOperationException("A Peak campfire light RPC has no owning published map run.");
		}
		if (!Owner.Peak.ApplyingCompletion && !Owner.Peak.CampfireLit(Fixture.Index)) {
			throw new InvalidOperationException("A Peak campfire lit before its retained completion projection.");
		}
		return true;
	}
	/// <summary>
	/// Does nothing for missing, released or already lit campfires. Otherwise it needs an applying
	/// completion, lights locally through Light_Rpc and checks that Lit became true.
	/// </summary>
	internal void HydrateLit(int Index) {
		if (Index < 0 || Index >= Fixtures.Length || Fixtures[Index] is not { Campfire: var Campfire } Fixture
		 || Owner.Slots[Index].Released || Campfire.Lit) {
			return;
		}
		if (!Owner.Peak.ApplyingCompletion) {
			throw new InvalidOperationException("Peak campfire hydration requires its completion projection owner.");
		}
		Campfire.Light_Rpc(false, 0f);
		if (!Campfire.Lit) {
			throw new InvalidOperationException("Peak campfire completion hydration did not produce a lit campfire.");
		}
	}
	/// <summary>
	/// The flag is set before the attempt, so if the pass is deferred by a pending save or a busy
	/// transition, a later ReconcilePendingPlayerOutputs call still runs it.
	/// </summary>
	internal void RequestPlayerOutputReconciliation() {
		if (!PhotonNetwork.IsMasterClient) {
			return;
		}
		PlayerOutputReconciliationRequested = true;
		ReconcilePendingPlayerOutputs();
	}
	internal void ReconcilePendingPlayerOutputs() {
		if (!PlayerOutputReconciliationRequested) {
			return;
		}
		if (!PhotonNetwork.IsMasterClient) {
			PlayerOutputReconciliationRequested = false;
			return;
		}
		if (Owner.Quicksave.PendingCampfireSaveTarget >= 0) {
			return;
		}
		if (Owner.Transitions.Lease.Current != MapTransitionCoordinator.TransitionLease.State.Idle) {
			return;
		}
		// Cleared before the loop, so an exception in one fixture does not leave the request
		// pending.
		PlayerOutputReconciliationRequested = false;
		IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView>? Inventory = null;
		for (int Index = 0; Index < Fixtures.Length; Index++) {
			if (!OutputsReady(Index)) {
				continue;
			}
			byte Eligible = EligibleOutputs(Fixtures[Index]!);
			// Skips a fixture when every eligible bit is already published. Eligible 0b0111 with
			// published 0b0011 leaves 0b0100 and reconciles; published 0b0111 leaves 0 and skips.
			if ((Eligible & ~Owner.Peak.CampfireOutputs(Index)) == 0) {
				continue;
			}
			// The inventory is captured lazily, at most once per pass, and shared by the fixtures
			// reconciled in it.
			Inventory ??= PeakRoomItemOperations.CaptureInventory(Owner);
			ReconcileOutputs(Fixtures[Index]!, Eligible, false, Inventory);
		}
	}
	/// <summary>
	/// RestoreCompleted bypasses the no-new-bits shortcut so that outputs already published are
	/// re-tracked or restored.
	/// </summary>
	internal void ReconcileOutputs(int Index, bool RestoreCompleted, IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView>? Inventory) {
		if (!PhotonNetwork.IsMasterClient || !OutputsReady(Index)) {
			return;
		}
		byte Eligible = EligibleOutputs(Fixtures[Index]!);
		if (!RestoreCompleted && (Eligible & ~Owner.Peak.CampfireOutputs(Index)) == 0) {
			return;
		}
		ReconcileOutputs(Fixtures[Index]!, Eligible, RestoreCompleted, Inventory);
	}

	/// <summary>
	/// After an authority change, drops any pending request and runs a restore pass on every ready
	/// fixture with the caller's inventory.
	/// </summary>
	internal void RecoverAuthority(IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView> Inventory) {
		if (!PhotonNetwork.IsMasterClient) {
			return;
		}
		PlayerOutputReconciliationRequested = false;
		for (int Index = 0; Index < Fixtures.Length; Index++) {
			if (OutputsReady(Index)) {
				ReconcileOutputs(Fixtures[Index]!, EligibleOutputs(Fixtures[Index]!), true, Inventory);
			}
		}
	}
	/// <summary>
	/// Limited to the fixtures in the occurrence of the current map slot.
	/// </summary>
	internal void ReconcileCurrentOutputs() {
		if (!PhotonNetwork.IsMasterClient || Map.Index < 0 || Map.Index >= Owner.Slots.Length) {
			return;
		}
		IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView>? Inventory = null;
		foreach (MapSlot Feature in Owner.Slots[Map.Index].Occurrence.Slots) {
			if (!OutputsReady(Feature.Index)) {
				continue;
			}
			byte Eligible = EligibleOutputs(Fixtures[Feature.Index]!);
			if ((Eligible & ~Owner.Peak.CampfireOutputs(Feature.Index)) == 0) {
				continue;
			}
			Inventory ??= PeakRoomItemOperations.CaptureInventory(Owner);
			ReconcileOutputs(Fixtures[Feature.Index]!, Eligible, false, Inventory);
		}
	}
	/// <summary>
	/// Eligible is zero, so nothing new spawns; only published bits are re-adopted or replayed.
	/// Fixtures with no published outputs are skipped.
	/// </summary>
	internal void ReconcileActivatedCheckpoint(int Index) {
		if (!PhotonNetwork.IsMasterClient || !OutputsReady(Index)
		 || Owner.Peak.CampfireOutputs(Index) == 0) {
			return;
		}
		ReconcileOutputs(Fixtures[Index]!, 0, true, PeakRoomItemOperations.CaptureInventory(Owner));
	}
	/// <summary>
	/// Unbinds and removes the fixture from both indexes; the null entry makes later binding,
	/// lighting and reconciliation skip the slot.
	/// </summary>
	internal void RetireSlot(int Index) {
		if (Index < 0 || Index >= Fixtures.Length || Fixtures[Index] is not { } Fixture) {
			return;
		}
		Campfire.Unbind(Fixture.Campfire);
		FixtureIndex.Remove(Fixture.Campfire);
		foreach (BerryBush Marshmallow in Fixture.Marshmallows) {
			OutputIndex.Remove(Marshmallow);
		}
		OutputIndex.Remove(Fixture.Backpack);
		Fixtures[Index] = null;
	}
	/// <summary>
	/// Afterwards Unconfigured is true again, so Configure is accepted once more.
	/// </summary>
	internal void ReleaseState() {
		foreach (PeakCampfireFixture? fixture in Fixtures) {
			if (fixture != null) {
				Campfire.Unbind(fixture.Campfire);
			}
		}
		FixtureIndex.Clear();
		OutputIndex.Clear();
		Fixtures = [];
		PlayerOutputReconciliationRequested = false;
	}
	/// <summary>
	/// Zero when the slot is not owned by the current published run.
	/// </summary>
	internal byte EligibleOutputMask(int Index) {
		if (!OwnedSlot(Index) || Fixtures[Index] is not { } Fixture) {
			return 0;
		}
		return EligibleOutputs(Fixture);
	}
	private static byte EligibleOutputs(PeakCampfireFixture Current) {
		byte Eligible = 0;
		// Bit i stands for marshmallow i and bit Marshmallows.Length for the backpack, hence the
		// inclusive bound. With 3 marshmallows, bits 0 to 2 are bushes, bit 3 is the backpack and
		// the full mask is 0b1111.
		for (byte Index = 0; Index <= Current.Marshmallows.Length; Index++) {
			if (EligibleOutput(Current.Output(Index))) {
				Eligible |= (byte)(1 << Index);
			}
		}
		return Eligible;
	}
	private void ReconcileOutputs(PeakCampfireFixture Current, byte Eligible,
		bool RestoreCompleted, IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView>? Inventory) {
		// A published bit is only re-tracked when restoring: a live item is adopted, or else its
		// saved history is replayed. An unpublished eligible bit spawns or adopts an item and sets
		// the bit. The mask is published only if it changed, and a rejected publish throws.
		byte Original = Owner.Peak.CampfireOutputs(Current.Index);
		byte Published = Original;
		for (byte Index = 0; Index <= Current.Marshmallows.Length; Index++) {
			byte NativeMask = (byte)(1 << Index);
			ISpawner Spawner = Current.Output(Index);
			PeakRoomItemOperation Operation = PeakRoomItemOperations.Create(Owner,
				Index < Current.Marshmallows.Length ? PeakRoomItemKind.Marshmallow : PeakRoomItemKind.Backpack,
				Current.Index, Index);
			// Published already-set bits take this branch even when not eligible, so restored
			// outputs survive a change in the player count or ascent.
			if ((Published & NativeMask) != 0) {
				if (RestoreCompleted && !TrackLiveOutput(Spawner, Operation, Inventory)) {
					RestoreSavedOutput(Current, Spawner, Operation);
				}
			} else if ((Eligible & NativeMask) != 0) {
				SpawnOutput(Current, Spawner, Operation, Inventory);
				Published |= NativeMask;
			}
		}
		if (Published != Original && !Owner.Peak.PublishCampfireOutputs(Current.Index, Published)) {
			throw new InvalidOperationException("Peak campfire output completion could not be published.");
		}
	}
	private static bool TrackLiveOutput(ISpawner Spawner, PeakRoomItemOperation Operation,
		IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView>? Inventory) {
		// Without a captured inventory, the overload that takes no snapshot is used for adoption.
		if (!(Inventory == null
			? PeakRoomItemOperations.TryAdopt(Operation, out Photon.Pun.PhotonView? View)
			: PeakRoomItemOperations.TryAdopt(Operation, Inventory, out View))) {
			return false;
		}
		PeakRoomItemOperations.Track(RequireTracker(Spawner), View);
		return true;
	}
	private static void RestoreSavedOutput(PeakCampfireFixture Fixture, ISpawner Spawner,
		PeakRoomItemOperation Operation) {
		Peak.SpawnedItemTracker Tracker = RequireTracker(Spawner);
		// The saved history is replayed through the same guarded spawner call used for fresh
		// spawns.
		PeakRoomItemOperations.RestoreLoadedHistory(Tracker, Operation, () => InvokeOutputSpawner(Fixture, Spawner));
	}
	private static void SpawnOutput(PeakCampfireFixture Fixture, ISpawner Spawner,
		PeakRoomItemOperation Operation, IReadOnlyDictionary<PeakRoomItemOperation, Photon.Pun.PhotonView>?
		Inventory) {
		// An existing matching room item is adopted first, so reconciling twice does not spawn a
		// duplicate.
		if (TrackLiveOutput(Spawner, Operation, Inventory)) {
			return;
		}
		List<Photon.Pun.PhotonView> Spawned = PeakRoomItemOperations.Execute(Operation,
			() => InvokeOutputSpawner(Fixture, Spawner));
		// Needs exactly one view whose instantiation data matches this operation's marking.
		if (Spawned.Count != 1 || !Operation.Matches((object[])Spawned[0].InstantiationData)) {
			throw new InvalidOperationException("A Peak campfire output did not produce one marked room item.");
		}
		PeakRoomItemOperations.Track(RequireTracker(Spawner), Spawned[0]);
	}
	/// <summary>
	/// ActiveSpawner lets the spawn-gate prefix pass this call through to the native spawner; the
	/// finally block clears it even if spawning throws.
	/// </summary>
	private static List<Photon.Pun.PhotonView> InvokeOutputSpawner(PeakCampfireFixture Fixture, ISpawner Spawner) {
		Fixture.ActiveSpawner = Spawner;
		try {
			return Spawner.TrySpawnItems();
		} finally {
			Fixture.ActiveSpawner = null;
		}
	}
	private static Peak.SpawnedItemTracker RequireTracker(ISpawner Spawner) {
		// The double cast lets an interface reference reach Unity's GetComponent; a missing
		// tracker throws.
		return ((UnityEngine.Component)(object)Spawner).GetComponent<Peak.SpawnedItemTracker>()
			?? throw new InvalidOperationException("A Peak campfire output lost its spawn tracker.");
	}
	/// <summary>
	/// The assignment inside the condition sets Fixture only after every earlier check passes; the
	/// comparison to null is then always true.
	/// </summary>
	private bool TryGetSavedLit(int Index, IReadOnlyList<byte> SavedStates, out PeakCampfireFixture? Fixture) {
		Fixture = null;
		return Index >= 0 && Index < Fixtures.Length && Fixtures[Index] is { } Candidate
			&& PeakSuccessorRuntime.QuicksaveCampfireLit(SavedStates[Index])
			&& (Fixture = Candidate) != null;
	}
	private bool TryGetLit(int Index, out PeakCampfireFixture? Fixture) {
		Fixture = null;
		return Index >= 0 && Index < Fixtures.Length && Fixtures[Index] is { } Candidate
			&& Owner.Peak.CampfireLit(Index)
			&& (Fixture = Candidate) != null;
	}
	private bool CurrentSlot(int Index) {
		// Stricter than OwnedSlot: the run must be active and the slot must be the one Map.Index
		// points at.
		return Map.CurrentRun == Owner && Owner.Active && Map.Index == Index
			&& Index >= 0 && Index < Owner.Slots.Length && !Owner.Slots[Index].Released && Fixtures[Index] != null;
	}
	private bool OwnedSlot(int Index) {
		return Map.CurrentRun == Owner && Owner.HasPublishedLayout
			&& Index >= 0 && Index < Owner.Slots.Length && !Owner.Slots[Index].Released && Fixtures[Index] != null;
	}
	/// <summary>
	/// The slot must be owned and active, outputs globally ready, the fixture root active in the
	/// hierarchy and Map.Index in range. Slots outside the current occurrence qualify only once
	/// they have published outputs, and every slot in the occurrence must have its features and
	/// view batch ready.
	/// </summary>
	private bool OutputsReady(int Index) {
		if (!OwnedSlot(Index) || !Owner.Active || !Owner.Peak.CampfireOutputsReady
		 || !Fixtures[Index]!.Root.gameObject.activeInHierarchy
		 || Map.Index < 0 || Map.Index >= Owner.Slots.Length) {
			return false;
		}
		FeatureOccurrence Occurrence = Owner.Slots[Index].Occurrence;
		if (Occurrence != Owner.Slots[Map.Index].Occurrence && Owner.Peak.CampfireOutputs(Index) == 0) {
			return false;
		}
		foreach (MapSlot Feature in Occurrence.Slots) {
			if (!Feature.FeaturesReady || !Feature.ViewBatchReady) {
				return false;
			}
		}
		return true;
	}
	private static bool EligibleOutput(ISpawner Spawner) {
		// Both spawner kinds use the same rule: enough players in the room (0 outside a room), and
		// an ascent below the limit unless the limit is -1.
		if (Spawner is Spawner Multi) {
			return Multi.playersInRoomRequirement <= (PhotonNetwork.CurrentRoom?.PlayerCount ?? 0)
				&& (Multi.belowAscentRequirement == -1 || Ascents.currentAscent < Multi.belowAscentRequirement);
		}
		if (Spawner is not SingleItemSpawner Single) {
			throw new InvalidOperationException("A Peak campfire output has an unsupported spawner type.");
		}
		return Single.playersInRoomRequirement <= (PhotonNetwork.CurrentRoom?.PlayerCount ?? 0)
			&& (Single.belowAscentRequirement == -1 || Ascents.currentAscent < Single.belowAscentRequirement);
	}
	/// <summary>
	/// True means the native spawn is skipped with an empty result. False is returned for
	/// non-fixture spawners, destroyed components and the runtime's own guarded call. On the master
	/// the skipped spawn becomes a reconciliation, so items always come from tracked operations.
	/// </summary>
	private bool TryHandleOutputSpawner(ISpawner Spawner, out List<Photon.Pun.PhotonView> Result) {
		Result = null!;
		if (Spawner is not UnityEngine.Component Component || !Component
		 || !OutputIndex.TryGetValue(Spawner, out PeakCampfireFixture? Fixture)) {
			return false;
		}
		if (Fixture.ActiveSpawner == Spawner) {
			return false;
		}
		Result = [];
		if (PhotonNetwork.IsMasterClient) {
			ReconcileOutputs(Fixture.Index, false, null);
		}
		return true;
	}
	/// <summary>
	/// A lit campfire is never blocked, and an unlit one that is not completion-ready always is. A
	/// ready unlit campfire is blocked unless its checkpoint is current and interaction-ready.
	/// </summary>
	private bool BlocksInteraction(global::Campfire Campfire) {
		if (!Campfire || !FixtureIndex.TryGetValue(Campfire, out PeakCampfireFixture? Fixture)) {
			return false;
		}
		if (!Owner.Peak.CompletionReady(Fixture.Index) || Owner.Peak.CampfireLit(Fixture.Index)) {
			return !Owner.Peak.CampfireLit(Fixture.Index);
		}
		return !Checkpoints.TryGet(Fixture.Index, out PeakCheckpointRuntime.PeakCheckpoint? Checkpoint)
			|| !Checkpoints.IsCurrent(Checkpoint) || !Checkpoint.CompletionInteractionReady;
	}
	/// <summary>
	/// Consumes the interaction for owned unlit campfires and requests a deferred light only when
	/// not blocked. Lit and non-owned campfires fall through to native code.
	/// </summary>
	private bool HandleInteraction(global::Campfire Campfire) {
		if (!Campfire || !FixtureIndex.TryGetValue(Campfire, out PeakCampfireFixture? Fixture)) {
			return false;
		}
		if (Owner.Peak.CampfireLit(Fixture.Index)) {
			return false;
		}
		if (!BlocksInteraction(Campfire)) {
			Owner.Network.DeferredOperations.RequestPeakCampfireLight(Fixture.Index);
		}
		return true;
	}
	/// <summary>
	/// Resolved from Map.CurrentRun on every call; null when no run is current.
	/// </summary>
	private static PeakCampfireRuntime? Current => Map.CurrentRun?.Peak.Campfire;
	private sealed class PeakCampfireFixture {
		internal PeakCampfireFixture(int Index, Transform Root, global::Campfire Campfire,
			BerryBush[] Marshmallows, SingleItemSpawner Backpack) {
			this.Index = Index;
			this.Root = Root;
			this.Campfire = Campfire;
			this.Marshmallows = Marshmallows;
			this.Backpack = Backpack;
			// Disabling the spawner components stops their Unity update callbacks, leaving
			// explicit TrySpawnItems calls as the spawn path.
			foreach (BerryBush Marshmallow in Marshmallows) {
				Marshmallow.enabled = false;
			}
			Backpack.enabled = false;
		}
		internal int Index { get; }
		internal Transform Root { get; }
		internal global::Campfire Campfire { get; }
		internal BerryBush[] Marshmallows { get; }
		internal SingleItemSpawner Backpack { get; }
		internal ISpawner? ActiveSpawner { get; set; }
		/// <summary>
		/// Maps an output index to its spawner: indexes below the marshmallow count are bushes, the
		/// index equal to it is the backpack, and anything higher throws.
		/// </summary>
		internal ISpawner Output(int Index) {
			return Index < Marshmallows.Length ? Marshmallows[Index]
				: Index == Marshmallows.Length ? Backpack
				: throw new ArgumentOutOfRangeException(nameof(Index));
		}
	}
	/// <summary>
	/// A false prefix result skips the native method and keeps the result assigned by
	/// TryHandleOutputSpawner; with no current run the original runs.
	/// </summary>
	[HarmonyPatch(typeof(Spawner), nameof(Spawner.TrySpawnItems))]
	private static class NativeOutputSpawnGatePatch {
		[HarmonyPrefix]
		private static bool Prefix(Spawner __instance, ref List<Photon.Pun.PhotonView> __result) {
			PeakCampfireRuntime? Applied = Current;
			return Applied?.TryHandleOutputSpawner(__instance, out __result) != true;
		}
	}
	[HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems))]
	private static class SingleOutputSpawnGatePatch {
		[HarmonyPrefix]
		private static bool Prefix(SingleItemSpawner __instance, ref List<Photon.Pun.PhotonView> __result) {
			PeakCampfireRuntime? Applied = Current;
			return Applied?.TryHandleOutputSpawner(__instance, out __result) != true;
		}
	}
	/// <summary>
	/// Forces IsConstantlyInteractable to false only for owned campfires that are blocked.
	/// </summary>
	[HarmonyPatch(typeof(global::Campfire), nameof(global::Campfire.IsConstantlyInteractable))]
	private static class CampfireAvailabilityPatch {
		[HarmonyPrefix]
		private static bool Prefix(global::Campfire __instance, ref bool __result) {
			PeakCampfireRuntime? Applied = Current;
			if (Applied?.BlocksInteraction(__instance) != true) {
				return true;
			}
			__result = false;
			return false;
		}
	}
	/// <summary>
	/// The native cast-finished handler is skipped whenever HandleInteraction claims the campfire.
	/// </summary>
	[HarmonyPatch(typeof(global::Campfire), nameof(global::Campfire.Interact_CastFinished))]
	private static class CampfireInteractionPatch {
		[HarmonyPrefix]
		private static bool Prefix(global::Campfire __instance) {
			PeakCampfireRuntime? Applied = Current;
			return Applied?.HandleInteraction(__instance) != true;
		}
	}
}
