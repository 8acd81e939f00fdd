/*
 * Captures the game's native map sources so a replacement layout can hide, repurpose, restore or
 * permanently retire them: the ordinary Biome owners of catalog sources, the VOID controller with
 * its Nadir content, and the edge-wall root. Capture validates the ownership of each of these and
 * throws rather than return a partial capture. Active maps each suppressed root to the activeSelf
 * it had beforehand, and Restore writes those values back. The VOID controller moves through a
 * phase machine: ConfigureVoidController picks a policy, PublishVoidController applies it after
 * snapshotting rollback state, and ReconcileVoidController follows the selected slot.
 * RestoreVoidController, Retire or ReleaseVoidController then end that use, and StartupSuppression
 * hands its early recorded states to an instance through TransferTo.
 */
namespace JALLETIX.Library;

using System;
using System.Collections.Generic;
using Peak;
using UnityEngine;

internal sealed class OriginalMapSources
{
	/// <summary>
	/// Compared with the run's scene handle in Retire, so a run from another scene cannot retire
	/// these sources.
	/// </summary>
	private readonly int SceneHandle;
	/// <summary>
	/// Sorted by owner instance ID. Each unit's Biome owner is retired as a whole or not at all.
	/// </summary>
	private readonly RetirementUnit[] BiomeRetirementUnits;
	private readonly VoidBiome VoidController;
	/// <summary>
	/// Cached so VoidBiome.instance can be matched to this controller by ID in later phases.
	/// </summary>
	private readonly int VoidControllerId;
	/// <summary>
	/// The Nadir source container; Capture takes the controller as its parent, and Retire requires
	/// it to still be a direct child.
	/// </summary>
	private readonly Transform OriginalVoidContent;
	private readonly VariantObjectSelector VoidSelector;
	/// <summary>
	/// Set only when ConfigureVoidController chooses Transferred: the terminal Nadir clone's
	/// segment and a copy of its spawn points. The fallback is cleared once it is installed on the
	/// controller.
	/// </summary>
	private MapHandler.MapSegment PublishedVoidSegment;
	private Transform[] PublishedVoidFallback;
	/// <summary>
	/// Snapshot taken by PublishVoidController. It is consumed by RestoreVoidController or
	/// ReleaseVoidController, and dropped once Retire destroys original content.
	/// </summary>
	private VoidControllerRollback VoidRollback;
	private VoidControllerPhase VoidPhase;
	private Transform FullPeakRoot;
	private Pose FullPeakPose;
	private ScoutStatue BridgeStatue;
	/// <summary>
	/// Slot index the controller is currently activated for; -1 means none.
	/// </summary>
	private int ActiveNadirIndex = -1;

