/*
 * Regenerates one hooked target of a prop occurrence as a coroutine, then either publishes the
 * result through Photon room properties or replays and checks a result that is already published.
 * It reads any published target for the key and revision, retires what the target root held, runs
 * native generation inside an output capture, and freezes the catalog, spawn trackers and
 * networked views. An optional light volume rebake follows. Offline runs register fake items and
 * finish at once; a master without a published target writes a new ledger with target and RPC
 * properties and waits for it to settle. A replay, or the master after publishing, then registers
 * the batch, checks the replay facts against local facts and stores the output, while a finally
 * block undoes partial work and gathers cleanup errors into CancellationFailure.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace JALLETIX.Library;

internal sealed partial class HookedPropGeneration {
	/// <summary>
	/// Values are distinct powers of two, so they can be combined as bit flags.
	/// </summary>
	private enum ZoneActions {
		Generation = 1,
		Fog = 2,
		NativeSource = 4,
		Interaction = 8,
	}

	/// <summary>
	/// Writer.RequireCurrent is called again after frames have been yielded, because generation,
	/// rebake and publication all span several frames.
	/// </summary>
	private IEnumerator Generate(Preparation Preparation, MapRun.FeatureWriter Writer) {
		FeatureOccurrence Declaration = Declarations[Preparation.RecordIndex];
		HookedPropInstance Occurrence = Declaration.Occurrence;
		HookedPropTarget Target = Occurrence.HookedTargets[Preparation.TargetIndex];
		var Key = GeneratedBatchKey.Hooked(Occurrence.RequestIndex, Preparation.TargetIndex);
		// True only for the master client inside a room; that client may generate even without a
		// published target.
		bool RejoiningLocalOutput = Room != null && PhotonNetwork.IsMasterClient;
		var Remote = ReadTarget(Key, Preparation.Revision, out ViewBatchEnvelope Envelope,
			out int[] PriorItemIds, out byte[]? PriorCatalog, out byte[]? PriorTrackers);
		// A non-master client in a room with nothing published has nothing to replay, so it clears
		// Replacing and ends without touching the target.
		if (Room != null && Remote == null && !RejoiningLocalOutput) {
			Replacing = null;
			yield break;
		}
		// A fresh generation takes its actors from RequiredActors; a replay reuses the item ids
		// read from the published target, so the re-encoded target carries the same set.
		int[] ReservationActors = Remote is null ? RequiredActors() : PriorItemIds;
		// On replay, the published target and its RPC property are reserved against the budget
		// before any regeneration, with retained cleanup reserved as well.
		if (Remote != null)
			RequireBudget(new ExitGames.Client.Photon.Hashtable {
				[TargetKey(Key)] = Remote,
				[RpcKey(Key)] = Room!.CustomProperties[RpcKey(Key)],
			}, reserveRetainedCleanup: true);
		// Effects are captured before retirement so that the projection refreshes further down can
		// react to effects that existed only before regeneration.
		OutputEffects Effects = CaptureEffects(Target);
		Run.ClimbingFixtures.Retire(Target.Root!.gameObject);
		Run.PropInteractions.Retire(Target.Root!.gameObject);
		Run.SurfaceTextures.Retire(Target.Root!.gameObject);
		Run.NativeMaterials.Retire(Target.Root!.gameObject);
		Run.NativeSpawners.Retire(Target.Root!.gameObject);
		Occurrence.RetireActors(Target.Root!.gameObject);
		bool HadLocalOutput = Outputs.TryGetValue(Key, out LocalOutput? PriorOutput);
		Record PriorRecord = Current.ActiveRecord(Preparation.RecordIndex);
		// With no local output but a committed revision that is non-zero and differs from this one
		// (for example committed 3 while preparing 4), the revision-3 hooked sources and saved
		// tracker history are retired. A committed value of 0 means nothing was committed, so
		// nothing is retired.
		if (!HadLocalOutput && PriorRecord.Committed[Preparation.TargetIndex] > 0 &&
		    PriorRecord.Committed[Preparation.TargetIndex] != Preparation.Revision) {
			Run.NativeSpawns.RetireHookedSources(Target, PriorRecord.Committed[Preparation.TargetIndex]);
			RetireSavedHistory(PriorRecord.TrackerIds[Preparation.TargetIndex]);
		}
		// The second argument is true when there is no local output or its revision differs from
		// the one being prepared.
		RetireLocal(Key, !HadLocalOutput || PriorOutput!.Revision != Preparation.Revision);
		// The view batch is begun before generation, so the later FreezeLazyViews call can work
		// from this starting point for the views generation creates.
		var BeginViewBatch = Run.Network.ViewBatches.BeginHookedViewBatch(Target);
		Run.NativeSpawns.RetireOutputs(Target.Root!.gameObject);
		SpawnTrackerTransaction.RemoveSpawnTrackers(Target.Root);
		var BatchSeed = SeedFor(Target, Occurrence, Preparation.Revision);
		GeneratedPropOutputCapture? Capture = new(Target, Declaration.Catalog,
			Preparation.Revision, Occurrence.GeometryBudget, BatchSeed);
		// ActiveCapture stays set only while this coroutine runs; the finally block clears it on
		// every exit.
		ActiveCapture = Capture;
		// Every generated prop descends from its authored root only.
		var Operation = new NativeFeatureGeneration.GenerationOperation(
			Target.Grouper, Target.Roots, Occurrence.Roots, Occurrence.Slots[0].Frame, BatchSeed,
			Run.Configuration.Environment.NoSkyProps, false, Writer, null, null, null, null, null, true,
			Capture.AfterClear,
			Declaration.Authoring.HasGeneratedFlows ? (Main, Overlay) =>
				Run.NativeSpawns.ExtractSeams(new[] { Main!, Overlay! }, Occurrence.GeometryBudget, Writer) : null,
			null, null, Occurrence.GeometryBudget, null, null,
			() => Run.NativeSpawns.EnrollHookedSources(Target));
		// Batch collects failures raised by both the generation and the rebake enumerators; each
		// is checked and rethrown once its enumerator finishes.
		FeatureGeneration.Operation Batch = Run.Features.BeginOperation();
		ViewBatchSynchronization.PendingViewBatch? PendingBatch = null;
		bool LightVolumeCommitted = false;
		bool PublicationFinished = false;
		try {
			// Inner steps are forwarded one by one, and the inner enumerator is disposed even when
			// the outer coroutine is stopped mid-way.
			IEnumerator GenerationSteps = FeatureGeneration.RunFeatureRoot(NativeFeatureGeneration.Run(Operation), Batch, Writer);
			try {
				while (GenerationSteps.MoveNext())
					yield return GenerationSteps.Current;
			}
			finally {
				(GenerationSteps as IDisposable)?.Dispose();
			}
			if (Batch.Failure is { } GenerationFailure)
				ExceptionPropagation.Throw(GenerationFailure);
			Writer.RequireCurrent();
			// Scripts may create trackers while this own capture is live. They are part of this target and never enter
			// another capture through the root or a descendant's shared tracker chain.
			byte[] Trackers = SpawnTrackerTransaction.AttachHookedSpawnTrackers(
				Target, Occurrence.RequestIndex, Preparation.Revision, out string[] TrackerIds);
			// The record is read again after the yields; if this revision is already committed,
			// rebuilding it must reproduce exactly the same tracker ids.
			Record FinalRecord = Current.ActiveRecord(Preparation.RecordIndex);
			if (FinalRecord.Committed[Preparation.TargetIndex] == Preparation.Revision &&
			    !SameTrackerIds(FinalRecord.TrackerIds[Preparation.TargetIndex], TrackerIds))
				throw new InvalidOperationException(
					"Hooked reconstruction changed its committed tracker identities.");
			Run.NativeSpawns.EnrollHookedSources(Target);
			byte[] Catalog = Capture.Freeze();
			// A replay must produce a catalog and tracker bytes identical to those read from the
			// published target, or the local world would differ from the host's.
			if (Remote is not null &&
			    (!Catalog.AsSpan().SequenceEqual(PriorCatalog) || !Trackers.AsSpan().SequenceEqual(PriorTrackers)))
				throw new InvalidOperationException(
					"Hooked generation raw output or spawn tracker identity diverged.");
			Run.ClimbingFixtures.Enroll(Occurrence);
			Occurrence.EnrollActors(Declaration.Authoring, Occurrence.Container, Target.Root!);
			foreach (MapSlot Slot in Occurrence.Slots)
				AuthoringRuntime.RefreshSlot(Slot.Index);
			OutputEffects AppliedEffects = CaptureEffects(Target);
			// Each projection refreshes when either the old or the new effects need it, so
			// removing weather or geometry also invalidates what it left behind.
			if (Effects.Weather || AppliedEffects.Weather)
				WeatherProjection.InvalidateEnvironment(Occurrence);
			if (Effects.SpecialDay || AppliedEffects.SpecialDay)
				SpecialDayProjection.Refresh();
			if (Effects.Geometry || AppliedEffects.Geometry)
				TerrainSplatProjection.Refresh();
			ViewBatchSynchronization.ViewBatch FrozenBatch = Run.Network.ViewBatches.FreezeLazyViews(
				Occurrence.RequestIndex, BeginViewBatch, metadataOnly: false, seed: BatchSeed,
				captureRoot: Target.Root);
			PendingBatch = new ViewBatchSynchronization.PendingViewBatch(FrozenBatch);
			// On replay, the RPC size derived from the frozen views must equal the reservation
			// already held for the RPC key.
			int MaximumRpc = MaximumRpcBytes(Key, Preparation.Revision, FrozenBatch.Views, Room is not null);
			if (Remote != null) {
				ReadRpc(Key, Preparation.Revision, Hash(Remote), out _, out _);
				PropertyReservation RetainedReservation = RetainedPropertyBytes[RpcKey(Key)];
				if (RetainedReservation.RequiredBytes != MaximumRpc)
					throw new InvalidOperationException(
						"Hooked replay capacity differs from its frozen native inventory.");
			}
			// LightVolumeCommitted is set before the rebake runs, so that a failure anywhere later
			// makes the finally block unregister the hooked light publication.
			bool LightVolumeScheduled = Run.LightVolumes.ScheduleRebake(
				Run, Occurrence.Slots[0],
				Run.SelectedActiveSlot?.Occurrence == Occurrence,
				Effects.Lighting || AppliedEffects.Lighting);
			if (LightVolumeScheduled) {
				Run.LightVolumes.BeginHookedPublication(Key, Preparation.Revision);
				LightVolumeCommitted = true;
				IEnumerator RebakeSteps = FeatureGeneration.RunFeatureRoot(new LightVolumeRebake(
					Run.LightVolumes, Run, Occurrence.Slots[0], true, Writer).Execute(), Batch, Writer);
				try {
					while (RebakeSteps.MoveNext())
						yield return RebakeSteps.Current;
				}
				finally {
					(RebakeSteps as IDisposable)?.Dispose();
				}
				if (Batch.Failure is { } RebakeFailure)
					ExceptionPropagation.Throw(RebakeFailure);
			}
			// This branch creates a new publication, either offline or as a master without a
			// published target; a replay skips straight to the shared registration below.
			if (Room == null || Remote == null) {
				ReserveDeclarationShape(Room, Preparation, TrackerIds);
				var TargetProperties = EncodeTarget(
					Key, Preparation.Revision, ReservationActors, Catalog, Trackers,
					Run.Network.ViewBatches.MaximumViewValue(FrozenBatch));
				int TargetMaximum = GeneratedRpcDeferral.SerializePhotonValue(TargetProperties).Length;
				// The serialized target must fit within 32,767 bytes, and the replay budget
				// reserves target plus RPC with checked addition so an overflow throws.
				if (TargetMaximum > 32_767)
					throw new InvalidOperationException("Hooked output exceeds its Photon property budget.");
				Run.ReplayBudget.Reserve(Capture, checked(TargetMaximum + MaximumRpc));
				if (Room != null && !Run.Network.ViewBatches.HasRoomViewCapacity(FrozenBatch.Views.Length))
					throw new InvalidOperationException("The Photon room cannot fit the Hooked object batch.");
				int[] FakeViewIds = Run.Network.ViewBatches.AllocateFakeItemIds(
					FrozenBatch, out int FakeIdStart);
				int[] ProvisionalIds = new int[FrozenBatch.Views.Length];
				// Room view ids are allocated inside a room and local ids otherwise. Any positive
				// id is recorded as provisional before the failure check, so the finally block can
				// restore it even when allocation reported failure.
				for (int ViewIndex = 0; ViewIndex < FrozenBatch.Views.Length; ViewIndex++) {
					PhotonView ObjectView = FrozenBatch.Views[ViewIndex];
					bool Allocated = Room != null
						? PhotonNetwork.AllocateRoomViewID(ObjectView)
						: PhotonNetwork.AllocateViewID(ObjectView);
					if (ObjectView.ViewID > 0)
						PendingBatch.ProvisionalViewIds.Add((ObjectView, ObjectView.ViewID));
					if (!Allocated || ObjectView.ViewID <= 0)
						throw new InvalidOperationException("Hooked generation could not allocate a PhotonView.");
					ProvisionalIds[ViewIndex] = ObjectView.ViewID;
				}
				GeneratedRpcDeferral.HoldRegisteredBatch(Run, Key, FrozenBatch.Views);
				GeneratedRpcDeferral.BatchCatalog Fixture;
				// Offline there is no room to publish to: fake items are applied, the batch is
				// initialized locally, the output is stored already marked initialized, and the
				// coroutine ends here.
				if (Room == null) {
					if (!Run.Network.ViewBatches.ApplyFakeItemBatch(
							FrozenBatch, FakeViewIds, FakeIdStart))
						throw new InvalidOperationException(
							"Hooked generation could not register local FakeItems.");
					Fixture = GeneratedRpcDeferral.InitializeLocalBatch(
						Run, FrozenBatch.Roots, FrozenBatch.Views);
					Writer.RequireCurrent();
					Envelope = new ViewBatchEnvelope(
						Run.GenerationEpoch, Run.LayoutRevision, BatchSeed, FrozenBatch.PathHash,
						ProvisionalIds, Fixture.ImmutableFingerprint,
						FrozenBatch.FakePathHash, FakeViewIds, false,
						FrozenBatch.NetworkContract.Hash, FakeIdStart);
					Remote = EncodeTarget(
						Key, Preparation.Revision, ReservationActors, Catalog, Trackers,
						Envelope.ToPropertyValue());
					RequireBudget(new ExitGames.Client.Photon.Hashtable { [TargetKey(Key)] = Remote }, Capture, false);
					// Provisional ids are committed only after the budget check passes, so a
					// budget failure leaves them for the finally block to restore.
					Run.Network.ViewBatches.CommitProvisionalViewIds(PendingBatch);
					PendingBatch.LocalRegistrationComplete = true;
					LocalOutput LocalOutput = new(
						Key, Preparation.Revision, PendingBatch, Remote,
						Hash(Remote), Fixture, ReservationActors, TrackerIds, MaximumRpc) {
						Initialized = true, MasterInitialized = true, Origins = Capture,
					};
					Outputs.Add(Key, LocalOutput);
					AddViews(LocalOutput);
					Replacing = null;
					PublicationFinished = true;
					Run.ClimbingFixtures.Admit(Occurrence, Target.Root!);
					Run.PropInteractions.Admit(Occurrence, Target.Root!);
					Occurrence.PublishActors(Target.Root!);
					if (LightVolumeScheduled)
						Run.LightVolumes.CommitHooked(Run, Target, Preparation.Revision);
					yield break;
				}
				// A joining client may interleave with the host Instantiate and see an incomplete hierarchy.
				GeneratedRpcDeferral.RunMasterInitialization(Run, FrozenBatch.Views);
				// Scheduling control is claimed when any view in the batch has a Beehive
				// component.
				bool ControlsSchedules = false;
				foreach (PhotonView ObjectView in FrozenBatch.Views)
					ControlsSchedules |= ObjectView.GetComponent<Beehive>() != null;
				Fixture = GeneratedRpcDeferral.SnapshotBatch(
					Run, FrozenBatch.Roots, FrozenBatch.Views, PhotonNetwork.LocalPlayer.ActorNumber,
					ControlsSchedules);
				// Create the immutable address only after Master Initialization fixes the view IDs.
				Envelope = new ViewBatchEnvelope(
					Run.GenerationEpoch, Run.LayoutRevision, BatchSeed, FrozenBatch.PathHash,
					ProvisionalIds, Fixture.ImmutableFingerprint,
					FrozenBatch.FakePathHash, FakeViewIds, false,
					FrozenBatch.NetworkContract.Hash, FakeIdStart);
				Remote = EncodeTarget(
					Key, Preparation.Revision, ReservationActors, Catalog, Trackers, Envelope.ToPropertyValue());
				byte[] RemoteHash = Hash(Remote);
				// The RPC carries an empty actor list and a zero count at this point.
				object?[] Rpc = EncodeRpc(
					Key, Preparation.Revision, RemoteHash, Fixture, Array.Empty<int>(), 0, MaximumRpc);
				// The new ledger copies the current state with its revision raised by one; a
				// rejected publication throws and triggers the cleanup below.
				if (!Publish(new Ledger(checked(Current.Revision + 1), Current.Records, Current.ClockEpoch,
						Current.ClockAnchor, Current.CheckpointRestoreClock, Current.Preparing),
						new ExitGames.Client.Photon.Hashtable {
							[TargetKey(Key)] = Remote,
							[RpcKey(Key)] = Rpc,
						}, reserveRetainedCleanup: false, RetainedCleanup: Capture,
						rpcSnapshot: new RpcSnapshot(
							Rpc, Key, Preparation.Revision, RemoteHash,
							Fixture, Array.Empty<int>(), MaximumRpc)))
					throw new InvalidOperationException("Hooked generation target publication was rejected.");
				// Waits frame by frame until no ledger change is pending, checking the writer
				// before each yield and observing control after it.
				while (Pending != null) {
					Writer.RequireCurrent();
					yield return null;
					ObserveControl();
				}
			}
			Writer.RequireCurrent();
			// Both the replay path and the master path read the RPC for the hash of the target
			// they hold.
			var ReplayFixtures = ReadRpc(
				Key, Preparation.Revision, Hash(Remote), out int[] ActorIds, out _);
			// Enroll every view before remote RPCs resume on the following frame.
			Run.Network.ViewBatches.RegisterHookedBatch(Key, PendingBatch, Envelope.ToPropertyValue());
			GeneratedRpcDeferral.BatchCatalog LocalCatalog = GeneratedRpcDeferral.SealBatch(
				Run, FrozenBatch.Roots, FrozenBatch.Views);
			int[] Expected = Envelope.ViewIds;
			// The replayed fixtures must contain the local sealed facts for the expected view ids,
			// and their fingerprint must match the envelope; the local actor is passed as the
			// initializer only if it matches the recorded initialization actor.
			if (!ReplayFixtures.IncludesLocalFacts(
					LocalCatalog, ReplayFixtures.InitializationActor ==
						PhotonNetwork.LocalPlayer.ActorNumber, Expected) ||
			    !ReplayFixtures.ImmutableFingerprint.AsSpan().SequenceEqual(
				    Envelope.ReplayCatalogFingerprint))
				throw new InvalidOperationException("Hooked generation replay facts diverged.");
			LocalOutput Output = new(
				Key, Preparation.Revision, PendingBatch, Remote, Hash(Remote), ReplayFixtures,
				ReservationActors, TrackerIds, MaximumRpc) { Origins = Capture };
			Outputs.Add(Key, Output);
			AddViews(Output);
			PublicationFinished = true;
			if (LightVolumeScheduled) Run.LightVolumes.CommitHooked(Run, Target, Preparation.Revision);
		}
		finally {
			ActiveCapture = null;
			// Cleanup errors are collected rather than thrown, so one failing step does not skip
			// the rest or mask the exception already propagating.
			List<System.Exception>? Failures = null;
			void recordFailure(Action Action) {
				try { Action(); } catch (System.Exception Error) { (Failures ??= new()).Add(Error); }
			}
			// Climbing fixtures are rejected on every exit, successful or not.
			recordFailure(() => Run.ClimbingFixtures.Reject(Occurrence));
			// Without finished publication, actor, texture, material and spawner registrations
			// made for the target root are retired again.
			if (!PublicationFinished) {
				recordFailure(() => Occurrence.RetireActors(Target.Root!.gameObject));
				recordFailure(() => Run.SurfaceTextures.Retire(Target.Root!.gameObject));
				recordFailure(() => Run.NativeMaterials.Retire(Target.Root!.gameObject));
				recordFailure(() => Run.NativeSpawners.Retire(Target.Root!.gameObject));
			}
			if (!PublicationFinished && LightVolumeCommitted) recordFailure(() => Run.LightVolumes.UnregisterHooked(Run, Key, Preparation.Revision, abortSubtree: true));
			if (!PublicationFinished && PendingBatch != null) recordFailure(() => Run.Network.ViewBatches.RestoreProvisionalViewIds(PendingBatch));
			// Any earlier CancellationFailure is placed first, and the cleanup errors are stored
			// with it in a single AggregateException.
			if (Failures != null) {
				System.Exception? CoordinatorFailure = CancellationFailure;
				if (CoordinatorFailure != null) Failures.Insert(0, CoordinatorFailure);
				CancellationFailure = new AggregateException("Hooked generation support cleanup failed.", Failures);
			}
		}
	}
}
