/*
 * Prop subclass: translates the marker into a PropSpawner set up for one spawn from a sealed
 * candidate family and records which candidate the spawn produced. Two Harmony postfixes link
 * native calls to the execution: SpawnPrefab calls parented under a registered PropSpawner report
 * prefab and output to CaptureSpawn, and PropSpawner.Clear drops the registration. The static
 * CaptureTargets map, keyed by spawner instance ID, is shared by all prop executions.
 * PrepareSelected builds and registers, a captured spawn records the output, CompleteSelected
 * checks that single output and prepares trackers for nested spawners, ValidateSelected checks it
 * is unchanged, and RollbackRuntime undoes everything.
 */
using System;
using System.Collections.Generic;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal abstract partial class ForceSpawnExecution {
	///<summary>A <c>PropSpawner</c> that operates by directly creating exactly one native output at the resolved pose.</summary>
	private sealed class PropExecution : ForceSpawnExecution {
		/// <summary>Captures the prefab and output of a spawn parented under a registered PropSpawner.</summary>
		[HarmonyLib.HarmonyPatch(typeof(HelperFunctions), nameof(HelperFunctions.SpawnPrefab), typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform))]
		private static class SpawnCapturePatch {
			[HarmonyLib.HarmonyPostfix]
			private static void Postfix(GameObject __0, Transform __3, GameObject __result) {
				// Spawns whose parent has no PropSpawner, or whose spawner is not registered, pass
				// through untouched.
				if (!__3 || !__result || !__3.TryGetComponent<PropSpawner>(out PropSpawner Spawner) || !CaptureTargets.TryGetValue(Spawner.GetInstanceID(), out PropExecution Execution)) {
					return;
				}
				Execution.CaptureSpawn(__0, __result);
			}
		}

		/// <summary>Unregisters a PropSpawner's capture target when it is cleared.</summary>
		[HarmonyLib.HarmonyPatch(typeof(PropSpawner), nameof(PropSpawner.Clear))]
		private static class ClearCapturePatch {
			[HarmonyLib.HarmonyPostfix]
			private static void Postfix(PropSpawner __instance) => CaptureTargets.Remove(__instance.GetInstanceID());
		}
		private readonly NativePropSpawnResolution Resolution;
		/// <summary>
		/// Keyed by PropSpawner instance ID; ClearCaptureRegistry empties it for every execution at
		/// once.
		/// </summary>
		private static readonly Dictionary<int, PropExecution> CaptureTargets = new();
		/// <summary>
		/// Fetched once from the resolution and reused afterward, so candidate order stays fixed
		/// across passes.
		/// </summary>
		private GameObject[] Family;
		private PropSpawner PropSpawner;
		private GameObject PropOutput;
		/// <summary>
		/// CaptureSpawn sets this, SelectedPropKey and SelectedPropScale together; PrepareSelected
		/// and Rollback reset all three.
		/// </summary>
		private int? CapturedOutputId;
		private string SelectedPropKey;
		private Vector3 SelectedPropScale;
		internal PropExecution(JALLETIXForceSpawner Marker, string Key, NativePropSpawnResolution ResolutionValue) : base(Marker, Key) {
			Resolution = ResolutionValue;
		}
		internal override bool TryGetFinalStep(out LevelGenStep Step) {
			// The overloaded != hides a destroyed spawner, so no step is reported for it.
			if (PropSpawner is { } Spawner && Spawner != null) {
				Step = Spawner;
				return true;
			}
			Step = null;
			return false;
		}
		protected override void PrepareSelected() {
			// Clearing the capture on every preparation makes a repeated preparation expect a
			// fresh spawn.
			CapturedOutputId = null;
			SelectedPropKey = null;
			SelectedPropScale = default;
			bool Fresh = PropSpawner == null;
			if (Fresh) {
				RequireSourceShape();
			}
			GameObject[] Candidates = Family;
			if (Candidates == null) {
				Candidates = Resolution.PropFamily();
				Family = Candidates;
			} else {
				// Later passes validate the kept family instead of fetching a new one.
				Resolution.ValidateFamily(Candidates);
			}
			if (Fresh) {
				PropSpawner = Root.AddComponent<PropSpawner>();
				PropSpawner.area = Vector2.zero;
				PropSpawner.raycastPosition = false;
				PropSpawner.nrOfSpawns = 1;
				PropSpawner.randomSpawns = false;
				PropSpawner.minSpawnCount = 0;
				PropSpawner.chanceToUseSpawner = 1f;
				PropSpawner.currentSpawns = 0;
				PropSpawner.props = Candidates;
				PropSpawner.overrideProps = false;
				PropSpawner.overridePropsList = null;
				PropSpawner.syncTransforms = true;
				PropSpawner.constraints = [];
				PropSpawner.postConstraints = [];
				PropSpawner.postSpawnBehaviors = [];
				// ValidationConstraints returns a reference into the spawner, which is why it can
				// be assigned here.
				NativePrefabContracts.ValidationConstraints(PropSpawner) = [];
				// Validate requires exactly this one modifier, unmuted.
				PropSpawner.modifiers = [new JalletixSocketTransformModifier()];
			}
			PropSpawner Runtime = PropSpawner;
			// Reset even when the spawner is reused.
			Runtime.currentSpawns = 0;
			Validate(Runtime, Candidates);
			// Registration comes after validation, so a failed validation leaves no capture target
			// behind.
			RegisterCapture(Runtime, this);
		}
		protected override void CompleteSelected() {
			PropSpawner Runtime = PropSpawner;
			Validate(Runtime, ValidatedFamily());
			GameObject Output = ValidatedOutput(Runtime);
			PropOutput = Output;
			//Prepare one spawn tracker for each object in the output that hosts a nested spawner.
			HashSet<int> Prepared = new();
			// Includes inactive children; the Prepared set means a host carrying two spawner
			// components gets one tracker.
			foreach (ISpawner Nested in Output.GetComponentsInChildren<ISpawner>(true)) {
				Component Component = (Component)Nested;
				if (Component) {
					GameObject Host = Component.gameObject;
					if (Prepared.Add(Host.GetInstanceID())) {
						SpawnTrackerTransaction.PrepareGeneratedSpawnTracker(Host);
					}
				}
			}
		}
		protected override void ValidateSelected() {
			// ?? checks the plain reference, so a destroyed spawner still reaches Validate, whose
			// bool check rejects it.
			PropSpawner Runtime = PropSpawner ?? throw RetainedRuntimeTranslation();
			Validate(Runtime, ValidatedFamily());
			if (!SameNativeObject(PropOutput, ValidatedOutput(Runtime))) {
				throw new InvalidOperationException("Forced native prop '" + Resolution.Name + "' at '" + Key + "' replaced its owned output.");
			}
		}
		protected override void RollbackRuntime() {
			Exception First = null;
			CapturedOutputId = null;
			SelectedPropKey = null;
			SelectedPropScale = default;
			//Remove the output's spawn trackers before its spawner is cleared and destroyed.
			GameObject Output = PropOutput;
			if (Output && Output != null) {
				try {
					SpawnTrackerTransaction.RemoveSpawnTrackers(Output.transform);
				} catch (Exception Error) { First = Error; }
			}
			PropOutput = null;
			PropSpawner Spawner = PropSpawner;
			if (Spawner && Spawner != null) {
				// Only drops the entry if this execution owns it.
				UnregisterCapture(Spawner, this);
				try { Spawner.Clear(); } catch (Exception Error) { First ??= Error; }
				try {
					UnityEngine.Object.DestroyImmediate(Spawner);
				} catch (Exception Error) { First ??= Error; }
			}
			PropSpawner = null;
			if (First != null) {
				ExceptionPropagation.Throw(First);
			}
		}
		protected override void RequireUnprepared() {
			if (PropSpawner || PropOutput || CapturedOutputId != null || SelectedPropKey != null) {
				throw RetainedRuntimeTranslation();
			}
		}
		protected override void WriteNetworkExecutionIdentity(GeneratedNetworkContract.ContractWriter Writer) {
			//Marks a prop execution; a selected one also carries its chosen candidate's key.
			Writer.Write(false);
			// A nonselected prop writes only the false marker.
			if (!IsSelected) {
				return;
			}
			Writer.Write(SelectedPropKey ?? throw new InvalidOperationException("Forced native prop '" + Resolution.Name + "' has no selected candidate identity."));
		}
		/// <summary>
		/// Shape mismatches and candidate-order mismatches throw with different messages.
		/// </summary>
		private void Validate(PropSpawner RuntimeSpawner, GameObject[] Family) {
			if (RuntimeSpawner && SameNativeObject(RuntimeSpawner.gameObject, Root)
				&& Root.GetComponents<PropSpawner>().Length == 1
				&& !Root.GetComponent<PhotonView>()
				&& RuntimeSpawner.area == Vector2.zero
				&& !RuntimeSpawner.raycastPosition
				&& RuntimeSpawner.nrOfSpawns == 1
				&& !RuntimeSpawner.randomSpawns
				&& RuntimeSpawner.minSpawnCount == 0
				&& RuntimeSpawner.chanceToUseSpawner == 1f
				&& !RuntimeSpawner.overrideProps
				&& !RuntimeSpawner.overridePropsList
				&& RuntimeSpawner.syncTransforms
				&& RuntimeSpawner.props != null
				&& RuntimeSpawner.props.Length == Family.Length
				&& RuntimeSpawner.constraints is { Count: 0 }
				&& RuntimeSpawner.postConstraints is { Count: 0 }
				&& RuntimeSpawner.postSpawnBehaviors is { Count: 0 }
				&& NativePrefabContracts.ValidationConstraints(RuntimeSpawner) is { Count: 0 }
				&& RuntimeSpawner.modifiers is { Count: 1 } Modifiers
				&& Modifiers[0] is JalletixSocketTransformModifier {mute: false}) {
				// Candidates are compared position by position, so a reordered family fails even
				// with the same members.
				for (int Index = 0; Index < Family.Length; ++Index) {
					if (!SameNativeObject(RuntimeSpawner.props[Index], Family[Index])) {
						throw new InvalidOperationException("Forced prop marker '" + Key + "' changed its sealed candidate family.");
					}
				}
				return;
			}
			throw new InvalidOperationException("Forced prop marker '" + Key + "' changed its native PropSpawner contract.");
		}
		private GameObject[] ValidatedFamily() {
			GameObject[] Sealed = Family ?? throw new InvalidOperationException("Forced prop marker '" + Key + "' has no prepared candidate family.");
			Resolution.ValidateFamily(Sealed);
			return Sealed;
		}
		private GameObject ValidatedOutput(PropSpawner RuntimeSpawner) {
			int DirectChildren = RuntimeSpawner.transform.childCount;
			GameObject Only = null;
			GameObject Extra = null;
			// Skips destroyed entries and stops at the second live one, since any extra output
			// already fails.
			foreach (GameObject Props in RuntimeSpawner.SpawnedProps) {
				if (Props) {
					if (!Only) {
						Only = Props;
					} else {
						Extra = Props;
						break;
					}
				}
			}
			// The output must be the sole child and the captured object, sit within 0.001 units of
			// the marker (squared distance 0.000001), match its rotation with a dot product of at
			// least 0.999999 in magnitude (so q and -q agree), and keep the captured prefab's
			// scale.
			if (DirectChildren != 1 || Only == null || !Only || Extra != null
				|| !SameNativeObject(Only.transform.parent, RuntimeSpawner.transform)
				|| !SameNativeObject(RuntimeSpawner.transform.GetChild(0).gameObject, Only)
				|| CapturedOutputId is not { } ExpectedOutput || ExpectedOutput != Only.GetInstanceID()
				|| SelectedPropKey is null
				|| (Only.transform.position - Root.transform.position).sqrMagnitude > 0.000001f
				|| Math.Abs(Quaternion.Dot(Only.transform.rotation.normalized, Root.transform.rotation.normalized)) < 0.999999f
				|| !SameScale(Only.transform.localScale, SelectedPropScale)) {
				throw new InvalidOperationException("Forced native prop '" + Resolution.Name + "' at '" + Key + "' did not retain one exact-pose owned output.");
			}
			// Inactive descendants are checked too; any nonzero ViewID is rejected.
			foreach (PhotonView View in Only.GetComponentsInChildren<PhotonView>(true)) {
				if (View && View.ViewID != 0) {
					throw new InvalidOperationException("Forced native prop '" + Resolution.Name + "' at '" + Key + "' retained an assigned PhotonView.");
				}
			}
			return Only;
		}
		private void CaptureSpawn(GameObject Prefab, GameObject Output) {
			PropSpawner Runtime = PropSpawner;
			// Throwing here escapes from the patched SpawnPrefab call itself.
			if (!IsSelected || Runtime is null || !Runtime || !Prefab || !Output
				|| !NativeFeatureGeneration.IsActiveDescendant(Root.transform)) {
				throw new InvalidOperationException("Forced native prop '" + Resolution.Name + "' spawned outside its owned generation scope.");
			}
			// A second captured spawn throws instead of overwriting the first.
			if (CapturedOutputId != null) {
				throw new InvalidOperationException("Forced native prop '" + Resolution.Name + "' created more than one candidate output.");
			}
			// The stable key is what WriteNetworkExecutionIdentity later writes for a selected
			// prop.
			SelectedPropKey = Resolution.StableKey(Prefab);
			SelectedPropScale = Prefab.transform.localScale;
			CapturedOutputId = Output.GetInstanceID();
		}
		private static void RegisterCapture(PropSpawner Spawner, PropExecution Execution) {
			int Id = Spawner.GetInstanceID();
			// Re-registering the same execution is a no-op, so repeated preparation succeeds; a
			// different owner with the same ID throws.
			if (CaptureTargets.TryGetValue(Id, out PropExecution Owner)) {
				if (Owner == Execution) {
					return;
				}
				throw new InvalidOperationException("A translated force PropSpawner has more than one occurrence owner.");
			}
			CaptureTargets.Add(Id, Execution);
		}
		private static void UnregisterCapture(PropSpawner Spawner, PropExecution Execution) {
			int Id = Spawner.GetInstanceID();
			if (CaptureTargets.TryGetValue(Id, out PropExecution Owner) && Owner == Execution) {
				CaptureTargets.Remove(Id);
			}
		}
		private static bool SameScale(Vector3 Value, Vector3 Expected) =>
			SameScale(Value.x, Expected.x) && SameScale(Value.y, Expected.y) && SameScale(Value.z, Expected.z);
		/// <summary>
		/// Relative tolerance: for expected 2 it is 0.0002, and for expected 0.5 it floors at
		/// 0.0001.
		/// </summary>
		private static bool SameScale(float Value, float Expected) => Math.Abs(Value - Expected) <= 0.0001f * Math.Max(1f, Math.Abs(Expected));
		internal static void ClearCaptureRegistry() => CaptureTargets.Clear();
	}
}