	/// <summary>
	/// Replaced wholesale by StartupSuppression.TransferTo, which is why the setter is private
	/// rather than absent.
	/// </summary>
	internal Dictionary<GameObject, bool> Active { get; private set; } =
	new Dictionary<GameObject, bool>();
	private OriginalMapSources(
		int SceneHandle,
		RetirementUnit[] BiomeRetirementUnits,
		VoidBiome VoidController,
		Transform OriginalVoidContent,
		VariantObjectSelector VoidSelector)
	{
		this.SceneHandle = SceneHandle;
		this.BiomeRetirementUnits = BiomeRetirementUnits;
		this.VoidController = VoidController;
		VoidControllerId = VoidController.GetInstanceID();
		this.OriginalVoidContent = OriginalVoidContent;
		this.VoidSelector = VoidSelector;
		// OriginalVoidSegment is what ConfigureVoidController rejects as a transfer target and
		// what ReconcileVoidController expects while Retained.
		OriginalVoidSegment = VoidController.segment ??
			throw new InvalidOperationException(
				"PEAK's native VOID controller segment is unavailable.");
	}
	internal MapHandler.MapSegment OriginalVoidSegment { get; }
	/// <summary>
	/// Valid only in the three Published phases; Native, Prepared, retired and Released phases all
	/// throw.
	/// </summary>
	internal VoidSegmentPublication VoidPublication
	{
		get {
			return VoidPhase switch {
				VoidControllerPhase.OmittedPublished => VoidSegmentPublication.Omitted,
				VoidControllerPhase.RetainedPublished => VoidSegmentPublication.Retained,
				VoidControllerPhase.TransferredPublished => VoidSegmentPublication.Transferred,
				_ => throw new InvalidOperationException(
					"The VOID controller has not published a segment policy."),
			};
		}
	}
	/// <summary>
	/// False when no root was captured. The absolute dot is used because q and -q are the same
	/// rotation. A 1° turn gives |dot| ≈ cos(0.5°) ≈ 0.99996, which is below 0.999999 and so dirty.
	/// </summary>
	internal bool LightingGeometryDirty =>
		FullPeakRoot && (FullPeakRoot.position != FullPeakPose.position ||
			Math.Abs(Quaternion.Dot(FullPeakRoot.rotation, FullPeakPose.rotation)) < 0.999999f);
	internal static OriginalMapSources Capture(
		MapHandler Handler,
		IReadOnlyDictionary<string, LayoutSegmentSource> Catalog)
	{
		if (!Handler) {
			throw new ArgumentNullException(nameof(Handler));
		}
		if (Catalog == null) {
			throw new ArgumentNullException(nameof(Catalog));
		}
		NadirLayoutSegmentSource NadirSource = null;
		// At most one distinct Nadir source is allowed; meeting the same instance twice is
		// accepted.
		foreach (LayoutSegmentSource Source in Catalog.Values) {
			if (Source is NadirLayoutSegmentSource Nadir) {
				if (NadirSource != null && NadirSource != Nadir) {
					throw new InvalidOperationException(
						"PEAK's native Nadir catalog ownership is ambiguous.");
				}
				NadirSource = Nadir;
			}
		}
		if (NadirSource == null || !NadirSource.Container ||
			!NadirSource.Container.parent) {
			throw new InvalidOperationException(
				"PEAK's native VOID controller is unavailable.");
		}
		Transform VoidController = NadirSource.Container.parent;
		VoidBiome[] VoidControllers = VoidController.GetComponents<VoidBiome>();
		// Needs exactly one VoidBiome on the Nadir container's parent, and its segment must be the
		// Nadir source's authored segment.
		if (VoidControllers.Length != 1 ||
			VoidController.GetInstanceID() != VoidControllers[0].transform.GetInstanceID() ||
			VoidControllers[0].segment != NadirSource.AuthoredSegment) {
			throw new InvalidOperationException(
				"PEAK's native VOID controller ownership is ambiguous.");
		}
		VariantObjectSelector[] VoidSelectors = VoidController.GetComponents<VariantObjectSelector>();
		// The selector is optional; none or several leave it null, and later enable and disable
		// steps skip it.
		VariantObjectSelector VoidSelector =
			VoidSelectors.Length == 1 ? VoidSelectors[0] : null;
		Dictionary<int, RetirementUnit> Units = new Dictionary<int, RetirementUnit>();
		foreach (LayoutSegmentSource Source in Catalog.Values) {
			// Custom, attachment and Nadir sources are not ordinary Biome content, so they form no
			// retirement units.
			if (Source is CustomLayoutSegmentSource or PeakAttachmentSource or
				NadirLayoutSegmentSource) {
				continue;
			}
			if (!Source.Container || !Source.SegmentParent ||
				!TransformOwnership.Contains(Source.Container, Source.SegmentParent.transform)) {
				throw new InvalidOperationException(
					$"PEAK's native {Source.Id} source lost its ordinary Biome ownership.");
			}
			Biome Owner = BiomeOwner(Source.Container);
			if (TransformOwnership.Overlaps(Owner.transform, VoidController)) {
				throw new InvalidOperationException(
					$"PEAK's native {Source.Id} source overlaps the VOID controller.");
			}
			// The Biome's parent must carry exactly one BiomeSelector, sit directly under the
			// handler, and carry the ordinal name prefix.
			Transform BiomeParent = Owner.transform.parent;
			if (!BiomeParent || BiomeParent.GetComponents<BiomeSelector>().Length != 1 ||
				!BiomeParent.parent ||
				BiomeParent.parent.GetInstanceID() !=
				Handler.transform.GetInstanceID() ||
				!BiomeParent.name.StartsWith("Biome_", StringComparison.Ordinal)) {
				throw new InvalidOperationException(
					$"PEAK's native {Source.Id} Biome selector shell is ambiguous.");
			}
			// Sources sharing a Biome owner merge into one unit, and a repeated container is added
			// once.
			int InstanceId = Owner.GetInstanceID();
			if (!Units.TryGetValue(InstanceId, out RetirementUnit Unit)) {
				Unit = new RetirementUnit(Owner);
				Units.Add(InstanceId, Unit);
			}
			if (!Unit.Sources.Contains(Source.Container)) {
				Unit.Sources.Add(Source.Container);
			}
		}
		if (Units.Count == 0) {
			throw new InvalidOperationException(
				"PEAK's ordinary native Biome owners are unavailable.");
		}
		List<RetirementUnit> RetirementUnits = new List<RetirementUnit>(Units.Values);
		// Sorting by instance ID makes the retirement order independent of dictionary enumeration.
		RetirementUnits.Sort(delegate(RetirementUnit Left, RetirementUnit Right) {
			return Left.Owner.GetInstanceID().CompareTo(
				Right.Owner.GetInstanceID());
		});
		GameObject EdgeWalls = null;
		// Looks for a direct child named "EdgeWalls" under every scene root named "Misc"; finding
		// a second one anywhere throws.
		foreach (GameObject Root in Handler.gameObject.scene.GetRootGameObjects()) {
			if (Root.name != "Misc") {
				continue;
			}
			foreach (Transform Child in Root.transform) {
				if (Child.name != "EdgeWalls") {
					continue;
				}
				if (EdgeWalls) {
					throw new InvalidOperationException(
						"PEAK's original edge-wall root is ambiguous.");
				}
				EdgeWalls = Child.gameObject;
			}
		}
		if (!EdgeWalls) {
			throw new InvalidOperationException(
				"PEAK's original edge-wall root is unavailable.");
		}
		OriginalMapSources Sources = new OriginalMapSources(
			(int)Handler.gameObject.scene.handle, RetirementUnits.ToArray(),
			VoidControllers[0], NadirSource.Container, VoidSelector);
		// The edge walls become the first Active entry, so DeactivateUnused can hide them and
		// Restore can bring back their recorded state.
		Sources.Active.Add(EdgeWalls, EdgeWalls.activeSelf);
		return Sources;
	}
	/// <summary>
	/// Uses the biome's own Deactivate while it is active; otherwise only the GameObject is
	/// switched off.
	/// </summary>
	private void DeactivateVoidController()
	{
		if (VoidController.isActive) {
			VoidController.Deactivate();
		} else {
			VoidController.gameObject.SetActive(false);
		}
	}
	/// <summary>
	/// Must run once while Native. With no Nadir slot the policy is Omitted; otherwise it is
	/// Retained unless every transfer condition below holds, in which case it becomes Transferred.
	/// </summary>
	internal void ConfigureVoidController(
		IReadOnlyList<MapSlot> Slots,
		IReadOnlyCollection<Transform> Reused)
	{
		if (Slots == null) {
			throw new ArgumentNullException(nameof(Slots));
		}
		if (Reused == null) {
			throw new ArgumentNullException(nameof(Reused));
		}
		if (VoidPhase != VoidControllerPhase.Native) {
			throw new InvalidOperationException(
				"The VOID controller publication was configured more than once.");
		}
		bool HasNadir = false;
		foreach (MapSlot Slot in Slots) {
			if (Slot.Source is NadirLayoutSegmentSource) {
				HasNadir = true;
				break;
			}
		}
		if (!HasNadir) {
			VoidPhase = VoidControllerPhase.OmittedPrepared;
			return;
		}
		VoidPhase = VoidControllerPhase.RetainedPrepared;
		// Only the last slot can receive the transfer; a Nadir slot elsewhere leaves the policy
		// Retained. HasNadir guarantees at least one slot here.
		MapSlot Terminal = Slots[Slots.Count - 1];
		if (!Terminal.IsClone ||
			!(Terminal.Source is NadirLayoutSegmentSource) ||
			Terminal.Segment == OriginalVoidSegment ||
			TransformOwnership.Overlaps(Terminal.Container, OriginalVoidContent) ||
			Terminal.PlacedNadir is not MapSlot.NadirFacet.Placed Facet) {
			return;
		}
		// Transfer is refused when any reused container overlaps the original VOID content,
		// because that content must stay live.
		foreach (Transform Kept in Reused) {
			if (!Kept) {
				throw new InvalidOperationException(
					"A reused native source container was destroyed before publication.");
			}
			if (TransformOwnership.Overlaps(OriginalVoidContent, Kept)) {
				return;
			}
		}
		if (NativeSpawnCatalog.RequiresNativeSource(OriginalVoidContent)) {
			return;
		}
		PublishedVoidSegment = Terminal.Segment;
		// Copies the array, so later edits to the facet's spawn array do not change the published
		// fallback.
		PublishedVoidFallback = (Transform[])Facet.SpawnPoints.Clone();
		VoidPhase = VoidControllerPhase.TransferredPrepared;
	}
	internal void PublishVoidController()
	{
		VoidSegmentPublication Publication =
			VoidPhase switch {
				VoidControllerPhase.OmittedPrepared => VoidSegmentPublication.Omitted,
				VoidControllerPhase.RetainedPrepared => VoidSegmentPublication.Retained,
				VoidControllerPhase.TransferredPrepared => VoidSegmentPublication.Transferred,
				_ => throw new InvalidOperationException(
					"The VOID controller has no prepared publication policy."),
			};
		VoidBiome Singleton = VoidBiome.instance;
		// && binds tighter than ||, so the segment and fallback checks apply only to Transferred,
		// while the controller, content and singleton-identity checks apply to every policy.
		if (Publication == VoidSegmentPublication.Transferred &&
			(PublishedVoidSegment == null || PublishedVoidFallback == null) ||
			!VoidController || !OriginalVoidContent || !Singleton ||
			Singleton.GetInstanceID() != VoidControllerId) {
			throw new InvalidOperationException(
				"The prepared VOID controller publication is unavailable.");
		}
		MapHandler.MapSegment OriginalSegment = VoidController.segment ??
			throw new InvalidOperationException(
				"PEAK's original VOID controller segment is unavailable.");
		Transform[] OriginalPoints = VoidController.spawnPoints;
		// The native formation must have exactly four spawn points.
		if (OriginalPoints == null || OriginalPoints.Length != 4) {
			throw new InvalidOperationException(
				"PEAK's original VOID controller spawn formation is unavailable.");
		}
		// Rollback is recorded, and the phase advanced to Published, before anything changes, so
		// RestoreVoidController (which acts only in Published phases) can undo a partial publish
		// in the catch below.
		VoidRollback = new VoidControllerRollback(
			OriginalSegment, OriginalPoints, Singleton,
			VoidController.isActive, VoidController.gameObject.activeSelf,
			OriginalVoidContent.gameObject.activeSelf,
			VoidSelector && VoidSelector.enabled, VoidBiome.SoulFreedStatus);
		VoidPhase = Publication switch {
			VoidSegmentPublication.Omitted => VoidControllerPhase.OmittedPublished,
			VoidSegmentPublication.Retained => VoidControllerPhase.RetainedPublished,
			VoidSegmentPublication.Transferred => VoidControllerPhase.TransferredPublished,
			_ => throw new InvalidOperationException(
				"The VOID controller publication policy is invalid."),
		};
		try {
			DeactivateVoidController();
			// Omitted hides the content and clears the singleton. Transferred hides the content
			// and points the controller at the clone's segment and spawns. Retained only
			// deactivates the controller and keeps it as the singleton.
			if (Publication == VoidSegmentPublication.Omitted) {
				if (VoidSelector) {
					VoidSelector.enabled = false;
				}
				OriginalVoidContent.gameObject.SetActive(false);
				VoidBiome.instance = null;
			} else if (Publication == VoidSegmentPublication.Transferred) {
				if (VoidSelector) {
					VoidSelector.enabled = false;
				}
				OriginalVoidContent.gameObject.SetActive(false);
				VoidController.segment = PublishedVoidSegment;
				VoidController.spawnPoints = PublishedVoidFallback;
				// Cleared once installed; RestoreVoidController uses the rollback's arrays
				// instead.
				PublishedVoidFallback = null;
				VoidBiome.instance = VoidController;
			} else {
				VoidBiome.instance = VoidController;
			}
		} catch (Exception Cause) {
			try {
				RestoreVoidController();
			} catch (Exception Rollback) {
				throw new AggregateException(
					"VOID controller publication and restoration both failed.",
					Cause, Rollback);
			}
			throw;
		}
	}
	/// <summary>
	/// Called with the selected slot index. It does nothing outside the retained and transferred
	/// phases. It activates the controller when the selected slot is an unreleased Nadir slot and
	/// deactivates it otherwise.
	/// </summary>
	internal void ReconcileVoidController(
		IReadOnlyList<MapSlot> Slots,
		int Index)
	{
		if (VoidPhase != VoidControllerPhase.RetainedPublished &&
			VoidPhase != VoidControllerPhase.TransferredPublished &&
			VoidPhase != VoidControllerPhase.TransferredRetired) {
			return;
		}
		// Retained expects the original segment; Transferred, whether published or retired,
		// expects the clone's segment.
		MapHandler.MapSegment Segment = VoidPhase ==
			VoidControllerPhase.RetainedPublished ?
			OriginalVoidSegment : PublishedVoidSegment;
		if (!VoidController || Segment == null ||
			VoidController.segment != Segment ||
			!VoidBiome.instance ||
			VoidBiome.instance.GetInstanceID() != VoidControllerId) {
			throw new InvalidOperationException(
				"The published VOID controller is unavailable.");
		}
		// An out-of-range index such as -1 or Slots.Count counts as not selecting a Nadir slot.
		bool SelectedNadir = Index >= 0 &&
			Index < Slots.Count && !Slots[Index].Released &&
			Slots[Index].Source is NadirLayoutSegmentSource;
		if (!SelectedNadir) {
			// Already idle, so a repeated deactivation is skipped.
			if (ActiveNadirIndex < 0 && !VoidController.isActive &&
				!VoidController.gameObject.activeSelf) {
				return;
			}
			DeactivateVoidController();
			ActiveNadirIndex = -1;
			return;
		}
		// Moving from Nadir slot 3 to slot 5 deactivates, clears the index, activates, then
		// records 5. Because the index is cleared first, a throwing Activate leaves it at -1.
		if (ActiveNadirIndex == Index && VoidController.isActive) {
			return;
		}
		DeactivateVoidController();
		ActiveNadirIndex = -1;
		VoidController.Activate();
		ActiveNadirIndex = Index;
	}
	/// <summary>
	/// Acts only in Published phases and returns the phase to Native. With ResumeNativeSources
	/// false, the segment, spawns and selector are restored but the content and controller root
	/// stay inactive.
	/// </summary>
	internal void RestoreVoidController(bool ResumeNativeSources = true)
	{
		if (VoidPhase != VoidControllerPhase.OmittedPublished &&
			VoidPhase != VoidControllerPhase.RetainedPublished &&
			VoidPhase != VoidControllerPhase.TransferredPublished) {
			return;
		}
		VoidControllerRollback Rollback = VoidRollback;
		if (!VoidController || !OriginalVoidContent || Rollback == null) {
			throw new InvalidOperationException(
				"The original VOID controller state is unavailable.");
		}
		DeactivateVoidController();
		// Segment and spawns are put back before any reactivation, so Activate runs against the
		// native formation.
		VoidController.segment = Rollback.Segment;
		VoidController.spawnPoints = Rollback.SpawnPoints;
		if (VoidSelector) {
			VoidSelector.enabled = Rollback.SelectorEnabled;
		}
		OriginalVoidContent.gameObject.SetActive(
			ResumeNativeSources && Rollback.ContentActive);
		VoidController.gameObject.SetActive(
			ResumeNativeSources && Rollback.ControllerRootActive);
		if (ResumeNativeSources) {
			if (Rollback.ControllerActive) {
				VoidController.Activate();
			}
			// The soul-freed status is written back only when native sources resume.
			NadirRuntime.RestoreSoulFreedStatus(
				VoidController, Rollback.SoulFreedStatus);
		}
		VoidBiome.instance = Rollback.Singleton;
		ActiveNadirIndex = -1;
		PublishedVoidSegment = null;
		PublishedVoidFallback = null;
		VoidRollback = null;
		VoidPhase = VoidControllerPhase.Native;
	}
	/// <summary>
	/// Permanently ends this controller's use. It acts only in RetainedPublished,
	/// OmittedSourceRetained, OmittedRetired and TransferredRetired; other phases return unchanged.
	/// </summary>
	internal void ReleaseVoidController()
	{
		switch (VoidPhase) {
		case VoidControllerPhase.RetainedPublished:
		case VoidControllerPhase.OmittedSourceRetained:
		case VoidControllerPhase.OmittedRetired:
		case VoidControllerPhase.TransferredRetired:
			break;
		default:
			return;
		}
		// Only when Retire kept the controller but not its role is the controller object released
		// here.
		bool DestroyOriginal = VoidPhase == VoidControllerPhase.OmittedSourceRetained;
		// Only Retained still holds a rollback; its original segment and spawns are written back
		// before release.
		VoidControllerRollback ReleasedRollback = VoidPhase ==
			VoidControllerPhase.RetainedPublished ?
			VoidRollback ?? throw new InvalidOperationException(
				"The retained VOID controller rollback is unavailable.") :
			null;
		if (VoidController) {
			DeactivateVoidController();
			if (ReleasedRollback != null) {
				VoidController.segment = ReleasedRollback.Segment;
				VoidController.spawnPoints = ReleasedRollback.SpawnPoints;
			}
		}
		VoidBiome Current = VoidBiome.instance;
		// The singleton is cleared only while it still refers to this controller.
		if (Current is not null && Current.GetInstanceID() == VoidControllerId) {
			VoidBiome.instance = null;
		}
		ActiveNadirIndex = -1;
		if (DestroyOriginal && VoidController) {
			ReleasedSlotRetirement.ReleaseObject(VoidController.gameObject);
		}
		PublishedVoidSegment = null;
		PublishedVoidFallback = null;
		VoidRollback = null;
		VoidPhase = VoidControllerPhase.Released;
	}

