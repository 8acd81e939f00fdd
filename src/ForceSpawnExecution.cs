/*
 * Wraps one force-marker occurrence, its key and a selected flag, and drives a lifecycle over a
 * native runtime added to the marker's GameObject. Create picks the item or prop subclass from the
 * sealed resolution type. Prepare either builds the selected runtime or requires that a
 * nonselected occurrence holds none, and Complete and ValidateContract branch on the flag Prepare
 * left. Rollback tears the runtime down, and WriteNetworkIdentity writes key, flag and subclass
 * identity in that order.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal abstract partial class ForceSpawnExecution {
	private readonly JALLETIXForceSpawner Marker;
	private readonly string Key;
	/// <summary>
	/// Set true only by Prepare after PrepareSelected returns; cleared by Prepare(false) and
	/// Rollback.
	/// </summary>
	private bool IsSelected;

	private ForceSpawnExecution(JALLETIXForceSpawner MarkerValue, string KeyValue) {
		Marker = MarkerValue;
		Key = KeyValue;
	}

	internal GameObject Root => Marker.gameObject;

	internal void ValidateContract(JALLETIXForceSpawner ExpectedMarker, string ExpectedKey) {
		// The object casts force a reference comparison, so only the very marker this occurrence
		// was built for passes; the key must match ordinally.
		if (!Marker || (object)Marker != (object)ExpectedMarker || !string.Equals(Key, ExpectedKey, StringComparison.Ordinal)) {
			throw new InvalidOperationException("Force marker '" + ExpectedKey + "' changed its resolved occurrence contract.");
		}
		//A selected occurrence validates its native runtime; a nonselected one must retain none.
		if (IsSelected) {
			ValidateSelected();
		} else {
			RequireUnprepared();
		}
	}

	/// <summary>
	/// Unity's bool conversion is false for null or destroyed objects, so a destroyed object never
	/// matches anything, itself included.
	/// </summary>
	private static bool SameNativeObject(UnityEngine.Object Left, UnityEngine.Object Right) => Left && Right && Left.GetInstanceID() == Right.GetInstanceID();

	internal static ForceSpawnExecution Create(JALLETIXForceSpawner Marker, string Key, NativeSpawnResolution Resolution) {
		return Resolution switch {
			NativeItemSpawnResolution Item => new ItemExecution(Marker, Key, Item),
			NativePropSpawnResolution Prop => new PropExecution(Marker, Key, Prop),
			_ => throw new InvalidOperationException("Force marker '" + Key + "' has an unknown sealed resolution.")
		};
	}

	///<summary>Prepares the selected runtime, or requires that a nonselected occurrence retains none.</summary>
	internal void Prepare(bool Selected) {
		if (!Marker || !Root) {
			throw new InvalidOperationException("Force marker '" + Key + "' was destroyed before preparation.");
		}
		if (!Selected) {
			RequireUnprepared();
			IsSelected = false;
			return;
		}
		// If PrepareSelected throws, IsSelected keeps its earlier value.
		PrepareSelected();
		IsSelected = true;
	}

	///<summary>Completes the selected runtime, or requires that a nonselected occurrence retains none.</summary>
	internal void Complete() {
		if (!IsSelected) {
			RequireUnprepared();
			return;
		}
		CompleteSelected();
	}

	internal void Rollback() {
		try {
			RollbackRuntime();
		} finally {
			// The flag is cleared even when teardown throws, so later calls treat the occurrence
			// as nonselected.
			IsSelected = false;
		}
	}

	/// <summary>
	/// The field order is part of the written identity; reordering these writes changes the output.
	/// </summary>
	internal void WriteNetworkIdentity(GeneratedNetworkContract.ContractWriter Writer) {
		Writer.Write(Key);
		Writer.Write(IsSelected);
		WriteNetworkExecutionIdentity(Writer);
	}

	///<summary>Clears every registered prop capture target.</summary>
	internal static void ClearCaptures() => PropExecution.ClearCaptureRegistry();

	protected void RequireSourceShape() {
		//A source marker has no children, no PhotonView and no component besides its transform and the marker itself.
		if (Root.transform.childCount != 0
			|| Root.GetComponent<PhotonView>()
			|| Root.GetComponents<JALLETIXForceSpawner>().Length != 1
			|| Root.GetComponents<Component>().Length != 2) {
			throw new InvalidOperationException("Force marker '" + Key + "' changed before runtime translation.");
		}
	}

	protected InvalidOperationException RetainedRuntimeTranslation() => new("Nonselected force marker '" + Key + "' retained a runtime translation.");

	protected abstract void PrepareSelected();

	protected abstract void CompleteSelected();

	protected abstract void ValidateSelected();

	protected abstract void RollbackRuntime();

	protected abstract void RequireUnprepared();

	protected abstract void WriteNetworkExecutionIdentity(GeneratedNetworkContract.ContractWriter Writer);

	internal abstract bool TryGetFinalStep(out LevelGenStep Step);
}
