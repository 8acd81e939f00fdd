/*
 * Regenerates the props attached to one hooked target as a coroutine, then makes the result agree
 * across the network. Generate first reads any output already published for the target's key and
 * revision. A non-master client in a room with nothing published stops there. Otherwise it clears
 * the target's earlier runtime state and runs native generation into a capture. The captured
 * bytes, spawn tracker IDs and replay sizes are then either checked against the published copy, or
 * encoded, budgeted and published with newly allocated PhotonView IDs. With no room the result is
 * stored directly; in a room the published RPC facts are read back and checked before storing, and
 * a finally block undoes partial work when nothing was committed.
 */
namespace JALLETIX.Library;

using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static FeatureGeneration;

internal sealed partial class HookedPropGeneration
{
    /// <summary>
    /// Each member is a distinct power of two, so members can be combined with bitwise OR and
    /// tested one flag at a time.
    /// </summary>
    private enum ZoneActions
    {
        Generation = 1,
        Fog = 2,
        NativeSource = 4,
        Interaction = 8
    }

    /// <summary>
    /// Every yield comes from the nested generation or light-rebake steps, or from waiting on a
    /// pending publication, and Writer.RequireCurrent is checked again after these waits before
    /// state changes. The committed flag marks success, and the finally block reads it to decide
    /// whether to roll back spawned sources, view batches, light drafts and provisional view IDs.
    /// </summary>
    private IEnumerator Generate(
        Preparation Preparation,
        MapRun.FeatureWriter Writer
    )
    {
        var declaration = Declarations[Preparation.RecordIndex];
        var occurrence = declaration.Occurrence;
        var target = occurrence.HookedTargets[Preparation.TargetIndex];
        // The key combines the occurrence's request index with the target index, so each hooked
        // target of an occurrence gets its own published properties.
        var key = GeneratedBatchKey.Hooked(
            occurrence.RequestIndex, Preparation.TargetIndex
        );
        // Master status is sampled once, before any yield, and the early exit below uses this
        // snapshot.
        var wasMaster = Room is not null && PhotonNetwork.IsMasterClient;
        // A non-null result means output is already published for this key and revision. The out
        // values then hold its view batch, view IDs, raw capture bytes and spawn tracker IDs,
        // which later steps replay and compare against.
        var output = ReadTarget(
            key,
            Preparation.Revision,
            out var batch,
            out var viewIds,
            out var rawOutput,
            out var spawnTrackerIds
        );
        // Inside a room, only the master may produce output that has not been published yet. Other
        // clients clear the in-progress replacement and leave without touching the target.
        if (Room is not null && output is null && !wasMaster)
        {
            Replacing = default;
            yield break;
        }
        // New output takes its view IDs from RequiredActors. Replayed output instead has its
        // target and RPC properties, read from the room, checked against the budget.
        if (output is null)
            viewIds = RequiredActors();
        else
            RequireBudget(new() {
                [TargetKey(key)] = output,
                [RpcKey(key)] = Room!.CustomProperties[RpcKey(key)]
            }, null, true);
        // Effects are captured before the retire calls below, so later refreshes can react to
        // effects the old content had and not only to those of the new content.
        var effects = CaptureEffects(target);
        // Each runtime registry drops what it held for the target root before regeneration
        // replaces the content beneath it.
        Run.ClimbingFixtures.Retire(target.Root.gameObject);
        Run.PropInteractions.Retire(target.Root.gameObject);
        Run.SurfaceTextures.Retire(target.Root.gameObject);
        Run.NativeMaterials.Retire(target.Root.gameObject);
        Run.NativeSpawners.Retire(target.Root.gameObject, false);
        occurrence.RetireActors(target.Root.gameObject);
        var hadLocal = Outputs.TryGetValue(key, out var local);
        var activeRecord = Current.ActiveRecord(Preparation.RecordIndex);
        // With no local output, the committed revision from the active ledger record serves as the
        // previous tracker; zero means nothing was committed.
        var previousTracker = hadLocal ? 0 :
            activeRecord.Committed[Preparation.TargetIndex];
        // Only content committed under another revision is retired here. For example, a committed
        // revision of 3 while preparing 4 retires the revision-3 sources and saved history, while
        // 4 against 4 keeps them.
        if (!hadLocal && previousTracker > 0 &&
            previousTracker != Preparation.Revision)
        {
            Run.NativeSpawns.RetireHookedSources(target, previousTracker);
            RetireSavedHistory(
                activeRecord.TrackerIds[Preparation.TargetIndex]
            );
        }
        // The second argument is true when there was no local output or when its revision differs
        // from the one being generated.
        RetireLocal(key, !hadLocal || local.Revision != Preparation.Revision);
        // The fallback view is opened before the old outputs and spawn trackers are removed, and
        // is later passed to FreezeLazyViews.
        var fallbackView = Run.Network.ViewBatches
            .BeginHookedViewBatch(target);
        Run.NativeSpawns.RetireOutputs(target.Root.gameObject);
        SpawnTrackerTransaction.RemoveSpawnTrackers(target.Root);
        // The seed depends only on target, occurrence and revision, so rerunning the same revision
        // is expected to reproduce the bytes that the divergence checks below compare.
        var seed = SeedFor(
            target, occurrence, Preparation.Revision
        );
        var capture = new GeneratedPropOutputCapture(
            target,
            declaration.Catalog,
            Preparation.Revision,
            occurrence.GeometryBudget,
            seed
        );
        // ActiveCapture exposes the capture while generation runs and is reset to null in the
        // finally block whatever the outcome.
        ActiveCapture = capture;
        // Generated flows are bound only when the authoring declares them; otherwise that callback
        // is null. The capture's AfterClear is passed in as a callback.
        NativeFeatureGeneration.GenerationOperation Generation = new(
            target.Grouper,
            target.Roots,
            occurrence.Roots,
            occurrence.Slots[0].Frame,
            seed,
            Run.Configuration.Environment.NoSkyProps,
            false,
            Writer,
            null,
            null,
            null,
            null,
            null,
            true,
            capture.AfterClear,
            declaration.Authoring.HasGeneratedFlows ?
                (Prefab, Instance) =>
                    declaration.Authoring.BindGeneratedFlows(
                        Prefab, Instance, occurrence.GeometryBudget,
                        occurrence.RequireCustomFrame(declaration.Authoring.Id)
                    ) : null,
            null,
            null,
            occurrence.GeometryBudget,
            null, null,
            null
        );
        // The operation records failures from nested steps in operation.Failure instead of
        // throwing them through the yield loop.
        var operation = Run.Features.BeginOperation();
        // These three locals tell the finally block what to undo: the pending view batch, a
        // started light draft, and whether the output was committed.
        ViewBatchSynchronization.PendingViewBatch? pendingBatch = null;
        var lightDraftStarted = false;
        var committed = false;
        try
        {
            var generationSteps = FeatureGeneration.RunFeatureRoot(
                NativeFeatureGeneration.Run(Generation),
                operation,
                Writer
            );
            // Each inner step is yielded to this coroutine's caller, and the finally disposes the
            // inner enumerator if this coroutine is stopped partway.
            try
            {
                while (generationSteps.MoveNext())
                    yield return generationSteps.Current;
            }
            finally
            {
                (generationSteps as IDisposable)?.Dispose();
            }
            // Failures recorded during the yielded steps surface here as an exception, which
            // reaches the outer finally with committed still false.
            if (operation.Failure is not null)
                ExceptionPropagation.Throw(operation.Failure);
            // The yields may have left the writer stale, so it is checked again before trackers
            // are attached.
            Writer.RequireCurrent();
            var attached =
                SpawnTrackerTransaction.AttachHookedSpawnTrackers(
                    target,
                    occurrence.RequestIndex,
                    Preparation.Revision,
                    out var trackerIds
                );
            var retainedRecord = Current.ActiveRecord(
                Preparation.RecordIndex
            );
            // When this revision is already committed, a rebuild must reproduce the same tracker
            // identities, because the committed record still holds the old ones.
            if (retainedRecord.Committed[Preparation.TargetIndex] ==
                Preparation.Revision &&
                !SameTrackerIds(
                    retainedRecord.TrackerIds[Preparation.TargetIndex],
                    trackerIds
                ))
                throw new InvalidOperationException(
                    "Hooked reconstruction changed its committed " +
                    "tracker identities."
                );
            Run.NativeSpawns.EnrollHookedSources(target);
            var encodedOutput = capture.Freeze();
            // Replaying published output must yield byte-identical capture data and the same
            // attached tracker IDs. Any difference means generation did not reproduce the
            // published result for this seed.
            if (output is not null &&
                (!encodedOutput.AsSpan().SequenceEqual(rawOutput) ||
                 !attached.AsSpan().SequenceEqual(spawnTrackerIds)))
                throw new InvalidOperationException(
                    "Hooked generation raw output or spawn " +
                    "tracker identity diverged."
                );
            Run.ClimbingFixtures.Enroll(occurrence);
            occurrence.EnrollActors(
                declaration.Authoring,
                occurrence.Container,
                target.Root
            );
            foreach (var slot in occurrence.Slots)
                AuthoringRuntime.RefreshSlot(slot.Index);
            var postEffects = CaptureEffects(target);
            // Each projection is refreshed when the effect was present either before or after, so
            // both adding and removing weather, special-day or geometry content trigger it.
            if (effects.Weather || postEffects.Weather)
                WeatherProjection.InvalidateEnvironment(occurrence);
            if (effects.SpecialDay || postEffects.SpecialDay)
                SpecialDayProjection.Refresh();
            if (effects.Geometry || postEffects.Geometry)
                TerrainSplatProjection.Refresh();
            var viewBatch = Run.Network.ViewBatches.FreezeLazyViews(
                occurrence.RequestIndex,
                fallbackView,
                false,
                seed,
                target.Root
            );
            // From here on pendingBatch is set, so a failure makes the finally block discard the
            // batch and release any provisional view IDs.
            pendingBatch = new(viewBatch);
            var replayPropertyBytes = MaximumRpcBytes(
                key,
                Preparation.Revision,
                viewBatch.Views,
                Room is not null
            );
            // On replay, the byte size reserved for the RPC property at publication must equal the
            // size computed now from the frozen views.
            if (output is not null)
            {
                ReadRpc(
                    key,
                    Preparation.Revision,
                    Hash(output),
                    out var _,
                    out var _
                );
                var reservedShape =
                    RetainedPropertyBytes[RpcKey(key)];
                if (reservedShape.RequiredBytes !=
                    replayPropertyBytes)
                    throw new InvalidOperationException(
                        "Hooked replay capacity differs from its frozen " +
                        "native inventory."
                    );
            }
            // ScheduleRebake reports whether this client must rebake light locally. The result
            // decides both the draft publication and the later CommitHooked calls.
            var localLight = Run.LightVolumes.ScheduleRebake(
                Run, occurrence.Slots[0],
                Run.SelectedActiveSlot?.Occurrence == occurrence,
                effects.Lighting || postEffects.Lighting
            );
            if (localLight)
            {
                Run.LightVolumes.BeginHookedPublication(
                    key,
                    Preparation.Revision
                );
                // This is set right after the draft begins, so any later failure cancels the draft
                // in the finally block.
                lightDraftStarted = true;
                var lightOperation =
                    new LightVolumeRebake(
                        Run.LightVolumes,
                        Run,
                        occurrence.Slots[0],
                        true,
                        Writer
                    );
                var lightSteps = FeatureGeneration.RunFeatureRoot(
                    lightOperation.Execute(),
                    operation,
                    Writer
                );
                try
                {
                    while (lightSteps.MoveNext())
                        yield return lightSteps.Current;
                }
                finally
                {
                    (lightSteps as IDisposable)?.Dispose();
                }
                if (operation.Failure is not null)
                    ExceptionPropagation.Throw(operation.Failure);
            }
            // This branch produces new output, either because no room exists or because this
            // client is the master and nothing is published yet. Replaying clients skip ahead to
            // reading the RPC.
            if (Room is null || output is null)
            {
                ReserveDeclarationShape(
                    Room, Preparation, trackerIds
                );
                // This first encoding uses the batch's maximum view value in place of the real
                // envelope. It gives a size estimate before any view ID is allocated.
                object[] encoded = EncodeTarget(
                    key,
                    Preparation.Revision,
                    viewIds,
                    encodedOutput,
                    attached,
                    Run.Network.ViewBatches.MaximumViewValue(
                        viewBatch
                    )
                );
                var payloadBytes =
                    GeneratedRpcDeferral.SerializePhotonValue(
                        encoded
                    ).Length;
                // For example, a 30000-byte payload passes, while a 32768-byte payload is rejected
                // before any budget or view ID is taken.
                if (payloadBytes > 32767)
                    throw new InvalidOperationException(
                        "Hooked output exceeds its Photon " +
                        "property budget."
                    );
                // The reservation covers both the target payload and the RPC property size. The
                // checked block makes an overflowing sum throw instead of wrapping.
                Run.ReplayBudget.Reserve(
                    capture,
                    checked(payloadBytes + replayPropertyBytes)
                );
                if (Room is not null &&
                    !Run.Network.ViewBatches.HasRoomViewCapacity(
                        viewBatch.Views.Length
                    ))
                    throw new InvalidOperationException(
                        "The Photon room cannot fit the " +
                        "Hooked object batch."
                    );
                var fakeIds =
                    Run.Network.ViewBatches.AllocateFakeItemIds(
                        viewBatch,
                        out var fakeSessionId
                    );
                var viewIdValues =
                    new int[viewBatch.Views.Length];
                for (var index = 0;
                     index < viewBatch.Views.Length;
                     ++index)
                {
                    var child = viewBatch.Views[index];
                    // Room view IDs are allocated inside a room and ordinary view IDs otherwise.
                    var allocated = Room is not null ?
                        PhotonNetwork.AllocateRoomViewID(child) :
                        PhotonNetwork.AllocateViewID(child);
                    // Any ID that was assigned is recorded before the failure check, so a view
                    // left with an ID when allocation reports failure is still released by
                    // ReleaseProvisionalViewIds in the finally block.
                    if (child.ViewID > 0)
                        pendingBatch.ProvisionalViewIds.Add((
                            child,
                            child.ViewID
                        ));
                    // Throwing here leaves committed false, so the provisional IDs recorded above
                    // are released.
                    if (!allocated || child.ViewID <= 0)
                        throw new InvalidOperationException(
                            "Hooked generation could not " +
                            "allocate a PhotonView."
                        );
                    viewIdValues[index] = child.ViewID;
                }
                GeneratedRpcDeferral.HoldRegisteredBatch(
                    Run, key, viewBatch.Views
                );
                // With no room there is no one to publish to, so the output is completed and
                // stored locally and the coroutine ends inside this block.
                if (Room is null)
                {
                    if (!Run.Network.ViewBatches.ApplyFakeItemBatch(
                        viewBatch,
                        fakeIds,
                        fakeSessionId
                    ))
                        throw new InvalidOperationException(
                            "Hooked generation could not " +
                            "register local FakeItems."
                        );
                    GeneratedRpcDeferral.BatchCatalog localCatalog =
                        GeneratedRpcDeferral.InitializeLocalBatch(
                            Run,
                            viewBatch.Roots,
                            viewBatch.Views
                        );
                    Writer.RequireCurrent();
                    ViewBatchEnvelope localBatch = new(
                        Run.GenerationEpoch,
                        Run.LayoutRevision,
                        seed,
                        viewBatch.PathHash,
                        viewIdValues,
                        localCatalog.ImmutableFingerprint,
                        viewBatch.FakePathHash,
                        fakeIds,
                        false,
                        viewBatch.NetworkContract.Hash,
                        fakeSessionId
                    );
                    // The output is encoded again with the real envelope, so the stored output
                    // carries the actual view IDs instead of the earlier size estimate.
                    output = EncodeTarget(
                        key,
                        Preparation.Revision,
                        viewIds,
                        encodedOutput,
                        attached,
                        localBatch.ToPropertyValue()
                    );
                    RequireBudget(
                        new() {
                            [TargetKey(key)] = output
                        },
                        capture
                    );
                    // Provisional view IDs are committed only after the final budget check, so a
                    // rejection still releases them.
                    Run.Network.ViewBatches
                        .CommitProvisionalViewIds(pendingBatch);
                    pendingBatch.LocalRegistrationComplete = true;
                    // Local output is marked initialized and master-initialized at once, since no
                    // other client takes part.
                    var localOutput = new LocalOutput(
                        key,
                        Preparation.Revision,
                        pendingBatch,
                        output,
                        Hash(output),
                        localCatalog,
                        viewIds,
                        trackerIds,
                        replayPropertyBytes
                    ) {
                        Initialized = true,
                        MasterInitialized = true,
                        Origins = capture
                    };
                    Outputs.Add(key, localOutput);
                    AddViews(localOutput);
                    Replacing = default;
                    // The committed flag is set before fixtures, interactions and actors are
                    // admitted, so a failure in those later calls does not trigger the rollback in
                    // the finally block.
                    committed = true;
                    Run.ClimbingFixtures.Admit(
                        occurrence,
                        target.Root
                    );
                    Run.PropInteractions.Admit(
                        occurrence,
                        target.Root
                    );
                    occurrence.PublishActors(target.Root);
                    if (localLight)
                        Run.LightVolumes.CommitHooked(
                            Run,
                            target,
                            Preparation.Revision
                        );
                    // The yield break still runs the finally block, which disposes the writer and
                    // skips rollback because committed is true.
                    yield break;
                }
                GeneratedRpcDeferral.RunMasterInitialization(
                    Run, viewBatch.Views
                );
                // Unity's bool conversion of GetComponent is true only when a Beehive component
                // exists, so the flag records whether any view in the batch has one.
                var containsBeehive = false;
                foreach (var child in viewBatch.Views)
                    containsBeehive |=
                        (bool)child.GetComponent<Beehive>();
                var catalog = GeneratedRpcDeferral.SnapshotBatch(
                    Run,
                    viewBatch.Roots,
                    viewBatch.Views,
                    PhotonNetwork.LocalPlayer.ActorNumber,
                    containsBeehive
                );
                // The envelope is stored in the batch out variable from ReadTarget. The shared
                // tail below then registers this master's batch the same way a replaying client
                // registers the published one.
                batch = new(
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    seed,
                    viewBatch.PathHash,
                    viewIdValues,
                    catalog.ImmutableFingerprint,
                    viewBatch.FakePathHash,
                    fakeIds,
                    false,
                    viewBatch.NetworkContract.Hash,
                    fakeSessionId
                );
                output = EncodeTarget(
                    key,
                    Preparation.Revision,
                    viewIds,
                    encodedOutput,
                    attached,
                    batch.ToPropertyValue()
                );
                var outputHash = Hash(output);
                var rpc = EncodeRpc(
                    key,
                    Preparation.Revision,
                    outputHash,
                    catalog,
                    [],
                    0,
                    replayPropertyBytes
                );
                // The ledger is published with its revision raised by one, checked against
                // overflow, and carries the target and RPC properties together. A false return
                // aborts through the rollback path.
                if (!Publish(
                    new Ledger(
                        checked(Current.Revision + 1),
                        Current.Records,
                        Current.ClockEpoch,
                        Current.ClockAnchor,
                        Current.CheckpointRestoreClock,
                        Current.Preparing
                    ),
                    new() {
                        [TargetKey(key)] = output,
                        [RpcKey(key)] = rpc
                    },
                    false,
                    capture,
                    new(
                        rpc,
                        key,
                        Preparation.Revision,
                        outputHash,
                        catalog,
                        [],
                        replayPropertyBytes
                    )
                ))
                    throw new InvalidOperationException(
                        "Hooked generation target publication " +
                        "was rejected."
                    );
                // Waits one frame at a time until the publication is no longer pending, checking
                // the writer before each wait and observing control after it.
                while (Pending is not null)
                {
                    Writer.RequireCurrent();
                    yield return null;
                    ObserveControl();
                }
            }
            // Shared tail, reached by the master after publication and by clients replaying
            // published output.
            Writer.RequireCurrent();
            // The RPC record that matches this key, revision and output hash is read back.
            var remote = ReadRpc(
                key,
                Preparation.Revision,
                Hash(output),
                out var _,
                out var _
            );
            Run.Network.ViewBatches.RegisterHookedBatch(
                key,
                pendingBatch,
                batch.ToPropertyValue()
            );
            var fact = GeneratedRpcDeferral.SealBatch(
                Run, viewBatch.Roots, viewBatch.Views
            );
            var retainedIds = batch.ViewIds;
            // Facts sealed from this client's views must be included in the remote record, and the
            // flag tells whether this client was the initializing actor. The remote catalog
            // fingerprint must also match the batch's replay fingerprint.
            if (!remote.IncludesLocalFacts(
                    fact,
                    remote.InitializationActor ==
                        PhotonNetwork.LocalPlayer.ActorNumber,
                    retainedIds
                ) ||
                !remote.ImmutableFingerprint.AsSpan().SequenceEqual(
                    batch.ReplayCatalogFingerprint
                ))
                throw new InvalidOperationException(
                    "Hooked generation replay facts diverged."
                );
            // Unlike the no-room output, this one is not marked initialized here.
            var remoteOutput = new LocalOutput(
                key,
                Preparation.Revision,
                pendingBatch,
                output,
                Hash(output),
                remote,
                viewIds,
                trackerIds,
                replayPropertyBytes
            ) {
                Origins = capture
            };
            Outputs.Add(key, remoteOutput);
            AddViews(remoteOutput);
            committed = true;
            if (localLight)
                Run.LightVolumes.CommitHooked(
                    Run,
                    target,
                    Preparation.Revision
                );
        }
        finally
        {
            // Every cleanup step is guarded, so one failing step does not stop the rest, and the
            // writer is disposed in every case.
            ActiveCapture = null;
            var failures = new List<Exception>();
            Guard(
                () => Writer.Dispose(),
                failures
            );
            // If nothing was committed, the sources, batch, outputs and trackers created by this
            // attempt are removed.
            if (!committed)
            {
                Guard(
                    () => Run.NativeSpawns.RetireHookedSources(
                        target, Preparation.Revision
                    ),
                    failures
                );
                if (pendingBatch is not null)
                    Guard(
                        () => GeneratedRpcDeferral.DiscardBatch(
                            Run, pendingBatch.Batch.Roots, pendingBatch.Batch.Views
                        ),
                        failures
                    );
                Guard(
                    () => Run.NativeSpawns.RetireOutputs(
                        target.Root.gameObject
                    ),
                    failures
                );
                Guard(
                    () => SpawnTrackerTransaction
                        .RemoveSpawnTrackers(target.Root),
                    failures
                );
            }
            // A light draft is cancelled only when it was started and nothing was committed.
            if (!committed && lightDraftStarted)
                Guard(
                    () => Run.LightVolumes
                        .CancelHooked(
                            target.BatchKey,
                            Preparation.Revision
                        ),
                    failures
                );
            if (!committed && pendingBatch is not null)
                Guard(
                    () => Run.Network.ViewBatches
                        .ReleaseProvisionalViewIds(pendingBatch),
                    failures
                );
            // Cleanup failures are combined with any existing cancellation failure, placed first,
            // into one AggregateException stored in CancellationFailure. When there are no
            // failures, that field is left unchanged.
            if (failures.Count > 0)
            {
                var cancellationFailure =
                    CancellationFailure;
                if (cancellationFailure is not null)
                    failures.Insert(0, cancellationFailure);
                CancellationFailure = new AggregateException(
                    "Hooked generation support cleanup failed.",
                    failures
                );
            }
        }
    }

    /// <summary>
    /// Runs one cleanup step. A failure is added to Failures, so the later steps still run.
    /// </summary>
    private static void Guard(Action Action, List<Exception> Failures) =>
        CleanupOperations.Capture(ref Failures, Action);
}