	/// <summary>
	/// One-shot capture; Restore returns the root to this pose, and LightingGeometryDirty compares
	/// against it.
	/// </summary>
	internal void CaptureFullPeakPose(Transform Root)
	{
		if (!Root) {
			throw new ArgumentNullException(nameof(Root));
		}
		if (FullPeakRoot is not null) {
			throw new InvalidOperationException(
				"A reused full Peak root pose was captured more than once.");
		}
		FullPeakRoot = Root;
		FullPeakPose = new Pose(Root.position, Root.rotation);
	}

	internal void CaptureBridgeStatue(ScoutStatue Statue)
	{
		// Capturing null leaves the slot open for a later capture; Restore re-enables the statue
		// and Quiesce disables it.
		if (BridgeStatue is not null) {
			throw new InvalidOperationException(
				"A reused Peak Bridge Scout Statue was captured more than once.");
		}
		BridgeStatue = Statue;
	}

	/// <summary>
	/// Deactivates every recorded root that overlaps no reused container, since reused content
	/// under a root needs that root active. Destroyed roots and null reused entries are skipped.
	/// </summary>
	internal void DeactivateUnused(IReadOnlyCollection<Transform> Reused)
	{
		if (Reused == null) {
			throw new ArgumentNullException(nameof(Reused));
		}
		foreach (GameObject Root in Active.Keys) {
			if (!Root) {
				continue;
			}
			bool Keep = false;
			foreach (Transform Source in Reused) {
				if (Source && TransformOwnership.Overlaps(Root.transform, Source)) {
					Keep = true;
					break;
				}
			}
			if (!Keep) {
				Root.SetActive(false);
			}
		}
	}

