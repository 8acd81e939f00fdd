/*
 * Publishes a prepared map layout into the game's run startup and takes it back down on failure or
 * release. A Harmony postfix wraps RunManager.StartRunRoutine in BeforeRunStart, which waits for
 * startup consensus, prepares the layout and calls Commit. Commit then waits for initial
 * generation, view synchronization, Hooked outputs and any light rebake before letting the game's
 * own coroutine run. Commit swaps the prepared slots into MapHandler and starts
 * FinishInitialCommit, which generates initial features and reports to the run's generation
 * barrier. A finalizer on MapHandler.InitializeMap routes to FinalizeInitializeMap, which
 * completes the commit through CompleteCommit or sends the failure to abort or rollback. The three
 * release paths gather cleanup failures in one list and rethrow them at the end. LayoutRevision
 * hashes the configuration and placement plan into a 32-bit layout identity.
 */
namespace JALLETIX.Library;

#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

// Safe commit and rollback. Published and rejected states clean up separately so rejection cannot run retirement hooks.
internal static class MapPublication
{
  /// <summary>
  /// Counts calls to FinalizeInitializeMap. BeforeRunStart snapshots it before startup, and an
  /// unchanged count after a failure means the finalizer never handled that failure, so
  /// BeforeRunStart must call HandleRunStartFailure itself.
  /// </summary>
  private static int InitializeMapFinalizations;

  /// <summary>
  /// When nothing is pending this does nothing. Otherwise it deactivates original map sources that
  /// the pending layout does not reuse. Commit makes the same DeactivateUnused call while
  /// publishing.
  /// </summary>
  internal static void SuppressOriginals()
  {
    if (Map.Pending == null)
      return;
    Map.Pending.Originals.DeactivateUnused(Map.Pending.Reused);
  }

  /// <summary>
  /// Finishes publication after the game's map initialization succeeds; only FinalizeInitializeMap
  /// calls it, and only while the run is publishing. The steps are ordered: validate clones, apply
  /// spawn histories, replay deferred FakeItem sync and bind authoring, then activate. After that
  /// it cleans up released zones and checks presentation. Effects, sounds, spawn trackers, plane
  /// removal and original retirement are committed last, so a throw before them leaves all of those
  /// uncommitted for the failure path.
  /// </summary>
  private static void CompleteCommit(MapRun run)
  {
    PreparedMap prepared = run.RollbackOwner;
    // The run must be the current run, must still be publishing and must own a prepared map.
    // Otherwise the commit would apply to a run that is no longer the one being started.
    if (Map.CurrentRun is not { } activeRun || !ReferenceEquals(activeRun, run) || !run.Publishing || prepared is null)
      throw new InvalidOperationException("The current map run is not ready to complete publication.");
    // RequireActivation is called again after each step that can change the run's state, so the
    // sequence stops at the first step that ends the run.
    run.RequireActivation();
    NativeFixtures.ValidateActivatedCustomClones();
    SpawnTrackerTransaction.ApplySavedSpawnHistories();
    run.RequireActivation();
    if (!run.Network.ViewBatches.ReplayDeferredFakeItemSync())
      throw new InvalidOperationException("Deferred FakeItem state could not be published with the map run.");
    run.RequireActivation();
    AuthoringRuntime.Bind(run);
    run.RequireActivation();
    // The first slot's day/night profile is read before activation. It is blended into the
    // DayNightManager only after the first slot is confirmed as the ready current slot.
    DayNightProfile sourceDayNightProfile = prepared.Slots[0].Segment._dayNightProfile;
    GameObject removedPlane = null;
    // The plane is captured only when the configuration removes the plane and the start kit still
    // holds a live one. It is released near the end, after effects and trackers are committed.
    if (run.Configuration.Environment.NoPlane && prepared.StartKit.Plane.Value is { } plane && plane)
      removedPlane = plane.gameObject;
    run.Activate();
    // The first prepared slot's index counts as the initial zone for void reconciliation and for
    // Sounds.Commit.
    int initialZoneIndex = prepared.Slots[0].Index;
    NadirRuntime.ReconcileVoidController(run, initialZoneIndex);
    ReleasedSlotRetirement.ReleaseOldZones();
    // ReleaseOldZones can end the run, so the run's Active flag is checked before presentation
    // continues.
    if (!run.Active)
      throw new InvalidOperationException("Initial released-zone cleanup aborted the map run.");
    MapTransitionCoordinator.SelectCurrentLightProjection(prepared.Handler);
    if (!ReferenceEquals(run.ReadyCurrentSlot, prepared.Slots[0]))
      throw new InvalidOperationException("The initial occurrence has not completed current presentation.");
    if (sourceDayNightProfile && DayNightManager.instance != null)
      DayNightManager.instance.BlendProfiles(sourceDayNightProfile);
    // Authoring callbacks run here and may replace the current run or its ready slot. Both
    // identities are checked again so that effects and sounds are not committed for a different
    // occurrence.
    AuthoringRuntime.Tick();
    if (!ReferenceEquals(Map.CurrentRun, run) ||
        !ReferenceEquals(run.ReadyCurrentSlot, prepared.Slots[0]))
      throw new InvalidOperationException("Initial authoring callbacks changed the published occurrence.");
    Effects.Commit();
    Sounds.Commit(run, initialZoneIndex);
    SpawnTrackerTransaction.CommitSpawnTrackers(prepared);
    if (removedPlane)
      ReleasedSlotRetirement.ReleaseObject(removedPlane);
    // The original PeakHandler is passed alongside the current singleton instance, which Commit
    // replaced during publishing, so retirement can tell the source handler from the published
    // one.
    prepared.Originals.Retire(run, prepared.Reused, prepared.OriginalPeakHandler, Singleton<PeakHandler>._instance);
    NativeContentTools.ObserveReadyCurrent(run);
    // Prefetching the next slot comes last, so lazy generation starts only after the initial
    // occurrence is fully committed.
    LazySlotGenerator.PrefetchNext(run);
  }

  // Performs one cleanup boundary without erasing the first failure.
  private static void ExecuteCleanup(List<Exception> failures, Action operation)
  {
    // Catches every exception and appends it to the list, so later cleanup steps still run. The
    // list keeps failures in the order they happened, which leaves the first failure at index 0.
    try
    {
      operation();
    }
    catch (Exception exception)
    {
      failures.Add(exception);
    }
  }

  // Releases resources on both success and failure, then preserves a cleanly reportable first failure.
  private static void CompleteRelease(MapRun run, List<Exception> failures, string failureMessage)
  {
    // The run's own CompleteRelease runs as one more collected step even when earlier steps
    // failed. A single failure is rethrown by itself; two or more become one AggregateException.
    // For example, if both ReleaseBridge and Effects.Release throw, the caller receives an
    // AggregateException with two inner exceptions.
    ExecuteCleanup(failures, run.CompleteRelease);
    if (failures.Count == 1)
      ExceptionPropagation.Throw(failures[0]);
    if (failures.Count > 0)
      throw new AggregateException(failureMessage, failures);
  }

