/*
 * Seals the custom and native visuals authored in a biome template into contracts.
 * CustomVisualContract.CreateAll and NativeVisualContract.CreateOptional scan the template,
 * enforce placement and configuration rules, and snapshot each visual's settings, with a
 * ParticleVisualGraph of particle counts and a fingerprint for custom visuals. Validate re-runs
 * the checks and compares the live settings with that snapshot, and WriteManifest serializes the
 * snapshot in a fixed field order. Resolve checks a runtime clone against the snapshot and returns
 * its particle lists. Creation-time failures throw ArgumentException, while most later mismatches
 * throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// One custom visual's bindings plus the settings copied from its component at creation.
    /// Validate and Resolve compare these copies with the live component, so any later edit to them
    /// is reported.
    /// </summary>
    internal sealed class CustomVisualContract
    {
        /// <summary>
        /// Config values copied at construction; they are written to the manifest and compared by
        /// Validate and Resolve.
        /// </summary>
        private readonly ComponentBinding<JalletixCustomVisualAuthoring> component; private readonly ObjectBinding root; private readonly ParticleVisualGraph graph; private readonly JalletixCustomVisualSpace space; private readonly Vector3 positionOffset; private readonly float repositionDistance;
        /// <summary>
        /// Cover Delay copied at creation; a positive value here made CreateAll require
        /// particle-only renderers under the visual.
        /// </summary>
        private readonly float CoverDelaySeconds;
        /// <summary>
        /// Only CreateAll constructs instances, after the source has passed ValidateMetadata and
        /// the Cover Delay renderer checks.
        /// </summary>
        private CustomVisualContract(ComponentBinding<JalletixCustomVisualAuthoring> component, ObjectBinding root, ParticleVisualGraph graph)
        {
            this.component = component; this.root = root; this.graph = graph; space = component.Source.Space; positionOffset = component.Source.PositionOffset; repositionDistance = component.Source.RepositionDistance;
            CoverDelaySeconds = component.Source.Transition.CoverDelaySeconds;
        }
        internal JalletixCustomVisualAuthoring Source { get { return component.Source; } }
        internal GameObject SourceRoot { get { return root.Source; } }
        /// <summary>
        /// Returns one contract per custom visual authoring component in the template, inactive
        /// ones included. A template with no such components yields an empty array and does not
        /// need a Presentation child.
        /// </summary>
        internal static CustomVisualContract[] CreateAll(JalletixBiomeDefinition definition, Transform template, AuthoringCandidateGraph candidates, BiomeId id)
        {
            // Custom visuals may not live under any generated candidate object, even one nested
            // deep inside it.
            foreach (GameObject candidate in candidates.Ordered) if (candidate.GetComponentsInChildren<JalletixCustomVisualAuthoring>(true).Length != 0) throw new ArgumentException("Biome '" + id + "' places a custom visual inside a generated candidate.", "definition");
            JalletixCustomVisualAuthoring[] visuals = template.GetComponentsInChildren<JalletixCustomVisualAuthoring>(true); var ordered = new List<(string, JalletixCustomVisualAuthoring)>(visuals.Length);
            foreach (var visual in visuals) ordered.Add((DeterministicObjectIdentity.RelativeComponentPath(visual, template), visual));
            // Ordinal comparison sorts by character code, so a path starting with "Z" comes before
            // one starting with "a". The result order is therefore fixed regardless of hierarchy
            // traversal order.
            ordered.Sort((left, right) => StringComparer.Ordinal.Compare(left.Item1, right.Item1));
            // The Presentation child is looked up once and shared by every visual's ownership
            // check.
            Transform presentation = visuals.Length == 0 ? null : RequirePresentationRoot(template, id); CustomVisualContract[] result = new CustomVisualContract[ordered.Count];
            // With a positive Cover Delay, every component under the visual is scanned: each
            // ParticleSystem must pass the transition check and any renderer other than a
            // ParticleSystemRenderer is rejected. The graph is captured with staging required, and
            // validation runs with argument set so failures surface as ArgumentException.
            for (int index = 0; index < result.Length; index++) { JalletixCustomVisualAuthoring Source = ordered[index].Item2; ValidateMetadata(definition, template, presentation, Source, id, true); if (Source.Transition.CoverDelaySeconds > 0f) { foreach (Component candidate in Source.GetComponentsInChildren<Component>(true)) { ParticleSystem particles = candidate as ParticleSystem; if (particles != null) { string failure = JalletixAuthoringValueContract.ParticleTransitionFailure(particles); if (failure != null) throw new ArgumentException(failure, "source"); } Renderer renderer = candidate as Renderer; if (renderer != null && !(renderer is ParticleSystemRenderer)) throw new ArgumentException("Cover Delay requires particle-only visual renderers.", "source"); } } result[index] = new CustomVisualContract(ComponentBinding<JalletixCustomVisualAuthoring>.Create(template, Source), ObjectBinding.Create(template, Source.gameObject), ParticleVisualGraph.Capture(Source.gameObject, template, Source, true)); }
            // Checks every unordered pair once, e.g. 4 visuals give 6 comparisons. Any nesting or
            // shared root between two visuals fails creation.
            for (int left = 0; left < result.Length; left++) for (int right = left + 1; right < result.Length; right++) if (TransformOwnership.Overlaps(result[left].Source.transform, result[right].Source.transform)) throw new ArgumentException("Biome '" + id + "' custom visual roots must be distinct and non-overlapping.", "definition");
            return result;
        }
        /// <summary>
        /// Binds the contract to a runtime copy of the template and refuses it unless its
        /// component, root and settings all still match the sealed values.
        /// </summary>
        internal ResolvedCustomVisual Resolve(Transform runtimeRoot, BiomeId id)
        {
            JalletixCustomVisualAuthoring Authoring = component.Resolve(runtimeRoot, id, "custom visual"); GameObject Root = root.Resolve(runtimeRoot, id, "custom visual root");
            // The component must still sit on the bound root object. Cover Delay uses
            // float.Equals, which compares exact values and, unlike !=, treats two NaN values as
            // equal.
            if (Authoring.gameObject != Root || Authoring.Space != space || Authoring.PositionOffset != positionOffset || Authoring.RepositionDistance != repositionDistance || !Authoring.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds)) throw new InvalidOperationException("Biome '" + id + "' changed a custom visual after sealing.");
            // The graph is resolved with staging required, as it was captured, and fails if counts
            // or fingerprint differ from the sealed graph.
            ResolvedParticleGraph Graph = graph.Resolve(Root, runtimeRoot, Authoring, true); return new ResolvedCustomVisual(Authoring, Root, Graph.AllParticles, Graph.RootParticles, space, positionOffset, repositionDistance);
        }
        /// <summary>
        /// Pre-sealing recheck against the template: bindings, Presentation ownership, overlaps,
        /// unchanged settings and an unchanged particle graph, in that order.
        /// </summary>
        internal void Validate(JalletixBiomeDefinition definition, Transform template, BiomeId id)
        {
            // RequirePresentationRoot still throws ArgumentException here; ValidateMetadata runs
            // with argument false, so its failures become InvalidOperationException.
            component.Validate(template, id, "custom visual"); root.Validate(template, id, "custom visual root"); Transform presentation = RequirePresentationRoot(template, id); ValidateMetadata(definition, template, presentation, component.Source, id, false); if (component.Source.Space != space || component.Source.PositionOffset != positionOffset || component.Source.RepositionDistance != repositionDistance || !component.Source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds)) throw new InvalidOperationException("Biome '" + id + "' changed a custom visual configuration before sealing."); graph.Validate(root.Source, template, component.Source, true);
        }
        /// <summary>
        /// The field order here fixes the manifest layout, with Cover Delay written last after the
        /// particle graph.
        /// </summary>
        internal void WriteManifest(BinaryWriter writer)
        {
            component.WriteManifest(writer); root.WriteManifest(writer); writer.Write((byte)space); ManifestEncoding.WriteVector(writer, positionOffset); ManifestEncoding.WriteScalar(writer, repositionDistance); graph.WriteManifest(writer); ManifestEncoding.WriteScalar(writer, CoverDelaySeconds);
        }
        /// <summary>
        /// Finds the single direct child of the template named exactly "Presentation";
        /// grandchildren with that name are ignored.
        /// </summary>
        private static Transform RequirePresentationRoot(Transform template, BiomeId id)
        {
            // A second direct child with the same name fails immediately with the same message as
            // a missing one.
            Transform match = null; for (int index = 0; index < template.childCount; index++) { Transform child = template.GetChild(index); if (string.Equals(child.name, "Presentation", StringComparison.Ordinal)) { if (match) throw new ArgumentException("Biome '" + id + "' custom visuals require one direct Presentation subtree.", "template"); match = child; } }
            if (!match) throw new ArgumentException("Biome '" + id + "' custom visuals require one direct Presentation subtree.", "template"); return match;
        }
        /// <summary>
        /// Shared rule check for creation and validation. The argument flag only picks the
        /// exception type through Invalid.
        /// </summary>
        private static void ValidateMetadata(JalletixBiomeDefinition definition, Transform template, Transform presentation, JalletixCustomVisualAuthoring source, BiomeId id, bool argument)
        {
            // The visual must be a strict descendant of Presentation, not Presentation itself, and
            // carry exactly one authoring component. Offset components and the reposition distance
            // must be manifest-encodable, and the distance must be zero or more.
            if (!source || source.gameObject == presentation.gameObject || !source.transform.IsChildOf(presentation) || source.GetComponents<JalletixCustomVisualAuthoring>().Length != 1) throw Invalid(id, "has invalid Presentation ownership", argument); if (!Enum.IsDefined(typeof(JalletixCustomVisualSpace), source.Space) || !ManifestEncoding.CanEncode(source.PositionOffset.x) || !ManifestEncoding.CanEncode(source.PositionOffset.y) || !ManifestEncoding.CanEncode(source.PositionOffset.z) || !ManifestEncoding.CanEncode(source.RepositionDistance) || source.RepositionDistance < 0f || JalletixAuthoringValueContract.TransitionFailure(source.Transition.CoverDelaySeconds) != null) throw Invalid(id, "has invalid tracking configuration", argument);
            // Definition-level roots come from the biome definition's lists, while effect zones,
            // resolvers, spawners, variations, props, campfires, statues and markers are found by
            // scanning the template including inactive objects. Variation entries that are null or
            // lack a root are skipped.
            if (TransformOwnership.HasPropSpawnerInPath(template, source.transform)) throw Invalid(id, "entered a PropSpawner hierarchy", argument); RejectOverlap(source.transform, definition.Anchors.FloorRoot.transform, id, "floor root", argument); RejectOverlap(source.transform, definition.Anchors.CampfireRoot.transform, id, "campfire root", argument); foreach (JalletixEffectAuthoring Effect in definition.EffectDefinitions) RejectOverlap(source.transform, Effect.Root.transform, id, "effect root", argument); foreach (JalletixVisualAuthoring Visual in definition.Visuals) RejectOverlap(source.transform, Visual.Root.transform, id, "renderer-gate root", argument); foreach (JalletixLuggageAuthoring Luggage in definition.LuggageDefinitions) RejectOverlap(source.transform, Luggage.transform, id, "luggage root", argument); foreach (JalletixSoundEmitterAuthoring Emitter in definition.SoundEmitters) RejectOverlap(source.transform, Emitter.Root.transform, id, "sound-emitter root", argument); foreach (JalletixEffectZoneAuthoring Zone in template.GetComponentsInChildren<JalletixEffectZoneAuthoring>(true)) RejectOverlap(source.transform, Zone.Root.transform, id, "effect-zone root", argument); foreach (JALLETIXNativeResolver Resolver in template.GetComponentsInChildren<JALLETIXNativeResolver>(true)) RejectOverlap(source.transform, Resolver.Root.transform, id, "gameplay-resolver root", argument); foreach (JalletixItemSpawnerAuthoring ItemSpawner in template.GetComponentsInChildren<JalletixItemSpawnerAuthoring>(true)) RejectOverlap(source.transform, ItemSpawner.Root.transform, id, "item-spawner root", argument); foreach (JalletixVariationAuthoring Variation in template.GetComponentsInChildren<JalletixVariationAuthoring>(true)) foreach (JalletixVariationEntry Item in Variation.Entries) if (Item != null && Item.Root) RejectOverlap(source.transform, Item.Root.transform, id, "variation root", argument); foreach (JalletixPropZoneAuthoring Zone in template.GetComponentsInChildren<JalletixPropZoneAuthoring>(true)) RejectOverlap(source.transform, Zone.Root.transform, id, "prop-zone root", argument); foreach (JalletixChildPropAuthoring Child in template.GetComponentsInChildren<JalletixChildPropAuthoring>(true)) RejectOverlap(source.transform, Child.Root.transform, id, "child-prop root", argument); foreach (JalletixCampfireAuthoring Campfire in template.GetComponentsInChildren<JalletixCampfireAuthoring>(true)) RejectOverlap(source.transform, Campfire.Root.transform, id, "campfire authoring root", argument); foreach (JalletixStatueAuthoring Statue in template.GetComponentsInChildren<JalletixStatueAuthoring>(true)) RejectOverlap(source.transform, Statue.transform, id, "statue authoring root", argument); foreach (JALLETIXHookedProp HookedProp in template.GetComponentsInChildren<JALLETIXHookedProp>(true)) RejectOverlap(source.transform, HookedProp.transform, id, "hooked-prop root", argument); foreach (JALLETIXNoPropSpawn Boundary in template.GetComponentsInChildren<JALLETIXNoPropSpawn>(true)) RejectOverlap(source.transform, Boundary.transform, id, "no-prop-spawn root", argument); foreach (JALLETIXFinalGeneration FinalGeneration in template.GetComponentsInChildren<JALLETIXFinalGeneration>(true)) RejectOverlap(source.transform, FinalGeneration.transform, id, "final-generation root", argument); foreach (JALLETIXForceSpawner ForceSpawner in template.GetComponentsInChildren<JALLETIXForceSpawner>(true)) RejectOverlap(source.transform, ForceSpawner.transform, id, "force-spawner root", argument);
        }
        /// <summary>
        /// A missing or destroyed other transform is skipped rather than treated as an overlap.
        /// </summary>
        private static void RejectOverlap(Transform root, Transform other, BiomeId id, string role, bool argument)
        {
            if (other && TransformOwnership.Overlaps(root, other)) throw Invalid(id, "overlaps a " + role, argument);
        }
        /// <summary>
        /// The message is built the same way for both phases. Creation reports it against the
        /// "definition" parameter, and validation reports it as invalid state.
        /// </summary>
        private static Exception Invalid(BiomeId id, string reason, bool argument)
        {
            string message = "Biome '" + id + "' custom visual " + reason + "."; return argument ? (Exception)new ArgumentException(message, "definition") : new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Optional contract for a single native visual resolver on the template root, holding its
    /// preset, particle suppression, colour overrides and Cover Delay as captured at creation.
    /// </summary>
    internal sealed class NativeVisualContract
    {
        private readonly ComponentBinding<JALLETIXNativeVisualResolver> component;
        private readonly JalletixNativeVisualPreset preset;
        /// <summary>
        /// Copied at creation; ValidateAppearance skips the Cover Delay particle checks when this
        /// is set.
        /// </summary>
        private readonly bool SuppressNativeParticlesValue;
        /// <summary>
        /// Colour settings copied at creation; both Inherit values make ApplyAppearance do nothing.
        /// </summary>
        private readonly JalletixEffectParticleColorMode ParticleColorMode; private readonly Color ParticleColor; private readonly JalletixEffectMaterialColorChannel MaterialColorChannel; private readonly Color MaterialColor;
        private readonly float CoverDelaySeconds;
        private NativeVisualContract(ComponentBinding<JALLETIXNativeVisualResolver> component)
        {
            this.component = component; preset = component.Source.Preset;
            SuppressNativeParticlesValue = component.Source.SuppressNativeParticles;
            ParticleColorMode = component.Source.ParticleColorMode; ParticleColor = component.Source.ParticleColor;
            MaterialColorChannel = component.Source.MaterialColorChannel; MaterialColor = component.Source.MaterialColor;
            CoverDelaySeconds = component.Source.Transition.CoverDelaySeconds;
        }
        internal JalletixNativeVisualPreset Preset { get { return preset; } }
        internal bool SuppressNativeParticles { get { return SuppressNativeParticlesValue; } }
        /// <summary>
        /// Exposes the sealed Cover Delay under the name TransitionSeconds.
        /// </summary>
        internal float TransitionSeconds { get { return CoverDelaySeconds; } }
        /// <summary>
        /// Returns null when the template has no native visual resolver at all; otherwise exactly
        /// one must exist.
        /// </summary>
        internal static NativeVisualContract CreateOptional(Transform template, AuthoringCandidateGraph candidates, BiomeId id)
        {
            // As with custom visuals, a resolver anywhere under a generated candidate fails
            // creation.
            foreach (GameObject candidate in candidates.Ordered) if (candidate.GetComponentsInChildren<JALLETIXNativeVisualResolver>(true).Length != 0) throw new ArgumentException("Biome '" + id + "' places a native visual resolver inside a generated candidate.", "template");
            JALLETIXNativeVisualResolver[] resolvers = template.GetComponentsInChildren<JALLETIXNativeVisualResolver>(true);
            if (resolvers.Length == 0) return null;
            // The single resolver found anywhere in the template must be on the template's own
            // GameObject, and that GameObject must carry only one.
            if (resolvers.Length != 1 || resolvers[0].gameObject != template.gameObject || template.GetComponents<JALLETIXNativeVisualResolver>().Length != 1) throw new ArgumentException("Biome '" + id + "' must place at most one native visual resolver directly on its root.", "template");
            // Preset and Cover Delay are checked first, then the appearance values, before the
            // settings are copied by the constructor.
            ValidatePreset(resolvers[0], id, true); JalletixEffectAppearanceValueContract.ValidateNativeVisual(resolvers[0]); return new NativeVisualContract(ComponentBinding<JALLETIXNativeVisualResolver>.Create(template, resolvers[0]));
        }
        internal void Validate(Transform template, BiomeId id)
        {
            // Ownership is rechecked in full, since a second resolver added anywhere in the
            // template would change the count. Colours compare with Equals, so any component
            // change counts as a modification.
            component.Validate(template, id, "native visual resolver"); if (component.Source.gameObject != template.gameObject || template.GetComponentsInChildren<JALLETIXNativeVisualResolver>(true).Length != 1 || template.GetComponents<JALLETIXNativeVisualResolver>().Length != 1) throw new InvalidOperationException("Biome '" + id + "' changed its native visual resolver ownership before sealing."); ValidatePreset(component.Source, id, false); if (component.Source.Preset != preset || component.Source.SuppressNativeParticles != SuppressNativeParticlesValue || component.Source.ParticleColorMode != ParticleColorMode || !component.Source.ParticleColor.Equals(ParticleColor) || component.Source.MaterialColorChannel != MaterialColorChannel || !component.Source.MaterialColor.Equals(MaterialColor) || !component.Source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds)) throw new InvalidOperationException("Biome '" + id + "' changed its native visual resolver before sealing.");
        }
        /// <summary>
        /// The field order fixes the manifest layout; enums are written as single bytes and Cover
        /// Delay comes last.
        /// </summary>
        internal void WriteManifest(BinaryWriter writer) { component.WriteManifest(writer); writer.Write((byte)preset); writer.Write(SuppressNativeParticlesValue); writer.Write((byte)ParticleColorMode); ManifestEncoding.WriteColor(writer, ParticleColor); writer.Write((byte)MaterialColorChannel); ManifestEncoding.WriteColor(writer, MaterialColor); ManifestEncoding.WriteScalar(writer, CoverDelaySeconds); }
        /// <summary>
        /// Any colour override needs at least one captured ambient particle source. If Cover Delay
        /// is positive and native particles are kept, every particle system must pass the
        /// transition check and any non-particle renderer is rejected. A material channel other
        /// than Inherit needs a renderer on every system. The renderer check is given material slot
        /// 0, so only the material channel is tested there.
        /// </summary>
        internal void ValidateAppearance(NativeVisualSource Source) { if (ParticleColorMode != JalletixEffectParticleColorMode.Inherit || MaterialColorChannel != JalletixEffectMaterialColorChannel.Inherit) if (Source.Particles.Count == 0) throw new InvalidOperationException("The selected native environment has no captured ambient particle graph."); if (CoverDelaySeconds > 0f && !SuppressNativeParticlesValue) foreach (NativeTrackedParticleSource Particle in Source.Particles) foreach (Component candidate in Particle.Fx.GetComponentsInChildren<Component>(true)) { ParticleSystem particles = candidate as ParticleSystem; if (particles != null) { string failure = JalletixAuthoringValueContract.ParticleTransitionFailure(particles); if (failure != null) throw new ArgumentException(failure, "source"); } Renderer renderer = candidate as Renderer; if (renderer != null && !(renderer is ParticleSystemRenderer)) throw new ArgumentException("Cover Delay requires particle-only native visual renderers.", "source"); } if (MaterialColorChannel == JalletixEffectMaterialColorChannel.Inherit) return; foreach (NativeTrackedParticleSource Particle in Source.Particles) foreach (ParticleSystem System in Particle.Fx.GetComponentsInChildren<ParticleSystem>(true)) { ParticleSystemRenderer Renderer = System.GetComponent<ParticleSystemRenderer>(); if (!Renderer) throw new InvalidOperationException("Native ambient particle appearance requires a particle renderer on every system."); JalletixEffectAppearanceValueContract.ValidateRenderer(Renderer, 0, MaterialColorChannel); } }
        /// <summary>
        /// Start colour is overwritten only in Override mode. For a material channel, the slot-0
        /// property block is read, falling back to the renderer-wide block when slot 0 is empty, so
        /// existing values carry over. The colour is then set and written back to slot 0 only. The
        /// MainModule is a handle, so assigning startColor on the local copy changes the system.
        /// </summary>
        internal void ApplyAppearance(ResolvedParticleGraph Graph) { if (ParticleColorMode == JalletixEffectParticleColorMode.Inherit && MaterialColorChannel == JalletixEffectMaterialColorChannel.Inherit) return; foreach (ParticleSystem System in Graph.AllParticles) { if (ParticleColorMode == JalletixEffectParticleColorMode.Override) { ParticleSystem.MainModule Main = System.main; Main.startColor = ParticleColor; } if (MaterialColorChannel == JalletixEffectMaterialColorChannel.Inherit) continue; ParticleSystemRenderer Renderer = System.GetComponent<ParticleSystemRenderer>(); MaterialPropertyBlock Block = new MaterialPropertyBlock(); Renderer.GetPropertyBlock(Block, 0); if (Block.isEmpty) Renderer.GetPropertyBlock(Block); Block.SetColor(JalletixEffectAppearanceValueContract.MaterialProperty(MaterialColorChannel), MaterialColor); Renderer.SetPropertyBlock(Block, 0); } }
        /// <summary>
        /// Cover Delay is checked first and throws ArgumentException in both phases. The preset
        /// must be a defined value other than None; otherwise the flag chooses the creation or
        /// pre-sealing exception.
        /// </summary>
        private static void ValidatePreset(JALLETIXNativeVisualResolver source, BiomeId id, bool argument) { if (JalletixAuthoringValueContract.TransitionFailure(source.Transition.CoverDelaySeconds) != null) throw new ArgumentException("The native visual resolver has an invalid Cover Delay.", "source"); if (source && source.Preset != JalletixNativeVisualPreset.None && Enum.IsDefined(typeof(JalletixNativeVisualPreset), source.Preset)) return; if (argument) throw new ArgumentException("Biome '" + id + "' native visual resolver must select one supported non-None preset.", "template"); throw new InvalidOperationException("Biome '" + id + "' changed its native visual preset before sealing."); }
    }

    /// <summary>
    /// Immutable result of CustomVisualContract.Resolve: the clone's authoring, root and particle
    /// lists, with the sealed tracking settings rather than values reread from the clone.
    /// </summary>
    internal sealed class ResolvedCustomVisual
    {
        internal ResolvedCustomVisual(JalletixCustomVisualAuthoring authoring, GameObject root, IReadOnlyList<ParticleSystem> allParticles, IReadOnlyList<ParticleSystem> rootParticles, JalletixCustomVisualSpace space, Vector3 positionOffset, float repositionDistance) { Authoring = authoring; Root = root; AllParticles = allParticles; RootParticles = rootParticles; Space = space; PositionOffset = positionOffset; RepositionDistance = repositionDistance; }
        internal JalletixCustomVisualAuthoring Authoring { get; } internal GameObject Root { get; } internal IReadOnlyList<ParticleSystem> AllParticles { get; } internal IReadOnlyList<ParticleSystem> RootParticles { get; } internal JalletixCustomVisualSpace Space { get; } internal Vector3 PositionOffset { get; } internal float RepositionDistance { get; }
    }

    /// <summary>
    /// Sealed summary of a particle hierarchy: total and root particle counts, a fingerprint, and
    /// whether staging was required at capture. Validate and Resolve recapture and compare against
    /// all four.
    /// </summary>
    internal sealed class ParticleVisualGraph
    {
        /// <summary>
        /// Staged records the RequireStaged flag passed to Capture, which later calls must repeat
        /// exactly.
        /// </summary>
        private readonly byte[] Fingerprint; private readonly int ParticleCount; private readonly int RootCount; private readonly bool Staged;
        private ParticleVisualGraph(byte[] Fingerprint, int ParticleCount, int RootCount, bool Staged)
        {
            this.Fingerprint = Fingerprint; this.ParticleCount = ParticleCount; this.RootCount = RootCount; this.Staged = Staged;
        }
        /// <summary>
        /// Only the fingerprint and counts are kept; the captured particle lists themselves are
        /// dropped.
        /// </summary>
        internal static ParticleVisualGraph Capture(GameObject Root, Transform IdentityRoot, JalletixCustomVisualAuthoring Authoring = null, bool RequireStaged = false) { ResolvedParticleGraph Graph = ParticleVisualGraphCapture.Capture(Root, IdentityRoot, Authoring, RequireStaged); return new ParticleVisualGraph(Graph.Fingerprint, Graph.AllParticles.Count, Graph.RootParticles.Count, RequireStaged); }
        /// <summary>
        /// A different staging requirement fails before any recapture. Counts are compared before
        /// the fingerprint.
        /// </summary>
        internal void Validate(GameObject Root, Transform IdentityRoot, JalletixCustomVisualAuthoring Authoring, bool RequireStaged) { if (RequireStaged != Staged) throw new InvalidOperationException("A particle visual graph changed its staged-state contract."); ResolvedParticleGraph Graph = ParticleVisualGraphCapture.Capture(Root, IdentityRoot, Authoring, RequireStaged); if (Graph.AllParticles.Count != ParticleCount || Graph.RootParticles.Count != RootCount || !DeterministicObjectIdentity.SameHash(Graph.Fingerprint, Fingerprint)) throw new InvalidOperationException("A particle visual graph changed after compatibility sealing."); }
        /// <summary>
        /// Runs against a clone and returns the recaptured graph once it matches the sealed counts
        /// and fingerprint. Native graphs pass no authoring and are not staged.
        /// </summary>
        internal ResolvedParticleGraph Resolve(GameObject Root, Transform IdentityRoot, JalletixCustomVisualAuthoring Authoring, bool RequireStaged = false) { ResolvedParticleGraph Graph = ParticleVisualGraphCapture.Capture(Root, IdentityRoot, Authoring, RequireStaged); if (Graph.AllParticles.Count != ParticleCount || Graph.RootParticles.Count != RootCount || !DeterministicObjectIdentity.SameHash(Graph.Fingerprint, Fingerprint)) throw new InvalidOperationException("A cloned particle visual graph does not match its sealed source."); return Graph; }
        /// <summary>
        /// The fingerprint is written with a length prefix, so a reader can take the following
        /// bytes as the hash.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer) { Writer.Write(Staged); Writer.Write(ParticleCount); Writer.Write(RootCount); Writer.Write(Fingerprint.Length); Writer.Write(Fingerprint); }
    }

    /// <summary>
    /// Holds the particle lists from one capture plus its fingerprint.
    /// </summary>
    internal sealed class ResolvedParticleGraph
    {
        /// <summary>
        /// Array.AsReadOnly wraps the given arrays without copying them, so later writes to those
        /// arrays show through. The fingerprint array is exposed as is.
        /// </summary>
        internal ResolvedParticleGraph(ParticleSystem[] AllParticles, ParticleSystem[] RootParticles, byte[] Fingerprint) { this.AllParticles = Array.AsReadOnly(AllParticles); this.RootParticles = Array.AsReadOnly(RootParticles); this.Fingerprint = Fingerprint; }
        internal IReadOnlyList<ParticleSystem> AllParticles { get; } internal IReadOnlyList<ParticleSystem> RootParticles { get; } internal byte[] Fingerprint { get; }
    }
}