	internal void HoldCloneSourcesInactive(IReadOnlyList<Transform> Sources)
	{
		if (Sources == null) {
			throw new ArgumentNullException(nameof(Sources));
		}
		foreach (Transform Source in Sources) {
			if (!Source) {
				throw new InvalidOperationException(
					"A native clone source is unavailable.");
			}
			GameObject Root = Source.gameObject;
			// The first recorded activeSelf wins, so repeated holds never record the
			// already-suppressed state.
			if (!Active.ContainsKey(Root)) {
				Active.Add(Root, Root.activeSelf);
			}
			Root.SetActive(false);
		}
	}

	/// <summary>
	/// Order: quiesce when not resuming, restore the controller, move transforms back, restore the
	/// full Peak pose, re-enable the statue, reapply active states, then rebase trap warning lines
	/// once over every moved root.
	/// </summary>
	internal void Restore(
		IEnumerable<KeyValuePair<Transform, Vector3>> Positions,
		bool ResumeNativeSources = true)
	{
		if (Positions == null) {
			throw new ArgumentNullException(nameof(Positions));
		}
		if (!ResumeNativeSources) {
			Quiesce();
		}
		RestoreVoidController(ResumeNativeSources);
		List<Transform> Repositioned = new List<Transform>();
		foreach (KeyValuePair<Transform, Vector3> Position in Positions) {
			if (Position.Key) {
				// Delta is taken before the move. For example, target (0,10,0) and current
				// (5,10,0) give (-5,0,0), which is then applied to condor flight positions.
				Vector3 Delta = Position.Value - Position.Key.position;
				Position.Key.position = Position.Value;
				PlacementExecution.RebaseCondorFlightPositions(
					Position.Key, Matrix4x4.Translate(Delta));
				Repositioned.Add(Position.Key);
			}
		}
		if (FullPeakRoot) {
			// Holds the old world-to-local matrix. After the move, new local-to-world times old
			// world-to-local maps a world point under the old pose to the same local point under
			// the restored pose.
			Matrix4x4 LocalToWorld = FullPeakRoot.worldToLocalMatrix;
			FullPeakRoot.SetPositionAndRotation(
				FullPeakPose.position, FullPeakPose.rotation);
			PlacementExecution.RebaseCondorFlightPositions(
				FullPeakRoot, FullPeakRoot.localToWorldMatrix * LocalToWorld);
			Repositioned.Add(FullPeakRoot);
		}
		if (ResumeNativeSources && BridgeStatue) {
			BridgeStatue.enabled = true;
		}
		if (ResumeNativeSources) {
			// Recorded states are reapplied only when resuming; otherwise Quiesce above has
			// already deactivated them.
			foreach (KeyValuePair<GameObject, bool> State in Active) {
				if (State.Key) {
					State.Key.SetActive(State.Value);
				}
			}
		}
		if (Repositioned.Count != 0) {
			PlacementExecution.RebaseTrapWarningLines(Repositioned);
		}
	}

