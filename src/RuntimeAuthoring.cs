/*
 * Turns authoring components of a generated biome into fixed contracts. Each contract records
 * exact object references, child-index paths and fingerprints. Before sealing, it checks those
 * against the live template, and it writes them into a binary manifest. Surface contracts bind
 * SurfaceTextureRuntime objects that swap a material copy into a renderer slot and put the earlier
 * material back on Dispose. TransformBinding stores a child-index path with local poses and scales
 * and rejects any hierarchy that drifts from it. Variation contracts prepare one group per
 * variation, and a later capture reports the single active entry in each group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

/// <summary>
/// The copies Surface Textures contributes to one generated biome. A renderer and a fluid source
/// provide the same complete runtime value before any native or renderer state changes.
/// </summary>
internal sealed class SurfaceTextureAuthoringContract {
	/// <summary>
	/// Renderers and Slots are parallel: index i names one renderer and its material slot. Both are
	/// empty for a generated fluid target.
	/// </summary>
	readonly ComponentBinding<Renderer>[] Renderers;
	readonly int[] Slots;
	/// <summary>
	/// Null for the selected-renderers target and set only for the generated fluid target;
	/// ValidateUnchanged and WriteManifest infer the target kind from this.
	/// </summary>
	readonly ComponentBinding<JALLETIXNativeResolver> FluidBinding;
	readonly Material Profile;
	readonly JalletixSurfaceCoordinates Coordinates;
	readonly byte[] ProfileFingerprint;

	SurfaceTextureAuthoringContract(
		AuthoringBindingOwner Owner, ComponentBinding<JalletixSurfaceTextureAuthoring> Binding,
		ComponentBinding<Renderer>[] Renderers, int[] Slots, ComponentBinding<JALLETIXNativeResolver> FluidBinding,
		Material Profile, JalletixSurfaceCoordinates Coordinates) {
		this.Owner = Owner;
		this.Binding = Binding;
		this.Renderers = Renderers;
		this.Slots = Slots;
		this.FluidBinding = FluidBinding;
		this.Profile = Profile;
		this.Coordinates = Coordinates;
		// The hash is taken once, here; ValidateUnchanged recomputes it with the same tag and
		// compares byte by byte, so any serialized edit to the profile material after Create is
		// caught.
		ProfileFingerprint = VisualFingerprintWriter.HashSerializedObject(Profile, "JALLETIX/SurfaceProfile/v1");
	}

	internal AuthoringBindingOwner Owner { get; }
	internal ComponentBinding<JalletixSurfaceTextureAuthoring> Binding { get; }
	internal JalletixSurfaceTextureAuthoring Source => Binding.Source;
	internal JALLETIXNativeResolver FluidSource => FluidBinding?.Source;
	internal Material Material => Profile;
	internal bool Generated => Owner.Generated;

	internal bool TryMatchGenerated(JalletixSurfaceTextureAuthoring Source, BiomeId Id, out Transform Root) =>
		Binding.TryMatchGenerated(Owner, Source, Id, "surface textures", out Root);

	internal static SurfaceTextureAuthoringContract Create(
		Transform Template, AuthoringCandidateGraph Graph, BiomeId Id,
		JalletixSurfaceTextureAuthoring Source, Dictionary<(Renderer, int), JalletixSurfaceTextureAuthoring> SurfaceSlots) {
		// Any other enum value, such as an out-of-range cast integer, is rejected before any
		// binding or ownership is created.
		if (Source.Coordinates is not JalletixSurfaceCoordinates.Local and not JalletixSurfaceCoordinates.Biome
			and not JalletixSurfaceCoordinates.World) {
			throw new ArgumentException("Surface coordinates are unsupported.", nameof(Source));
		}
		JalletixSurfaceProfileContract.Validate(Source.Material);
		var owner = AuthoringBindingOwner.Create(Template, Graph, Source.transform, Id, "surface textures");
		ComponentBinding<JALLETIXNativeResolver> fluid = null;
		ComponentBinding<Renderer>[] renderers;
		int[] slots;
		if (Source.Target == JalletixSurfaceTarget.SelectedAssetRenderers) {
			// The renderer list must be non-empty and the same length as the slot list, and no
			// fluid source may be set.
			if (Source.Renderers.Count == 0 || Source.Renderers.Count != Source.Slots.Count ||
				Source.FluidSource != null) {
				throw new ArgumentException("Surface Textures needs explicit renderer slots only.", nameof(Source));
			}
			renderers = new ComponentBinding<Renderer>[Source.Renderers.Count];
			slots = new int[renderers.Length];
			// Depends only on the material, so it is computed once for every slot.
			var curvature = JalletixSurfaceProfileContract.NeedsBake(Source.Material);
			for (var index = 0; index < renderers.Length; ++index) {
				var renderer = Source.Renderers[index];
				var slot = Source.Slots[index];
				// Slots are zero-based, so slot 2 on a renderer with two shared materials fails
				// (valid slots are 0 and 1).
				if (renderer == null || !TransformOwnership.Contains(owner.BindingRoot, renderer.transform) ||
					slot < 0 || slot >= renderer.sharedMaterials.Length) {
					throw new ArgumentException("Surface renderer slot is not owned or valid.", nameof(Source));
				}
				// SurfaceSlots is passed in by the caller and keeps every (renderer, slot) pair
				// already claimed. If the existing claimant is this same Source, the pair was
				// listed twice here; otherwise another surface component already took it.
				if (!SurfaceSlots.TryAdd((renderer, slot), Source)) {
					if (SurfaceSlots[(renderer, slot)] == Source) {
						throw new ArgumentException("Surface renderer slots must be unique.", nameof(Source));
					}
					throw new ArgumentException(
						"Surface Textures assigns one renderer slot more than once.");
				}
				// Null for renderers that are neither skinned nor mesh renderers, or for a
				// MeshRenderer without a MeshFilter; ValidateMesh receives that null.
				var mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh
					: renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
				JalletixSurfaceProfileContract.ValidateMesh(Source.Material, mesh, renderer is SkinnedMeshRenderer);
				// This path never bakes. The curvature must already be in UV channel 7 and
				// confirmed by the source for this mesh, unlike BindGenerated, which bakes it on
				// the spot.
				if (curvature && (!mesh.HasVertexAttribute(VertexAttribute.TexCoord7) ||
					!Source.HasPreparedCurvature(mesh))) {
					throw new ArgumentException("Surface curvature is not baked. Build the biome with Creator.",
						nameof(Source));
				}
				// Stored relative to the owner's binding root so it can later be resolved inside a
				// runtime clone.
				renderers[index] = ComponentBinding<Renderer>.Create(owner.BindingRoot, renderer);
				slots[index] = slot;
			}
		} else if (Source.Target == JalletixSurfaceTarget.GeneratedFluidSurface) {
			// The fluid source must be a resolver in Source form, sit under the binding root, and
			// come with no renderer slots.
			if (Source.FluidSource == null || Source.FluidSource.Form != JalletixNativeResolverForm.Source ||
				!TransformOwnership.Contains(owner.BindingRoot, Source.FluidSource.transform) ||
				Source.Renderers.Count != 0 || Source.Slots.Count != 0) {
				throw new ArgumentException("Generated Surface Textures needs one owned fluid source only.",
					nameof(Source));
			}
			fluid = ComponentBinding<JALLETIXNativeResolver>.Create(owner.BindingRoot, Source.FluidSource);
			renderers = Array.Empty<ComponentBinding<Renderer>>();
			slots = Array.Empty<int>();
		} else {
			throw new ArgumentException("Surface target kind is unsupported.", nameof(Source));
		}
		return new SurfaceTextureAuthoringContract(owner,
			ComponentBinding<JalletixSurfaceTextureAuthoring>.Create(owner.BindingRoot, Source), renderers, slots,
			fluid, Source.Material, Source.Coordinates);
	}

	/// <summary>
	/// Builds one runtime per recorded slot, resolved under RuntimeRoot; a fluid contract yields an
	/// empty array. AllowFluidOwner lets a slot already owned by native flow keep its material.
	/// </summary>
	internal SurfaceTextureRuntime[] BindAuthored(
		Transform RuntimeRoot, Transform BiomeFrame, BiomeId Id) {
		var runtimes = new SurfaceTextureRuntime[Renderers.Length];
		var index = 0;
		try {
			for (; index < runtimes.Length; ++index) {
				runtimes[index] = new SurfaceTextureRuntime(
					Renderers[index].Resolve(RuntimeRoot, Id, "surface renderer"), Slots[index], Profile,
					Coordinates, BiomeFrame, AllowFluidOwner: true);
			}
			return runtimes;
		} catch {
			while (index > 0) runtimes[--index].Dispose();
			throw;
		}
	}

	/// <summary>
	/// Only valid for fluid contracts. When the profile needs curvature, it is baked into UV
	/// channel 7 of the given mesh, changing that mesh, before the material copy is applied.
	/// </summary>
	internal SurfaceTextureRuntime BindGenerated(
		Renderer Renderer, int Slot, Mesh Mesh, Transform BiomeFrame) {
		if (FluidBinding == null) {
			throw new InvalidOperationException("Surface binding is not a generated fluid target.");
		}
		JalletixSurfaceProfileContract.ValidateMesh(Profile, Mesh, false);
		if (JalletixSurfaceProfileContract.NeedsBake(Profile)) {
			Mesh.SetUVs(7, JalletixSurfaceCurvature.Bake(Mesh));
		}
		return new SurfaceTextureRuntime(Renderer, Slot, Profile, Coordinates, BiomeFrame, AllowFluidOwner: false);
	}

	internal void ValidateUnchanged(BiomeId Id) {
		Binding.Validate(Owner.BindingRoot, Id, "surface textures");
		// The target kind is not stored, so it is checked against the kind implied by whether a
		// fluid binding exists.
		if (Source.Target != (FluidBinding == null ? JalletixSurfaceTarget.SelectedAssetRenderers
			: JalletixSurfaceTarget.GeneratedFluidSurface)) {
			throw new InvalidOperationException("Surface target changed before sealing.");
		}
		// Reference and count checks come first; the re-hash catches edits made inside the same
		// material asset.
		if (Source.Material != Profile || Source.Coordinates != Coordinates ||
			Source.Renderers.Count != Renderers.Length || Source.Slots.Count != Slots.Length ||
			Source.FluidSource != FluidSource ||
			!VisualFingerprintWriter.HashSerializedObject(Profile, "JALLETIX/SurfaceProfile/v1").AsSpan()
				.SequenceEqual(ProfileFingerprint)) {
			throw new InvalidOperationException("Surface material changed before sealing.");
		}
		// The count checks above guarantee that Source.Renderers and Source.Slots have this many
		// entries.
		for (var index = 0; index < Renderers.Length; ++index) {
			if (Source.Renderers[index] != Renderers[index].Source || Source.Slots[index] != Slots[index]) {
				throw new InvalidOperationException("Surface renderer slot changed before sealing.");
			}
			Renderers[index].Validate(Owner.BindingRoot, Id, "surface renderer");
		}
		FluidBinding?.Validate(Owner.BindingRoot, Id, "surface fluid source");
	}

	/// <summary>
	/// Layout: owner, binding, coordinates as a byte, fluid flag, length-prefixed fingerprint, a
	/// fixed tag string, renderer count with each binding followed by its slot, then the fluid
	/// binding only when the flag is true. Readers must use the same order.
	/// </summary>
	internal void WriteManifest(BinaryWriter Writer) {
		Owner.WriteManifest(Writer);
		Binding.WriteManifest(Writer);
		Writer.Write((byte)Coordinates);
		Writer.Write(FluidBinding != null);
		// BinaryWriter writes a byte array without a length, so the length goes first.
		Writer.Write(ProfileFingerprint.Length);
		Writer.Write(ProfileFingerprint);
		Writer.Write("JALLETIX/CotangentMixedArea/ReferenceBounds/v1");
		Writer.Write(Renderers.Length);
		for (var index = 0; index < Renderers.Length; ++index) {
			Renderers[index].WriteManifest(Writer);
			Writer.Write(Slots[index]);
		}
		FluidBinding?.WriteManifest(Writer);
	}
}

/// <summary>One applied JALLETIX slot, restored only while it still holds the owned material.</summary>
internal sealed class SurfaceTextureRuntime : IDisposable {
	readonly Renderer Renderer;
	readonly int Slot;
	readonly Material Previous;
	readonly Material Owned;
	/// <summary>
	/// False only when AllowFluidOwner is set and native flow already owns the slot. Owned is then
	/// the renderer's existing material, edited in place and never restored or destroyed.
	/// </summary>
	readonly bool OwnsMaterial;
	/// <summary>
	/// Makes Dispose idempotent.
	/// </summary>
	bool Released;

	internal SurfaceTextureRuntime(
		Renderer Renderer, int Slot, Material Profile,
		JalletixSurfaceCoordinates Coordinates, Transform BiomeFrame, bool AllowFluidOwner = false) {
		this.Renderer = Renderer;
		this.Slot = Slot;
		// sharedMaterials returns a copy of the array, so the edited array must be assigned back
		// for the swap to take effect.
		var materials = Renderer.sharedMaterials;
		Previous = materials[Slot];
		OwnsMaterial = !AllowFluidOwner || !NativeFlowRuntime.OwnsSurfaceSlot(Renderer, Slot);
		Owned = OwnsMaterial ? new Material(Profile) : materials[Slot];
		Owned.SetFloat("_JalletixCoordinates", (float)Coordinates);
		// Only Biome mode uses the frame; other modes get identity. The matrices are snapshots
		// taken now, so later frame movement is not reflected.
		Owned.SetMatrix("_JalletixWorldToFrame",
			Coordinates == JalletixSurfaceCoordinates.Biome ? BiomeFrame.worldToLocalMatrix : Matrix4x4.identity);
		// Normals map with the inverse transpose: for worldToLocal that is localToWorld
		// transposed, and the opposite direction uses worldToLocal transposed.
		Owned.SetMatrix("_JalletixNormalToFrame",
			Coordinates == JalletixSurfaceCoordinates.Biome
				? BiomeFrame.localToWorldMatrix.transpose : Matrix4x4.identity);
		Owned.SetMatrix("_JalletixFrameNormalToWorld",
			Coordinates == JalletixSurfaceCoordinates.Biome
				? BiomeFrame.worldToLocalMatrix.transpose : Matrix4x4.identity);
		materials[Slot] = Owned;
		Renderer.sharedMaterials = materials;
	}

	internal Renderer Target => Renderer;
	internal Material Material => Owned;

	public void Dispose() {
		if (Released) return;
		Released = true;
		// Unity's bool conversion is false for a destroyed renderer, so restoring is skipped then.
		if (OwnsMaterial && Renderer) {
			var materials = Renderer.sharedMaterials;
			// The earlier material is restored only while the slot, after canonicalization, still
			// holds this copy; if something else replaced it, that replacement is left in place.
			if (Slot < materials.Length && materials[Slot] &&
				NativeFogRenderRuntime.CanonicalMaterial(materials[Slot]) == Owned) {
				materials[Slot] = Previous;
				Renderer.sharedMaterials = materials;
			}
		}
		// The copy is destroyed even when the slot was not restored.
		if (OwnsMaterial) Object.Destroy(Owned);
	}
}

/// <summary>
/// Exact child-index path from a template owner to its template source object. Runtime lookup uses
/// this path only and never searches by object/component name.
/// </summary>
internal sealed class TransformBinding {
	/// <summary>
	/// Path[i] is the sibling index at depth i, counted from the root downward. LocalPoses and
	/// LocalScales use the same index and snapshot that node at creation.
	/// </summary>
	readonly int[] Path;
	readonly Pose[] LocalPoses;
	readonly Vector3[] LocalScales;

	TransformBinding(Transform Source, int[] Path, Pose[] LocalPoses, Vector3[] LocalScales) {
		this.Source = Source;
		this.Path = Path;
		this.LocalPoses = LocalPoses;
		this.LocalScales = LocalScales;
	}

	internal Transform Source { get; }

	/// <summary>
	/// Walks parents from Target up to Root, failing if the chain runs out first; Target equal to
	/// Root gives an empty path. For Root/A (sibling 1)/B (sibling 0), the reversed list [B, A]
	/// becomes Path [1, 0].
	/// </summary>
	internal static TransformBinding Create(Transform Root, Transform Target) {
		if (!Root) throw new ArgumentException("The template transform was destroyed.", nameof(Root));
		if (!Target) throw new ArgumentException("The referenced transform was destroyed.", nameof(Target));
		var reversed = new List<Transform>();
		var current = Target;
		while (current != Root) {
			if (!current || !current.parent) {
				throw new ArgumentException("The target is not owned by the template.", nameof(Target));
			}
			reversed.Add(current);
			current = current.parent;
		}
		var path = new int[reversed.Count];
		var poses = new Pose[reversed.Count];
		var scales = new Vector3[reversed.Count];
		for (var i = 0; i < reversed.Count; ++i) {
			var node = reversed[reversed.Count - 1 - i];
			var pose = new Pose(node.localPosition, node.localRotation);
			var scale = node.localScale;
			// Every component must be encodable by the manifest, and an all-zero quaternion is
			// rejected as a rotation.
			if (!ManifestEncoding.CanEncode(pose.position.x) ||
				!ManifestEncoding.CanEncode(pose.position.y) ||
				!ManifestEncoding.CanEncode(pose.position.z) ||
				!ManifestEncoding.CanEncode(pose.rotation.x) ||
				!ManifestEncoding.CanEncode(pose.rotation.y) ||
				!ManifestEncoding.CanEncode(pose.rotation.z) ||
				!ManifestEncoding.CanEncode(pose.rotation.w) ||
				pose.rotation.x == 0 && pose.rotation.y == 0 && pose.rotation.z == 0 && pose.rotation.w == 0 ||
				!ManifestEncoding.CanEncode(scale.x) ||
				!ManifestEncoding.CanEncode(scale.y) ||
				!ManifestEncoding.CanEncode(scale.z)) {
				throw new ArgumentException(
					"A referenced transform path must have finite local pose and scale values within the manifest range.",
					nameof(Target));
			}
			path[i] = node.GetSiblingIndex();
			poses[i] = pose;
			scales[i] = scale;
		}
		return new TransformBinding(Target, path, poses, scales);
	}

	/// <summary>
	/// Checks only child indices; ResolveValidated also checks each step's pose and scale.
	/// </summary>
	internal Transform Resolve(Transform Root) {
		if (!Root) throw new InvalidOperationException("A registered segment clone root was destroyed.");
		var current = Root;
		foreach (var index in Path) {
			if (!current || index < 0 || index >= current.childCount) {
				throw new InvalidOperationException("A registered segment clone does not match its template hierarchy.");
			}
			current = current.GetChild(index);
		}
		if (!current) throw new InvalidOperationException("A registered segment clone contains a destroyed transform.");
		return current;
	}

	internal void Validate(Transform Root, string Id, string Name) {
		if (!Root || !Source) {
			throw new InvalidOperationException($"Registered segment '{Id}' contains a destroyed {Name} transform.");
		}
		// The resolved transform must be the very object recorded at creation, so resolving
		// against a clone hierarchy fails here.
		var resolved = ResolveValidated(Root, Id, Name);
		if (resolved != Source) {
			throw new InvalidOperationException($"Registered segment '{Id}' replaced its {Name} transform before sealing.");
		}
	}

	internal Transform ResolveValidated(Transform Root, string Id, string Name) {
		if (!Root) throw new InvalidOperationException($"Registered segment '{Id}' contains a destroyed {Name} root.");
		var current = Root;
		for (var i = 0; i < Path.Length; ++i) {
			if (!current || Path[i] < 0 || Path[i] >= current.childCount) {
				throw new InvalidOperationException($"Registered segment '{Id}' changed its {Name} hierarchy.");
			}
			current = current.GetChild(Path[i]);
			// Equals compares components exactly, unlike Unity's approximate ==, so any change in
			// position, rotation or scale counts as drift.
			if (!current || !current.localPosition.Equals(LocalPoses[i].position) ||
				!current.localRotation.Equals(LocalPoses[i].rotation) || !current.localScale.Equals(LocalScales[i])) {
				throw new InvalidOperationException($"Registered segment '{Id}' changed its {Name} transform path.");
			}
		}
		return current;
	}

	internal void WriteManifest(BinaryWriter Writer) {
		// Depth first, then each step's sibling index, pose and scale.
		Writer.Write(Path.Length);
		for (var i = 0; i < Path.Length; ++i) {
			Writer.Write(Path[i]);
			ManifestEncoding.WritePose(Writer, LocalPoses[i]);
			ManifestEncoding.WriteVector(Writer, LocalScales[i]);
		}
	}

	internal void ProjectPoses(
		string NamedPath, Dictionary<string, NativeContentTransform> Transforms) {
		// "." names the root, which has no path steps.
		if (NamedPath == ".") return;
		// Segment i is paired with LocalPoses[i], so the named path is taken as matching Path
		// depth for depth.
		var parts = NamedPath.Split('/');
		var current = "";
		for (var index = 0; index < parts.Length; ++index) {
			current = current.Length == 0 ? parts[index] : current + "/" + parts[index];
			// Prefixes already present are kept, so an ancestor shared by several bindings keeps
			// its first entry. "A/B" adds "A", then "A/B".
			if (Transforms.ContainsKey(current)) continue;
			var position = LocalPoses[index].position;
			var rotation = LocalPoses[index].rotation;
			var scale = LocalScales[index];
			Transforms.Add(current, new NativeContentTransform {
				Path = current, Position = [position.x, position.y, position.z],
				Rotation = [rotation.x, rotation.y, rotation.z, rotation.w],
				Scale = [scale.x, scale.y, scale.z]
			});
		}
	}
}

/// <summary>Immutable variation catalog contributed by the composed canonical definition.</summary>
internal sealed class VariationAuthoringContract {
	readonly VariationContract[] Variations;

	VariationAuthoringContract(VariationContract[] Variations) { this.Variations = Variations; }

	internal static VariationAuthoringContract Create(
		JalletixBiomeDefinition Source, Transform Template, BiomeId Id, AuthoringCandidateGraph Graph) =>
		new(VariationContract.CreateAll(Source, Template, Id, Graph));

	/// <summary>
	/// The counts must match first, then each definition is checked by index, then the hierarchy as
	/// a whole.
	/// </summary>
	internal void Validate(JalletixBiomeDefinition Source, Transform Template, BiomeId Id) {
		if (Source.VariationDefinitions.Count != Variations.Length) {
			throw new InvalidOperationException($"Biome '{Id}' changed its variation catalog before sealing.");
		}
		for (var index = 0; index < Variations.Length; ++index) {
			Variations[index].Validate(Source.VariationDefinitions[index], Template, Id);
		}
		VariationContract.ValidateHierarchy(Variations, Template, Id, false);
	}

	internal IReadOnlyList<VariationContract> Groups => Variations;

	internal VariationOccurrence Prepare(
		Transform Root, BiomeId Id, Func<string, string, float> EffectiveWeight) {
		var selectors = new List<VariantObjectSelector>();
		var groups = new VariationOccurrence.Group[Variations.Length];
		for (var index = 0; index < groups.Length; ++index) {
			// Groups keep the catalog order, and each group reports the selector it uses.
			groups[index] = Variations[index].Prepare(
				Root, Id, EffectiveWeight, out var selector);
			// Selectors are deduplicated by equality, keeping first-seen order.
			if (!selectors.Contains(selector)) selectors.Add(selector);
		}
		return new VariationOccurrence(Root, Id, selectors.ToArray(), groups);
	}

	internal void WriteManifest(BinaryWriter Writer) {
		Writer.Write(Variations.Length);
		foreach (var variation in Variations) variation.WriteManifest(Writer);
	}
}

/// <summary>One planned variation occurrence; capture is side-effect free.</summary>
internal sealed class VariationOccurrence {
	readonly Transform Root;
	readonly BiomeId BiomeId;
	readonly Group[] Groups;

	internal VariationOccurrence(
		Transform Root, BiomeId BiomeId, VariantObjectSelector[] Selectors, Group[] Groups) {
		this.Root = Root;
		this.BiomeId = BiomeId;
		this.Selectors = Selectors;
		this.Groups = Groups;
	}

	internal VariantObjectSelector[] Selectors { get; }
	/// <summary>
	/// Returns one selection per group in group order and throws at the first group that fails.
	/// </summary>
	internal VariationSelection[] CaptureSelections() =>
		Groups.Select(group => group.Capture(Root, BiomeId)).ToArray();

	internal sealed class Group {
		readonly string Id;
		readonly int NativeGroup;
		readonly VariantObject[] Entries;
		readonly float[] EffectiveWeights;
		internal Group(string Id, int NativeGroup, VariantObject[] Entries, float[] EffectiveWeights) {
			this.Id = Id;
			this.NativeGroup = NativeGroup;
			this.Entries = Entries;
			this.EffectiveWeights = EffectiveWeights;
		}

		/// <summary>
		/// Every entry must still be enabled, in the recorded native group, and carry exactly the
		/// planned weight. Among active entries, only one may exist and its weight must be
		/// positive. Weights [0.5, 0, 0.5] with only the first active select the first; activating
		/// the second throws.
		/// </summary>
		internal VariationSelection Capture(Transform Root, BiomeId BiomeId) {
			GameObject selected = null;
			for (var index = 0; index < Entries.Length; ++index) {
				var entry = Entries[index];
				if (!entry || !entry.enabled || (int)entry.group != NativeGroup ||
					!entry.spawnChance.Equals(EffectiveWeights[index])) {
					throw new InvalidOperationException(
						$"Biome '{BiomeId}' variation '{Id}' changed its effective native entry.");
				}
				// Inactive entries are skipped only after the integrity check, so every entry is
				// checked.
				if (!entry.gameObject.activeSelf) continue;
				if (EffectiveWeights[index] <= 0 || selected) {
					throw new InvalidOperationException(
						$"Biome '{BiomeId}' variation '{Id}' selected a disabled entry or more than one entry.");
				}
				selected = entry.gameObject;
			}
			if (!selected) {
				throw new InvalidOperationException(
					$"Biome '{BiomeId}' variation '{Id}' selected no entry root.");
			}
			// The selection is stored as a path relative to Root rather than as an object
			// reference.
			return new VariationSelection(Id, DeterministicObjectIdentity.RelativeComponentPath(
				selected.transform, Root, 0));
		}
	}
}