  /// <summary>
  /// Tears down a run whose layout was published. It starts the release, quiets weather and resets
  /// native generation. If DeferRelease takes the call, the same method is scheduled to run again
  /// later. The cleanup body runs only when TryBeginReleaseCleanup succeeds. Network and view state
  /// is released before the world objects that own it are destroyed.
  /// </summary>
  internal static void ReleasePublished(MapRun run)
  {
    run.BeginRelease();
    run.Weather.Quiesce();
    NativeFeatureGeneration.Reset();
    if (run.DeferRelease(() => ReleasePublished(run)))
      return;
    // The owner check happens before cleanup starts, so a missing owner throws while the run's
    // cleanup is still unclaimed.
    PreparedMap prepared = run.PublicationOwner ?? throw new InvalidOperationException("Published map release requires its publication owner.");
    if (!run.TryBeginReleaseCleanup())
      return;

    List<Exception> failures = new();
    // Original state is restored only while the original sources are not retired and the scene
    // still exists. When it is false, the campfire transaction is committed instead of rolled
    // back, and water, environment, start kit, fake items, progress and originals are left as they
    // are.
    bool restoreOriginalState = !run.OriginalMapSourcesRetired && !run.SceneGone;
    // An aborted feature run must not resume native sources. Without a restore, the originals are
    // quiesced instead, so they are not left running.
    bool resumeNativeSources = !run.Features.Aborted;
    PeakBestowRuntime.PendingPeakBestow pendingPeakBestow = run.Peak.Bestow.Pending;
    // The pending bestow is captured first and released before the network bridge goes away.
    if (pendingPeakBestow != null)
      ExecuteCleanup(failures, () => run.Peak.Bestow.ReleasePendingPeakBestow(pendingPeakBestow, true, false));
    ExecuteCleanup(failures, run.Network.ReleaseBridge);
    ExecuteCleanup(failures, run.Network.ViewBatches.CancelPendingBatches);
    ExecuteCleanup(failures, run.HookedGeneration.Release);
    ExecuteCleanup(failures, run.Network.ViewBatches.ReleasePublishedViewIds);
    ExecuteCleanup(failures, () => ReleasedSlotRetirement.ClearReleasedZones(run.SceneGone));
    ExecuteCleanup(failures, () => FeatureGeneration.ResetGeneratedFeatures(prepared.GeneratedGroupers, prepared.AddedGroupers));
    // FinalForce occurrences are rolled back after generated features are reset and before the
    // handler and originals are restored.
    ExecuteCleanup(failures, () => RollbackFinalForce(prepared.Slots));
    if (restoreOriginalState)
      prepared.RestoreHandler(operation => ExecuteCleanup(failures, operation), resumeNativeSources);
    else
    {
      if (!resumeNativeSources)
        ExecuteCleanup(failures, prepared.Originals.Quiesce);
      ExecuteCleanup(failures, prepared.Originals.ReleaseVoidController);
    }
    ExecuteCleanup(failures, () => FogRuntime.Release(restoreOriginalState));
    if (restoreOriginalState)
      ExecuteCleanup(failures, ProgressProjection.RestoreProgress);
    if (restoreOriginalState)
      ExecuteCleanup(failures, Campfire.RollbackTransaction);
    else
      ExecuteCleanup(failures, Campfire.CommitTransaction);
    ExecuteCleanup(failures, AuthoringRuntime.Clear);
    // The environment is restored only under the same conditions as the rest of the original
    // state. Otherwise it is only cleared.
    ExecuteCleanup(failures, () => run.Weather.ClearEnvironment(restoreOriginalState && !run.SceneGone));
    if (restoreOriginalState)
      ExecuteCleanup(failures, () => MapEnvironmentProjection.RestoreWater(prepared));
    if (restoreOriginalState)
      ExecuteCleanup(failures, prepared.Environment.Restore);
    if (restoreOriginalState)
      ExecuteCleanup(failures, prepared.StartKit.Restore);
    if (restoreOriginalState && prepared.FakeItems is { } preparedFakeItems)
      ExecuteCleanup(failures, preparedFakeItems.Restore);
    if (restoreOriginalState)
      ExecuteCleanup(failures, () => prepared.Originals.Restore(prepared.Positions, resumeNativeSources));
    // Created objects are destroyed only after the originals are restored. The slot containers go
    // next, and Destroy retires each slot's plugin entities before removing its container.
    ExecuteCleanup(failures, () => DestroyImmediate(prepared.CreatedObjects));
    ExecuteCleanup(failures, () => Destroy(prepared.Slots));
    ExecuteCleanup(failures, () => GloomVoiceRuntime.DestroyGloomProfiles(prepared.CreatedGloomProfiles));
    ExecuteCleanup(failures, BiomeRegistration.ClearLiveCatalogs);
    // A published run releases effects with the restore flag. The unpublished and rollback paths
    // call Effects.Rollback instead.
    ExecuteCleanup(failures, () => Effects.Release(restoreOriginalState));
    ExecuteCleanup(failures, run.Network.ViewBatches.ClearDeferredFakeItemSync);
    CompleteRelease(run, failures, "Published map release failed.");
  }

  // Restores committed state and releases preparation/publication markers exactly once.
  internal static void ReleaseUnpublished(MapRun run)
  {
    // The same begin, defer and single-cleanup pattern as ReleasePublished. No publication owner
    // is needed, because preparation state is released through ReleasePreparation.
    run.BeginRelease();
    run.Weather.Quiesce();
    NativeFeatureGeneration.Reset();
    if (run.DeferRelease(() => ReleaseUnpublished(run)))
      return;
    if (!run.TryBeginReleaseCleanup())
      return;
    List<Exception> failures = new();
    ExecuteCleanup(failures, run.Network.ReleaseBridge);
    ExecuteCleanup(failures, run.Network.ViewBatches.CancelPendingBatches);
    ExecuteCleanup(failures, run.HookedGeneration.Release);
    ExecuteCleanup(failures, run.Network.ViewBatches.ReleasePublishedViewIds);
    ExecuteCleanup(failures, () => ReleasedSlotRetirement.ClearReleasedZones(run.SceneGone));
    // The preparation's own steps are routed through the collecting wrapper, so each of them
    // reports failures into this list.
    ExecuteCleanup(failures, () => run.ReleasePreparation(operation => ExecuteCleanup(failures, operation)));
    // An unpublished run always restores fog, progress, campfire and environment, because nothing
    // was committed that could outlive it.
    ExecuteCleanup(failures, () => FogRuntime.Release(true));
    ExecuteCleanup(failures, ProgressProjection.RestoreProgress);
    ExecuteCleanup(failures, Campfire.RollbackTransaction);
    ExecuteCleanup(failures, AuthoringRuntime.Clear);
    ExecuteCleanup(failures, () => run.Weather.ClearEnvironment(!run.SceneGone));
    ExecuteCleanup(failures, BiomeRegistration.ClearLiveCatalogs);
    ExecuteCleanup(failures, Effects.Rollback);
    ExecuteCleanup(failures, run.Network.ViewBatches.ClearDeferredFakeItemSync);
    CompleteRelease(run, failures, "Unpublished map release failed.");
  }

  // Atomically resets feature/network publication, then fully restores the old world.
  // Any cleanup failure stays at one caller-visible boundary.
  internal static void RollbackPending(MapRun run)
  {
    run.BeginRelease();
    run.Weather.Quiesce();
    NativeFeatureGeneration.Reset();
    if (run.DeferRelease(() => RollbackPending(run)))
      return;
    // Rollback needs the prepared map that Commit owned, and throws before claiming cleanup when
    // that map is missing.
    PreparedMap prepared = run.RollbackOwner ?? throw new InvalidOperationException("Map layout rollback requires its prepared map owner.");
    if (!run.TryBeginReleaseCleanup())
      return;
    List<Exception> failures = new();
    ExecuteCleanup(failures, run.Network.ReleaseBridge);
    ExecuteCleanup(failures, run.HookedGeneration.Release);
    ExecuteCleanup(failures, run.Network.ViewBatches.ReleasePublishedViewIds);
    // Committed is set in Commit only after the campfire transaction and effects capture begin.
    // Only then were features, FinalForce and the handler changed, so only then are they undone
    // and the run's transition and network property state reset.
    if (prepared.Committed)
    {
      ExecuteCleanup(failures, () => FeatureGeneration.ResetGeneratedFeatures(prepared.GeneratedGroupers, prepared.AddedGroupers));
      ExecuteCleanup(failures, () => RollbackFinalForce(prepared.Slots));
      // When features were aborted, native sources are restored without resuming.
      prepared.RestoreHandler(operation => ExecuteCleanup(failures, operation), !run.Features.Aborted);
      run.Features.ClearRootIds();
      run.Network.RunProperties.CancelAll();
      ExecuteCleanup(failures, run.Network.ViewBatches.CancelPendingBatches);
      run.Transitions.PendingJumps.Clear();
      run.Transitions.RequestedDirectAdvance = -1;
      run.Transitions.RunFinished = false;
      run.Transitions.RunFinishRequested = false;
    }
    ExecuteCleanup(failures, () => FogRuntime.Release(true));
    ExecuteCleanup(failures, ProgressProjection.RestoreProgress);
    ExecuteCleanup(failures, Campfire.RollbackTransaction);
    ExecuteCleanup(failures, AuthoringRuntime.Clear);
    ExecuteCleanup(failures, () => run.Weather.ClearEnvironment(!run.SceneGone));
    // Released zones are cleared just before DiscardPrepared destroys the prepared objects.
    ExecuteCleanup(failures, () => ReleasedSlotRetirement.ClearReleasedZones(run.SceneGone));
    ExecuteCleanup(failures, () => DiscardPrepared(run));
    ExecuteCleanup(failures, Effects.Rollback);
    ExecuteCleanup(failures, run.Network.ViewBatches.ClearDeferredFakeItemSync);
    CompleteRelease(run, failures, "Map layout rollback failed.");
  }

  /// <summary>
  /// Several slots can resolve to the same FinalForce occurrence. The set makes sure each
  /// occurrence is rolled back exactly once; for example, three slots sharing one occurrence
  /// trigger one Rollback. Slots without a custom resolution are skipped.
  /// </summary>
  private static void RollbackFinalForce(IEnumerable<MapSlot> slots)
  {
    HashSet<FinalForceOccurrence> occurrences = new();
    foreach (MapSlot slot in slots)
    {
      if (slot.CustomResolved is { } resolved && occurrences.Add(resolved.FinalForce))
        resolved.FinalForce.Rollback();
    }
  }

