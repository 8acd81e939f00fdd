/*
 * Finds, snapshots, moves and restores fixed native scene fixtures: the Beach crashed plane with
 * its four-player spawn formation, a VolcanoModel, and a Peak with its Scout Statue. It also
 * checks that registered custom segment clones still match their recorded transforms and ports.
 * FindStartKitRoots validates the plane and spawn group, and CaptureStartKit wraps them in
 * DetachedFixture snapshots held by a StartKit. The StartKit's Detach, Place and Restore then move
 * the fixtures under a holder, into the first map slot, and back to their captured state. The
 * Volcano and Peak preparers clone or reuse an inactive source under an inactive placed container,
 * strip it down to static meshes, renderers and colliders (keeping the Scout Statue branch), and
 * validate the result. Failed checks throw InvalidOperationException instead of repairing
 * anything, and most objects created along the way are added to the caller's CreatedObjects list.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace JALLETIX.Library {
	/// <summary>
	/// The class holds no fields; all state lives in the StartKit and DetachedFixture instances and
	/// in the scene objects passed in.
	/// </summary>
	internal static class NativeFixtures {
		/// <summary>
		/// Throws on any ambiguity before SpawnRoot and Anchor are assigned, so a caller gets all
		/// three outputs or an exception.
		/// </summary>
		internal static void FindStartKitRoots(
			LayoutSegmentSource Beach,
			out Transform Plane,
			out Transform SpawnRoot,
			out Transform Anchor) {
			Plane = null;
			// Inactive descendants are searched too, so a disabled plane root is still found.
			foreach (Transform candidate in
				         Beach.SegmentParent.GetComponentsInChildren<Transform>(true)) {
				if (!candidate.name.Equals(
					    "crashed plane", StringComparison.OrdinalIgnoreCase)) {
					continue;
				}
				/* PEAK's native scene shares this root name with a plane-mesh child.
				   Only the native enabling owner names the plane-reveal root. */
				if (candidate.GetComponents<EnablingSubstep>().Length == 0) {
					continue;
				}
				// A root that carries two EnablingSubstep components is rejected, not skipped.
				if (candidate.GetComponents<EnablingSubstep>().Length != 1) {
					throw new InvalidOperationException(
						"PEAK's Beach crashed-plane root does not own its native enabling component.");
				}
				// Plane is already set only when an earlier match qualified, so this catches a
				// second qualifying root.
				if (Plane) {
					throw new InvalidOperationException(
						"The Beach segment contains more than one crashed plane.");
				}
				Plane = candidate;
			}
			if (!Plane) {
				throw new InvalidOperationException(
					"The Beach crashed plane was not found.");
			}
			// The spawn group is the parent of the authored reconnect position, not a searched-for
			// object.
			Transform authoredAnchor = Beach.ReconnectSpawnPos;
			Transform spawnRoot = authoredAnchor ? authoredAnchor.parent : null;
			bool spawnRootActive = spawnRoot && spawnRoot.gameObject.activeInHierarchy;
			/* Identify the active four-player formation directly instead of trusting
			   InstanceId order or choosing the first of several authored sets. */
			if (!authoredAnchor || !spawnRoot || !spawnRootActive || spawnRoot.childCount != 4) {
				throw new InvalidOperationException(
					"PEAK's active four-player start group was not found.");
			}
			// GetComponentsInChildren also counts spawnRoot itself and deeper descendants. A total
			// of four, together with the one-per-child check below, rules out spawn points on the
			// root or nested under a child.
			SpawnPoint[] descendants = spawnRoot.GetComponentsInChildren<SpawnPoint>(true);
			if (descendants.Length != 4) {
				throw new InvalidOperationException(
					"PEAK's active four-player start group does not own exactly four spawn points.");
			}
			// found[k] records whether index k+1 has been seen; indexes are 1-based, so index 3
			// marks found[2].
			bool[] found = new bool[descendants.Length];
			for (int i = 0; i < spawnRoot.childCount; i++) {
				Transform child = spawnRoot.GetChild(i);
				SpawnPoint[] owners = child.GetComponents<SpawnPoint>();
				if (owners.Length != 1) {
					throw new InvalidOperationException(
						"PEAK's active four-player start group does not directly own each spawn point.");
				}
				SpawnPoint point = owners[0];
				bool childActive = child.gameObject.activeInHierarchy;
				// Each point must be enabled, active, start passed out, and carry a distinct index
				// from 1 to 4. With two points at index 2, the second one throws here because
				// found[1] is already set.
				if (!point.enabled || !childActive || !point.startPassedOut
				    || point.index < 1 || point.index > found.Length
				    || found[point.index - 1]) {
					throw new InvalidOperationException(
						"PEAK's active four-player start formation is invalid.");
				}
				found[point.index - 1] = true;
				// Ties the formation to the authored anchor: the child holding index 1 must be
				// ReconnectSpawnPos itself.
				if (point.index == 1 && child != authoredAnchor) {
					throw new InvalidOperationException(
						"PEAK's primary start anchor does not own SpawnPoint index 1.");
				}
			}
			// Confirms that each of the indexes 1 through 4 was claimed.
			for (int i = 0; i < found.Length; i++) {
				if (!found[i]) {
					throw new InvalidOperationException(
						"PEAK's active start formation is incomplete.");
				}
			}
			// Outputs are written only after every check above has passed.
			SpawnRoot = spawnRoot;
			Anchor = authoredAnchor;
		}
		/// <summary>
		/// Snapshots the plane and spawn root in their current state, so a later StartKit.Restore
		/// returns them here. Parent is the holder both move under on Detach.
		/// </summary>
		internal static StartKit CaptureStartKit(
			Transform Parent,
			Transform Plane,
			Transform SpawnRoot,
			Transform Anchor,
			RunEnvironmentConfiguration Configuration) {
			return new StartKit(
				Parent,
				new DetachedFixture(Plane),
				new DetachedFixture(SpawnRoot),
				Anchor,
				Configuration);
		}
		/// <summary>
		/// Records one Transform's parent, sibling index, world pose, local scale and own active
		/// flag at construction. Bind and the two-pose Place compute from this snapshot rather than
		/// the live pose, so repeating them gives the same result.
		/// </summary>
		internal sealed class DetachedFixture {
			internal DetachedFixture(Transform Value) {
				this.Value = Value;
				Parent = Value.parent;
				Sibling = Value.GetSiblingIndex();
				Position = Value.position;
				Rotation = Value.rotation;
				LocalScale = Value.localScale;
				// activeSelf rather than activeInHierarchy, so Restore reapplies the object's own
				// flag whatever its parents' state.
				Active = Value.gameObject.activeSelf;
			}
			internal Transform Value { get; }
			Transform Parent { get; }
			int Sibling { get; }
			Vector3 Position { get; }
			Quaternion Rotation { get; }
			Vector3 LocalScale { get; }
			bool Active { get; }
			/// <summary>
			/// True when the live object has moved, turned, rescaled or toggled since capture, and
			/// false once it is destroyed. Vector3 == in Unity tolerates tiny differences. A
			/// rotation counts as changed below |dot| 0.999999, about 0.16 degrees. The absolute
			/// value treats q and -q as the same rotation.
			/// </summary>
			internal bool LightingGeometryDirty {
				get => Value
				       && (Value.position != Position
				           || Math.Abs(
					           Quaternion.Dot(Value.rotation, Rotation))
				           < 0.999999f
				           || Value.localScale != LocalScale
				           || Value.gameObject.activeSelf != Active);
			}
			/// <summary>
			/// Reparents while keeping the world pose, then sets the captured position plus Offset
			/// and the captured rotation. For example, captured at (2,0,0) with Offset (0,10,0), it
			/// ends at (2,10,0) wherever it has been moved since. Scale and active state are not
			/// touched.
			/// </summary>
			internal void Bind(Transform Parent, Vector3 Offset) {
				if (!Value) {
					return;
				}
				Value.SetParent(Parent, true);
				Value.SetPositionAndRotation(Position + Offset, Rotation);
			}
			/// <summary>
			/// Sets the world pose directly; unlike the other overload, the snapshot is not used.
			/// </summary>
			internal void Place(Pose Pose) {
				if (Value) {
					Value.SetPositionAndRotation(Pose.position, Pose.rotation);
				}
			}
			/// <summary>
			/// Applies the rigid move that carries SourceAnchor onto TargetAnchor to the captured
			/// pose. For example, source at the origin with identity rotation and target at
			/// (10,0,0) turned 90 degrees about Y: the captured point (1,0,0) maps to (10,0,-1),
			/// and its rotation gains the same 90 degrees.
			/// </summary>
			internal void Place(Pose SourceAnchor, Pose TargetAnchor) {
				if (!Value) {
					return;
				}
				Quaternion delta = TargetAnchor.rotation
				                   * Quaternion.Inverse(SourceAnchor.rotation);
				Value.SetPositionAndRotation(
					TargetAnchor.position + delta * (Position - SourceAnchor.position),
					delta * Rotation);
			}
			/// <summary>
			/// Puts the object back under its captured parent with its captured pose, scale and
			/// active flag. Does nothing if the object was destroyed.
			/// </summary>
			internal void Restore() {
				if (!Value) {
					return;
				}
				Value.SetParent(Parent, true);
				if (Parent) {
					// Clamped because the parent may have fewer children now. A captured index of
					// 5 under a parent that now holds 3 children becomes 2, the last slot.
					Value.SetSiblingIndex(Math.Min(Sibling, Parent.childCount - 1));
				}
				// The world pose is set after reparenting, so the result does not depend on where
				// the parent now sits.
				Value.SetPositionAndRotation(Position, Rotation);
				// Local scale is restored after reparenting because SetParent with
				// worldPositionStays can rewrite it to preserve the lossy size.
				Value.localScale = LocalScale;
				Value.gameObject.SetActive(Active);
			}
		}
		/// <summary>
		/// Holds the two DetachedFixtures plus the spawn formation's points, ordered by index, with
		/// their captured local poses. Detach moves both fixtures under the holder, Place moves
		/// them to the first slot's start, and Restore undoes both through the snapshots. Detach
		/// may not run twice without a Restore in between.
		/// </summary>
		internal sealed class StartKit {
			readonly Transform DetachedParent;
			readonly Transform PrimarySpawn;
			/// <summary>
			/// World pose of the primary spawn at capture. Place maps it onto the target start, and
			/// StartOffset measures against it.
			/// </summary>
			readonly Pose SourceAnchor;
			/// <summary>
			/// SpawnPoints, SpawnPositions and SpawnRotations are parallel arrays. Entry i is the
			/// point with the i-th smallest index and its local pose at capture, kept so Restore
			/// can undo per-point moves made by alignment.Place.
			/// </summary>
			readonly Transform[] SpawnPoints;
			readonly Vector3[] SpawnPositions;
			readonly Quaternion[] SpawnRotations;
			readonly RunEnvironmentConfiguration Configuration;
			/// <summary>
			/// Set by a successful Detach and cleared by Restore; it guards against a second
			/// Detach.
			/// </summary>
			bool Detached;
			internal StartKit(
				Transform DetachedParent,
				DetachedFixture Plane,
				DetachedFixture Spawns,
				Transform PrimarySpawn,
				RunEnvironmentConfiguration Configuration) {
				this.DetachedParent = DetachedParent;
				this.Plane = Plane;
				this.Spawns = Spawns;
				this.Configuration = Configuration;
				this.PrimarySpawn = PrimarySpawn;
				// Recorded before any move, so later Place calls always measure from the captured
				// formation.
				SourceAnchor = new Pose(PrimarySpawn.position, PrimarySpawn.rotation);
				SpawnPoint[] descendants = Spawns.Value.GetComponentsInChildren<SpawnPoint>(true);
				// With indexes 1 to 4, as FindStartKitRoots checks, slot 0 holds the index-1
				// point.
				Array.Sort(descendants, (Left, Right) => Left.index.CompareTo(Right.index));
				SpawnPoints = new Transform[descendants.Length];
				SpawnPositions = new Vector3[descendants.Length];
				SpawnRotations = new Quaternion[descendants.Length];
				for (int i = 0; i < descendants.Length; i++) {
					Transform spawn = SpawnPoints[i] = descendants[i].transform;
					// Local rather than world values, so they stay valid after the spawn root
					// itself is moved or restored.
					SpawnPositions[i] = spawn.localPosition;
					SpawnRotations[i] = spawn.localRotation;
				}
			}
			internal DetachedFixture Plane { get; }
			internal DetachedFixture Spawns { get; }
			/// <summary>
			/// Only the plane's movement counts; moving the spawn root does not mark lighting
			/// geometry dirty.
			/// </summary>
			internal bool LightingGeometryDirty => Plane.LightingGeometryDirty;
			/// <summary>
			/// Zero right after capture. After Place moves the primary spawn to a start 50 units
			/// further along x, it reads (50,0,0).
			/// </summary>
			internal Vector3 StartOffset =>
				PrimarySpawn.position - SourceAnchor.position;

			/// <summary>
			/// True when Root contains either fixture, per TransformOwnership.Contains.
			/// </summary>
			internal bool OwnedBy(Transform Root) {
				return TransformOwnership.Contains(Root, Plane.Value)
				       || TransformOwnership.Contains(Root, Spawns.Value);
			}
			internal void Detach() {
				if (Detached) {
					throw new InvalidOperationException("PEAK's start kit is already detached.");
				}
				// Both fixtures keep their world poses while moving under the holder; with NoPlane
				// the plane is also deactivated.
				try {
					Plane.Value.SetParent(DetachedParent, true);
					Spawns.Value.SetParent(DetachedParent, true);
					if (Configuration.NoPlane) {
						Plane.Value.gameObject.SetActive(false);
					}
					Detached = true;
				} catch (Exception detachException) {
					try {
						Restore();
					} catch (Exception restoreException) {
						throw new AggregateException(
							"Start-kit detachment and restoration both failed.",
							detachException,
							restoreException);
					}
					throw;
				}
			}
			/// <summary>
			/// Moves the formation, and optionally the plane, to the start pose of the first slot,
			/// then checks that the primary spawn really landed there.
			/// </summary>
			internal void Place(MapSlot First) {
				// A null StartConnector counts as the default start connector; any other value
				// must match it exactly under ordinal comparison.
				if (!string.Equals(
					    First.Source.StartConnector ?? "af.jalletix.library/connector/start/v1",
					    "af.jalletix.library/connector/start/v1",
					    StringComparison.Ordinal)) {
					throw new InvalidOperationException(
						"Segment '" + First.Source.Id + "' has no compatible Start port.");
				}
				// Segments with an authored Start pose use that pose. Only segments without one
				// ask NativePlacement to resolve a formation, which can also supply per-point
				// placements and a plane pose.
				NativePlacement.StartFormation alignment = First.Source.Start.HasValue
					? null
					: NativePlacement.ResolveStart(
						First, SpawnPoints, Plane.Value,
						Configuration.RelocatePlane && !Configuration.NoPlane);
				// start is the target world pose for the primary spawn: the resolved formation
				// start when there is one, otherwise the authored Start pose mapped through the
				// slot's frame.
				Pose start = alignment?.Start
				             ?? First.Frame.Pose(new Pose(
					             First.Source.AuthoredPosition(
						             First.Source.Start!.Value),
					             First.Source.AuthoredRotation(
						             First.Source.Start.Value)));
				JalletixBiomePrefabAnchors? customAnchors =
					First.CustomResolved?.AuthoringAnchors;
				// A custom segment's authoring anchors override both sources with the
				// PlayerFormationRoot world pose.
				if (customAnchors) {
					start = new Pose(
						customAnchors.PlayerFormationRoot.transform.position,
						customAnchors.PlayerFormationRoot.transform.rotation);
				}
				// Without RelocateStart the spawns stay where they are, so the target must already
				// coincide with the captured anchor.
				if (!Configuration.RelocateStart
				    && !TransformOwnership.SamePose(SourceAnchor, start)) {
					throw new InvalidOperationException(
						"Relocate Start is required when the first segment does not use PEAK's Beach start.");
				}
				if (Configuration.RelocateStart) {
					// Moves the whole spawn root rigidly so that the captured primary spawn lands
					// on start.
					Spawns.Place(SourceAnchor, start);
				}
				if (Configuration.RelocateStart && alignment != null) {
					// Individual points are then placed by the resolved formation, on top of the
					// root move.
					alignment.Place(SpawnPoints, start);
				}
				// Whichever path was taken, the live primary spawn must now sit at start.
				if (!TransformOwnership.SamePose(
					    new Pose(PrimarySpawn.position, PrimarySpawn.rotation), start)) {
					throw new InvalidOperationException(
						"PEAK's primary SpawnPoint could not be aligned to the authored player formation root.");
				}
				// The plane follows only when RelocatePlane is set and NoPlane is not; otherwise
				// it keeps its current pose.
				if (!Configuration.RelocatePlane || Configuration.NoPlane) {
					return;
				}
				// Plane target, in priority order: the custom PlaneAnchor, then the resolved plane
				// pose, then the same rigid move the spawns received. The last option keeps the
				// plane's captured offset from the primary spawn.
				if (customAnchors) {
					Plane.Place(new Pose(
						customAnchors.PlaneAnchor.position,
						customAnchors.PlaneAnchor.rotation));
					return;
				}
				if (alignment?.PlanePose is { } plane) {
					Plane.Place(plane);
				} else {
					Plane.Place(SourceAnchor, start);
				}
			}
			/// <summary>
			/// Clears Detached first so Detach can run again. Restores the spawn root, then each
			/// surviving point's captured local pose, then the plane.
			/// </summary>
			internal void Restore() {
				Detached = false;
				Spawns.Restore();
				for (int i = 0; i < SpawnPoints.Length; i++) {
					if (SpawnPoints[i]) {
						SpawnPoints[i].localPosition = SpawnPositions[i];
						SpawnPoints[i].localRotation = SpawnRotations[i];
					}
				}
				Plane.Restore();
			}
		}
		/// <summary>
		/// Gives a cloned Caldera/Volcano root its own Biome copied from the one Biome that owns
		/// the authored root.
		/// </summary>
		internal static void CopyNativeCalderaBiome(
			Transform AuthoredRoot,
			GameObject Clone) {
			// GetComponentsInParent includes AuthoredRoot itself, so a Biome on the root counts
			// toward the single owner.
			Biome[] owners =
				AuthoredRoot.GetComponentsInParent<Biome>(true);
			if (owners.Length != 1) {
				throw new InvalidOperationException(
					"PEAK's native Caldera/Volcano container must have exactly one authored Biome ancestor.");
			}
			// The clone must start with no Biome, so after AddComponent it holds exactly one.
			if (Clone.GetComponents<Biome>().Length != 0) {
				throw new InvalidOperationException(
					"The cloned native Caldera/Volcano root already contains a Biome component.");
			}
			Biome source = owners[0];
			Biome clone = Clone.AddComponent<Biome>();
			// Only mapHandler and biomeType are copied; every other field of the new Biome keeps
			// the value AddComponent gives it.
			clone.mapHandler = source.mapHandler;
			clone.biomeType = source.biomeType;
		}
		/// <summary>
		/// Copies the native VolcanoModel root under the inactive PlacedRoot, trims the copy to its
		/// single combined mesh child, and returns that child's MeshCollider. On any failure the
		/// copy is destroyed and untracked before the exception is rethrown.
		/// </summary>
		internal static MeshCollider PreparePassiveVolcanoModel(
			LayoutSegmentSource Source,
			NativeTerrainMapProxy.ExternalSupport Support,
			Transform PlacedRoot,
			OriginalMapSources Originals,
			bool IsClone,
			List<GameObject> CreatedObjects) {
			// The external support must be a MeshCollider whose object and parent both belong to
			// the VolcanoModel pair.
			MeshCollider? sourceCollider = Support.Source as MeshCollider;
			Transform? sourceModel = sourceCollider ? sourceCollider!.transform : null;
			Transform? sourceRoot = sourceModel ? sourceModel!.parent : null;
			Transform? sourceContainer = Source.Container.parent;
			Scene sourceScene = Source.Container.gameObject.scene;
			// The source root must be a sibling of Source.Container, not the container itself, and
			// both levels must be named VolcanoModel. Everything must be in one scene, the sources
			// active, and PlacedRoot inactive. The model must hold exactly one filter, renderer
			// and collider, and that collider must be the support collider.
			if (!sourceCollider
			    || !sourceModel
			    || !sourceRoot
			    || !sourceContainer
			    || sourceRoot!.parent != sourceContainer
			    || sourceRoot == Source.Container
			    || sourceRoot.name != "VolcanoModel"
			    || sourceModel!.name != "VolcanoModel"
			    || sourceRoot.gameObject.scene != sourceScene
			    || sourceModel.gameObject.scene != sourceScene
			    || PlacedRoot.gameObject.scene != sourceScene
			    || !sourceRoot.gameObject.activeSelf
			    || !sourceModel.gameObject.activeSelf
			    || PlacedRoot.gameObject.activeSelf
			    || sourceModel.GetComponents<MeshFilter>().Length != 1
			    || sourceModel.GetComponents<MeshRenderer>().Length != 1
			    || sourceModel.GetComponents<Collider>().Length != 1
			    || sourceModel.GetComponent<MeshCollider>() != sourceCollider) {
				throw new InvalidOperationException(
					"PEAK's native VolcanoModel does not match its authored sibling path and combined-mesh ownership.");
			}
			// The source root's active state is recorded in Originals.Active before anything is
			// cloned.
			PlacementExecution.RememberActive(
				Originals.Active,
				sourceRoot!.gameObject);
			// Keeps the world pose; because PlacedRoot is inactive, the copy is not active in the
			// hierarchy.
			GameObject instance = Object.Instantiate(
				sourceRoot!.gameObject, PlacedRoot, true);
			// Non-clone runs track the instance with the other created objects; clone runs do not
			// add it.
			if (!IsClone) {
				CreatedObjects.Add(instance);
			}
			try {
				// Unity appends "(Clone)" to instantiated names; renaming restores the name that
				// ValidatePassiveVolcanoModel requires.
				instance.name = sourceRoot!.name;
				// Kept inactive while it is trimmed, then reactivated before validation.
				instance.SetActive(false);
				// Maps the source model to its counterpart inside the instance; without one the
				// copy is unusable.
				Transform model = DeterministicObjectIdentity.ResolveHierarchy(
					                  sourceModel, sourceRoot, instance.transform)
				                  ?? throw new InvalidOperationException(
					                  "The cloned VolcanoModel lost its combined-mesh child.");
				NormalizePassiveVolcanoModel(instance, model);
				instance.SetActive(true);
				return ValidatePassiveVolcanoModel(instance, PlacedRoot);
			} catch {
				// Undoes the tracking and destroys the partial copy so a failure leaves no stray
				// object behind.
				if (!IsClone) {
					CreatedObjects.Remove(instance);
				}
				if (instance) {
					Object.DestroyImmediate(instance);
				}
				throw;
			}
		}
		/// <summary>
		/// Reduces Root to a bare Transform with one child, Model, which keeps only its MeshFilter,
		/// MeshRenderer and MeshCollider. Everything else is checked before anything is destroyed.
		/// </summary>
		internal static void NormalizePassiveVolcanoModel(
			GameObject Root, Transform Model) {
			if (!Model || Model.parent != Root.transform) {
				throw new InvalidOperationException(
					"The cloned VolcanoModel has no direct combined-mesh child.");
			}
			MeshFilter[] filters = Model.GetComponents<MeshFilter>();
			MeshRenderer[] renderers = Model.GetComponents<MeshRenderer>();
			Collider[] colliders = Model.GetComponents<Collider>();
			// The single collider must be a MeshCollider sharing the filter's mesh, with every
			// material slot filled, enabled, not a trigger, not convex, and not on a rigidbody.
			if (filters.Length != 1 || renderers.Length != 1 || colliders.Length != 1
			    || colliders[0] is not MeshCollider collider
			    || !filters[0].sharedMesh
			    || collider.sharedMesh != filters[0].sharedMesh
			    || !HasPassivePeakMaterials(renderers[0])
			    || !collider.enabled || collider.isTrigger || collider.convex
			    || collider.attachedRigidbody) {
				throw new InvalidOperationException(
					"The cloned VolcanoModel has no usable combined static mesh.");
			}
			/* Keep only the combined mesh child with its filter, renderer, and
			   MeshCollider; every other child and component is removed. */
			for (int i = Root.transform.childCount - 1; i >= 0; i--) {
				// The loop runs from the last child down because DestroyImmediate removes a child
				// at once and shifts the later indices.
				Transform child = Root.transform.GetChild(i);
				if (child == Model) {
					continue;
				}
				Object.DestroyImmediate(child.gameObject);
			}
			// Everything below the model goes, so the combined mesh becomes a leaf.
			for (int i = Model.childCount - 1; i >= 0; i--) {
				Object.DestroyImmediate(Model.GetChild(i).gameObject);
			}
			foreach (Component component in Root.GetComponents<Component>()) {
				// A missing script shows up as a null entry in GetComponents; that is rejected
				// instead of being left in place.
				if (!component) {
					throw new InvalidOperationException(
						"The cloned VolcanoModel root contains an unresolved component.");
				}
				if (component is not Transform) {
					Object.DestroyImmediate(component);
				}
			}
			foreach (Component component in Model.GetComponents<Component>()) {
				if (!component) {
					throw new InvalidOperationException(
						"The cloned VolcanoModel mesh contains an unresolved component.");
				}
				// filters[0], renderers[0] and collider are the instances validated above; all
				// other components, including any second MeshCollider, are destroyed.
				if (component is not Transform
				    && component != filters[0]
				    && component != renderers[0]
				    && component != collider) {
					Object.DestroyImmediate(component);
				}
			}
			// The renderer is forced on, since ValidatePassiveVolcanoModel requires it enabled.
			renderers[0].enabled = true;
		}
		/// <summary>
		/// Checks the exact shape Normalize produces: an active root named VolcanoModel under the
		/// still-inactive PlacedRoot, with a Transform only and one child.
		/// </summary>
		internal static MeshCollider ValidatePassiveVolcanoModel(
			GameObject Root, Transform PlacedRoot) {
			if (Root.name != "VolcanoModel"
			    || Root.transform.parent != PlacedRoot
			    || Root.scene != PlacedRoot.gameObject.scene
			    || !Root.activeSelf
			    || PlacedRoot.gameObject.activeSelf
			    || Root.GetComponents<Component>().Length != 1
			    || Root.transform.childCount != 1) {
				throw new InvalidOperationException(
					"The passive VolcanoModel must remain an exact static root.");
			}
			// The child must be named VolcanoModel, a leaf, active, and hold exactly four
			// components: Transform, MeshFilter, MeshRenderer and MeshCollider. The per-type
			// counts rule out, for example, a second collider of another type.
			Transform model = Root.transform.GetChild(0);
			MeshFilter? filter = model.GetComponent<MeshFilter>();
			MeshRenderer? renderer = model.GetComponent<MeshRenderer>();
			MeshCollider? collider = model.GetComponent<MeshCollider>();
			if (model.name != "VolcanoModel"
			    || model.parent != Root.transform
			    || model.childCount != 0
			    || model.gameObject.scene != PlacedRoot.gameObject.scene
			    || !model.gameObject.activeSelf
			    || model.GetComponents<Component>().Length != 4
			    || !filter || !renderer || !collider
			    || filter!.GetComponents<MeshFilter>().Length != 1
			    || renderer!.GetComponents<MeshRenderer>().Length != 1
			    || collider!.GetComponents<Collider>().Length != 1
			    || !filter!.sharedMesh
			    || collider!.sharedMesh != filter!.sharedMesh
			    || !renderer!.enabled
			    || !HasPassivePeakMaterials(renderer!)
			    || !collider!.enabled || collider!.isTrigger || collider!.convex
			    || collider!.attachedRigidbody) {
				throw new InvalidOperationException(
					"The passive VolcanoModel must own one static mesh, renderer, and collider.");
			}
			return collider!;
		}
		/// <summary>
		/// Turns an inactive embedded Peak into a static passive fixture under PlacedRoot. It moves
		/// the SpecialDay zone and cloud rings out, prunes the cutscene branches, strips dynamic
		/// components, and returns the retained Scout Statue.
		/// </summary>
		internal static Peak.ScoutStatue PreparePassivePeak(
			PeakAttachmentSource Source,
			Transform EmbeddedPeak,
			Transform PlacedRoot,
			int Index,
			bool IsClone,
			List<GameObject> CreatedObjects) {
			// The fixture must sit strictly inside PlacedRoot and be inactive both on its own and
			// in the hierarchy, with PlacedRoot inactive as well.
			if (!EmbeddedPeak || EmbeddedPeak == PlacedRoot
			    || !TransformOwnership.Contains(PlacedRoot, EmbeddedPeak)
			    || EmbeddedPeak.gameObject.activeSelf
			    || EmbeddedPeak.gameObject.activeInHierarchy
			    || PlacedRoot.gameObject.activeInHierarchy) {
				throw new InvalidOperationException(
					"A passive Peak fixture must be staged inactive inside its placed container.");
			}
			Transform root = EmbeddedPeak;
			// Non-clone runs work on a tracked copy and leave EmbeddedPeak untouched; clone runs
			// modify EmbeddedPeak in place.
			if (!IsClone) {
				GameObject clone = Object.Instantiate(
					EmbeddedPeak.gameObject, PlacedRoot, true);
				CreatedObjects.Add(clone);
				root = clone.transform;
			}
			if (root.gameObject.activeSelf || root.gameObject.activeInHierarchy) {
				throw new InvalidOperationException(
					"The cloned passive Peak fixture became active before sanitization.");
			}
			// Source.Translation is in PlacedRoot's local space and includes its scale. A
			// translation of (0,0,2) under an unrotated root scaled by 2 shifts the world position
			// by (0,0,4).
			root.position += PlacedRoot.TransformVector(Source.Translation);
			ExtractPassivePeakCloudRings(root, PlacedRoot, CreatedObjects);
			(PeakHandler handler, SpecialDayZone specialDayZone,
				Peak.ScoutStatue statue) = ValidatePassivePeakOwners(root);
			// The SpecialDay root is moved out of the Peak before stripping, so the strip pass
			// below, which only walks root's descendants, leaves its zone and light intact.
			Transform specialDayRoot = specialDayZone.transform;
			specialDayRoot.SetParent(PlacedRoot, true);
			// Index is padded to three digits, so Index 7 gives the suffix 007.
			specialDayRoot.name = "JALLETIX_PassivePeakSpecialDay_" + Index.ToString("D3");
			CreatedObjects.Add(specialDayRoot.gameObject);
			PhotonCloneIdentity.Reset(root.gameObject);
			PrunePassivePeakOwners(root, handler, statue.transform);
			StripPassivePeakComponents(root.gameObject, statue.transform);
			// EmbeddedPeak may be nested deeper than PlacedRoot's direct children; the copy made
			// by Instantiate is already direct.
			if (root.parent != PlacedRoot) {
				root.SetParent(PlacedRoot, true);
			}
			// Run after stripping, and this time the statue's PhotonView must carry ViewID 0.
			Peak.ScoutStatue bridgeStatue = ValidatePassivePeak(root.gameObject);
			root.name = "JALLETIX_PassivePeak_" + Index.ToString("D3");
			// PlacedRoot is still inactive, so the fixture stays out of the hierarchy; the check
			// below confirms that.
			root.gameObject.SetActive(true);
			if (root.gameObject.activeInHierarchy) {
				throw new InvalidOperationException(
					"The passive Peak fixture activated outside its staged container lifetime.");
			}
			return bridgeStatue;
		}
		/// <summary>
		/// Moves the two direct cloud-ring children out of the Peak to PlacedRoot and tracks them
		/// as created objects.
		/// </summary>
		internal static void ExtractPassivePeakCloudRings(
			Transform Passive,
			Transform PlacedRoot,
			List<GameObject> CreatedObjects) {
			// childCount is read once; no reparenting happens until the scan ends, so the indices
			// stay valid.
			Transform? first = null;
			Transform? second = null;
			int childCount = Passive.childCount;
			for (int childIndex = 0; childIndex < childCount; childIndex++) {
				Transform child = Passive.GetChild(childIndex);
				// Names are matched exactly; other children are ignored.
				switch (child.name) {
					case "Cloud Ring (1)":
						if (first) {
							throw new InvalidOperationException(
								"The passive Peak repeats Cloud Ring (1).");
						}
						first = child;
						break;
					case "Cloud Ring (2)":
						if (second) {
							throw new InvalidOperationException(
								"The passive Peak repeats Cloud Ring (2).");
						}
						second = child;
						break;
				}
			}
			if (!first || !second) {
				throw new InvalidOperationException(
					"The passive Peak must own direct Cloud Ring (1) and Cloud Ring (2) branches.");
			}
			foreach (Transform ring in new[] { first!, second! }) {
				// Each ring must be a leaf with four components. Beyond the three named types,
				// that count leaves room only for the Transform.
				if (ring.childCount != 0
				    || ring.GetComponents<Component>().Length != 4
				    || ring.GetComponents<ParticleSystem>().Length != 1
				    || ring.GetComponents<Renderer>().Length != 1
				    || ring.GetComponents<ParticleSystemCenter>().Length != 1) {
					throw new InvalidOperationException(
						"The passive Peak " + ring.name + " branch is not visual-only.");
				}
				/* Preserve the world pose and active record exactly when moving the
				   branch out of the Peak prefab. */
				bool wasActive = ring.gameObject.activeSelf;
				ring.SetParent(PlacedRoot, true);
				// Reparenting should not touch activeSelf; a change here is rejected instead of
				// being corrected.
				if (ring.gameObject.activeSelf != wasActive) {
					throw new InvalidOperationException(
						"The passive Peak " + ring.name + " branch changed active state while reparenting.");
				}
				CreatedObjects.Add(ring.gameObject);
			}
		}
		/// <summary>
		/// Checks the PeakHandler's branch layout, its SpecialDay zone and light, and the Scout
		/// Statue, without changing anything, and returns the three owners.
		/// </summary>
		internal static (
			PeakHandler Handler,
			SpecialDayZone SpecialDayZone,
			Peak.ScoutStatue Statue) ValidatePassivePeakOwners(Transform Root) {
			// Exactly one PeakHandler in the whole subtree, and it must sit on Root itself.
			PeakHandler[] handlers = Root.GetComponentsInChildren<PeakHandler>(true);
			if (handlers.Length != 1 || handlers[0].transform != Root) {
				throw new InvalidOperationException(
					"The passive Peak source must own exactly one root PeakHandler.");
			}
			PeakHandler handler = handlers[0];
			GameObject[] terminalBranches = new[] {
				handler.endCutscene,
				handler.endCutsceneFinal,
				handler.endCutsceneFinalSpecialDay,
				handler.normalSpecialDay,
				handler.peakSequence
			};
			// Instance IDs catch two handler fields pointing at the same branch; every branch must
			// also be a direct child of Root.
			HashSet<int> terminalRoots = new HashSet<int>();
			foreach (GameObject terminalBranch in terminalBranches) {
				if (!terminalBranch || terminalBranch.transform.parent != Root
				    || !terminalRoots.Add(terminalBranch.GetInstanceID())) {
					throw new InvalidOperationException(
						"The passive Peak source has invalid terminal branch ownership.");
				}
			}
			// IsChildOf also accepts the object itself, so scoutmaster may be endCutscene's own
			// object.
			if (!handler.scoutmaster
			    || !handler.scoutmaster.transform.IsChildOf(handler.endCutscene.transform)
			    || !handler.flareBox
			    || !handler.flareBox.transform.IsChildOf(handler.endCutsceneFinal.transform)) {
				throw new InvalidOperationException(
					"The passive Peak source has invalid nested cutscene ownership.");
			}
			SpecialDayZone specialDayZone =
				PeakAttachmentSource.RequireNormalSpecialDayZone(handler);
			Transform specialDayRoot = specialDayZone.transform;
			// The zone object must hold only a Transform and the zone, be enabled, active and
			// non-global, and have exactly one child.
			if (specialDayRoot.name != "SpecialDay Peak"
			    || specialDayRoot.GetComponents<Component>().Length != 2
			    || specialDayRoot.GetComponents<SpecialDayZone>().Length != 1
			    || !specialDayZone.enabled
			    || specialDayZone.globalZone
			    || !specialDayRoot.gameObject.activeSelf
			    || specialDayRoot.childCount != 1) {
				throw new InvalidOperationException(
					"The passive Peak normal SpecialDay zone has invalid native ownership.");
			}
			Transform specialDayLight = specialDayRoot.GetChild(0);
			Light? specialDayLightComponent =
				specialDayLight.GetComponent<Light>();
			UniversalAdditionalLightData? specialDayLightData =
				specialDayLight.GetComponent<UniversalAdditionalLightData>();
			// The child must be a leaf named Directional Light holding Transform, Light and URP
			// light data, and it must be the zone's specialLight.
			if (specialDayLight.name != "Directional Light"
			    || specialDayLight.childCount != 0
			    || !specialDayLight.gameObject.activeSelf
			    || specialDayLight.GetComponents<Component>().Length != 3
			    || !specialDayLightComponent
			    || !specialDayLightData
			    || specialDayLight.GetComponents<Light>().Length != 1
			    || specialDayLight.GetComponents<UniversalAdditionalLightData>().Length
			    != 1
			    || specialDayZone.specialLight != specialDayLightComponent) {
				throw new InvalidOperationException(
					"The passive Peak normal SpecialDay light has invalid native ownership.");
			}
			// At this stage the statue's view ID is not required to be zero.
			return (
				handler,
				specialDayZone,
				ValidateBridgeStatue(
					Root, RequireUnassignedView: false));
		}
		internal static void PrunePassivePeakOwners(
			Transform Root, PeakHandler Handler, Transform StatueRoot) {
			// Four of the five branches checked in ValidatePassivePeakOwners are destroyed;
			// normalSpecialDay is not in this list.
			GameObject[] terminalBranches = new[] {
				Handler.endCutscene,
				Handler.endCutsceneFinal,
				Handler.endCutsceneFinalSpecialDay,
				Handler.peakSequence
			};
			foreach (GameObject terminalBranch in terminalBranches) {
				/* Destroy mutually exclusive authored branches as whole owners. */
				Object.DestroyImmediate(terminalBranch);
			}
			/* Flare spawners outside the retained Scout Statue have no role in a
			   transplanted peak. */
			List<GameObject> orphanedLocalEffects = new List<GameObject>();
			// Several spawners on one GameObject would otherwise queue it twice; the instance-ID
			// set keeps one entry per object.
			HashSet<int> processedLocalEffects = new HashSet<int>();
			foreach (Peak.EndgameFlareSpawner spawner
			         in Root.GetComponentsInChildren<Peak.EndgameFlareSpawner>(true)) {
				if (TransformOwnership.Contains(StatueRoot, spawner.transform)
				    || !processedLocalEffects.Add(
					    spawner.gameObject.GetInstanceID())) {
					continue;
				}
				orphanedLocalEffects.Add(spawner.gameObject);
			}
			// Objects are collected first and destroyed afterwards, so destruction does not
			// interfere with the component search.
			foreach (GameObject effect in orphanedLocalEffects) {
				Object.DestroyImmediate(effect);
			}
		}
		/* Keeps the Scout Statue branch plus static meshes, renderers, colliders,
		   and LOD groups outside it; every other component is removed. */
		internal static void StripPassivePeakComponents(
			GameObject Root, Transform StatueRoot) {
			// retained collects the components outside the statue that survive: paired mesh
			// filters and renderers, static mesh colliders, and LOD groups made only of kept
			// renderers.
			HashSet<Component> retained = new HashSet<Component>();
			Dictionary<Transform, MeshFilter> outsideFilters = new Dictionary<Transform, MeshFilter>();
			Dictionary<Transform, MeshRenderer> outsideRenderers = new Dictionary<Transform, MeshRenderer>();
			// A transform that holds two filters or two renderers is recorded here, and its pair
			// is then not kept.
			HashSet<Transform> duplicateFilters = new HashSet<Transform>();
			HashSet<Transform> duplicateRenderers = new HashSet<Transform>();
			foreach (MeshFilter filter in Root.GetComponentsInChildren<MeshFilter>(true)) {
				if (!TransformOwnership.Contains(StatueRoot, filter.transform)) {
					if (!outsideFilters.TryAdd(filter.transform, filter)) {
						duplicateFilters.Add(filter.transform);
					}
				}
			}
			foreach (MeshRenderer renderer
			         in Root.GetComponentsInChildren<MeshRenderer>(true)) {
				if (!TransformOwnership.Contains(StatueRoot, renderer.transform)) {
					if (!outsideRenderers.TryAdd(renderer.transform, renderer)) {
						duplicateRenderers.Add(renderer.transform);
					}
				}
			}
			// A pair is kept only when its transform has exactly one of each, a mesh, and every
			// material slot filled. A filter without a renderer is skipped, so both are destroyed
			// later.
			foreach (KeyValuePair<Transform, MeshFilter> filterPair in outsideFilters) {
				if (duplicateFilters.Contains(filterPair.Key)
				    || duplicateRenderers.Contains(filterPair.Key)
				    || !outsideRenderers.TryGetValue(
					    filterPair.Key, out MeshRenderer? renderer)
				    || !filterPair.Value.sharedMesh
				    || !HasPassivePeakMaterials(renderer)) {
					continue;
				}
				retained.Add(filterPair.Value);
				retained.Add(renderer);
			}
			// Colliders are judged on their own: enabled, non-trigger, non-convex, not on a
			// rigidbody, and with a mesh.
			foreach (MeshCollider collider
			         in Root.GetComponentsInChildren<MeshCollider>(true)) {
				if (TransformOwnership.Contains(StatueRoot, collider.transform)
				    || !collider.enabled || collider.isTrigger || collider.convex
				    || collider.attachedRigidbody
				    || !collider.sharedMesh) {
					continue;
				}
				retained.Add(collider);
			}
			// A group is kept only if every renderer slot in every level is alive and already
			// kept. One missing or unkept renderer drops the group, and so does a group with no
			// renderers at all.
			foreach (LODGroup group in Root.GetComponentsInChildren<LODGroup>(true)) {
				if (TransformOwnership.Contains(StatueRoot, group.transform)) {
					continue;
				}
				bool retain = true;
				int observedRenderers = 0;
				foreach (LOD level in group.GetLODs()) {
					foreach (Renderer renderer in level.renderers) {
						++observedRenderers;
						if (!renderer || !retained.Contains(renderer)) {
							retain = false;
						}
					}
				}
				if (retain && observedRenderers != 0) {
					retained.Add(group);
				}
			}
			// All components are checked for missing scripts before anything is destroyed, so a
			// rejected Peak is left unmodified.
			Component[] existing = Root.GetComponentsInChildren<Component>(true);
			foreach (Component component in existing) {
				if (!component) {
					throw new InvalidOperationException(
						"The passive Peak source contains an unresolved component.");
				}
			}
			// ParticleSystemCenter components outside the statue go in this earlier pass; the next
			// pass then sees them as destroyed and skips them through the !component test.
			foreach (Component component in existing) {
				if (component is ParticleSystemCenter
				    && !TransformOwnership.Contains(
					    StatueRoot, component.transform)) {
					Object.DestroyImmediate(component);
				}
			}
			foreach (Component component in existing) {
				// Transforms, kept components and everything inside the statue branch survive; all
				// else is destroyed.
				if (!component || component is Transform || retained.Contains(component)
				    || TransformOwnership.Contains(
					    StatueRoot, component.transform)) {
					continue;
				}
				Object.DestroyImmediate(component);
			}
			/* Collect every transform on the path from a retained component up to Root. */
			HashSet<Transform> retainedTransforms = new HashSet<Transform> { Root.transform };
			// Walks from each kept component toward Root. Root is pre-added, and the walk stops as
			// soon as Add fails, because that transform's ancestors are already in the set.
			foreach (Component component in retained) {
				for (Transform? current = component.transform;
				     current && retainedTransforms.Add(current)
				     && current != Root.transform;
				     current = current!.parent) {
				}
			}
			// Destroys only the topmost unneeded transforms, those whose parent is on a kept path;
			// their descendants go with them and later read as destroyed. For example, under Root
			// -> A -> B, where B holds a kept mesh and A also has child C, only C is destroyed.
			Transform[] transforms = Root.GetComponentsInChildren<Transform>(true);
			foreach (Transform transform in transforms) {
				if (!transform || TransformOwnership.Contains(StatueRoot, transform)
				    || retainedTransforms.Contains(transform) || !transform.parent
				    || !retainedTransforms.Contains(transform.parent)) {
					continue;
				}
				Object.DestroyImmediate(transform.gameObject);
			}
		}
		/// <summary>
		/// False for an empty material array or any null slot; a renderer passes only if every slot
		/// holds a material.
		/// </summary>
		internal static bool HasPassivePeakMaterials(MeshRenderer Renderer) {
			Material[] materials = Renderer.sharedMaterials;
			if (materials.Length == 0) {
				return false;
			}
			foreach (Material material in materials) {
				if (!material) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Checks a stripped passive Peak: statue view ID 0, a valid bridge leaf, and only static
		/// parts outside the statue. Returns the statue.
		/// </summary>
		internal static Peak.ScoutStatue ValidatePassivePeak(GameObject Root) {
			Peak.ScoutStatue statue = ValidateBridgeStatue(
				Root.transform, RequireUnassignedView: true);
			Transform statueRoot = statue.transform;
			// The root serves as both arguments, and the statue found above is passed along; the
			// returned Source must then carry exactly four components.
			Transform bridge = NativeSegmentPorts
				.CreatePeakBridge(Root.transform, Root.transform, statue)
				.Source;
			/* Outside the Scout Statue allow only static meshes/renderers, static
			   MeshColliders, and their optional owning LODGroup. */
			if (bridge.GetComponents<Component>().Length != 4) {
				throw new InvalidOperationException(
					"The passive Peak Bridge must remain an exact static leaf.");
			}
			// Outside the statue, any component that is not a Transform, MeshFilter, MeshRenderer
			// or LODGroup must be a static MeshCollider with a mesh.
			foreach (Component component in Root.GetComponentsInChildren<Component>(true)) {
				if (TransformOwnership.Contains(statueRoot, component.transform)
				    || component is Transform
				    || component is MeshFilter or MeshRenderer or LODGroup) {
					continue;
				}
				if (component is not MeshCollider collider || !collider.enabled
				    || collider.isTrigger || collider.convex || collider.attachedRigidbody
				    || !collider.sharedMesh) {
					throw new InvalidOperationException(
						"The passive Peak fixture contains a non-static component.");
				}
			}
			// Every filter outside the statue needs exactly one renderer beside it; the renderer
			// loop below checks the converse.
			foreach (MeshFilter filter in Root.GetComponentsInChildren<MeshFilter>(true)) {
				if (TransformOwnership.Contains(statueRoot, filter.transform)) {
					continue;
				}
				if (filter.GetComponents<MeshFilter>().Length != 1
				    || filter.GetComponents<MeshRenderer>().Length != 1
				    || !filter.sharedMesh
				    || !HasPassivePeakMaterials(
					    filter.GetComponent<MeshRenderer>())) {
					throw new InvalidOperationException(
						"The passive Peak fixture contains an invalid static mesh pair.");
				}
			}
			foreach (MeshRenderer renderer
			         in Root.GetComponentsInChildren<MeshRenderer>(true)) {
				if (TransformOwnership.Contains(statueRoot, renderer.transform)) {
					continue;
				}
				if (renderer.GetComponents<MeshRenderer>().Length != 1
				    || renderer.GetComponents<MeshFilter>().Length != 1) {
					throw new InvalidOperationException(
						"The passive Peak fixture contains an invalid static mesh pair.");
				}
			}
			return statue;
		}
		/// <summary>
		/// Returns the single Scout Statue, which must be a direct child of Peak, after checking
		/// its exact native shape.
		/// </summary>
		internal static Peak.ScoutStatue ValidateBridgeStatue(
			Transform Peak, bool RequireUnassignedView, bool ExpectedEnabled = true) {
			Peak.ScoutStatue[] statues =
				Peak.GetComponentsInChildren<Peak.ScoutStatue>(true);
			// Searches the whole subtree, so a second statue nested anywhere also fails.
			if (statues.Length != 1 || statues[0].transform.parent != Peak) {
				throw new InvalidOperationException(
					"The Peak Bridge must own exactly one direct Scout Statue branch.");
			}
			Peak.ScoutStatue statue = statues[0];
			GameObject statueRoot = statue.gameObject;
			// The object must hold Transform, ScoutStatue and one PhotonView. That view must be
			// unreliable-on-change with fixed ownership and observe only the statue.
			PhotonView[] views = statueRoot.GetComponents<PhotonView>();
			List<Component>? observed =
				views.Length == 1 ? views[0].ObservedComponents : null;
			if (statueRoot.name != "AmuletScoutStatue"
			    || !statueRoot.activeSelf
			    || statue.enabled != ExpectedEnabled
			    || statueRoot.GetComponents<Component>().Length != 3
			    || statueRoot.GetComponents<Peak.ScoutStatue>().Length != 1
			    || views.Length != 1
			    || views[0].Synchronization != ViewSynchronization.UnreliableOnChange
			    || views[0].OwnershipTransfer != OwnershipOption.Fixed
			    || observed == null || observed.Count != 1
			    || observed[0].GetInstanceID() != statue.GetInstanceID()
			    || (RequireUnassignedView && views[0].ViewID != 0)
			    || statueRoot.transform.childCount != 3) {
				throw new InvalidOperationException(
					"The Peak Bridge Scout Statue has invalid native component ownership.");
			}
			// Each known name sets its own bit and unknown names set none. Children named Mesh,
			// Mesh and Amulets give 1|4 = 5, not 0b111, and are rejected.
			int branchMask = 0;
			for (int childIndex = 0;
			     childIndex < statueRoot.transform.childCount;
			     childIndex++) {
				Transform child = statueRoot.transform.GetChild(childIndex);
				// Every native branch must be active on its own.
				if (!child.gameObject.activeSelf) {
					throw new InvalidOperationException(
						"The Peak Bridge Scout Statue has an inactive native root branch.");
				}
				int rootBranch = child.name switch {
					"Mesh" => 1,
					"StrangeGemSpot" => 2,
					"Amulets" => 4,
					_ => 0
				};
				branchMask |= rootBranch;
			}
			if (branchMask != 0b111) {
				throw new InvalidOperationException(
					"The Peak Bridge Scout Statue has invalid native root branches.");
			}
			return statue;
		}
		/// <summary>
		/// Returns the single slot whose boundary is PeakBridge; zero or several such slots throw.
		/// </summary>
		internal static MapSlot PassivePeakBridgeOwner(MapSlot[] Slots) {
			MapSlot? owner = null;
			foreach (MapSlot candidate in Slots) {
				if (candidate.ProgressionBoundary
				    != NativeProgressionBoundaryKind.PeakBridge) {
					continue;
				}
				if (owner != null) {
					throw new InvalidOperationException(
						"A passive Peak fixture cannot belong to multiple Peak Bridge slots.");
				}
				owner = candidate;
			}
			return owner
			       ?? throw new InvalidOperationException(
				       "A passive Peak fixture has no owning Peak Bridge slot.");
		}
		/// <summary>
		/// Disables the statue and hands it to the slot as its bridge target. Each slot accepts one
		/// statue, and it must come from the slot's container or its Peak attachment.
		/// </summary>
		internal static void BindBridgeStatue(
			MapSlot Slot, Peak.ScoutStatue Statue,
			OriginalMapSources? Originals = null) {
			if (!Statue || !Statue.enabled || Slot.BridgeStatue is not null
			    || (!TransformOwnership.Contains(Slot.Container, Statue.transform)
			        && (!Slot.PeakAttachment || !TransformOwnership.Contains(
				        Slot.PeakAttachment, Statue.transform)))) {
				throw new InvalidOperationException(
					"A Peak Bridge slot received an invalid Scout Statue owner.");
			}
			// The original state is captured before disabling, so it records the statue as
			// enabled.
			Originals?.CaptureBridgeStatue(Statue);
			Statue.enabled = false;
			Slot.BindBridgeTarget(Statue);
		}
		/// <summary>
		/// Returns a tracked clone that starts inactive while leaving the prototype's own active
		/// flag as it was.
		/// </summary>
		internal static GameObject InstantiateInactivePrototype(
			GameObject Prototype, Transform Parent, List<GameObject> CreatedObjects) {
			bool wasActive = Prototype.activeSelf;
			/* Deactivate before cloning so the instance starts inactive; the
			   prototype's own active state is restored afterwards. */
			Prototype.SetActive(false);
			try {
				GameObject instance = Object.Instantiate(
					Prototype, Parent, true);
				CreatedObjects.Add(instance);
				return instance;
			} finally {
				// The finally block restores the flag even if Instantiate throws; the check skips
				// a prototype destroyed in the meantime.
				if (Prototype) {
					Prototype.SetActive(wasActive);
				}
			}
		}
		/// <summary>
		/// Clones the Peak segment inactive and places it so that its bridge boundary point sits on
		/// Anchor.
		/// </summary>
		internal static Transform ClonePeakAtAnchor(
			PeakAttachmentSource Source,
			Transform Anchor,
			PlacementFrame PeakFrame,
			Transform CloneParent,
			int Index,
			List<GameObject> CreatedObjects) {
			GameObject prototype = Source.SegmentParent;
			GameObject instance = InstantiateInactivePrototype(
				prototype, CloneParent, CreatedObjects);
			instance.name = "JALLETIX_Peak_" + Index.ToString("D3");
			// Rotation is set before position because TransformVector below uses the clone's
			// current rotation and scale.
			instance.transform.rotation = PeakFrame.Rotate(
				prototype.transform.rotation);
			// Boundary local (0,5,0) on an unrotated, unscaled clone with Anchor at (10,0,0) gives
			// position (10,-5,0), which puts the boundary at (10,0,0).
			instance.transform.position = Anchor.position
			                              - instance.transform.TransformVector(
				                              PlacementPlan
					                              .PeakBridgeOwnerBoundaryLocalPosition(
						                              Source));
			PhotonCloneIdentity.Reset(instance);
			return instance.transform;
		}
		/// <summary>
		/// Clones the GameObject holding the given PeakHandler, inactive and tracked, and returns
		/// the copy's handler.
		/// </summary>
		internal static PeakHandler ClonePeakEndCutsceneOwner(
			PeakHandler Source,
			Transform CloneParent,
			List<GameObject> CreatedObjects) {
			GameObject prototype = Source.gameObject;
			GameObject instance = InstantiateInactivePrototype(
				prototype, CloneParent, CreatedObjects);
			instance.name = "JALLETIX_PeakEndCutscene";
			PhotonCloneIdentity.Reset(instance);
			return instance.GetComponent<PeakHandler>()
			       ?? throw new InvalidOperationException(
				       "The retained Peak end-cutscene owner lost its PeakHandler.");
		}
		/// <summary>
		/// Clears deferred feature output under Root from the current run's climbing fixtures,
		/// actors and feature generation. Cleared lets a caller visit each root at most once.
		/// </summary>
		internal static void ClearDeferredFeatureOutput(
			GameObject? Root,
			HashSet<int>? Cleared = null) {
			// Returns early for a missing or destroyed root, or when Add finds the root's instance
			// ID already in Cleared.
			if (!Root || (Cleared != null && !Cleared.Add(Root!.GetInstanceID()))) {
				return;
			}
			Map.CurrentRun?.ClimbingFixtures.Retire(Root!);
			MapRun? owner = Map.CurrentRun;
			if (owner != null) {
				foreach (MapSlot slot in owner.Slots) {
					// Only the first slot of each occurrence retires actors, so an occurrence
					// spanning several slots is processed once.
					if (ReferenceEquals(slot, slot.Occurrence.Slots[0])) {
						slot.Occurrence.RetireActors(Root!);
					}
				}
			}
			NativeFeatureGeneration.ClearDeferredOutput(Root!.transform);
		}
		/// <summary>
		/// Pose is read in Root's local space; the new child gets unit local scale.
		/// </summary>
		internal static Transform CreatePoseAnchor(
			Transform Root, Pose Pose, string Name) {
			GameObject anchor = new GameObject(Name);
			anchor.transform.SetParent(Root, false);
			anchor.transform.localPosition = Pose.position;
			anchor.transform.localRotation = Pose.rotation;
			anchor.transform.localScale = Vector3.one;
			return anchor.transform;
		}
		/// <summary>
		/// Inverse of CreatePoseAnchor's local placement. Feeding the result back through
		/// CreatePoseAnchor under the same root reproduces the world pose, up to the effect of
		/// non-uniform scale on rotation.
		/// </summary>
		internal static Pose Rebase(Transform Root, Pose World) {
			return new Pose(Root.InverseTransformPoint(World.position),
				Quaternion.Inverse(Root.rotation) * World.rotation);
		}
		/// <summary>
		/// Applies only to live slots of registered custom segments; the resolved clone serves as
		/// both the expected and the current state.
		/// </summary>
		internal static void ValidateActivatedCustomClone(MapSlot Slot) {
			if (Slot.Released
			    || Slot.Source is not CustomLayoutSegmentSource
				    { Registration: { } registration }) {
				return;
			}
			ResolvedSegment resolved = Slot.CustomResolved
			                           ?? throw new InvalidOperationException(
				                           "Registered segment '" + Slot.Source.Id
				                           + "' clone contract is unavailable.");
			if (!Slot.Container) {
				throw new InvalidOperationException(
					"Registered segment '" + Slot.Source.Id + "' clone was destroyed.");
			}
			registration.ValidateResolvedClone(
				Slot.Container.gameObject, resolved);
			ValidateCustomClone(
				Slot.Source, resolved, resolved, Slot.Offset);
		}
		internal static void ValidateActivatedCustomClones() {
			// Does nothing unless a map is pending or active, and checks the pending layout's
			// slots when there is one.
			if (Map.Pending == null && !Map.Active) {
				return;
			}
			MapSlot[] slots = Map.Pending?.Slots ?? Map.Slots;
			foreach (MapSlot slot in slots) {
				ValidateActivatedCustomClone(slot);
			}
		}
		/// <summary>
		/// Checks that a registered clone kept its recorded transforms, root and port ownership,
		/// three registered ports, and authored port poses shifted by Offset.
		/// </summary>
		internal static void ValidateCustomClone(
			LayoutSegmentSource Source, ResolvedSegment Expected,
			ResolvedSegment Current, Vector3 Offset) {
			RegisteredSegment registration =
				(Source as CustomLayoutSegmentSource)?.Registration
				?? throw new InvalidOperationException(
					"Segment '" + Source.Id + "' has no registered clone contract.");
			ValidateCustomTransform(
				Source, Expected.Root, Current.Root.Value, "root");
			ValidateCustomTransform(Source, Expected.SegmentParentState,
				Current.SegmentParentState.Value, "segment root");
			ValidateCustomTransform(Source, Expected.SegmentCampfireState,
				Current.SegmentCampfireState.Value, "campfire root");
			ValidateCustomTransform(
				Source, Expected.EntryState, Current.EntryState.Value, "Entry port");
			ValidateCustomTransform(
				Source, Expected.ExitState, Current.ExitState.Value, "Exit port");
			ValidateCustomTransform(
				Source, Expected.StartState, Current.StartState.Value, "Start port");
			Transform root = Current.Root.Value;
			Transform segmentParent = Current.SegmentParent.transform;
			Transform campfire = Current.SegmentCampfire.transform;
			// Segment parent and campfire must be disjoint parts of root, and each port must sit
			// in root outside both of them.
			if (!TransformOwnership.Contains(root, segmentParent)
			    || !TransformOwnership.Contains(root, campfire)
			    || TransformOwnership.Overlaps(segmentParent, campfire)
			    || !TransformOwnership.Contains(root, Current.Entry)
			    || !TransformOwnership.Contains(root, Current.Exit)
			    || !TransformOwnership.Contains(root, Current.Start)
			    || TransformOwnership.Contains(segmentParent, Current.Entry)
			    || TransformOwnership.Contains(campfire, Current.Entry)
			    || TransformOwnership.Contains(segmentParent, Current.Exit)
			    || TransformOwnership.Contains(campfire, Current.Exit)
			    || TransformOwnership.Contains(segmentParent, Current.Start)
			    || TransformOwnership.Contains(campfire, Current.Start)) {
				throw new InvalidOperationException(
					"Registered segment '" + Source.Id
					+ "' clone changed its root/port ownership.");
			}
			// Counting the whole subtree means any extra SegmentPort, even nested, fails.
			if (root.GetComponentsInChildren<SegmentPort>(true).Length != 3) {
				throw new InvalidOperationException(
					"Registered segment '" + Source.Id
					+ "' clone must retain exactly one Entry, Exit, and Start SegmentPort.");
			}
			ValidateCustomPortContract(
				Source, Expected.EntryPort, Current.EntryPort, Current.Entry,
				SegmentPortKind.Entry, registration.Entry.Connector, "Entry");
			ValidateCustomPortContract(
				Source, Expected.ExitPort, Current.ExitPort, Current.Exit,
				SegmentPortKind.Exit, registration.Exit.Connector, "Exit");
			ValidateCustomPortContract(
				Source, Expected.StartPort, Current.StartPort, Current.Start,
				SegmentPortKind.Start, registration.Start.Connector, "Start");
			// Entry and Exit are compared with the first authored pose in each list.
			ValidateCustomPort(
				Source, Current.Entry, Source.EntryPorts[0].Pose, Offset, "Entry");
			ValidateCustomPort(Source, Current.Exit, Source.ExitPorts[0].Pose, Offset,
				"Exit");
			if (!Source.Start.HasValue) {
				throw new InvalidOperationException(
					"Registered segment '" + Source.Id + "' has no Start port.");
			}
			ValidateCustomPort(Source, Current.Start, Source.Start.Value, Offset,
				"Start");
		}
		/// <summary>
		/// Tolerances: position within 0.001 units (squared 0.000001), rotation within about 0.16
		/// degrees. Local and lossy scale use Vector3.Equals, which compares exactly.
		/// </summary>
		internal static void ValidateCustomTransform(
			LayoutSegmentSource Source, TransformState Expected,
			Transform? Current, string Name) {
			if (!Current || !SameObject(Expected.Value, Current)
			    || !SameObject(Expected.Parent, Current.parent)
			    || (Current.position - Expected.Pose.position).sqrMagnitude > 0.000001f
			    || Math.Abs(Quaternion.Dot(Current.rotation.normalized,
				    Expected.Pose.rotation.normalized)) < 0.999999f
			    || !Current.localScale.Equals(Expected.LocalScale)
			    || !Current.lossyScale.Equals(Expected.LossyScale)) {
				throw new InvalidOperationException(
					"Registered segment '" + Source.Id + "' clone changed its "
					+ Name + " transform.");
			}
		}
		/// <summary>
		/// The live port must be the expected component, sit on Value, be registered, and have the
		/// given kind and ordinally equal connector.
		/// </summary>
		internal static void ValidateCustomPortContract(
			LayoutSegmentSource Source, SegmentPort Expected, SegmentPort? Current,
			Transform? Value, SegmentPortKind Kind, string Connector, string Name) {
			if (!SameObject(Expected, Current)
			    || !SameObject(Current.transform, Value) || !Current.Registered
			    || Current.Kind != Kind
			    || !string.Equals(Current.Connector, Connector,
				    StringComparison.Ordinal)) {
				throw new InvalidOperationException(
					"Registered segment '" + Source.Id + "' clone changed its "
					+ Name + " SegmentPort contract.");
			}
		}
		/// <summary>
		/// Offset shifts only the position; the rotation must match the authored rotation directly,
		/// within about 0.16 degrees.
		/// </summary>
		internal static void ValidateCustomPort(
			LayoutSegmentSource Source, Transform? Value, Pose Pose, Vector3 Offset,
			string Name) {
			if (!Value
			    || (Value.position - Source.AuthoredPosition(Pose) - Offset)
			    .sqrMagnitude > 0.000001f
			    || Math.Abs(Quaternion.Dot(Value.rotation.normalized,
				    Source.AuthoredRotation(Pose).normalized)) < 0.999999f) {
				throw new InvalidOperationException(
					"Registered segment '" + Source.Id + "' clone changed its "
					+ Name + " port pose.");
			}
		}
		/// <summary>
		/// Two null references count as the same. Otherwise both objects must be alive by Unity's
		/// check and share an instance ID, so two references to destroyed objects compare as
		/// different.
		/// </summary>
		internal static bool SameObject(UnityEngine.Object? Left, UnityEngine.Object? Right) {
			if (Left is null) {
				return Right is null;
			}
			return Right is not null && Left && Right
			       && Left.GetInstanceID() == Right.GetInstanceID();
		}
	}
}