	/// <summary>
	/// Deactivates every recorded root through SpecialDayProjection and disables the bridge statue,
	/// without touching the VOID controller.
	/// </summary>
	internal void Quiesce()
	{
		foreach (GameObject Root in Active.Keys) {
			if (Root) {
				SpecialDayProjection.DeactivatePreservingGlobals(Root);
			}
		}
		if (BridgeStatue) {
			BridgeStatue.enabled = false;
		}
	}

	/// <summary>
	/// The first unit whose owner contains Value decides the result; a value under no unit returns
	/// false.
	/// </summary>
	internal bool WillRetire(
		Transform Value,
		IReadOnlyCollection<Transform> Reused)
	{
		if (!Value) {
			throw new ArgumentNullException(nameof(Value));
		}
		if (Reused == null) {
			throw new ArgumentNullException(nameof(Reused));
		}
		foreach (RetirementUnit Unit in BiomeRetirementUnits) {
			if (TransformOwnership.Contains(Unit.Owner.transform, Value)) {
				return Retireable(Unit, Reused);
			}
		}
		return false;
	}

	/// <summary>
	/// Builds the retirement batch from retireable Biome units and, in Omitted or Transferred
	/// published phases, from VOID content. An empty batch returns before any run checks.
	/// </summary>
	internal void Retire(
		MapRun Run,
		IReadOnlyCollection<Transform> Reused,
		PeakHandler OriginalPeakHandler,
		PeakHandler InstalledPeakHandler)
	{
		if (Run == null) {
			throw new ArgumentNullException(nameof(Run));
		}
		if (Reused == null) {
			throw new ArgumentNullException(nameof(Reused));
		}
		List<GameObject> Retirements = new List<GameObject>();
		foreach (RetirementUnit Unit in BiomeRetirementUnits) {
			if (Retireable(Unit, Reused)) {
				Retirements.Add(Unit.Owner.gameObject);
			}
		}
		bool OriginalVoidAncestor = false;
		if ((VoidPhase == VoidControllerPhase.OmittedPublished ||
			VoidPhase == VoidControllerPhase.TransferredPublished)) {
			if (!OriginalVoidContent || !OriginalVoidContent.parent ||
				OriginalVoidContent.parent.GetInstanceID() !=
				VoidController.transform.GetInstanceID()) {
				throw new InvalidOperationException(
					"The original VOID content left its controller before retirement.");
			}
			// Transferred retires only the content, leaving the controller to drive the clone
			// segment. Omitted retires the whole controller unless the spawn catalog still needs
			// the content.
			if (VoidPhase == VoidControllerPhase.TransferredPublished) {
				Retirements.Add(OriginalVoidContent.gameObject);
			} else if (!NativeSpawnCatalog.RequiresNativeSource(
					OriginalVoidContent)) {
				OriginalVoidAncestor = true;
				Retirements.Add(VoidController.gameObject);
			}
		}
		if (Retirements.Count == 0) {
			return;
		}
		if (Run.SceneHandle != SceneHandle || !Run.Active ||
			Run.OriginalMapSourcesRetired) {
			throw new InvalidOperationException(
				"The map run cannot retire its original map sources.");
		}
		// Retiring the original Peak handler needs an installed handler that is distinct from it
		// and survives the batch.
		if (OriginalPeakHandler &&
			TransformOwnership.Contains(Retirements, OriginalPeakHandler.transform) &&
			(!InstalledPeakHandler ||
			InstalledPeakHandler.GetInstanceID() ==
			OriginalPeakHandler.GetInstanceID() ||
			TransformOwnership.Contains(
				Retirements, InstalledPeakHandler.transform))) {
			throw new InvalidOperationException(
				"The published map has no independent Peak end-cutscene owner.");
		}
		try {
			ReleasedSlotRetirement.ReleaseRetirementBatch(Run, Retirements);
		} finally {
			if (Run.OriginalMapSourcesRetired &&
				VoidPhase == VoidControllerPhase.OmittedPublished) {
				// OmittedRetired means the controller went with the batch; OmittedSourceRetained
				// means it survived and ReleaseVoidController will release it.
				VoidPhase = OriginalVoidAncestor ?
					VoidControllerPhase.OmittedRetired :
					VoidControllerPhase.OmittedSourceRetained;
				VoidRollback = null;
			} else if (Run.OriginalMapSourcesRetired &&
				VoidPhase == VoidControllerPhase.TransferredPublished) {
				VoidPhase = VoidControllerPhase.TransferredRetired;
				VoidRollback = null;
				VoidBiome Controller = VoidController;
				if (Controller) {
					// The surviving controller is renamed and loses its PropGrouper components and
					// selector, because in this phase it serves only the transferred clone
					// segment.
					Controller.gameObject.name = "JALLETIX_VoidRuntime";
					foreach (PropGrouper Grouper in
						Controller.GetComponents<PropGrouper>()) {
						if (Grouper) {
							UnityEngine.Object.Destroy(Grouper);
						}
					}
				}
				if (VoidSelector) {
					VoidSelector.enabled = false;
					UnityEngine.Object.Destroy(VoidSelector);
				}
			}
		}
	}
	/// <summary>
	/// Walks from the source up to the scene root and allows exactly one Biome on the whole chain;
	/// two, or two on one transform, throw.
	/// </summary>
	private static Biome BiomeOwner(Transform Source)
	{
		Biome Owner = null;
		for (Transform Current = Source; Current; Current = Current.parent) {
			Biome[] Biomes = Current.GetComponents<Biome>();
			if (Biomes.Length > 1 || (Biomes.Length == 1 && Owner)) {
				throw new InvalidOperationException(
					"PEAK's ordinary native Biome ownership is ambiguous.");
			}
			if (Biomes.Length == 1) {
				Owner = Biomes[0];
			}
		}
		if (!Owner) {
			throw new InvalidOperationException(
				"PEAK's ordinary native Biome owner is unavailable.");
		}
		return Owner;
	}
	/// <summary>
	/// Validates the unit first, then refuses retirement when any reused container overlaps the
	/// owner or the spawn catalog needs any of its sources. A destroyed reused container throws.
	/// </summary>
	private static bool Retireable(
		RetirementUnit Unit,
		IReadOnlyCollection<Transform> Reused)
	{
		Validate(Unit);
		foreach (Transform Kept in Reused) {
			if (!Kept) {
				throw new InvalidOperationException(
					"A reused native source container was destroyed before publication.");
			}
			if (TransformOwnership.Overlaps(Unit.Owner.transform, Kept)) {
				return false;
			}
		}
		foreach (Transform Source in Unit.Sources) {
			if (NativeSpawnCatalog.RequiresNativeSource(Source)) {
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// The owner must still be in a valid loaded scene with at least one source, and each source
	/// must still lie under it.
	/// </summary>
	private static void Validate(RetirementUnit Unit)
	{
		if (!Unit.Owner || !Unit.Owner.gameObject ||
			!Unit.Owner.gameObject.scene.IsValid() ||
			!Unit.Owner.gameObject.scene.isLoaded || Unit.Sources.Count == 0) {
			throw new InvalidOperationException(
				"An ordinary native Biome retirement owner is unavailable.");
		}
		foreach (Transform Source in Unit.Sources) {
			if (!Source || !TransformOwnership.Contains(
				Unit.Owner.transform, Source)) {
				throw new InvalidOperationException(
					"An ordinary native Biome source left its retirement owner.");
			}
		}
	}

	/// <summary>
	/// Deactivates the segment parents and campfires of every handler segment from index 1 on,
	/// leaving segment 0 untouched, and records their prior states. Disposing restores them unless
	/// TransferTo took ownership.
	/// </summary>
	internal sealed class StartupSuppression : IDisposable
	{
		private Dictionary<GameObject, bool> Active;

		internal StartupSuppression(MapHandler Handler)
		{
			Dictionary<GameObject, bool> States = new Dictionary<GameObject, bool>();
			Active = States;
			try {
				for (int Segment = 1; Segment < Handler.segments.Length; Segment++) {
					MapHandler.MapSegment Value = Handler.segments[Segment];
					Add(Value.segmentParent);
					GameObject Campfire = Value.segmentCampfire;
					if (Campfire) {
						Add(Campfire);
					}
				}
				foreach (GameObject Root in States.Keys) {
					SpecialDayProjection.DeactivatePreservingGlobals(Root);
				}
			} catch (Exception Cause) {
				try {
					Dispose();
				} catch (Exception Restore) {
					throw new AggregateException(
						"Native source suppression and restoration both failed.",
						Cause, Restore);
				}
				throw;
			}

			void Add(GameObject Root)
			{
				if (!States.ContainsKey(Root)) {
					States.Add(Root, Root.activeSelf);
				}
			}
		}

		/// <summary>
		/// Reactivates recorded roots strictly inside a held container (never the container
		/// itself), merges the owner's entries without overwriting, and installs the dictionary as
		/// the owner's Active. A second call throws.
		/// </summary>
		internal void TransferTo(
			OriginalMapSources Owner,
			IReadOnlyList<Transform> HeldContainers)
		{
			Dictionary<GameObject, bool> States = Active ??
				throw new InvalidOperationException(
					"Native source suppression already transferred its state.");
			foreach (KeyValuePair<GameObject, bool> State in States) {
				if (!State.Key) {
					continue;
				}
				foreach (Transform Held in HeldContainers) {
					if (State.Key.transform != Held &&
						TransformOwnership.Contains(Held, State.Key.transform)) {
						State.Key.SetActive(State.Value);
						break;
					}
				}
			}
			foreach (KeyValuePair<GameObject, bool> State in Owner.Active) {
				// TryAdd keeps the suppression's own recorded state when a root appears in both
				// dictionaries.
				States.TryAdd(State.Key, State.Value);
			}
			Owner.Active = States;
			Active = null;
		}

		public void Dispose()
		{
			Release();
		}

		/// <summary>
		/// Safe to call twice: Active is nulled first, so a later call returns even if this one
		/// threw. Every root is attempted; one failure is rethrown alone, and several are
		/// aggregated.
		/// </summary>
		internal void Release(bool ResumeNativeSources = true)
		{
			Dictionary<GameObject, bool> Value = Active;
			Active = null;
			if (Value == null) {
				return;
			}
			List<Exception> Failures = null;
			foreach (KeyValuePair<GameObject, bool> State in Value) {
				try {
					if (!State.Key) {
						continue;
					}
					if (ResumeNativeSources) {
						State.Key.SetActive(State.Value);
					} else {
						SpecialDayProjection.DeactivatePreservingGlobals(
							State.Key);
					}
				} catch (Exception Cause) {
					(Failures ??= new List<Exception>()).Add(Cause);
				}
			}
			if (Failures != null && Failures.Count == 1) {
				ExceptionPropagation.Throw(Failures[0]);
			}
			if (Failures != null) {
				throw new AggregateException(
					"Native source restoration failed.", Failures);
			}
		}
	}

	/// <summary>
	/// Controller state snapshotted before publication, so RestoreVoidController can reset it and
	/// ReleaseVoidController can write back the segment and spawns.
	/// </summary>
	private sealed class VoidControllerRollback
	{
		internal VoidControllerRollback(
			MapHandler.MapSegment Segment,
			Transform[] SpawnPoints,
			VoidBiome Singleton,
			bool ControllerActive,
			bool ControllerRootActive,
			bool ContentActive,
			bool SelectorEnabled,
			int SoulFreedStatus)
		{
			this.Segment = Segment;
			this.SpawnPoints = SpawnPoints;
			this.Singleton = Singleton;
			this.ControllerActive = ControllerActive;
			this.ControllerRootActive = ControllerRootActive;
			this.ContentActive = ContentActive;
			this.SelectorEnabled = SelectorEnabled;
			this.SoulFreedStatus = SoulFreedStatus;
		}
		internal MapHandler.MapSegment Segment { get; }
		internal Transform[] SpawnPoints { get; }
		internal VoidBiome Singleton { get; }
		internal bool ControllerActive { get; }
		internal bool ControllerRootActive { get; }
		internal bool ContentActive { get; }
		internal bool SelectorEnabled { get; }
		internal int SoulFreedStatus { get; }
	}
	/// <summary>
	/// A Biome owner and the distinct source containers found under it during Capture.
	/// </summary>
	private sealed class RetirementUnit
	{
		internal List<Transform> Sources { get; } = new List<Transform>();
		internal RetirementUnit(Biome Owner) { this.Owner = Owner; }
		internal Biome Owner { get; }
	}
	/// <summary>
	/// Native goes to a Prepared phase, then to Published, then possibly to a retired phase, and
	/// finally to Released. RestoreVoidController returns any Published phase to Native.
	/// </summary>
	private enum VoidControllerPhase : byte
	{
		Native,
		OmittedPrepared,
		RetainedPrepared,
		TransferredPrepared,
		OmittedPublished,
		RetainedPublished,
		TransferredPublished,
		OmittedSourceRetained,
		OmittedRetired,
		TransferredRetired,
		Released,
	}

	internal enum VoidSegmentPublication : byte
	{
		Omitted,
		Retained,
		Transferred,
	}
}