  /// <summary>
  /// Destroys the pending layout and restores what it displaced. It runs with its own failure list,
  /// and RollbackPending collects that list as one failure. A null rollback owner still cancels
  /// pending batches and clears live catalogs.
  /// </summary>
  private static void DiscardPrepared(MapRun run)
  {
    PreparedMap prepared = run.RollbackOwner;
    // The fake item transaction is captured up front. It is restored last, after the layout
    // objects are gone.
    FakeItemTransaction fakeItems = prepared?.FakeItems;
    List<Exception> failures = new();
    ExecuteCleanup(failures, run.Network.ViewBatches.CancelPendingBatches);
    // Retire plugin entity populations before the instances are destroyed.
    if (prepared != null)
      foreach (MapSlot slot in prepared.Slots)
        ExecuteCleanup(failures, slot.Occurrence.RetirePluginEntityPopulation);
    if (prepared != null)
    {
      // Created objects are destroyed before originals are restored. Start kit, water and
      // environment are then put back before the slot containers are destroyed.
      ExecuteCleanup(failures, () => DestroyImmediate(prepared.CreatedObjects));
      ExecuteCleanup(failures, () => prepared.Originals.Restore(prepared.Positions, !run.Features.Aborted));
      ExecuteCleanup(failures, prepared.StartKit.Restore);
      ExecuteCleanup(failures, () => MapEnvironmentProjection.RestoreWater(prepared));
      ExecuteCleanup(failures, prepared.Environment.Restore);
      ExecuteCleanup(failures, () => Destroy(prepared.Slots));
      ExecuteCleanup(failures, () => GloomVoiceRuntime.DestroyGloomProfiles(prepared.CreatedGloomProfiles));
    }
    ExecuteCleanup(failures, BiomeRegistration.ClearLiveCatalogs);
    if (fakeItems != null)
      ExecuteCleanup(failures, fakeItems.Restore);
    // Same reporting rule as CompleteRelease: one failure is rethrown as is, and several are
    // wrapped together.
    if (failures.Count == 1)
      ExceptionPropagation.Throw(failures[0]);
    if (failures.Count > 0)
      throw new AggregateException("Pending map cleanup failed.", failures);
  }

  /// <summary>
  /// Plugin populations are retired for every slot first. Only clone containers are collected, in a
  /// set, so a container shared by several slots is destroyed once, and non-clone slots are never
  /// destroyed here. Retirement failures do not block destruction; they are thrown only after every
  /// root is gone.
  /// </summary>
  internal static void Destroy(IEnumerable<MapSlot> slots)
  {
    HashSet<Transform> roots = new();
    List<Exception> failures = new();
    foreach (MapSlot slot in slots)
    {
      ExecuteCleanup(failures, slot.Occurrence.RetirePluginEntityPopulation);
      if (slot.IsClone && slot.Container)
        roots.Add(slot.Container);
    }

    foreach (Transform root in roots)
      if (root)
      {
        // Native spawn outputs and heightmap meshes under the root are released before
        // DestroyImmediate removes the object.
        Map.CurrentRun?.NativeSpawns.RetireOutputs(root.gameObject);
        OccurrenceHeightmapMeshes.ReleaseNow(root);
        UnityEngine.Object.DestroyImmediate(root.gameObject);
      }
    if (failures.Count == 1)
      ExceptionPropagation.Throw(failures[0]);
    if (failures.Count > 0)
      throw new AggregateException("Plugin entity retirement failed before map destruction.", failures);
  }

  /// <summary>
  /// Cleans up when startup fails before any run exists. The original failure sits first in the
  /// list, so if every cleanup step succeeds the same exception comes back unwrapped. Otherwise the
  /// original failure and the cleanup failures are returned together as one AggregateException.
  /// </summary>
  private static Exception ClearPreRunState(MapHandler compatibilityOwner, Exception failure)
  {
    List<Exception> failures = new()
    {
      failure
    };
    // Resource preparation found no committed run, so its pending catalog target must be removed.
    if (compatibilityOwner is not null)
      ExecuteCleanup(failures, BiomeRegistration.ClearLiveCatalogs);
    // The native base map and the ingress FakeItem sync are always released, whether or not a
    // compatibility owner was captured.
    ExecuteCleanup(failures, NativeBaseMap.ReleaseCurrent);
    ExecuteCleanup(failures, Map.Ingress.ClearFakeItemSync);
    return failures.Count == 1
      ? failure
      : new AggregateException("Map initialization and its cleanup both failed.", failures);
  }

  /// <summary>
  /// Runs from BeforeRunStart only when startup failed and the InitializeMap finalizer never ran.
  /// There are three outcomes. An aborted run only clears quicksave state. An online start or
  /// quicksave restore aborts lazy generation in place. Any other start rolls back or clears what
  /// exists. Each path clears rejected quicksave state before returning the possibly aggregated
  /// failure.
  /// </summary>
  private static Exception HandleRunStartFailure(MapHandler compatibilityOwner, MapRun run, bool startedOnline, Exception failure)
  {
    bool restoringJalletixQuicksave = MapQuicksave.RestoringJalletixQuicksave();
    if (run?.Features.Aborted == true)
    {
      MapQuicksave.ClearRejectedQuicksaveState();
      return failure;
    }
    // Online starts and quicksave restores are recovered in place through AbortLazyGeneration at
    // slot 0 instead of by rolling the world back. Pre-run state is cleared first when no run
    // exists.
    bool requiresInPlaceRecovery = restoringJalletixQuicksave || startedOnline;
    if (requiresInPlaceRecovery)
    {
      if (run is null)
        failure = ClearPreRunState(compatibilityOwner, failure);
      LazySlotGenerator.AbortLazyGeneration(run, 0, restoringJalletixQuicksave ? "Quicksave map restoration failed" : "Map initialization failed", failure);
      MapQuicksave.ClearRejectedQuicksaveState();
      return failure;
    }
    if (run is null)
      failure = ClearPreRunState(compatibilityOwner, failure);
    else
    {
      try
      {
        // A run with a rollback owner undoes its pending layout. A run without one only drops its
        // deferred FakeItem sync.
        if (run.RollbackOwner is not null)
          RollbackPending(run);
        else
          run.Network.ViewBatches.ClearDeferredFakeItemSync();
      }
      catch (Exception rollbackFailure)
      {
        failure = new AggregateException("Map initialization and its rollback both failed.", failure, rollbackFailure);
      }
    }
    MapQuicksave.ClearRejectedQuicksaveState();
    return failure;
  }

  /// <summary>
  /// The count is bumped before anything else, so BeforeRunStart sees that this path owns the
  /// failure even if this method throws. On success, a publishing run completes its commit. With no
  /// run, the native base map is applied and preflight FakeItem sync is replayed. A run that exists
  /// but is not publishing needs nothing more. A CompleteCommit exception falls through to the
  /// failure handling below.
  /// </summary>
  internal static Exception FinalizeInitializeMap(Exception Failure)
  {
    MapPublication.InitializeMapFinalizations++;
    MapRun run = Map.CurrentRun;
    if (Failure is null)
    {
      try
      {
        if (run?.Publishing == true)
          MapPublication.CompleteCommit(run);
        else if (run is null)
        {
          NativeBaseMap.ApplyCurrent();
          ViewBatchSynchronization.ReplayPreflightFakeItemSync();
        }
        return null;
      }
      catch (Exception exception)
      {
        Failure = exception;
      }
    }
    bool restoringJalletixQuicksave = MapQuicksave.RestoringJalletixQuicksave();
    // A quicksave restore, or a run that is still active and current, is aborted in place, because
    // rolling back an active run would tear down published state.
    if (restoringJalletixQuicksave || run is { Active: true } && ReferenceEquals(Map.CurrentRun, run))
    {
      LazySlotGenerator.AbortLazyGeneration(run, 0, restoringJalletixQuicksave ? "Quicksave map restoration failed" : "Map initialization failed", Failure);
      MapQuicksave.ClearRejectedQuicksaveState();
      return Failure;
    }
    try
    {
      // Otherwise the order is: roll back the pending layout when one is owned, else clear the
      // run's deferred sync, else clear the ingress sync when no run exists.
      if (run?.RollbackOwner != null)
        MapPublication.RollbackPending(run);
      else if (run != null)
        run.Network.ViewBatches.ClearDeferredFakeItemSync();
      else
        Map.Ingress.ClearFakeItemSync();
    }
    catch (Exception rollbackFailure)
    {
      Exception aggregate = new AggregateException("Map initialization and its rollback both failed.", Failure, rollbackFailure);
      MapQuicksave.ClearRejectedQuicksaveState();
      return aggregate;
    }
    MapQuicksave.ClearRejectedQuicksaveState();
    return Failure;
  }
  /// <summary>
  /// Entries that Unity reports as destroyed or null are skipped. Heightmap meshes under each
  /// object are released before the object is destroyed.
  /// </summary>
  internal static void DestroyImmediate(IEnumerable<GameObject> values)
  {
    foreach (GameObject value in values)
      if (value)
      {
        OccurrenceHeightmapMeshes.ReleaseNow(value.transform);
        UnityEngine.Object.DestroyImmediate(value);
      }
  }

