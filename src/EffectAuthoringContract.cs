/*
 * Checks an effect authoring component when a biome template is registered and records its
 * settings as bindings relative to the template's binding root, so later checks can detect any
 * change. Create runs every structural and value check and then builds the instance. Validate
 * repeats the checks against the same sources before sealing. Resolve repeats them against a
 * runtime copy of the hierarchy and returns the live objects in a ResolvedEffect. When native
 * particles are chosen, ResolveExternal must bind a source before Resolve is called. WriteManifest
 * serializes the same snapshot in a fixed field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// The readonly fields hold authored values copied once in the constructor. Validate and Resolve
/// compare them field by field with the live component, so any edit made after creation makes those
/// methods throw.
/// </summary>
internal sealed class EffectAuthoringContract {
	private readonly AuthoringBindingOwner OwnerBinding;
	private readonly ComponentBinding<JalletixEffectAuthoring> AuthoringBinding;
	private readonly ObjectBinding PresentationRootBinding;
	/// <summary>
	/// The authored Particles list, kept in its listed order; Resolve and Validate compare it by
	/// index.
	/// </summary>
	private readonly ComponentBinding<ParticleSystem>[] TopParticleBindings;
	/// <summary>
	/// Every ParticleSystem under the effect root, inactive ones included, in
	/// GetComponentsInChildren order; later comparisons also depend on this order.
	/// </summary>
	private readonly ComponentBinding<ParticleSystem>[] AllParticleBindings;
	private readonly float Duration, CoverDelaySeconds;
	private readonly JalletixEffectMode Mode;
	private readonly AudioClip Ambience;
	private readonly Color ColorValue;
	private readonly AudioClip Sound;
	private readonly string EmitHook;
	private readonly JalletixEffectParticleColorMode ParticleColorMode;
	private readonly Color ParticleColor;
	private readonly JalletixNativeEffectParticles NativeParticlesChoice;
	/// <summary>
	/// This is the only mutable field. ResolveExternal sets it and ClearExternal clears it, and
	/// Resolve throws while it is null unless NativeParticlesChoice is None.
	/// </summary>
	private NativeEffectParticleSource NativeParticleSource;
	private readonly ComponentBinding<Renderer> ColorRendererBinding;
	private readonly Material ColorMaterial;
	/// <summary>
	/// The shader is recorded at creation so SameAppearance can detect a material whose shader was
	/// swapped later.
	/// </summary>
	private readonly Shader ColorShader;
	private readonly JalletixEffectMaterialColorChannel MaterialColorChannel;
	private readonly int ColorMaterialSlot;
	private readonly Color MaterialColor;
	private EffectAuthoringContract(
		AuthoringBindingOwner OwnerBinding,
		ComponentBinding<JalletixEffectAuthoring> AuthoringBinding, ObjectBinding RootBinding,
		ObjectBinding PresentationRootBinding,
		ComponentBinding<ParticleSystem>[] TopParticleBindings,
		ComponentBinding<ParticleSystem>[] AllParticleBindings,
		ComponentBinding<Renderer> ColorRendererBinding,
		Material ColorMaterial) {
		this.OwnerBinding = OwnerBinding;
		this.AuthoringBinding = AuthoringBinding;
		// Root is a get-only auto-property, so it can only be assigned here.
		this.Root = RootBinding;
		this.PresentationRootBinding = PresentationRootBinding;
		this.TopParticleBindings = TopParticleBindings;
		this.AllParticleBindings = AllParticleBindings;
		JalletixEffectAuthoring Source = AuthoringBinding.Source;
		Duration = Source.Duration;
		CoverDelaySeconds = Source.Transition.CoverDelaySeconds;
		Mode = Source.Mode;
		Ambience = Source.Ambience;
		ColorValue = Source.Color;
		Sound = Source.Sound; EmitHook = Source.EmitHook;
		ParticleColorMode = Source.ParticleColorMode;
		ParticleColor = Source.ParticleColor;
		NativeParticlesChoice = Source.NativeParticles;
		this.ColorRendererBinding = ColorRendererBinding;
		this.ColorMaterial = ColorMaterial;
		// Unity's implicit bool conversion treats a destroyed material as false, so in that case
		// the shader snapshot is null.
		ColorShader = ColorMaterial ? ColorMaterial.shader : null;
		MaterialColorChannel = Source.MaterialColorChannel;
		ColorMaterialSlot = Source.ColorMaterialSlot;
		MaterialColor = Source.MaterialColor;
	}
	internal JalletixEffectAuthoring Source => AuthoringBinding.Source;
	internal AuthoringBindingOwner Owner => OwnerBinding;
	internal bool Generated => OwnerBinding.Generated;
	internal ObjectBinding Root { get; }
	internal ObjectBinding PresentationRoot => PresentationRootBinding;
	/// <summary>
	/// Gives one bit per native choice; for example, a choice whose underlying value is 3 gives 1
	/// &lt;&lt; 3 = 8, and None gives 0.
	/// </summary>
	internal int NativeSourceMask =>
		NativeParticlesChoice == JalletixNativeEffectParticles.None
			? 0
			: 1 << (int)NativeParticlesChoice;
	/// <summary>
	/// Returns at once for None. The source is stored only after every check passes, so a throw
	/// leaves any earlier binding in place. The particle timing check runs only when Cover Delay is
	/// positive, and the renderer slot check runs only when a material color channel is set.
	/// </summary>
	internal void ResolveExternal(NativeVisualSources Sources) {
		if (NativeParticlesChoice == JalletixNativeEffectParticles.None) return;
		NativeEffectParticleSource Source = Sources.RequireEffectParticles(NativeParticlesChoice);
		if (CoverDelaySeconds > 0) {
			string ParticleFailure = JalletixAuthoringValueContract.ParticleTransitionFailure(
				Source.Renderer.GetComponent<ParticleSystem>());
			if (ParticleFailure != null) throw new ArgumentException(ParticleFailure, "source");
		}
		if (MaterialColorChannel != JalletixEffectMaterialColorChannel.None) {
			JalletixEffectAppearanceValueContract.ValidateRenderer(
				Source.Renderer, ColorMaterialSlot, MaterialColorChannel);
		}
		NativeParticleSource = Source;
	}
	internal void ClearExternal() { NativeParticleSource = null; }
	/// <summary>
	/// Runs each check in order and throws ArgumentException with parameter name "source" on the
	/// first failure. The particle graph check also uses that exception type because it receives
	/// Argument = true.
	/// </summary>
	internal static EffectAuthoringContract Create(
		Transform Template, AuthoringCandidateGraph Graph, BiomeId Biome, JalletixEffectAuthoring Source) {
		AuthoringBindingOwner OwnerBinding = AuthoringBindingOwner.Create(
			Template, Graph, Source.transform, Biome, "effect");
		Transform BindingRoot = OwnerBinding.BindingRoot;
		GameObject EffectRoot = Source.Root;
		// Enum.IsDefined rejects integer values cast into the enum that have no named member.
		if (!Enum.IsDefined(typeof(JalletixEffectMode), Source.Mode))
			throw new ArgumentException(
				$"Biome '{Biome}' effect '{Source.name}' has a reserved or invalid mode.",
				"source");
		// The effect root must exist, and both the authoring component and the root must sit under
		// the binding root. The root must not be the binding root itself, must be discoverable
		// once activated, and neither path may pass through a PropSpawner.
		if (!EffectRoot || !TransformOwnership.Contains(BindingRoot, Source.transform) ||
			!TransformOwnership.Contains(BindingRoot, EffectRoot ? EffectRoot.transform : null) ||
			EffectRoot && EffectRoot.transform == BindingRoot ||
			EffectRoot && !TransformOwnership.DiscoverableWhenActivated(BindingRoot, EffectRoot.transform) ||
			TransformOwnership.HasPropSpawnerInPath(BindingRoot, Source.transform) ||
			EffectRoot && TransformOwnership.HasPropSpawnerInPath(BindingRoot, EffectRoot.transform))
			throw new ArgumentException(
				$"Biome '{Biome}' effect '{Source.name}' must own a discoverable non-template child root outside every PropSpawner hierarchy.",
				"source");
		// The duration must be encodable and not negative, and Timed mode needs a value above
		// zero. For example, a duration of 0 fails in Timed mode but passes in the other modes.
		if (!ManifestEncoding.CanEncode(Source.Duration) || Source.Duration < 0 ||
			(Source.Mode == JalletixEffectMode.Timed && Source.Duration <= 0))
			throw new ArgumentException(
				$"Biome '{Biome}' effect '{Source.name}' has an invalid duration for its mode.",
				"source");
		if (JalletixAuthoringValueContract.TransitionFailure(Source.Transition.CoverDelaySeconds) != null)
			throw new ArgumentException(
				$"Biome '{Biome}' effect '{Source.name}' has an invalid Cover Delay.", "source");
		// Only EmitHook mode may carry a hook string, and that string is validated; every other
		// mode requires an empty string.
		if (Source.Mode == JalletixEffectMode.EmitHook)
			HookedPropRuntime.ValidateHook(Source.EmitHook, "source");
		else if (Source.EmitHook.Length != 0)
			throw new ArgumentException(
				$"Biome '{Biome}' effect '{Source.name}' declares an emit hook outside EmitHook mode.",
				"source");
		if (JalletixAuthoringValueContract.DestroyedReference(Source.Ambience) ||
			JalletixAuthoringValueContract.DestroyedReference(Source.Sound))
			throw new ArgumentException(
				$"Biome '{Biome}' effect '{Source.name}' references a destroyed sound.", "source");
		BiomeAuthoringContract.ValidateColor(
			Source.Color, Biome, "effect '" + Source.name + "' color");
		// The returned material becomes ColorMaterial, whose shader the constructor records for
		// SameAppearance.
		Material ColorMaterial = JalletixEffectAppearanceValueContract.Validate(Source, BindingRoot);
		GameObject PresentationRoot = Source.PresentationRoot;
		// An optional presentation root must be a strict descendant of the effect root. It must be
		// inactive (activeSelf false) and lie outside PropSpawner paths. EffectRoot is known to be
		// non-null here because of the earlier ownership check.
		if (PresentationRoot) {
			if (PresentationRoot == EffectRoot || !TransformOwnership.Contains(
				EffectRoot.transform, PresentationRoot.transform) ||
				PresentationRoot.activeSelf ||
				TransformOwnership.HasPropSpawnerInPath(BindingRoot, PresentationRoot.transform))
				throw new ArgumentException(
					$"Biome '{Biome}' effect '{Source.name}' presentation root must be a staged-inactive strict owned child outside every PropSpawner hierarchy.",
					"source");
			ValidatePresentationComponents(PresentationRoot, Source, Biome, true);
		}
		ValidateParticleGraph(BindingRoot, EffectRoot, PresentationRoot, Source, Biome, true,
			out ParticleSystem[] Top, out ParticleSystem[] All);
		// The bindings are built in the same order as the arrays, which the index-wise comparisons
		// in Validate and Resolve rely on.
		ComponentBinding<ParticleSystem>[] TopBindings =
			new ComponentBinding<ParticleSystem>[Top.Length];
		for (int Index = 0; Index < TopBindings.Length; Index++)
			TopBindings[Index] = ComponentBinding<ParticleSystem>.Create(BindingRoot, Top[Index]);
		ComponentBinding<ParticleSystem>[] AllBindings =
			new ComponentBinding<ParticleSystem>[All.Length];
		for (int Index = 0; Index < AllBindings.Length; Index++)
			AllBindings[Index] = ComponentBinding<ParticleSystem>.Create(
				BindingRoot, All[Index]);
		// Optional bindings are null when the object is absent, and WriteManifest writes a
		// presence flag for each one.
		return new EffectAuthoringContract(
			OwnerBinding,
			ComponentBinding<JalletixEffectAuthoring>.Create(BindingRoot, Source),
			ObjectBinding.Create(BindingRoot, EffectRoot),
			PresentationRoot ? ObjectBinding.Create(BindingRoot, PresentationRoot) : null,
			TopBindings, AllBindings,
			Source.ColorRenderer
				? ComponentBinding<Renderer>.Create(BindingRoot, Source.ColorRenderer)
				: null,
			ColorMaterial);
	}
	/// <summary>
	/// Generated owners must go through TryResolveGenerated, which first matches the runtime copy
	/// of the source.
	/// </summary>
	internal ResolvedEffect ResolveStable(Transform RuntimeRoot, BiomeId Biome) {
		if (Generated)
			throw new InvalidOperationException(
				$"Biome '{Biome}' cannot resolve a generated effect as stable authoring.");
		return Resolve(RuntimeRoot, Biome);
	}
	internal bool TryResolveGenerated(
		JalletixEffectAuthoring Source, BiomeId Biome, out ResolvedEffect Resolved) {
		Resolved = default;
		// If the match fails, Resolved stays default and nothing is resolved.
		if (!TryMatchGenerated(Source, Biome, out Transform RuntimeRoot)) return false;
		Resolved = Resolve(RuntimeRoot, Biome);
		return true;
	}
	internal bool TryMatchGenerated(
		JalletixEffectAuthoring Source, BiomeId Biome, out Transform RuntimeRoot) {
		return AuthoringBinding.TryMatchGenerated(
			OwnerBinding, Source, Biome, "generated effect authoring", out RuntimeRoot);
	}
	/// <summary>
	/// Resolves every binding against RuntimeRoot and then compares the live component with the
	/// snapshot. It then re-runs the presentation and particle graph checks with Argument = false,
	/// so any failure throws InvalidOperationException.
	/// </summary>
	private ResolvedEffect Resolve(Transform RuntimeRoot, BiomeId Biome) {
		JalletixEffectAuthoring Source = AuthoringBinding.Resolve(
			RuntimeRoot, Biome, "effect authoring");
		GameObject EffectRoot = Root.Resolve(RuntimeRoot, Biome, "effect root");
		GameObject PresentationRoot = PresentationRootBinding?.Resolve(
			RuntimeRoot, Biome, "effect presentation root");
		Renderer ColorRenderer = ColorRendererBinding?.Resolve(
			RuntimeRoot, Biome, "effect color renderer");
		ParticleSystem[] Top = new ParticleSystem[TopParticleBindings.Length];
		for (int Index = 0; Index < Top.Length; Index++)
			Top[Index] = TopParticleBindings[Index].Resolve(
				RuntimeRoot, Biome, "effect top-level particle");
		ParticleSystem[] All = new ParticleSystem[AllParticleBindings.Length];
		for (int Index = 0; Index < All.Length; Index++)
			All[Index] = AllParticleBindings[Index].Resolve(
				RuntimeRoot, Biome, "effect particle");
		// Particles.Count is compared with the stored top count here, so the top array that
		// ValidateParticleGraph rebuilds below has the same length as Top.
		if (TransformOwnership.HasPropSpawnerInPath(RuntimeRoot, Source.transform) ||
			TransformOwnership.HasPropSpawnerInPath(RuntimeRoot, EffectRoot.transform) ||
			JalletixAuthoringValueContract.DestroyedReference(Ambience) ||
			JalletixAuthoringValueContract.DestroyedReference(Sound) ||
			Source.Root != EffectRoot || Source.PresentationRoot != PresentationRoot ||
			Source.Particles.Count != Top.Length ||
			!Source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds) ||
			!Source.Duration.Equals(Duration) || Source.Mode != Mode ||
			Source.Ambience != Ambience ||
			!Source.Color.Equals(ColorValue) || Source.Sound != Sound ||
			Source.EmitHook != EmitHook ||
			Source.ParticleColorMode != ParticleColorMode ||
			!Source.ParticleColor.Equals(ParticleColor) ||
			Source.NativeParticles != NativeParticlesChoice ||
			!SameAppearance(Source, ColorRenderer) ||
			PresentationRoot && PresentationRoot.activeSelf)
			throw new InvalidOperationException(
				$"Biome '{Biome}' runtime effect metadata does not match its registered contract.");
		if (PresentationRoot) ValidatePresentationComponents(PresentationRoot, Source, Biome, false);
		// The final false disables the active-path check for the runtime copy. Ownership,
		// PropSpawner, playOnAwake and stopped-state checks still apply.
		ValidateParticleGraph(RuntimeRoot, EffectRoot, PresentationRoot, Source, Biome, false,
			out ParticleSystem[] Current, out ParticleSystem[] CurrentAll, false);
		// Same compares identity and order, so a reordered copy of the same systems also fails.
		if (!Same(Current, Top) || !Same(CurrentAll, All))
			throw new InvalidOperationException(
				$"Biome '{Biome}' runtime effect particle graph does not match its registered contract.");
		// When the choice is not None, ResolveExternal must have bound a source first, otherwise
		// this throws.
		NativeEffectParticleSource NativeParticles = NativeParticlesChoice
			!= JalletixNativeEffectParticles.None
				? NativeParticleSource ?? throw new InvalidOperationException(
					$"Biome '{Biome}' native effect particles are not live-bound.")
				: null;
		return new ResolvedEffect(Source, EffectRoot, PresentationRoot,
			Top, All, NativeParticles, ColorRenderer);
	}
	/// <summary>
	/// Re-checks the owner and each binding against the template, then runs the same drift
	/// comparison as Resolve, this time against the bound sources. The active-path check stays on
	/// here.
	/// </summary>
	internal void Validate(
		Transform Template, BiomeId Biome, AuthoringCandidateGraph Graph) {
		OwnerBinding.Validate(Template, Graph, AuthoringBinding.Source.transform, Biome, "effect");
		Transform BindingRoot = OwnerBinding.BindingRoot;
		AuthoringBinding.Validate(BindingRoot, Biome, "effect authoring");
		Root.Validate(BindingRoot, Biome, "effect root");
		PresentationRootBinding?.Validate(BindingRoot, Biome, "effect presentation root");
		ColorRendererBinding?.Validate(BindingRoot, Biome, "effect color renderer");
		foreach (ComponentBinding<ParticleSystem> Particle in TopParticleBindings)
			Particle.Validate(BindingRoot, Biome, "effect top-level particle");
		foreach (ComponentBinding<ParticleSystem> Particle in AllParticleBindings)
			Particle.Validate(BindingRoot, Biome, "effect particle");
		JalletixEffectAuthoring Source = this.Source;
		GameObject PresentationRoot = PresentationRootBinding?.Source;
		if (!TransformOwnership.DiscoverableWhenActivated(BindingRoot, Root.Source.transform) ||
			TransformOwnership.HasPropSpawnerInPath(BindingRoot, Source.transform) ||
			TransformOwnership.HasPropSpawnerInPath(BindingRoot, Root.Source.transform) ||
			JalletixAuthoringValueContract.DestroyedReference(Ambience) ||
			JalletixAuthoringValueContract.DestroyedReference(Sound) ||
			Source.Root != Root.Source || Source.PresentationRoot != PresentationRoot ||
			Source.Particles.Count != TopParticleBindings.Length ||
			!Source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds) ||
			!Source.Duration.Equals(Duration) || Source.Mode != Mode ||
			Source.Ambience != Ambience ||
			!Source.Color.Equals(ColorValue) || Source.Sound != Sound ||
			Source.EmitHook != EmitHook ||
			Source.ParticleColorMode != ParticleColorMode ||
			!Source.ParticleColor.Equals(ParticleColor) ||
			Source.NativeParticles != NativeParticlesChoice ||
			!SameAppearance(Source, ColorRendererBinding?.Source) ||
			PresentationRoot && PresentationRoot.activeSelf)
			throw new InvalidOperationException(
				$"Biome '{Biome}' changed effect '{Source.name}' before sealing.");
		if (PresentationRoot) ValidatePresentationComponents(PresentationRoot, Source, Biome, false);
		ValidateParticleGraph(BindingRoot, Root.Source, PresentationRoot, Source, Biome, false,
			out ParticleSystem[] Current, out ParticleSystem[] CurrentAll);
		// Current.Length equals TopParticleBindings.Length because Particles.Count was checked
		// against it above, so the index is always in range.
		for (int Index = 0; Index < Current.Length; Index++)
			if (Current[Index] != TopParticleBindings[Index].Source)
				throw new InvalidOperationException(
					$"Biome '{Biome}' changed effect '{Source.name}' top-level particles before sealing.");
		// The full graph comes from GetComponentsInChildren and its count was never checked, so
		// the length is compared before the per-index loop.
		if (CurrentAll.Length != AllParticleBindings.Length)
			throw new InvalidOperationException(
				$"Biome '{Biome}' changed effect '{Source.name}' particle graph before sealing.");
		for (int Index = 0; Index < CurrentAll.Length; Index++)
			if (CurrentAll[Index] != AllParticleBindings[Index].Source)
				throw new InvalidOperationException(
					$"Biome '{Biome}' changed effect '{Source.name}' particle graph before sealing.");
	}
	/// <summary>
	/// A reader must consume the fields in exactly this order. Each optional binding is preceded by
	/// a bool flag, Mode is written as an int and the other enums as bytes, and CoverDelaySeconds
	/// comes last.
	/// </summary>
	internal void WriteManifest(BinaryWriter Writer) {
		OwnerBinding.WriteManifest(Writer);
		AuthoringBinding.WriteManifest(Writer);
		Root.WriteManifest(Writer);
		Writer.Write(PresentationRootBinding != null);
		PresentationRootBinding?.WriteManifest(Writer);
		Writer.Write(TopParticleBindings.Length);
		foreach (ComponentBinding<ParticleSystem> Particle in TopParticleBindings)
			Particle.WriteManifest(Writer);
		Writer.Write(AllParticleBindings.Length);
		foreach (ComponentBinding<ParticleSystem> Particle in AllParticleBindings)
			Particle.WriteManifest(Writer);
		ManifestEncoding.WriteScalar(Writer, Duration);
		Writer.Write((int)Mode);
		BiomeAuthoringContract.WriteClip(Writer, Ambience);
		ManifestEncoding.WriteColor(Writer, ColorValue);
		BiomeAuthoringContract.WriteClip(Writer, Sound); Writer.Write(EmitHook);
		Writer.Write((byte)ParticleColorMode);
		ManifestEncoding.WriteColor(Writer, ParticleColor);
		Writer.Write((byte)NativeParticlesChoice);
		Writer.Write(ColorRendererBinding != null);
		ColorRendererBinding?.WriteManifest(Writer);
		Writer.Write((byte)MaterialColorChannel);
		Writer.Write(ColorMaterialSlot);
		ManifestEncoding.WriteColor(Writer, MaterialColor);
		ManifestEncoding.WriteScalar(Writer, CoverDelaySeconds);
	}
	/// <summary>
	/// First the authored appearance fields and the renderer reference must match the snapshot.
	/// With no renderer that is enough. Otherwise the slot must be in range and must still hold the
	/// recorded material, alive and with its recorded shader; for example, slot 2 on a renderer
	/// with 2 materials fails.
	/// </summary>
	private bool SameAppearance(JalletixEffectAuthoring Value, Renderer Target) {
		if (Value.MaterialColorChannel != MaterialColorChannel ||
			Value.ColorRenderer != Target || Value.ColorMaterialSlot != ColorMaterialSlot ||
			!Value.MaterialColor.Equals(MaterialColor)) return false;
		if (!Target) return true;
		Material[] Materials = Target.sharedMaterials;
		return ColorMaterialSlot < Materials.Length &&
			Materials[ColorMaterialSlot] == ColorMaterial && ColorMaterial &&
			ColorMaterial.shader == ColorShader;
	}
	/// <summary>
	/// Walks from each top-level system through its sub-emitters and requires every system under
	/// the effect root to be reached exactly once. Fail always throws, so the method stops at the
	/// first problem. The Argument flag picks the exception type.
	/// </summary>
	private static void ValidateParticleGraph(
		Transform BindingRoot, GameObject EffectRoot, GameObject Presentation,
		JalletixEffectAuthoring Source, BiomeId Biome, bool Argument, out ParticleSystem[] Top, out ParticleSystem[] All,
		bool CheckActivePath = true) {
		Top = new ParticleSystem[Source.Particles.Count];
		HashSet<ParticleSystem> TopSeen = new HashSet<ParticleSystem>();
		for (int Index = 0; Index < Top.Length; Index++) {
			ParticleSystem Particle = Source.Particles[Index];
			// The bool check catches both null and destroyed entries, and HashSet.Add returning
			// false catches a repeated entry.
			if (!Particle || !TopSeen.Add(Particle))
				Fail($"Biome '{Biome}' effect '{Source.name}' contains a missing or duplicate top-level particle system.", Argument);
			Top[Index] = Particle;
		}
		All = EffectRoot.GetComponentsInChildren<ParticleSystem>(true);
		HashSet<ParticleSystem> Owned = new HashSet<ParticleSystem>(All);
		HashSet<ParticleSystem> Visited = new HashSet<ParticleSystem>();
		// This local recursive walk is shared by all top roots through Visited. For example, if
		// top systems A and B both list C as a sub-emitter, the second visit to C fails. Listing a
		// system as top-level and also as a sub-emitter fails the same way.
		void Visit(ParticleSystem Particle) {
			if (!Owned.Contains(Particle))
				Fail($"Biome '{Biome}' effect '{Source.name}' references a sub-emitter outside its owned root.", Argument);
			if (!Visited.Add(Particle))
				Fail($"Biome '{Biome}' effect '{Source.name}' contains a particle cycle or multiply owned sub-emitter.", Argument);
			ParticleSystem.SubEmittersModule Module = Particle.subEmitters;
			for (int Index = 0; Index < Module.subEmittersCount; Index++) {
				ParticleSystem SubEmitter = Module.GetSubEmitterSystem(Index);
				if (!SubEmitter) Fail($"Biome '{Biome}' effect '{Source.name}' contains a missing sub-emitter.", Argument);
				Visit(SubEmitter);
			}
		}
		foreach (ParticleSystem Root in Top) Visit(Root);
		// This catches systems nobody references. For example, if A is top-level with sub-emitter
		// B, and C sits unused under the root, All has 3 entries but Visited has 2, so the check
		// fails.
		if (Visited.Count != All.Length)
			Fail($"Biome '{Biome}' effect '{Source.name}' contains an orphan particle system outside its top-level/sub-emitter graph.", Argument);
		// Each owned system must be alive and outside PropSpawner paths, with playOnAwake off and
		// currently stopped. It must also be discoverable, unless CheckActivePath is false. A
		// positive Cover Delay adds the timing check.
		foreach (ParticleSystem Particle in All) {
			if (!Particle ||
				CheckActivePath && !Discoverable(BindingRoot, Particle.transform,
					Presentation ? Presentation.transform : null) ||
				TransformOwnership.HasPropSpawnerInPath(BindingRoot, Particle.transform) ||
				Particle.main.playOnAwake ||
				!Particle.isStopped)
				Fail($"Biome '{Biome}' effect '{Source.name}' contains an inactive, unowned, PropSpawner-owned, or non-normalized particle system.", Argument);
			if (Source.Transition.CoverDelaySeconds > 0) {
				string TimingFailure = JalletixAuthoringValueContract.ParticleTransitionFailure(Particle);
				if (TimingFailure != null) Fail(TimingFailure, Argument);
			}
		}
	}
	/// <summary>
	/// Every component under the presentation root must be one of the listed types; a missing
	/// script shows up as a null component and also fails.
	/// </summary>
	private static void ValidatePresentationComponents(
		GameObject PresentationRoot, JalletixEffectAuthoring Source, BiomeId Biome, bool Argument) {
		foreach (Component Item in PresentationRoot.GetComponentsInChildren<Component>(true)) {
			if (!Item ||
				!(Item is Transform || Item is ParticleSystem ||
					Item is ParticleSystemForceField || Item is Renderer ||
					Item is MeshFilter || Item is Light || Item is Animator ||
					Item is JalletixVisualAuthoring))
				Fail($"Biome '{Biome}' effect '{Source.name}' presentation contains unsupported component '{(Item ? Item.GetType().FullName : "missing script")}'.", Argument);
			// With a non-zero Cover Delay, Animators and renderers other than
			// ParticleSystemRenderer are rejected, and a Light needs an encodable, non-negative
			// intensity.
			if (Source.Transition.CoverDelaySeconds != 0) {
				if (Item is Animator || Item is Renderer and not ParticleSystemRenderer)
					Fail($"Biome '{Biome}' effect '{Source.name}' presentation has no supported appearance channel for Cover Delay.", Argument);
				if (Item is Light Value &&
					(!ManifestEncoding.CanEncode(Value.intensity) ||
					Value.intensity < 0))
					Fail($"Biome '{Biome}' effect '{Source.name}' light intensity is invalid for Cover Delay.", Argument);
			}
		}
	}
	/// <summary>
	/// Without a staged presentation root, this uses ordinary activation discoverability. With one,
	/// the decision is delegated to ActiveBelow, together with that root.
	/// </summary>
	private static bool Discoverable(
		Transform BindingRoot, Transform Value, Transform StagedActivationRoot) {
		if (!StagedActivationRoot)
			return TransformOwnership.DiscoverableWhenActivated(BindingRoot, Value);
		return FinalForceAuthoringContract.ActiveBelow(
			Value, BindingRoot, StagedActivationRoot);
	}
	/// <summary>
	/// Compares the arrays element by element using Unity's object equality, so the order must
	/// match as well as the contents.
	/// </summary>
	private static bool Same(ParticleSystem[] Left, ParticleSystem[] Right) {
		if (Left.Length != Right.Length) return false;
		for (int Index = 0; Index < Left.Length; Index++)
			if (Left[Index] != Right[Index]) return false;
		return true;
	}
	/// <summary>
	/// Argument is true during Create, which gives ArgumentException with parameter "source".
	/// Validate and Resolve pass false, which gives InvalidOperationException.
	/// </summary>
	private static void Fail(string Message, bool Argument) {
		if (Argument) throw new ArgumentException(Message, "source");
		throw new InvalidOperationException(Message);
	}
}

/// <summary>
/// Immutable result of Resolve. The arrays are stored as passed in, and NativeParticles and
/// ColorRenderer are null when not supplied.
/// </summary>
internal readonly struct ResolvedEffect {
	internal ResolvedEffect(
		JalletixEffectAuthoring Authoring, GameObject Root, GameObject PresentationRoot,
		ParticleSystem[] TopParticles, ParticleSystem[] AllParticles,
		NativeEffectParticleSource NativeParticles = null,
		Renderer ColorRenderer = null) {
		this.Authoring = Authoring; this.Root = Root; this.PresentationRoot = PresentationRoot;
		this.TopParticles = TopParticles; this.AllParticles = AllParticles;
		this.NativeParticles = NativeParticles; this.ColorRenderer = ColorRenderer;
	}
	internal JalletixEffectAuthoring Authoring { get; }
	internal GameObject Root { get; }
	internal GameObject PresentationRoot { get; }
	internal ParticleSystem[] TopParticles { get; }
	internal ParticleSystem[] AllParticles { get; }
	internal NativeEffectParticleSource NativeParticles { get; }
	internal Renderer ColorRenderer { get; }
}
