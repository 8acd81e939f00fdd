/*
 * Item subclass: the first selected preparation adds a single-mode Spawner aimed at the marker's
 * own transform, plus a SpawnedItemTracker prepared through SpawnTrackerTransaction. Later
 * Prepare, Complete and ValidateContract calls only re-check the full field contract against the
 * prefab the resolution currently returns. Rollback removes and destroys the tracker, then
 * destroys the spawner, and resets every field.
 */
using System;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal abstract partial class ForceSpawnExecution {
	///<summary>Translates a force marker into a native single-item <c>Spawner</c> with its spawned-item tracker.</summary>
	private sealed class ItemExecution : ForceSpawnExecution {
		private readonly NativeItemSpawnResolution Resolution;
		private Spawner ItemSpawner;
		private SpawnedItemTracker ItemTracker;
		/// <summary>
		/// Returned when the tracker is prepared; Validate requires the tracker's SpawnerId to
		/// still equal it.
		/// </summary>
		private Hash128 ItemTrackerId;
		internal ItemExecution(JALLETIXForceSpawner Marker, string Key, NativeItemSpawnResolution ResolutionValue) : base(Marker, Key) {
			Resolution = ResolutionValue;
		}
		/// <summary>
		/// Item executions never contribute a final generation step.
		/// </summary>
		internal override bool TryGetFinalStep(out LevelGenStep Step) {
			Step = null;
			return false;
		}
		protected override void PrepareSelected() {
			// A repeated Prepare reuses the existing components, so the source-shape check runs
			// only before the first translation, while the marker still holds just its transform
			// and itself.
			bool Fresh = ItemSpawner == null;
			if (Fresh) {
				RequireSourceShape();
			}
			// Fetched on every pass so Validate compares the spawner's prefab with the
			// resolution's current answer.
			GameObject Family = Resolution.Prefab();
			if (Fresh) {
				Spawner Runtime = Root.AddComponent<Spawner>();
				ItemSpawner = Runtime;
				Runtime.spawnMode = Spawner.SpawnMode.Single;
				Runtime.spawnPointMode = Spawner.SpawnPointMode.ItemSpawner;
				Runtime.spawnedObjectPrefab = Family;
				Runtime.spawns = null;
				Runtime.spawnPool = SpawnPool.Any;
				// The only spawn spot is the marker's transform; Validate requires exactly this
				// one entry.
				Runtime.spawnSpots = [Root.transform];
				Runtime.weightedSpawnSpots = [];
				Runtime.spawnUpTowardsTarget = null;
				Runtime.spawnTransformIsSpawnerTransform = false;
				Runtime.spawnAwayFromUpTarget = false;
				Runtime.centerItemsVisually = false;
				Runtime.spawnOnStart = true;
				Runtime.isKinematic = false;
				Runtime.baseSpawnChance = 1f;
				Runtime.playersInRoomRequirement = 0;
				Runtime.belowAscentRequirement = -1;
				Runtime.normalRunsOnly = false;
				Runtime.canRepeatSpawns = false;
				Runtime.heightBasedSpawnPools = [];
				Runtime.fallbackSpawn = null;
				ItemTracker = Root.AddComponent<SpawnedItemTracker>();
				ItemTrackerId = SpawnTrackerTransaction.PrepareGeneratedSpawnTracker(Root);
			}
			Validate(Family);
		}
		protected override void CompleteSelected() => Validate(Resolution.Prefab());
		protected override void ValidateSelected() => Validate(Resolution.Prefab());
		protected override void RollbackRuntime() {
			// First keeps the earliest failure while the remaining teardown steps still run;
			// fields are reset regardless, and the failure is rethrown at the end.
			Exception First = null;
			SpawnedItemTracker Tracker = ItemTracker;
			// Skipped when the tracker is already destroyed, since Unity's conversion and
			// overloaded != both treat it as null.
			if (Tracker && Tracker != null) {
				try {
					SpawnTrackerTransaction.RemoveSpawnTracker(Tracker);
				} catch (Exception Error) { First = Error; }
				try {
					UnityEngine.Object.DestroyImmediate(Tracker);
				} catch (Exception Error) { First ??= Error; }
			}
			ItemTracker = null;
			Spawner Runtime = ItemSpawner;
			if (Runtime && Runtime != null) {
				try {
					UnityEngine.Object.DestroyImmediate(Runtime);
				} catch (Exception Error) { First ??= Error; }
			}
			ItemSpawner = null;
			ItemTrackerId = default;
			if (First != null) {
				ExceptionPropagation.Throw(First);
			}
		}
		protected override void RequireUnprepared() {
			// A destroyed component converts to false, so stale references to destroyed components
			// do not count as retained.
			if (ItemSpawner || ItemTracker) {
				throw RetainedRuntimeTranslation();
			}
		}
		protected override void WriteNetworkExecutionIdentity(GeneratedNetworkContract.ContractWriter Writer) {
			//Marks an item execution; its native spawner carries no further identity.
			Writer.Write(true);
		}
		/// <summary>
		/// Re-reads every field PrepareSelected wrote and also checks component counts; for
		/// example, a second Spawner added to Root makes the Spawner count 2 and throws.
		/// </summary>
		private void Validate(GameObject Prefab) {
			Spawner Runtime = ItemSpawner;
			SpawnedItemTracker Tracker = ItemTracker;
			if (Runtime is not null && Runtime && Tracker is not null && Tracker
				&& SameNativeObject(Runtime.gameObject, Root)
				&& SameNativeObject(Tracker.gameObject, Root)
				&& Root.transform.childCount == 0
				&& Root.GetComponents<Spawner>().Length == 1
				&& Root.GetComponents<SpawnedItemTracker>().Length == 1
				&& !Root.GetComponent<PhotonView>()
				&& Runtime.spawnMode == Spawner.SpawnMode.Single
				&& Runtime.spawnPointMode == Spawner.SpawnPointMode.ItemSpawner
				&& SameNativeObject(Runtime.spawnedObjectPrefab, Prefab)
				&& !Runtime.spawns
				&& Runtime.spawnPool == SpawnPool.Any
				&& Runtime.spawnSpots is not null
				&& Runtime.spawnSpots.Count == 1
				&& SameNativeObject(Runtime.spawnSpots[0], Root.transform)
				&& Runtime.weightedSpawnSpots is { Count: 0 }
				&& !Runtime.spawnUpTowardsTarget
				&& !Runtime.spawnTransformIsSpawnerTransform
				&& !Runtime.spawnAwayFromUpTarget
				&& !Runtime.centerItemsVisually
				&& Runtime.spawnOnStart
				&& !Runtime.isKinematic
				&& Runtime.baseSpawnChance == 1f
				&& Runtime.playersInRoomRequirement == 0
				&& Runtime.belowAscentRequirement == -1
				&& !Runtime.normalRunsOnly
				&& !Runtime.canRepeatSpawns
				&& Runtime.heightBasedSpawnPools is { Count: 0 }
				&& !Runtime.fallbackSpawn
				&& Tracker.SpawnerId == ItemTrackerId) {
				return;
			}
			throw new InvalidOperationException("Forced item marker '" + Key + "' changed its native Spawner contract.");
		}
	}
}