  // Commits on the current main thread. Authored layout is mutated; hooks remain bound to the original prepared objects.
  private static void Commit(MapLoadingProgress loadingProgress)
  {
    // The run and the pending prepared map are read together and must belong to each other before
    // anything is changed.
    MapRun run = Map.CurrentRun;
    PreparedMap prepared = Map.Pending;
    // With nothing pending there is nothing to publish, unless a quicksave restore expected a
    // prepared layout, in which case the quicksave is rejected.
    if (prepared is null)
    {
      if (MapQuicksave.RestoringActiveJalletixQuicksave())
        throw MapQuicksave.RejectQuicksave("the restored JALLETIX layout was not prepared for commit.", true, MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
      return;
    }
    // A destroyed handler cannot receive the layout, so a pending run is rolled back and startup
    // returns quietly, unless a quicksave restore depends on it.
    if (!prepared.Handler)
    {
      if (run != null)
        RollbackPending(run);
      if (MapQuicksave.RestoringActiveJalletixQuicksave())
        throw MapQuicksave.RejectQuicksave("PEAK's map handler was destroyed before quicksave restoration committed.", true, MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
      return;
    }
    if (run is null || !ReferenceEquals(run.RollbackOwner, prepared))
      throw new InvalidOperationException("The prepared map is not owned by the current map run.");
    MapHandler handler = prepared.Handler;

    loadingProgress?.BeginUnit("Publishing map");
    // Publishing starts before the writer is taken, and the restored host campfire is checked
    // before any handler state changes.
    run.BeginPublishing();
    run.Quicksave.ValidateRestoredHostCampfire();
    MapRun.FeatureWriter writer = run.AcquireWriter();
    try
    {
      writer.RequireCurrent();
      // Segments, biomes, respawn point and the PeakHandler singleton are recorded before they are
      // overwritten, so RestoreHandler can put them back.
      prepared.OriginalSegments = handler.segments;
      prepared.OriginalBiomeTypes = new List<Biome.BiomeType>(handler.biomes);
      prepared.OriginalPeakRespawn = handler.respawnThePeak;
      prepared.OriginalPeakHandler = Singleton<PeakHandler>._instance;
      PeakHandler publishedPeakHandler = PeakLifecycle.PublishedPeakHandler(prepared.Slots);
      ResolvedRunConfiguration publicationConfiguration = run.Configuration;
      // A PreparedMap remains locally unpublished until its handler commit
      // succeeds, so a source Peak moved into its clone is not yet official.
      bool retainsSourcePeak = prepared.OriginalPeakHandler
        && prepared.Originals.WillRetire(
          prepared.OriginalPeakHandler.transform,
          prepared.Reused);
      // An end cutscene owner is cloned from the original PeakHandler in two cases. The first is
      // when the source Peak is retired and no published handler replaces it. The second is when
      // old zones are removed and neither the last slot nor the slot before it carries the
      // published Peak. For example, with three slots, old-zone removal on and no attachment on
      // slot 2, a clone is made unless slot 1's attachment is the published handler's transform.
      int lastPublicationIndex = prepared.Slots.Length - 1;
      if ((retainsSourcePeak && !publishedPeakHandler)
        || publicationConfiguration.Environment.RemoveOldZones
          && !prepared.Slots[lastPublicationIndex]
            .PeakAttachment
          && (!publishedPeakHandler
            || lastPublicationIndex == 0
            || !ReferenceEquals(
              prepared.Slots[lastPublicationIndex - 1].PeakAttachment,
              publishedPeakHandler.transform)))
      {
        if (prepared.OriginalPeakHandler is not { } sourcePeakHandler)
          throw new InvalidOperationException(
            "PEAK's native Peak handler is unavailable for the retained ending.");
        // The clone is parented under the map handler and added to CreatedObjects, so every
        // release path destroys it.
        prepared.EndCutscenePeakHandler = NativeFixtures.ClonePeakEndCutsceneOwner(
          sourcePeakHandler,
          handler.transform,
          prepared.CreatedObjects);
      }
      bool initialVoidSegment = handler.voidInitialized;
      prepared.OriginalVoidInitialized = initialVoidSegment;
      prepared.FakeItems = new FakeItemTransaction(handler);
      List<Peak.SpawnedItemTracker> originalSpawnTrackers = handler._spawnTrackers;
      // The spawn tracker list is copied, so later changes to the handler's list do not touch the
      // saved original, and a null list stays null.
      prepared.OriginalSpawnTrackers = originalSpawnTrackers is null ? null : new List<Peak.SpawnedItemTracker>(originalSpawnTrackers);
      prepared.OriginalTrackerIds = new HashSet<int>();
      // The instance IDs of all trackers under the handler, inactive ones included, mark which
      // trackers existed before publication.
      foreach (Peak.SpawnedItemTracker tracker in handler.GetComponentsInChildren<Peak.SpawnedItemTracker>(true))
        prepared.OriginalTrackerIds.Add(tracker.GetInstanceID());

      if (!prepared.Level)
        throw new InvalidOperationException("PEAK's LevelGeneration component was destroyed before map commit.");
      Campfire.BeginTransaction();
      Effects.Capture();
      // From here on, RollbackPending treats the handler as changed and undoes features,
      // FinalForce and handler state.
      prepared.Committed = true;
      prepared.OriginalLevelSeed = prepared.Level.seed;
      // The level seed becomes the layout seed, and the original seed is kept for restoration.
      prepared.Level.seed = publicationConfiguration.Layout.Seed;
      // Seed the start-statue offset without disturbing the ambient random state.
      UnityEngine.Random.State boundaryRandomState = UnityEngine.Random.state;
      try
      {
        UnityEngine.Random.InitState(publicationConfiguration.Layout.Seed);
        // The integer Range overload excludes its upper bound, so the offset is 0 through 11.
        // Because the same layout seed gives the same offset, every peer using that seed agrees.
        StatueSpawnRandomizationStep.statueSpawnOffset = UnityEngine.Random.Range(0, 12);
      }
      finally
      {
        // Restoring inside finally means a failure while seeding still returns the global random
        // state unchanged.
        UnityEngine.Random.state = boundaryRandomState;
      }
      writer.RequireCurrent();

      prepared.Originals.PublishVoidController();
      OriginalMapSources.VoidSegmentPublication voidPublication = prepared.Originals.VoidPublication;
      handler.segments = PeakLifecycle.BuildPublishedSegments(
        prepared.Slots,
        prepared.OriginalSegments,
        prepared.NativeCatalogSegments,
        prepared.Originals.OriginalVoidSegment,
        initialVoidSegment,
        voidPublication);
      // The void counts as initialized unless the void segment publication was omitted.
      handler.voidInitialized = voidPublication != OriginalMapSources.VoidSegmentPublication.Omitted;
      MapHandler.EnsureSpawnTrackersAttached();
      // PEAK uses the clone's respawn as the ending reset destination.
      if (prepared.TerminalRespawn)
        handler.respawnThePeak = prepared.TerminalRespawn;
      // The singleton falls back from the published handler to the cloned cutscene owner to the
      // original handler, so a Peak handler remains assigned whenever the original still exists.
      Singleton<PeakHandler>._instance = publishedPeakHandler
        ?? prepared.EndCutscenePeakHandler
        ?? prepared.OriginalPeakHandler;
      // Biomes are rebuilt only from slots whose source resolves native metadata, so the list can
      // be shorter than the slot array.
      handler.biomes.Clear();
      foreach (MapSlot slot in prepared.Slots)
      {
        if (LayoutSegmentBehavior.Resolve(slot.Source) is { } nativeMetadata)
          handler.biomes.Add(nativeMetadata.Biome);
      }
      prepared.Originals.DeactivateUnused(prepared.Reused);
      // Deferred clones that overlap an initial slot or carry platform water stay visible.
      HashSet<int> deferredScenicClones = new();
      // Only slots from InitialGenerationSlotCount upward are checked. For example, with five
      // slots and two initial ones, slots 2, 3 and 4 are each tested against slots 0 and 1, and a
      // slot stops at its first overlap.
      if (run.HasDeferredSuffix)
      {
        for (int suffixIndex = run.InitialGenerationSlotCount; suffixIndex < prepared.Slots.Length; suffixIndex++)
        {
          MapSlot deferredSlot = prepared.Slots[suffixIndex];
          for (int immediateIndex = 0; immediateIndex < run.InitialGenerationSlotCount; immediateIndex++)
            if (TransformOwnership.Overlaps(deferredSlot.Container, prepared.Slots[immediateIndex].Container))
            {
              deferredScenicClones.Add(deferredSlot.Container.GetInstanceID());
              break;
            }
          // Platform water stays visible only when void water is enabled and does not follow the
          // nadir, and the slot has both a water root and a container.
          bool publishesPlatformWater = !publicationConfiguration.Environment.NoVoidWater
            && !publicationConfiguration.Environment.VoidWaterFollowsNadir
            && deferredSlot.VoidWaterRoot
            && deferredSlot.Container;
          if (publishesPlatformWater)
            deferredScenicClones.Add(deferredSlot.Container.GetInstanceID());
        }
      }
      // Initial slots are marked pending before the lazy view batch baseline is taken.
      // FinishInitialCommit later freezes views against that baseline.
      for (int slotIndex = 0; slotIndex < run.InitialGenerationSlotCount; slotIndex++)
        Map.Slots[slotIndex].MarkViewBatchPending();
      ViewBatchSynchronization.ViewBatchBaseline viewBatchBaseline =
        run.Network.ViewBatches.BeginLazyViewBatch(0, true);

      // Four cases. A non-deferred clone activates its whole occurrence once, through the
      // occurrence's first slot. A non-scenic deferred clone is hidden. A scenic deferred clone
      // shows its container but hides segment features, campfire and Peak attachment. Every other
      // slot is fully activated and validated, and its features are marked activated.
      for (int slotIndex = 0; slotIndex < prepared.Slots.Length; slotIndex++)
      {
        writer.RequireCurrent();
        MapSlot slot = prepared.Slots[slotIndex];
        bool deferred = run.IsDeferredSlot(slotIndex);
        if (!deferred && slot.IsClone)
        {
          if (ReferenceEquals(slot, slot.Occurrence.Slots[0]))
            PlacementExecution.ActivateClonedOccurrence(slot.Occurrence, writer);
        }
        else if (deferred && slot.IsClone && !deferredScenicClones.Contains(slot.Container.GetInstanceID()))
          slot.Container.gameObject.SetActive(false);
        else
        {
          PlacementExecution.ActivateAndValidate(slot, slot.Container.gameObject);
          if (deferred && slot.IsClone)
          {
            // Publish ordinary world state immediately around the reused
            // scenic prefab, but leave its exposed feature controls unpublished.
            slot.Segment.segmentParent.SetActive(false);
            if (slot.Segment.segmentCampfire)
              slot.Segment.segmentCampfire.SetActive(false);
            if (slot.PeakAttachment)
              slot.PeakAttachment.gameObject.SetActive(false);
          }
          else
          {
            PlacementExecution.ActivateAndValidate(slot, slot.Segment.segmentParent);
            if (slot.Segment.segmentCampfire)
              PlacementExecution.ActivateAndValidate(slot, slot.Segment.segmentCampfire);
            // A Peak attachment inside the container was already activated with it, so only an
            // attachment outside the container is activated separately.
            if (slot.PeakAttachment && !TransformOwnership.Contains(slot.Container, slot.PeakAttachment))
              PlacementExecution.ActivateAndValidate(slot, slot.PeakAttachment.gameObject);
            slot.MarkFeaturesActivated();
          }
        }
      }

      // Run-level water, feature IDs, view batches, network properties, transitions and the
      // contract hash are reset before the new bridge is bound, so the first batch starts from a
      // clean state.
      run.Environment.WaterObjects = prepared.WaterObjects;
      run.Environment.AuthoredWaterPositions = prepared.WaterPositions;
      run.Features.ClearRootIds();
      run.Network.ViewBatches.ResetForInitialBatch();
      run.Network.RunProperties.CancelAll();
      run.Transitions.ResetState();
      run.Network.GenerationBarrier.ClearGeneratedNetworkContractHash();

      // Replace any earlier bridge on the handler with a fresh one.
      MapNetworkBridge prepublicationBridge = handler.GetComponent<MapNetworkBridge>();
      if (prepublicationBridge)
        UnityEngine.Object.DestroyImmediate(prepublicationBridge);
      MapNetworkBridge bridge = handler.gameObject.AddComponent<MapNetworkBridge>();
      run.Network.BindBridge(bridge);
      // When already in a Photon room, released-slot properties from the room are applied right
      // away.
      if (PhotonNetwork.CurrentRoom is { } room)
        ReleasedSlotRetirement.HandleReleasedProperties(room.CustomProperties);
      writer.RequireCurrent();
      run.Network.GenerationBarrier.BeginGeneration();

      loadingProgress?.CompleteUnit();
      // The coroutine takes over the writer and disposes it when it finishes. Setting the local
      // writer to null means the catch block disposes the writer only if the handoff itself
      // failed.
      Plugin.StartRoutine(FinishInitialCommit(
        run,
        writer,
        prepared,
        handler,
        viewBatchBaseline,
        loadingProgress));
      writer = null;
    }
    catch (Exception exception)
    {
      // The generation barrier is completed before FailCommit aborts lazy generation. The finally
      // block still disposes the writer while the exception propagates.
      run.Network.GenerationBarrier.CompleteGeneration(null);
      try
      {
        throw FailCommit(run, exception);
      }
      finally
      {
        writer?.Dispose();
      }
    }
  }

  /// <summary>
  /// Returns true when anything that affects lighting differs from the recorded state. That covers
  /// flagged start kit or originals, moved recorded transforms, changed active flags, changed water
  /// state or position, and any clone occurrence root already active. Destroyed entries are
  /// ignored. Each occurrence is checked once, through the set.
  /// </summary>
  private static bool InitialLightingGeometryDirty(PreparedMap prepared)
  {
    if (prepared.StartKit.LightingGeometryDirty || prepared.Originals.LightingGeometryDirty)
      return true;
    foreach (KeyValuePair<Transform, Vector3> position in prepared.Positions)
      if (position.Key && position.Key.position != position.Value)
        return true;
    foreach (KeyValuePair<GameObject, bool> state in prepared.Originals.Active)
      if (state.Key && state.Key.activeSelf != state.Value)
        return true;
    for (int index = 0; index < prepared.WaterObjects.Length; index++)
    {
      GameObject water = prepared.WaterObjects[index];
      if (water && (water.activeSelf != prepared.WaterStates[index]
        || water.transform.position != prepared.WaterPositions[index]))
        return true;
    }
    HashSet<FeatureOccurrence> featureComponents = new();
    foreach (MapSlot slot in prepared.Slots)
    {
      FeatureOccurrence occurrence = slot.Occurrence;
      if (!slot.IsClone || !featureComponents.Add(occurrence))
        continue;
      foreach (Transform root in occurrence.Roots)
        if (root && root.gameObject.activeInHierarchy)
          return true;
    }
    return false;
  }

  /// <summary>
  /// The same exception is returned after the abort, so callers can throw it directly.
  /// </summary>
  private static Exception FailCommit(MapRun Run, Exception Exception)
  {
    LazySlotGenerator.AbortLazyGeneration(Run, 0, "Map layout commit failed", Exception);
    return Exception;
  }
  // Writes one source's contribution to the layout identity hash.
  private static void WriteLayoutSourceFingerprint(
    BinaryWriter Writer,
    LayoutSegmentSource Source,
    IReadOnlyList<LayoutSegmentSource> PlacementSources)
  {
    Writer.Write(Source is INativeLayoutSegmentSource);
    if (Source is INativeLayoutSegmentSource nativeRole)
      Writer.Write((int)nativeRole.NativeRole);
    Writer.Write(Source is INativeLayoutSegmentSource);
    if (Source is INativeLayoutSegmentSource nativeBiome)
      Writer.Write((int)nativeBiome.NativeBiome);
    Writer.Write(Source.StartConnector is not null);
    if (Source.StartConnector is not null)
      Writer.Write(Source.StartConnector);
    ManifestEncoding.WritePose(Writer, Source.RootPose);
    ManifestEncoding.WriteVector(Writer, Source.RootScale);
    Writer.Write(Source.Start.HasValue);
    if (Source.Start.HasValue)
      ManifestEncoding.WritePose(Writer, Source.Start.Value);
    Writer.Write(Source.EntryPorts.Count);
    foreach (LayoutPort entry in Source.EntryPorts)
    {
      Writer.Write(entry.Connector);
      ManifestEncoding.WritePose(Writer, entry.Pose);
    }
    Writer.Write(Source.ExitPorts.Count);
    foreach (LayoutPort exit in Source.ExitPorts)
    {
      Writer.Write(exit.Connector);
      ManifestEncoding.WritePose(Writer, exit.Pose);
    }

    PeakAttachmentSource peakAttachment = Source as PeakAttachmentSource;
    Writer.Write(peakAttachment is not null);
    if (peakAttachment is not null)
      ManifestEncoding.WritePose(Writer, peakAttachment.HashPose);

    NativeOrdinarySegmentSource nativeOrdinary = Source as NativeOrdinarySegmentSource;
    Writer.Write(nativeOrdinary is not null);
    nativeOrdinary?.NadirAmulets.WriteFingerprint(Writer);

    Writer.Write(peakAttachment is not null);
    if (peakAttachment is not null)
    {
      Writer.Write(peakAttachment.BridgeExit.Connector);
      ManifestEncoding.WritePose(Writer, peakAttachment.BridgeExit.Pose);
    }
    Writer.Write(peakAttachment is not null);
    if (peakAttachment is not null)
      ManifestEncoding.WritePose(Writer, peakAttachment.BridgeContact);

    Pose? ownerBoundary = peakAttachment?.BridgeOwnerBoundary;
    LayoutPort? successorBoundary = peakAttachment?.BridgeSuccessorBoundary;
    // A combined segment can subtract its passive peak's boundaries in the plan.
    // Preserve those source poses independently of whether the row survived.
    if (nativeOrdinary?.ContextualPeak is { } nativePeak
      && !PlacementPlan.Selected(PlacementSources, nativePeak))
    {
      ownerBoundary ??= nativePeak.BridgeOwnerBoundary;
      successorBoundary ??= nativePeak.BridgeSuccessorBoundary;
    }
    Writer.Write(ownerBoundary.HasValue);
    if (ownerBoundary.HasValue)
      ManifestEncoding.WritePose(Writer, ownerBoundary.Value);
    Writer.Write(successorBoundary.HasValue);
    if (successorBoundary.HasValue)
    {
      Writer.Write(successorBoundary.Value.Connector);
      ManifestEncoding.WritePose(Writer, successorBoundary.Value.Pose);
    }

    NadirLayoutSegmentSource nadirOrdinary = Source as NadirLayoutSegmentSource;
    Writer.Write(nadirOrdinary is not null);
    if (nadirOrdinary is not null)
    {
      Writer.Write(nadirOrdinary.PeakSuccessorEntry.Connector);
      ManifestEncoding.WritePose(Writer, nadirOrdinary.PeakSuccessorEntry.Pose);
    }
    Writer.Write(peakAttachment is not null);
    if (peakAttachment is not null)
    {
      ManifestEncoding.WritePose(Writer, peakAttachment.RespawnPose);
      ManifestEncoding.WritePose(Writer, peakAttachment.BridgeCampfire);
    }
    ManifestEncoding.WriteVector(
      Writer,
      peakAttachment?.Translation ?? Vector3.zero);
    // The passive Peak pose comes from the whole placement's sources, so the same source can hash
    // differently depending on its neighbours.
    Pose? passivePeakPose = FeatureGeneration.PassivePeakPose(PlacementSources, Source);
    Writer.Write(passivePeakPose.HasValue);
    if (passivePeakPose.HasValue)
      ManifestEncoding.WritePose(Writer, passivePeakPose.Value);

    // A non-nadir source writes a count of zero. Spawn points are written relative to the source
    // container, so moving the container alone does not change them.
    IReadOnlyList<Transform> spawnPoints = nadirOrdinary?.SpawnPoints ?? Array.Empty<Transform>();
    Writer.Write(spawnPoints.Count);
    foreach (Transform spawnPoint in spawnPoints)
      ManifestEncoding.WritePose(Writer, NativeSegmentPorts.LocalPose(Source.Container, spawnPoint));
    Writer.Write(nadirOrdinary is not null);
    if (nadirOrdinary is not null)
    {
      ManifestEncoding.WritePose(Writer, NativeSegmentPorts.LocalPose(Source.Container, nadirOrdinary.VoidWaterVisual));
      ManifestEncoding.WriteVector(Writer, nadirOrdinary.VoidWaterVisual.localScale);
      ManifestEncoding.WritePose(Writer, NativeSegmentPorts.LocalPose(Source.Container, nadirOrdinary.VoidWaterZone));
      ManifestEncoding.WriteVector(Writer, nadirOrdinary.VoidWaterZone.localScale);
    }

    CustomLayoutSegmentSource custom = Source as CustomLayoutSegmentSource;
    Writer.Write(custom is not null);
    custom?.Registration.FinalForce.WriteExternalFingerprint(Writer);
  }

  /// <summary>
  /// The run configuration, manifest revision, source catalog, placements and links are serialized
  /// into memory and hashed with SHA256. The writer leaves the stream open, so after its disposal
  /// flushes, the stream can still be hashed. Strict UTF-8 throws on invalid strings instead of
  /// replacing characters.
  /// </summary>
  internal static int LayoutRevision(
    IReadOnlyList<LayoutSegmentSource> Plan,
    IReadOnlyList<PlacementPlan.Placement> Placements,
    IReadOnlyList<PlacementPlan.LayoutLink> Links)
  {
    ResolvedRunConfiguration configuration = Map.CurrentRun?.Configuration
      ?? throw new InvalidOperationException("The current map run has no resolved configuration.");
    // SHA256 is a cross-implementation layout identity, not a credential.
    using MemoryStream stream = new();
    using (BinaryWriter writer = new(stream, new UTF8Encoding(false, true), true))
    {
      writer.Write("JALLETIX/layout/v38");
      writer.Write(configuration.Layout.Seed);
      writer.Write(configuration.Layout.ReplaceGenerated);
      writer.Write(configuration.Environment.NoSkyProps);
      writer.Write(configuration.Environment.RelocateStart);
      // Plane relocation counts only while the plane is kept. With NoPlane set, both RelocatePlane
      // values produce the same bytes.
      writer.Write(configuration.Environment.RelocatePlane && !configuration.Environment.NoPlane);
      writer.Write(configuration.Environment.NoPlane);
      writer.Write(SegmentRegistry.ManifestRevision);
      NativeResolverSourceCatalog.WriteSourceFingerprint(writer);
      writer.Write(Plan.Count);
      foreach (PlacementPlan.Placement placement in Placements)
      {
        ManifestEncoding.WriteVector(writer, placement.Frame.Offset);
        ManifestEncoding.WritePose(writer, new Pose(placement.Frame.Pivot, placement.Frame.Rotation));
        writer.Write(placement.Sources.Length);
        foreach (LayoutSegmentSource source in placement.Sources)
        {
          writer.Write(source.Id);
          writer.Write(source.Revision);
          writer.Write(source.SegmentTypeId);
          writer.Write(source.BiomeId);
          WriteLayoutSourceFingerprint(writer, source, placement.Sources);
        }
        writer.Write(placement.SupplementalRoots.Length);
        foreach (NativeFeatureSourceContract.SupplementalRootContract support in placement.SupplementalRoots)
          support.WriteFingerprint(writer);
      }
      writer.Write(Links.Count);
      foreach (PlacementPlan.LayoutLink link in Links)
      {
        writer.Write(link.Previous.Index);
        writer.Write(link.Next.Index);
        writer.Write(link.Transition.Connector);
        ManifestEncoding.WritePose(writer, link.Transition.Exit);
        ManifestEncoding.WritePose(writer, link.Transition.Entry);
      }
    }

    using SHA256 digest = SHA256.Create();
    // GetBuffer can be longer than the written data, so only Length bytes are hashed. The checked
    // cast throws if the stream exceeds int range.
    byte[] bytes = digest.ComputeHash(stream.GetBuffer(), 0, checked((int)stream.Length));
    // The first four digest bytes are read little-endian; bytes 01 02 03 04 give 0x04030201.
    int revision = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
    // Avoid a special-case zero identity only.
    return revision == 0 ? unchecked((int)0x9E3779B9) : revision;
  }

  /// <summary>
  /// The core iterator is advanced by hand because C# forbids yield return inside a try that has a
  /// catch. Each MoveNext is caught here, and the resulting value is yielded outside the catch.
  /// Both iterators are disposed even if the caller stops early. Cancellations skip failure
  /// handling, and a cancellation of an unpublished run that is releasing or already released ends
  /// quietly.
  /// </summary>
  internal static IEnumerator BeforeRunStart(IEnumerator Original)
  {
    bool onlineStartupIntent = IslandLoadPublication.ConsumeOnlineStartupIntent();
    // Startup counts as online when Photon is not in offline mode, or when an online intent was
    // pending.
    bool startedOnline = !PhotonNetwork.OfflineMode || onlineStartupIntent;
    int finalizationsBefore = InitializeMapFinalizations;
    MapHandler compatibilityOwner = null;
    MapRun startupRun = null;

    // Original sources are suppressed only when a live MapHandler singleton exists at entry.
    OriginalMapSources.StartupSuppression suppression = Singleton<MapHandler>.Instance is { } originalHandler && originalHandler
      ? new OriginalMapSources.StartupSuppression(originalHandler)
      : null;
    Exception startupFailure = null;
    bool startupReady = false;
    IEnumerator iterator = BeforeRunStartCore(
      onlineStartupIntent,
      Original,
      suppression,
      handler => compatibilityOwner = handler,
      run => startupRun = run);
    try
    {
      while (true)
      {
        object value = null;
        bool advanced;
        try
        {
          advanced = iterator.MoveNext();
          if (advanced)
            value = iterator.Current;
        }
        catch (Exception exception)
        {
          advanced = false;
          startupFailure = exception;
        }

        if (!advanced)
        {
          startupReady = startupFailure == null;
          break;
        }
        yield return value;
      }
    }
    finally
    {
      startupFailure = DisposeStartupIterator(iterator, startupFailure);
      // Original is disposed as well, unless it is the same object as the core iterator, so it is
      // never disposed twice.
      if (!ReferenceEquals(iterator, Original))
        startupFailure = DisposeStartupIterator(Original, startupFailure);
      // Transient state is restored on success, on cancellation, and on offline failures that are
      // not quicksave restores. Online and quicksave failures keep it for in-place recovery.
      bool restoreTransientState = startupFailure == null
        || startupFailure is OperationCanceledException
        || !startedOnline && !MapQuicksave.RestoringJalletixQuicksave();
      // Cancellations, and failures the InitializeMap finalizer already handled, skip
      // HandleRunStartFailure.
      if (startupFailure != null
        && startupFailure is not OperationCanceledException
        && InitializeMapFinalizations == finalizationsBefore)
      {
        startupFailure = MapPublication.HandleRunStartFailure(
          compatibilityOwner,
          startupRun,
          startedOnline,
          startupFailure);
      }
      try
      {
        suppression?.Release(restoreTransientState && !(startupRun?.Features.Aborted ?? false));
      }
      catch (Exception releaseFailure)
      {
        // A release failure becomes the result when nothing failed before; otherwise it is
        // combined with the earlier failure.
        startupFailure ??= releaseFailure;
        startupFailure = startupFailure == releaseFailure
          ? releaseFailure
          : new AggregateException("Run startup and source restoration both failed.", startupFailure, releaseFailure);
      }
      if (!startupReady || startupFailure != null)
        try
        {
          MapLoadingProgress.StopInitial();
        }
        catch (Exception progressFailure)
        {
          startupFailure = startupFailure == null
            ? progressFailure
            : new AggregateException("Run startup and progress cleanup both failed.", startupFailure, progressFailure);
        }
    }
    if (startupFailure == null)
      yield break;

    if (startupFailure is OperationCanceledException
      && startupRun is { HasPublishedLayout: false } preparedCancellation
      && (preparedCancellation.Releasing || preparedCancellation.Released))
      yield break;
    ExceptionPropagation.Throw(startupFailure);
  }

  /// <summary>
  /// Disposes the iterator when it is disposable. A dispose failure is returned as is, or combined
  /// with the existing failure.
  /// </summary>
  private static Exception DisposeStartupIterator(IEnumerator value, Exception failure)
  {
    try
    {
      (value as IDisposable)?.Dispose();
      return failure;
    }
    catch (Exception exception)
    {
      return failure == null
        ? exception
        : new AggregateException("Run startup and iterator cleanup both failed.", failure, exception);
    }
  }

  /// <summary>
  /// Runs startup in this order: wait for configuration authority, seal live compatibility, wait
  /// for manifest and cohort consensus when required, prepare, then commit. Without a run, the
  /// original coroutine runs directly. With a run, it waits for the generation barrier, the initial
  /// view batch, Hooked outputs and a light rebake. The Peak is published before the original
  /// coroutine runs.
  /// </summary>
  private static IEnumerator BeforeRunStartCore(
    bool OnlineStartupIntent,
    IEnumerator original,
    OriginalMapSources.StartupSuppression Suppression,
    Action<MapHandler> captureCompatibilityOwner,
    Action<MapRun> captureRun)
  {
    IEnumerator profileIterator = RunConfigurationResolution.WaitForStartupAuthority(OnlineStartupIntent);
    while (profileIterator.MoveNext())
      yield return profileIterator.Current;

    NativeBaseMap.ReleaseCurrent();
    // The compatibility handler is reported first, so a failure before any run exists can clear
    // its live catalogs. The report is withdrawn once the run is captured.
    Map.LiveCompatibility compatibility = Map.SealLiveCompatibility();
    MapRun.GenerationCohort initialGenerationCohort = null;
    captureCompatibilityOwner(compatibility?.Handler);
    MapLoadingProgress loadingProgress = null;
    if (compatibility != null && MapQuicksave.RuntimeMapProcessingRequired(compatibility.Configuration))
    {
      loadingProgress = MapLoadingProgress.BeginInitial();
      loadingProgress?.SetActivity("Synchronizing map content");
      IEnumerator snapshotConsensus = FinalManifestConsensus.Wait(compatibility.Configuration);
      while (snapshotConsensus.MoveNext())
      {
        // Each yield during consensus is recorded as a suspension on the sealed compatibility.
        compatibility.RecordSuspension();
        yield return snapshotConsensus.Current;
      }
    }
    if (compatibility != null && MapQuicksave.RuntimeLayoutPublicationRequired(compatibility.Configuration))
    {
      loadingProgress?.SetActivity("Synchronizing map generation");
      IEnumerator cohortConsensus = InitialGenerationCohortBarrier.Wait(
        compatibility.Configuration,
        cohort => initialGenerationCohort = cohort);
      while (cohortConsensus.MoveNext())
      {
        compatibility.RecordSuspension();
        yield return cohortConsensus.Current;
      }
    }
    loadingProgress?.SetActivity("Preparing map layout");
    MapPreparation preparation = Map.BeginPreparation(compatibility, initialGenerationCohort, Suppression);
    MapRun startupRun = preparation?.Owner ?? Map.CurrentRun;
    captureRun(startupRun);
    captureCompatibilityOwner(null);
    if (preparation != null)
    {
      IEnumerator preparationIterator = preparation.Start(loadingProgress);
      while (preparationIterator.MoveNext())
        yield return preparationIterator.Current;
    }

    MapPublication.Commit(loadingProgress);
    if (startupRun?.Features.Aborted == true)
      throw MapRun.FeatureWriter.Cancelled();
    // A run released during commit is replaced by whichever run is current now, and the
    // replacement is reported to BeforeRunStart.
    if (startupRun?.Released == true)
    {
      startupRun = Map.CurrentRun;
      captureRun(startupRun);
    }
    // Ordinary startup reaches this postfix without the current-run publication.
    if (startupRun is null)
    {
      MapLoadingProgress.StopInitial();
      Suppression?.Dispose();
      IEnumerator unpreparedOriginalIterator = original;
      while (unpreparedOriginalIterator.MoveNext())
        yield return unpreparedOriginalIterator.Current;

      NativeBaseMap.ApplyCurrent();
      yield break;
    }

    MapNetworkSession network = startupRun.Network;
    // FinishInitialCommit holds the barrier until initial generation ends. A failure it stored
    // there is rethrown here before synchronization continues.
    while (network.GenerationBarrier.GenerationRunning)
    {
      startupRun.RequirePublished();
      yield return null;
    }
    if (network.GenerationBarrier.TakeGenerationFailure() is { } workerFailure)
      ExceptionPropagation.Throw(workerFailure);
    startupRun.RequirePublished();

    while (!network.ViewBatches.InitialBatchReady && !startupRun.Features.Aborted)
    {
      startupRun.RequirePublished();
      yield return null;
    }
    if (startupRun.Features.Aborted)
      throw new InvalidOperationException("Initial generated-object synchronization was aborted.");

    while (!startupRun.HookedGeneration.InitialOutputsReady())
    {
      startupRun.RequirePublished();
      startupRun.HookedGeneration.Tick();
      if (startupRun.Features.Aborted)
        throw new InvalidOperationException("Initial Hooked generation was aborted.");
      yield return null;
    }

    // A rebake is run here only when slot 0's light volumes still need it after the initial
    // commit. It gets its own writer and operation, and any failure from that operation is
    // rethrown.
    if (startupRun.LightVolumes.NeedsRebake(startupRun.Slots[0]))
    {
      MapRun.FeatureWriter lifetime = startupRun.AcquireWriter();
      FeatureGeneration.Operation operation = startupRun.Features.BeginOperation();
      using (lifetime)
      {
        IEnumerator rebake = new LightVolumeRebake(
            startupRun.LightVolumes,
            startupRun,
            startupRun.Slots[0],
            true,
            lifetime)
          .Execute();
        IEnumerator component = FeatureGeneration.RunFeatureRoot(rebake, operation, lifetime);
        while (component.MoveNext())
          yield return component.Current;
      }
      if (operation.Failure is { } rebakeFailure)
        ExceptionPropagation.Throw(rebakeFailure);
    }

    IEnumerator barrier = network.GenerationBarrier.Wait();
    while (barrier.MoveNext())
    {
      startupRun.RequirePublished();
      yield return barrier.Current;
    }

    startupRun.RequirePublished();
    loadingProgress?.CompleteUnit();
    loadingProgress?.BeginUnit("Starting PEAK");
    // The Peak is published before the original coroutine runs, and the run must still be
    // published at every step of that coroutine.
    startupRun.Peak.Publish();
    IEnumerator originalHandlerIterator = original;
    while (originalHandlerIterator.MoveNext())
    {
      startupRun.RequirePublished();
      yield return originalHandlerIterator.Current;
    }
    if (!startupRun.Active)
      throw new InvalidOperationException("PEAK completed run startup before the map run became active.");
    loadingProgress?.CompleteUnit();
    loadingProgress?.Ready();
  }

  /// <summary>
  /// Generates features for the initial slots, then places and binds the start kit, water,
  /// campfire, weather, fog and progress. It rebakes light for slot 0, synchronizes the frozen view
  /// batch and commits gloom voices. Every failure goes into initialFailure instead of escaping.
  /// The finally blocks always dispose the generator, abort on failure, complete the barrier and
  /// dispose the writer.
  /// </summary>
  private static IEnumerator FinishInitialCommit(
    MapRun Run,
    MapRun.FeatureWriter Writer,
    PreparedMap Prepared,
    MapHandler Handler,
    ViewBatchSynchronization.ViewBatchBaseline Baseline,
    MapLoadingProgress LoadingProgress)
  {
    FeatureGeneration.Operation initialFeatureOperation = Run.Features.BeginOperation();
    IEnumerator initialGeneration = FeatureGeneration.GenerateFeatures(
      0,
      Run.InitialGenerationSlotCount,
      Prepared.GeneratedGroupers,
      Prepared.AddedGroupers,
      initialFeatureOperation,
      Writer,
      LoadingProgress);
    bool generationCompleted = false;
    bool initialLightingNeedsFullInvalidation = false;
    ViewBatchSynchronization.ViewBatch viewBatch = null;
    int generatedInitialSlotCount = 0;
    Exception initialFailure = null;

    try
    {
      try
      {
        Writer.RequireCurrent();
        Run.LightVolumes.Capture(Run);
        // Lighting dirtiness is checked before generation and again after binding, and any
        // generated feature forces full invalidation.
        initialLightingNeedsFullInvalidation = MapPublication.InitialLightingGeometryDirty(Prepared);
      }
      catch (Exception exception)
      {
        initialFailure = exception;
      }
      while (initialFailure == null)
      {
        object value = null;
        bool advanced;
        try
        {
          Writer.RequireCurrent();
          advanced = initialGeneration.MoveNext();
          if (advanced)
            value = initialGeneration.Current;
        }
        catch (Exception exception)
        {
          advanced = false;
          initialFailure = exception;
        }

        if (!advanced)
          break;
        yield return value;
      }
      if (initialFailure == null)
        initialFailure = initialFeatureOperation.Failure;
      initialLightingNeedsFullInvalidation |= initialFeatureOperation.Generated != 0;
      generatedInitialSlotCount = Run.InitialGenerationSlotCount;
      if (initialFailure == null)
      {
        try
        {
          Writer.RequireCurrent();
          if (!Prepared.Slots[0].Source.Start.HasValue)
          {
            Prepared.StartKit.Place(Prepared.Slots[0]);
            // Water moves with the start offset only when water is enabled and does not follow the
            // beach.
            if (!Run.Configuration.Environment.NoWater
              && !Run.Configuration.Environment.WaterFollowsBeach)
              MapEnvironmentProjection.MoveWater(Prepared.WaterObjects, Prepared.WaterPositions, Prepared.StartKit.StartOffset);
          }
          for (int slotIndex = 0; slotIndex < generatedInitialSlotCount; slotIndex++)
          {
            SpawnTrackerTransaction.AttachLazySpawnTrackers(slotIndex);
            Writer.RequireCurrent();
          }
          MapEnvironmentProjection.SyncWater();
          Writer.RequireCurrent();
          Campfire.Bind();
          Writer.RequireCurrent();
          WeatherProjection.BindEnvironment();
          Writer.RequireCurrent();
          FogRuntime.Bind(Map.Slots, Run.Configuration.Environment);
          if (UnityEngine.Object.FindAnyObjectByType<MountainProgressHandler>() is
            {
            } mountain)
            ProgressProjection.InitializeProgress(mountain);
          Writer.RequireCurrent();
          // Re-evaluate after generation, then mark other occurrences for rebake.
          if (!initialLightingNeedsFullInvalidation)
            initialLightingNeedsFullInvalidation = MapPublication.InitialLightingGeometryDirty(Prepared);
          // Other occurrences are marked dirty only when more initial slots were generated than
          // the first occurrence's batch covers. For example, with BatchIndex 0 and three
          // generated slots, 3 > 1 qualifies.
          if (generatedInitialSlotCount > Map.Slots[0].Occurrence.BatchIndex + 1
            && initialLightingNeedsFullInvalidation)
            Run.LightVolumes.MarkOtherOccurrencesDirty(Run, Run.Slots[0]);
          viewBatch = Run.Network.ViewBatches.FreezeLazyViews(0, Baseline, true);
        }
        catch (Exception exception)
        {
          initialFailure = exception;
        }
      }
      if (initialFailure == null)
      {
        LoadingProgress?.BeginUnit("Processing light volume");
        IEnumerator rebake = new LightVolumeRebake(
            Run.LightVolumes,
            Run,
            Run.Slots[0],
            initialLightingNeedsFullInvalidation,
            Writer)
          .Execute();
        yield return FeatureGeneration.RunFeatureRoot(rebake, initialFeatureOperation, Writer);
        if (initialFailure == null)
          initialFailure = initialFeatureOperation.Failure;
        if (initialFailure == null)
          LoadingProgress?.CompleteUnit();
      }
      if (initialFailure == null)
        LoadingProgress?.BeginUnit("Synchronizing generated objects");
      if (initialFailure == null)
      {
        try
        {
          Writer.RequireCurrent();
          Run.Network.ViewBatches.SynchronizeViewBatch(0, viewBatch);
          Writer.RequireCurrent();
          for (int slotIndex = 0; slotIndex < generatedInitialSlotCount; slotIndex++)
          {
            GloomVoiceRuntime.CommitGloomVoiceClone(slotIndex);
            Writer.RequireCurrent();
          }
          if (PhotonNetwork.CurrentRoom is { } room)
            Run.Network.DeferredOperations.HandleRunProperties(room.CustomProperties);
          Writer.RequireCurrent();
          generationCompleted = true;
        }
        catch (Exception exception)
        {
          initialFailure = exception;
        }
      }
    }
    finally
    {
      try
      {
        (initialGeneration as IDisposable)?.Dispose();
      }
      catch (Exception cleanupFailure)
      {
        initialFailure ??= cleanupFailure;
        initialFailure = initialFailure == cleanupFailure
          ? cleanupFailure
          : new AggregateException(
            "Map generation and iterator cleanup both failed.",
            initialFailure,
            cleanupFailure);
      }
      finally
      {
        // Reaching here with neither success nor failure means the enumerator was disposed while
        // suspended, so this counts as a cancellation and goes through FailCommit.
        if (!generationCompleted && initialFailure == null)
          initialFailure = MapRun.FeatureWriter.Cancelled();
        Exception publicationFailure = null;
        try
        {
          if (initialFailure != null)
            publicationFailure = FailCommit(Run, initialFailure);
        }
        catch (Exception recoveryFailure)
        {
          publicationFailure = initialFailure == null
            ? recoveryFailure
            : new AggregateException(
              "Map generation and its failure handling both failed.",
              initialFailure,
              recoveryFailure);
        }
        finally
        {
          // The barrier is always completed, with null on success, so BeforeRunStart stops
          // waiting, and the writer handed over by Commit is always disposed.
          Run.Network.GenerationBarrier.CompleteGeneration(publicationFailure);
          Writer.Dispose();
        }
      }
    }
  }

  /// <summary>
  /// Wraps the game's run-start coroutine, so the layout is resolved, prepared and published before
  /// the game's own startup continues inside BeforeRunStart.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunRoutine))]
  private static class RunStartPatch
  {
    /// <summary>
    /// The returned enumerator is replaced, so the game's coroutine advances only when
    /// BeforeRunStart drives it.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(ref IEnumerator __result) => __result = BeforeRunStart(__result);
  }

  /// <summary>
  /// The game's map initialization, run by that coroutine, completes the publication on success and
  /// rolls back or aborts on failure. A null return lets it finish normally.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
  private static class InitializeMapPatch
  {
    /// <summary>
    /// Whatever this returns replaces the exception the patched method threw.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) => FinalizeInitializeMap(__exception);
  }
}
