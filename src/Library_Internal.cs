/*
 * Builds and rechecks sealed contracts for campfire and child-prop authoring inside a biome
 * template, so that later stages can find the same staged objects again. The campfire contract
 * captures at most one stable campfire from the template and one entry per generated candidate in
 * the graph's order. It then checks, before sealing, that nothing was added, removed or reordered.
 * Each entry turns its references into bindings that can be validated, resolved against a live
 * root, and written to a binary manifest. The child-prop contract delegates to per-prop contracts
 * and requires each spawned child-prop authoring at runtime to match exactly one sealed contract.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Holds the optional stable campfire entry and the ordered generated entries. CreateOptional
    /// captures them, Validate rechecks them against the live hierarchy before sealing, and
    /// WriteManifest serializes them in that same shape.
    /// </summary>
    internal sealed class CampfireAuthoringContract
    {
        /// <summary>
        /// A staged Campfire must carry exactly these morale values, compared with float Equals in
        /// Matches, so 12, 0.25 and 0 pass but 12.0001 is rejected.
        /// </summary>
        private const float MoraleBoostRadius = 12f, MoraleBoostBaseline = .25f, MoraleBoostPerAdditionalScout = 0f;
        /// <summary>
        /// Null when the template has no JalletixCampfireAuthoring of its own.
        /// </summary>
        private readonly Entry stable;
        /// <summary>
        /// Kept in graph.Ordered order; Validate compares live sources index by index against this
        /// array.
        /// </summary>
        private readonly Entry[] candidates;
        private CampfireAuthoringContract(Entry stable, Entry[] candidates) { this.stable = stable; this.candidates = candidates; }
        /// <summary>
        /// Returns null when there is neither a stable campfire nor any generated one, so callers
        /// can skip campfire handling entirely.
        /// </summary>
        internal static CampfireAuthoringContract CreateOptional(
            Transform template, Transform featureRoot, BiomeId id, AuthoringCandidateGraph graph)
        {
            // The search includes inactive children, so a disabled subtree still counts towards
            // the one-stable limit.
            var stableSources = template.GetComponentsInChildren<JalletixCampfireAuthoring>(true);
            if (stableSources.Length > 1) throw new ArgumentException(
                $"Biome '{id}' contains more than one stable JalletixCampfireAuthoring.", nameof(template));
            // The stable entry binds against the template but takes featureRoot as its mode owner,
            // which must hold exactly one Campfire.
            var stable = stableSources.Length == 0 ? null : Entry.Create(
                template, featureRoot, stableSources[0], false, id);
            var generated = new List<Entry>();
            foreach (var candidate in graph.Ordered)
            {
                var sources = candidate.GetComponentsInChildren<JalletixCampfireAuthoring>(true);
                // Candidates with no campfire authoring are skipped, so only campfire-bearing
                // candidates get entries.
                if (sources.Length == 0) continue;
                // A candidate with two components, or with one destroyed component, throws instead
                // of being partly captured.
                if (sources.Length != 1 || !sources[0]) throw new ArgumentException(
                    $"Biome '{id}' campfire candidate '{candidate.name}' must contain exactly one valid JalletixCampfireAuthoring.",
                    nameof(template));
                // A generated entry uses the candidate as both binding root and mode owner, so its
                // one-Campfire rule applies only within that candidate.
                generated.Add(Entry.Create(
                    candidate.transform, candidate.transform, sources[0], true, id));
            }
            return stable == null && generated.Count == 0 ? null : new CampfireAuthoringContract(
                stable, generated.ToArray());
        }
        /// <summary>
        /// Only the stable entry is resolved here; generated entries are resolved only through
        /// Validate.
        /// </summary>
        internal void Resolve(Transform template, BiomeId id) => stable?.Resolve(template, id);
        /// <summary>
        /// Must run against the same template and graph given to CreateOptional, because it
        /// compares object references captured at that time.
        /// </summary>
        internal void Validate(Transform template, Transform featureRoot, BiomeId id, AuthoringCandidateGraph Graph)
        {
            var stableSources = template.GetComponentsInChildren<JalletixCampfireAuthoring>(true);
            // With no stable entry, any stable authoring that appeared since capture fails. With
            // one, there must still be exactly one, and it must be the same object.
            if (stable == null ? stableSources.Length != 0
                : stableSources.Length != 1 || !ReferenceEquals(stableSources[0], stable.Source))
                throw new InvalidOperationException(
                    $"Biome '{id}' changed its stable model-first campfire authoring before sealing.");
            stable?.Validate(template, featureRoot, id);
            // Collects every non-null source across all candidates, including extra ones, so an
            // added component shows up as a count mismatch rather than being ignored.
            var live = new List<(GameObject Owner, JalletixCampfireAuthoring Source)>();
            foreach (var candidate in Graph.Ordered) foreach (var source in candidate
                .GetComponentsInChildren<JalletixCampfireAuthoring>(true)) if (source) live.Add((candidate, source));
            if (live.Count != candidates.Length) throw new InvalidOperationException(
                $"Biome '{id}' changed its generated campfire candidate count before sealing.");
            for (var index = 0; index < candidates.Length; index++)
            {
                // A pairwise reference check by index, so swapping two candidates in the graph
                // fails even though the count still matches.
                if (!ReferenceEquals(live[index].Owner, candidates[index].Owner)
                    || !ReferenceEquals(live[index].Source, candidates[index].Source))
                    throw new InvalidOperationException(
                        $"Biome '{id}' changed its generated campfire candidate order before sealing.");
                candidates[index].Validate(live[index].Owner.transform, live[index].Owner.transform, id);
            }
        }
        /// <summary>
        /// Layout: a bool for whether a stable entry exists, that entry when it does, then an int
        /// count followed by each generated entry in order. A reader must consume the fields in
        /// this same order.
        /// </summary>
        internal void WriteManifest(BinaryWriter writer)
        {
            writer.Write(stable != null);
            stable?.WriteManifest(writer);
            writer.Write(candidates.Length);
            foreach (var candidate in candidates) candidate.WriteManifest(writer);
        }
        /// <summary>
        /// True only when at least one enabled Renderer under root also passes ActiveBelow up to
        /// root; an inactive intermediate object excludes the renderers beneath it.
        /// </summary>
        private static bool HasRenderer(GameObject root)
        {
            foreach (var Renderer in root.GetComponentsInChildren<Renderer>(true))
                if (Renderer && Renderer.enabled && FinalForceAuthoringContract.ActiveBelow(
                    Renderer.transform, root.transform, null)) return true;
            return false;
        }
        /// <summary>
        /// Same scan as HasRenderer, but trigger colliders are skipped, so a model with only
        /// triggers fails.
        /// </summary>
        private static bool HasNonTriggerCollider(GameObject Root)
        {
            foreach (var Collider in Root.GetComponentsInChildren<Collider>(true)) if (Collider && Collider.enabled
                && !Collider.isTrigger && FinalForceAuthoringContract.ActiveBelow(Collider.transform, Root.transform, null)) return true;
            return false;
        }
        /// <summary>
        /// Adds a staged-only demand on top of ValidParticleConfiguration: the system must be
        /// stopped and hold zero particles. Runtime Resolve uses only the configuration check,
        /// because particles may be playing there.
        /// </summary>
        private static bool ExactParticleState(ParticleSystem Value, bool Active, bool PlayOnAwake)
        {
            return ValidParticleConfiguration(Value, Active, PlayOnAwake)
                && Value.isStopped && Value.particleCount == 0;
        }
        private static bool ValidParticleConfiguration(ParticleSystem Value, bool Active, bool PlayOnAwake)
        {
            return Value && Value.gameObject.activeSelf == Active && Value.main.playOnAwake == PlayOnAwake;
        }
        /// <summary>
        /// A missing loop source is accepted. An assigned one must also be idle at sample 0, which
        /// holds only for staged content.
        /// </summary>
        private static bool ValidSourceLoop(Transform Root, AudioSource Value)
        {
            return !Value || ValidLoopConfiguration(Root, Value) && !Value.isPlaying && Value.timeSamples == 0;
        }
        /// <summary>
        /// An assigned loop must sit under Root, be active and enabled, have a clip, loop, play on
        /// awake and have volume exactly 0. Null passes, because &amp;&amp; binds before ||.
        /// </summary>
        private static bool ValidLoopConfiguration(Transform Root, AudioSource Value)
        {
            return !Value || TransformOwnership.Contains(Root, Value.transform)
                && FinalForceAuthoringContract.ActiveBelow(Value.transform, Root, null)
                && Value.enabled && Value.clip && Value.loop && Value.playOnAwake && Value.volume.Equals(0f);
        }
        /// <summary>
        /// One campfire's captured references, each stored as a binding relative to the binding
        /// root, so they can be checked and resolved again later.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Generated entries must keep their binding root's GameObject active, both at capture
            /// and at validation.
            /// </summary>
            private readonly bool generated;
            private readonly ComponentBinding<JalletixCampfireAuthoring> component;
            private readonly ComponentBinding<global::Campfire> campfire; private readonly ComponentBinding<PhotonView> view;
            private readonly ObjectBinding root, modelRoot;
            private readonly ComponentBinding<ParticleSystem> fireParticles, smokeParticlesOff, smokeParticlesLit;
            private readonly TransformBinding logRoot; private readonly ObjectBinding enableWhenLit, disableWhenLit;
            private readonly ComponentBinding<AudioSource> loop;
            private Entry(bool generated, GameObject owner, ComponentBinding<JalletixCampfireAuthoring> component,
                ComponentBinding<global::Campfire> campfire, ComponentBinding<PhotonView> view,
                ObjectBinding root, ObjectBinding modelRoot,
                ComponentBinding<ParticleSystem> fireParticles, ComponentBinding<ParticleSystem> smokeParticlesOff,
                ComponentBinding<ParticleSystem> smokeParticlesLit, TransformBinding logRoot,
                ObjectBinding enableWhenLit, ObjectBinding disableWhenLit, ComponentBinding<AudioSource> loop)
            {
                this.generated = generated; Owner = owner; this.component = component; this.campfire = campfire; this.view = view;
                this.root = root; this.modelRoot = modelRoot; this.fireParticles = fireParticles;
                this.smokeParticlesOff = smokeParticlesOff; this.smokeParticlesLit = smokeParticlesLit;
                this.logRoot = logRoot; this.enableWhenLit = enableWhenLit; this.disableWhenLit = disableWhenLit; this.loop = loop;
            }
            internal GameObject Owner { get; }
            internal JalletixCampfireAuthoring Source => component.Source;
            /// <summary>
            /// Throws ArgumentException on the first broken rule, so a returned Entry always meets
            /// every staged check below.
            /// </summary>
            internal static Entry Create(Transform bindingRoot, Transform modeOwner,
                JalletixCampfireAuthoring source, bool generated, BiomeId id)
            {
                if (!source || !source.enabled || !bindingRoot || !modeOwner) throw new ArgumentException(
                    $"Biome '{id}' model-first campfire authoring is missing or disabled.", nameof(source));
                var campfireRoot = source.Root;
                var particleSystems = new[] { source.FireParticles, source.SmokeParticlesOff, source.SmokeParticlesLit };
                // The authoring must sit on the campfire root itself and be its only one there.
                // The root must be discoverable under modeOwner with no prop spawner on the path.
                // The log root must be strictly inside the campfire root, and the model root
                // strictly inside the log root. The model needs an active renderer and a solid
                // collider.
                if (!campfireRoot || source.gameObject != campfireRoot || source.GetComponents<JalletixCampfireAuthoring>().Length != 1
                    || !TransformOwnership.Contains(modeOwner, campfireRoot.transform)
                    || !TransformOwnership.DiscoverableWhenActivated(modeOwner, campfireRoot.transform)
                    || TransformOwnership.HasPropSpawnerInPath(modeOwner, campfireRoot.transform)
                    || (generated && !bindingRoot.gameObject.activeSelf) || !source.ModelRoot
                    || source.ModelRoot == campfireRoot || !TransformOwnership.Contains(
                        campfireRoot.transform, source.ModelRoot.transform)
                    || !FinalForceAuthoringContract.ActiveBelow(source.ModelRoot.transform, campfireRoot.transform, null)
                    || !HasRenderer(source.ModelRoot) || !HasNonTriggerCollider(source.ModelRoot)
                    || !source.LogRoot || source.LogRoot == campfireRoot.transform
                    || source.ModelRoot.transform == source.LogRoot
                    || !TransformOwnership.Contains(campfireRoot.transform, source.LogRoot)
                    || !TransformOwnership.Contains(source.LogRoot, source.ModelRoot.transform)
                    || !FinalForceAuthoringContract.ActiveBelow(source.LogRoot, campfireRoot.transform, null))
                    throw new ArgumentException(
                        $"Biome '{id}' model-first campfire root or presentation is invalid.", nameof(source));
                // The HashSet catches the same ParticleSystem being assigned to two of the three
                // slots, because the second Add returns false.
                var particlesOwned = new HashSet<ParticleSystem>();
                foreach (var Particle in particleSystems) if (!Particle
                    || !particlesOwned.Add(Particle) || !TransformOwnership.Contains(campfireRoot.transform, Particle.transform))
                    throw new ArgumentException(
                        $"Biome '{id}' model-first campfire has a missing, duplicate, or unowned particle system.",
                        nameof(source));
                // Expected staged modes: fire inactive and playing on awake, unlit smoke active
                // and playing on awake, lit smoke active and not playing on awake, and all three
                // stopped and empty.
                if (!ExactParticleState(source.FireParticles, false, true)
                    || !ExactParticleState(source.SmokeParticlesOff, true, true)
                    || !ExactParticleState(source.SmokeParticlesLit, true, false)) throw new ArgumentException(
                    $"Biome '{id}' model-first campfire particle state is invalid.", nameof(source));
                var campfires = campfireRoot.GetComponents<global::Campfire>();
                var views = campfireRoot.GetComponents<PhotonView>();
                // ViewID 0 means the PhotonView has no assigned network id yet. The whole
                // modeOwner subtree must hold exactly one Campfire, which is the one on the
                // campfire root.
                if (modeOwner.GetComponentsInChildren<global::Campfire>(true).Length != 1
                    || campfires.Length != 1 || !campfires[0] || !campfires[0].enabled
                    || views.Length != 1 || !views[0] || !views[0].enabled
                    || views[0].ViewID != 0 || !Matches(source, campfires[0])
                    || campfires[0].fireStart == null || campfires[0].extinguish == null
                    || campfires[0].moraleBoost == null
                    || source.EnableWhenLit != source.FireParticles.gameObject
                    || source.DisableWhenLit != source.SmokeParticlesOff.gameObject
                    || !ValidSourceLoop(campfireRoot.transform, source.Loop))
                    throw new ArgumentException(
                        $"Biome '{id}' model-first campfire does not match its staged PEAK Campfire contract.",
                        nameof(source));
                // Each binding records its target relative to bindingRoot. The three optional
                // bindings stay null when their reference is unset, and WriteManifest marks that
                // null.
                return new Entry(generated, bindingRoot.gameObject,
                    ComponentBinding<JalletixCampfireAuthoring>.Create(bindingRoot, source),
                    ComponentBinding<global::Campfire>.Create(bindingRoot, campfires[0]),
                    ComponentBinding<PhotonView>.Create(bindingRoot, views[0]), ObjectBinding.Create(bindingRoot, campfireRoot),
                    ObjectBinding.Create(bindingRoot, source.ModelRoot),
                    ComponentBinding<ParticleSystem>.Create(bindingRoot, source.FireParticles),
                    ComponentBinding<ParticleSystem>.Create(bindingRoot, source.SmokeParticlesOff),
                    ComponentBinding<ParticleSystem>.Create(bindingRoot, source.SmokeParticlesLit),
                    TransformBinding.Create(bindingRoot, source.LogRoot),
                    source.EnableWhenLit ? ObjectBinding.Create(bindingRoot, source.EnableWhenLit) : null,
                    source.DisableWhenLit ? ObjectBinding.Create(bindingRoot, source.DisableWhenLit) : null,
                    source.Loop ? ComponentBinding<AudioSource>.Create(bindingRoot, source.Loop) : null);
            }
            /// <summary>
            /// Resolves every binding under a live root and checks that the authoring still points
            /// at exactly those objects. It relaxes only the playback-state checks and the ViewID
            /// check, which change once the campfire is live.
            /// </summary>
            internal void Resolve(Transform bindingRoot, BiomeId id)
            {
                var value = component.Resolve(bindingRoot, id, "campfire authoring");
                var liveRoot = root.Resolve(bindingRoot, id, "campfire root");
                var liveModelRoot = modelRoot.Resolve(bindingRoot, id, "campfire model root");
                var campfire = this.campfire.Resolve(bindingRoot, id, "PEAK Campfire");
                var view = this.view.Resolve(bindingRoot, id, "campfire PhotonView");
                var fireParticles = this.fireParticles.Resolve(bindingRoot, id, "campfire fire particles");
                var off = smokeParticlesOff.Resolve(bindingRoot, id, "campfire unlit smoke particles");
                var lit = smokeParticlesLit.Resolve(bindingRoot, id, "campfire lit smoke particles");
                var logs = logRoot.ResolveValidated(bindingRoot, id.Value, "campfire log root");
                var enabled = enableWhenLit?.Resolve(bindingRoot, id, "campfire lit object");
                var disabled = disableWhenLit?.Resolve(bindingRoot, id, "campfire unlit object");
                var looping = loop?.Resolve(bindingRoot, id, "campfire loop source");
                // Any mismatch between the authoring, the Campfire fields and the resolved
                // bindings counts as a changed contract. Comparing optional values with != treats
                // null on both sides as matching.
                if (value.Root != liveRoot || value.ModelRoot != liveModelRoot
                    || value.FireParticles != fireParticles
                    || value.SmokeParticlesOff != off || value.SmokeParticlesLit != lit
                    || value.LogRoot != logs || value.EnableWhenLit != enabled
                    || value.DisableWhenLit != disabled || value.Loop != looping
                    || campfire.gameObject != liveRoot || liveModelRoot.transform == logs
                    || !TransformOwnership.Contains(logs, liveModelRoot.transform)
                    || enabled != fireParticles.gameObject || disabled != off.gameObject
                    || !ValidParticleConfiguration(fireParticles, false, true)
                    || !ValidParticleConfiguration(off, true, true) || !ValidParticleConfiguration(lit, true, false)
                    || !ValidLoopConfiguration(liveRoot.transform, looping)
                    || !Matches(value, campfire) || campfire.fireStart == null || campfire.extinguish == null
                    || campfire.moraleBoost == null || view.gameObject != liveRoot || !view.enabled
                    || !HasRenderer(liveModelRoot) || !HasNonTriggerCollider(liveModelRoot))
                    throw new InvalidOperationException(
                        $"Biome '{id}' runtime model-first campfire changed its staged contract.");
            }
            /// <summary>
            /// Runs the binding checks first, then the mode rules, then the full Resolve, so one
            /// pass covers both the staged and the runtime consistency.
            /// </summary>
            internal void Validate(Transform bindingRoot, Transform modeOwner, BiomeId id)
            {
                component.Validate(bindingRoot, id, "campfire authoring");
                campfire.Validate(bindingRoot, id, "PEAK Campfire");
                view.Validate(bindingRoot, id, "campfire PhotonView");
                root.Validate(bindingRoot, id, "campfire root");
                modelRoot.Validate(bindingRoot, id, "campfire model root");
                fireParticles.Validate(bindingRoot, id, "campfire fire particles");
                smokeParticlesOff.Validate(bindingRoot, id, "campfire unlit smoke particles");
                smokeParticlesLit.Validate(bindingRoot, id, "campfire lit smoke particles");
                logRoot.Validate(bindingRoot, id.Value, "campfire log root");
                enableWhenLit?.Validate(bindingRoot, id, "campfire lit object");
                disableWhenLit?.Validate(bindingRoot, id, "campfire unlit object");
                loop?.Validate(bindingRoot, id, "campfire loop source");
                // Rechecks the capture-time mode: a generated root still active, one Campfire
                // under the mode owner, and a still-unassigned PhotonView.
                if ((generated && !bindingRoot.gameObject.activeSelf)
                    || modeOwner.GetComponentsInChildren<global::Campfire>(true).Length != 1
                    || view.Source.ViewID != 0)
                    throw new InvalidOperationException(
                        $"Biome '{id}' changed its staged model-first campfire mode before sealing.");
                Resolve(bindingRoot, id);
            }
            /// <summary>
            /// The field order is fixed, and each optional binding is preceded by a presence bool,
            /// so a reader can tell an absent binding from an empty one.
            /// </summary>
            internal void WriteManifest(BinaryWriter writer)
            {
                writer.Write(generated); component.WriteManifest(writer); campfire.WriteManifest(writer); view.WriteManifest(writer);
                root.WriteManifest(writer); modelRoot.WriteManifest(writer); fireParticles.WriteManifest(writer);
                smokeParticlesOff.WriteManifest(writer); smokeParticlesLit.WriteManifest(writer); logRoot.WriteManifest(writer);
                writer.Write(enableWhenLit != null); enableWhenLit?.WriteManifest(writer);
                writer.Write(disableWhenLit != null); disableWhenLit?.WriteManifest(writer);
                writer.Write(loop != null); loop?.WriteManifest(writer);
            }
            /// <summary>
            /// Matches each Campfire field against the authoring by reference and requires the
            /// morale values to equal the class constants exactly.
            /// </summary>
            private static bool Matches(JalletixCampfireAuthoring source, global::Campfire value)
            {
                return value.fireParticles == source.FireParticles
                    && value.smokeParticlesOff == source.SmokeParticlesOff
                    && value.smokeParticlesLit == source.SmokeParticlesLit
                    && value.logRoot == source.LogRoot
                    && value.enableWhenLit == source.EnableWhenLit
                    && value.disableWhenLit == source.DisableWhenLit
                    && value.loop == source.Loop
                    && value.moraleBoostRadius.Equals(MoraleBoostRadius)
                    && value.moraleBoostBaseline.Equals(MoraleBoostBaseline)
                    && value.moraleBoostPerAdditionalScout.Equals(MoraleBoostPerAdditionalScout);
            }
        }
    }

    /// <summary>
    /// Wraps the per-prop contracts returned by ChildPropContract.CreateAll and fans each check out
    /// to them.
    /// </summary>
    internal sealed class ChildPropAuthoringContract
    {
        private readonly ChildPropContract[] ChildProps;
        private ChildPropAuthoringContract(ChildPropContract[] ChildProps) { this.ChildProps = ChildProps; }
        internal static ChildPropAuthoringContract Create(Transform Template, Transform Floor, Transform Campfire,
            BiomeId Id, AuthoringCandidateGraph Graph)
        {
            return new ChildPropAuthoringContract(ChildPropContract.CreateAll(
                Template, Floor, Campfire, Id, Graph));
        }
        internal void Validate(Transform Template, Transform Floor, Transform Campfire, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            foreach (var Value in ChildProps) Value.Validate(Template, Floor, Campfire, Id, Graph);
        }
        /// <summary>
        /// Only non-generated contracts are checked against a stable root; generated ones are
        /// checked in ValidateGeneratedRuntime.
        /// </summary>
        internal void ValidateStableRuntime(Transform Root, BiomeId Id)
        {
            foreach (var Value in ChildProps)
                if (!Value.Generated) Value.ValidateStableRuntime(Root, Id);
        }
        /// <summary>
        /// Each child-prop authoring found under FeatureRoot with a prop spawner above it must
        /// match exactly one sealed contract. Zero matches and two or more matches both throw.
        /// </summary>
        internal void ValidateGeneratedRuntime(Transform FeatureRoot, BiomeId Id)
        {
            foreach (var Component in FeatureRoot.GetComponentsInChildren<JalletixChildPropAuthoring>(true))
            {
                // Authorings with no prop-spawner ancestor are skipped here.
                if (!Component || !NativePrefabContracts.HasPropSpawnerAncestor(FeatureRoot, Component.transform)) continue;
                var Matched = false;
                // Every contract is tried, not just the first match, so an authoring that fits two
                // contracts is caught.
                foreach (var Value in ChildProps) if (Value.TryValidateGenerated(Component, Id))
                {
                    if (Matched) throw new InvalidOperationException(
                        $"Biome '{Id}' generated child-prop authoring '{Component.name}' matches more than one sealed source contract.");
                    Matched = true;
                }
                if (!Matched) throw new InvalidOperationException(
                    $"Biome '{Id}' generated an unsealed child-prop authoring '{Component.name}'.");
            }
        }
        /// <summary>
        /// Writes the count and then each contract in array order; a reader must read them back in
        /// that order.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(ChildProps.Length);
            foreach (var Value in ChildProps) Value.WriteManifest(Writer);
        }
    }
}
