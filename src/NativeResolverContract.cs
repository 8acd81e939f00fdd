/*
 * Turns the native resolver components authored in a biome template into sealed contracts, then
 * rechecks them and resolves them later. CreateAll captures every resolver under the template in
 * ordinal path order and picks one variant per resolver: flow, water, weather or spore cloud, each
 * binding the translated child objects it expects. CreateGenerated does the same for the flow
 * resolvers inside generated candidates. After capture, Validate rechecks the template and
 * WriteManifest serializes the captured state. Resolve or ResolveFlow rebinds each contract
 * against a runtime copy and throws if anything changed since sealing. Capture paths raise
 * ArgumentException; later checks raise InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace JALLETIX.Library
{
    /// <summary>
    /// Holds one captured resolver: bindings to the resolver component and to its root object, plus
    /// the kind-specific alternative. Instances come only from Create, so every contract has passed
    /// ValidateSourceHeader and its variant's capture checks before it exists.
    /// </summary>
    sealed class NativeResolverContract
    {
        /// <summary>
        /// Names of the translated child objects that non-flow variants look for directly under a
        /// resolver root. ValidateReservedChildren requires the variant's own name exactly once and
        /// the other two names not at all, and a flow variant expects none of them.
        /// </summary>
        static readonly string[] ReservedChildNames = new[]
        {
            "__JALLETIX_WaterZone", "__JALLETIX_NativeWeather", "__JALLETIX_NativeSporeCloud"
        };

        /// <summary>
        /// Binding to the resolver component itself. It is created against the template and
        /// re-resolved against a runtime root by Resolve and ResolveFlow.
        /// </summary>
        readonly ComponentBinding<JALLETIXNativeResolver> Component;
        /// <summary>
        /// Binding to the resolver's Root object, which ValidateSourceHeader requires to be the
        /// resolver's own GameObject.
        /// </summary>
        readonly ObjectBinding Root;
        /// <summary>
        /// Kind-specific part chosen by ResolverAlternative.Capture. It also carries the header
        /// values snapshotted at capture time, which later comparisons check against.
        /// </summary>
        readonly ResolverAlternative Variant;

        NativeResolverContract(
            ComponentBinding<JALLETIXNativeResolver> Component,
            ObjectBinding Root,
            ResolverAlternative Variant)
        {
            this.Component = Component;
            this.Root = Root;
            this.Variant = Variant;
        }

        /// <summary>
        /// Taken from the variant: 0 for water, one bit per weather kind, the fixed value 32 for
        /// spore cloud, and the flow contract's own mask for flows.
        /// </summary>
        internal int NativeSourceMask => Variant.NativeSourceMask;
        internal bool IsFlow => Variant is FlowAlternative;
        /// <summary>
        /// Null for any non-flow variant, so callers should test IsFlow first or handle null.
        /// </summary>
        internal NativeFlowContract FlowSource =>
            (Variant as FlowAlternative)?.Contract;

        /// <summary>
        /// Captures every resolver under Template into an array ordered by relative component path,
        /// so the same template always yields the same order. It rejects unsupported resolvers
        /// inside generated candidates, more than one weather resolver, and any pair of resolver
        /// roots where one contains the other. A template with no resolvers gives an empty array.
        /// </summary>
        internal static NativeResolverContract[] CreateAll(
            Transform Template,
            BiomeId Id,
            AuthoringCandidateGraph Graph,
            IReadOnlyList<EffectAuthoringContract> Effects,
            Dictionary<JalletixFluidDefinition, FluidDefinitionContract> Definitions,
            IReadOnlyDictionary<JALLETIXNativeResolver, SurfaceTextureAuthoringContract> SurfaceTextures)
        {
            // Generated candidates may only hold Source-form Water, Lava or Waterfall resolvers;
            // CreateGenerated captures those separately. Inactive children are included because
            // GetComponentsInChildren is called with true.
            foreach (GameObject Candidate in Graph.Ordered)
            foreach (JALLETIXNativeResolver Source in
                Candidate.GetComponentsInChildren<JALLETIXNativeResolver>(true))
            {
                if (Source.Form != JalletixNativeResolverForm.Source ||
                    (Source.Kind != JALLETIXNativeResolverKind.Water &&
                     Source.Kind != JALLETIXNativeResolverKind.Lava &&
                     Source.Kind != JALLETIXNativeResolverKind.Waterfall))
                    throw new ArgumentException(
                        $"Biome '{Id}' places an unsupported native resolver inside a generated candidate.",
                        nameof(Template));
            }
            // Inactive objects are included here too, and each resolver's path is computed
            // relative to Template before the sort.
            JALLETIXNativeResolver[] found =
                Template.GetComponentsInChildren<JALLETIXNativeResolver>(true);
            List<(string Path, JALLETIXNativeResolver Source)> ordered =
                new List<(string Path, JALLETIXNativeResolver Source)>(found.Length);
            foreach (JALLETIXNativeResolver Source in found)
                ordered.Add((DeterministicObjectIdentity.RelativeComponentPath(
                    Source,
                    Template), Source));
            // An ordinal sort makes the order independent of hierarchy order and culture. For the
            // paths "A/B" and "A/a", 'B' (66) sorts before 'a' (97).
            ordered.Sort(
                (Left, Right) =>
                    StringComparer.Ordinal.Compare(Left.Path, Right.Path));

            NativeResolverContract[] contracts =
                new NativeResolverContract[ordered.Count];
            // Counts the variants that reserve the weather singleton. Only WeatherAlternative
            // does, so Rain, Wind and Snow resolvers together may appear at most once per biome.
            int Weather = 0;
            for (int i = 0; i < contracts.Length; i++)
            {
                contracts[i] = Create(
                    Template,
                    Id,
                    Effects,
                    ordered[i].Source,
                    Definitions,
                    SurfaceTextures);
                if (contracts[i].Variant.ReservesWeatherSingleton) Weather++;
            }
            if (Weather > 1)
                throw new ArgumentException(
                    $"Biome '{Id}' contains more than one native weather resolver.",
                    nameof(Template));
            // Pairwise check that tests containment in both directions. For n contracts it makes
            // n(n-1)/2 comparisons, so 4 contracts give 6 pairs.
            for (int i = 0; i < contracts.Length; i++)
            for (int j = i + 1; j < contracts.Length; j++)
                if (TransformOwnership.Contains(contracts[i].Root.Source.transform, contracts[j].Root.Source.transform) ||
                    TransformOwnership.Contains(contracts[j].Root.Source.transform, contracts[i].Root.Source.transform))
                    throw new ArgumentException(
                        $"Biome '{Id}' native resolver roots cannot overlap.",
                        nameof(Template));
            return contracts;
        }

        /// <summary>
        /// Builds one GeneratedNativeFlowContract for each generated candidate that holds any
        /// resolver, with that candidate's flow contracts sorted by path relative to the candidate.
        /// Placement is validated first over the source root and every ordered candidate.
        /// Candidates without resolvers are skipped, so the result may be shorter than
        /// Graph.Ordered.
        /// </summary>
        internal static GeneratedNativeFlowContract[] CreateGenerated(
            AuthoringCandidateGraph Graph,
            BiomeId Id,
            Dictionary<JalletixFluidDefinition, FluidDefinitionContract> Definitions,
            IReadOnlyDictionary<JALLETIXNativeResolver, SurfaceTextureAuthoringContract> SurfaceTextures)
        {
            List<GeneratedNativeFlowContract> owners =
                new List<GeneratedNativeFlowContract>();
            // Memo for HasFlow, keyed by candidate object. Within one call of CreateGenerated,
            // each candidate's subtree and graph successors are searched at most once.
            Dictionary<GameObject, bool> ContainsFlows =
                new Dictionary<GameObject, bool>();
            // True when the candidate holds a Source-form resolver anywhere under it, or when a
            // candidate reached through Graph.CandidatesFrom does, searched recursively. The
            // answer is cached before returning. Root-form resolvers do not count here.
            bool HasFlow(GameObject Candidate)
            {
                if (ContainsFlows.TryGetValue(Candidate, out bool Cached))
                    return Cached;
                foreach (JALLETIXNativeResolver Source in
                    Candidate.GetComponentsInChildren<JALLETIXNativeResolver>(true))
                {
                    if (Source.Form == JalletixNativeResolverForm.Source)
                    {
                        ContainsFlows[Candidate] = true;
                        return true;
                    }
                }
                foreach (GameObject Child in
                    Graph.CandidatesFrom(Candidate))
                {
                    if (HasFlow(Child))
                    {
                        ContainsFlows[Candidate] = true;
                        return true;
                    }
                }
                // The assignment stores false in the memo and returns it in one step.
                return ContainsFlows[Candidate] = false;
            }
            // For each PropSpawner under Owner, inspects its effective props. A prop marked Late
            // that leads to a flow forces the spawner's last modifier to be a PSM_ChildSpawners.
            // Props without JalletixChildPropAuthoring, with other timing, or without flows are
            // skipped.
            void ValidateChildPlacement(GameObject Owner)
            {
                foreach (PropSpawner Source in
                    Owner.GetComponentsInChildren<PropSpawner>(true))
                {
                    GameObject[] Props =
                        NativePrefabContracts.EffectiveProps(Source);
                    // A spawner with no effective prop list has nothing to check.
                    if (Props == null) continue;
                    foreach (GameObject Prop in Props)
                    {
                        JalletixChildPropAuthoring role =
                            Prop.GetComponent<JalletixChildPropAuthoring>();
                        // Unity's implicit bool conversion makes a missing role component count as
                        // absent, so such props are skipped.
                        if (!role ||
                            role.Timing != JalletixChildPropTiming.Late ||
                            !HasFlow(Prop))
                            continue;
                        // A null or empty modifier list also fails the check, because then no
                        // final PSM_ChildSpawners can exist.
                        List<PropSpawnerMod> Modifiers = Source.modifiers;
                        if (Modifiers == null || Modifiers.Count == 0 ||
                            !(Modifiers[Modifiers.Count - 1] is PSM_ChildSpawners))
                            throw new ArgumentException(
                                $"Biome '{Id}' immediate child flow must run after the parent's final placement modifier.");
                    }
                }
            }
            // Placement is checked for the source root and for every candidate before any flow is
            // captured, so a misplaced child flow fails before any contract is built.
            ValidateChildPlacement(Graph.SourceRoot);
            foreach (GameObject Candidate in Graph.Ordered)
                ValidateChildPlacement(Candidate);
            foreach (GameObject Candidate in Graph.Ordered)
            {
                JALLETIXNativeResolver[] Sources =
                    Candidate.GetComponentsInChildren<JALLETIXNativeResolver>(true);
                if (Sources.Length == 0) continue;
                // A candidate carrying resolvers may not also carry LavaRiver or WaterFallConfig
                // components anywhere under it. One of either is enough to reject the whole
                // candidate.
                if (Candidate.GetComponentsInChildren<LavaRiver>(true).Length > 0 ||
                    Candidate.GetComponentsInChildren<WaterFallConfig>(true).Length > 0)
                    throw new ArgumentException(
                        $"Biome '{Id}' flow candidate contains a second native flow condition.");
                List<(string Path, NativeFlowContract Source)> children =
                    new List<(string Path, NativeFlowContract Source)>(Sources.Length);
                foreach (JALLETIXNativeResolver Source in Sources)
                {
                    // Unlike CreateAll, this path rejects every form other than Source outright,
                    // before the header check runs.
                    if (Source.Form != JalletixNativeResolverForm.Source)
                        throw new ArgumentException(
                            $"Biome '{Id}' generated native resolvers must use Source form.");
                    // Passes true so header failures become ArgumentException, the same as on the
                    // other capture paths.
                    ValidateSourceHeader(Source, Id, true);
                    // Paths and captured flow contracts are taken relative to the candidate
                    // transform, not the template, so each generated owner's contracts are
                    // expressed against its own candidate.
                    children.Add((
                        DeterministicObjectIdentity.RelativeComponentPath(
                            Source,
                            Candidate.transform),
                        NativeFlowContract.Capture(
                            Candidate.transform,
                            Id,
                            Source,
                            Definitions,
                            SurfaceTextures)));
                }
                // Same ordinal sort as in CreateAll. The paths serve only for ordering and are
                // dropped when the contracts array is filled.
                children.Sort((Left, Right) =>
                    StringComparer.Ordinal.Compare(Left.Path, Right.Path));
                NativeFlowContract[] Contracts =
                    new NativeFlowContract[children.Count];
                for (int i = 0; i < Contracts.Length; i++) Contracts[i] = children[i].Source;
                owners.Add(new GeneratedNativeFlowContract(Candidate, Contracts));
            }
            return owners.ToArray();
        }

        /// <summary>
        /// Returns null for non-flow variants and for flows that are not selected. With a
        /// FinalForceOccurrence, IsSelected on the resolver's transform decides; without one, the
        /// resolver's activeInHierarchy decides. The resolver binding is resolved in both cases,
        /// even when the result will be null.
        /// </summary>
        internal NativeFlowRuntime ResolveFlow(
            Transform RuntimeRoot,
            BiomeId Id,
            GeneratedGeometryBudget Budget,
            FinalForceOccurrence Selection = null)
        {
            if (!(Variant is FlowAlternative Flow)) return null;
            JALLETIXNativeResolver Source = Component.Resolve(
                RuntimeRoot,
                Id,
                "native flow");
            bool Selected = Selection != null
                ? Selection.IsSelected(Source.transform)
                : Source.gameObject.activeInHierarchy;
            return Selected
                ? Flow.Contract.Resolve(
                    RuntimeRoot,
                    Id,
                    Budget,
                    RuntimeRoot)
                : null;
        }

        /// <summary>
        /// Rebinds a non-flow contract against a runtime copy in this order: resolver, root, header
        /// comparison, then the variant's own checks and construction. On a flow contract this
        /// reaches FlowAlternative.Resolve, which throws, so flows must go through ResolveFlow.
        /// </summary>
        internal ResolvedNativeResolver Resolve(Transform RuntimeRoot, BiomeId Id)
        {
            JALLETIXNativeResolver Source = Component.Resolve(RuntimeRoot, Id, "native resolver");
            GameObject ResolvedRoot = Root.Resolve(RuntimeRoot, Id, "native resolver root");
            ValidateResolvedHeader(Source, ResolvedRoot, Id);
            return Variant.Resolve(RuntimeRoot, Source, ResolvedRoot, Id);
        }

        /// <summary>
        /// Rechecks a captured contract against the template with Argument false, so every failure
        /// is an InvalidOperationException. The live resolver must still point at the captured
        /// root, keep its kind and match the variant's metadata before the variant rechecks
        /// bindings, metadata and translated shape.
        /// </summary>
        internal void Validate(Transform Template, BiomeId Id, IReadOnlyList<EffectAuthoringContract> Effects)
        {
            Component.Validate(Template, Id, "native resolver");
            Root.Validate(Template, Id, "native resolver root");
            JALLETIXNativeResolver Source = Component.Source;
            ValidateSourceHeader(Source, Id, false);
            if (Source.Root != Root.Source || Source.Kind != Variant.Kind ||
                !Variant.MatchesMetadata(Source))
                throw Invalid(Id, Source, "changed its translated metadata", false);
            Variant.ValidateBindings(Template, Id);
            Variant.ValidateMetadata(Source, Id, Effects, false);
            Variant.ValidateTranslatedSource(Source, Root.Source, Id, false);
        }

        /// <summary>
        /// Writes the two bindings before the variant. The variant's layout is defined by
        /// ResolverAlternative.WriteManifest.
        /// </summary>
        internal void WriteManifest(System.IO.BinaryWriter Writer)
        {
            Component.WriteManifest(Writer);
            Root.WriteManifest(Writer);
            Variant.WriteManifest(Writer);
        }

        /// <summary>
        /// Validates the header, captures the variant, then binds the component and its root
        /// against the template. The header check runs first so Capture can rely on Source.Root
        /// being the resolver's own object.
        /// </summary>
        static NativeResolverContract Create(
            Transform Template,
            BiomeId Id,
            IReadOnlyList<EffectAuthoringContract> Effects,
            JALLETIXNativeResolver Source,
            Dictionary<JalletixFluidDefinition, FluidDefinitionContract> Definitions,
            IReadOnlyDictionary<JALLETIXNativeResolver, SurfaceTextureAuthoringContract> SurfaceTextures)
        {
            ValidateSourceHeader(Source, Id, true);
            ResolverAlternative Variant = ResolverAlternative.Capture(
                Template,
                Id,
                Effects,
                Source,
                Definitions,
                SurfaceTextures);
            return new NativeResolverContract(
                ComponentBinding<JALLETIXNativeResolver>.Create(Template, Source),
                ObjectBinding.Create(Template, Source.Root),
                Variant);
        }

        /// <summary>
        /// Compares the live resolver with the values snapshotted at capture: root, kind, volume
        /// and the four modifiers. Float fields use Equals, so any difference, however small,
        /// counts as a change after sealing.
        /// </summary>
        void ValidateResolvedHeader(JALLETIXNativeResolver Source, GameObject ResolvedRoot, BiomeId Id)
        {
            if (Source.Root != ResolvedRoot || Source.Kind != Variant.Kind ||
                !Source.Volume.Equals(Variant.Volume) ||
                !Source.MovementModifierShallow.Equals(Variant.MovementShallow) ||
                !Source.MovementModifierDeep.Equals(Variant.MovementDeep) ||
                !Source.AnimModifierShallow.Equals(Variant.AnimationShallow) ||
                !Source.AnimModifierDeep.Equals(Variant.AnimationDeep))
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed a native resolver after sealing.");
        }

        static void ValidateSourceHeader(
            JALLETIXNativeResolver Source,
            BiomeId Id,
            bool Argument)
        {
            // A resolver must be enabled, be its own root, be the only JALLETIXNativeResolver on its
            // object, and use the Root or Source form. Source form allows only Water, Lava and
            // Waterfall. A resolver that is not in Source form may not have a PropSpawner anywhere
            // on the path from the scene root to itself.
            if (!Source || !Source.enabled || !Source.Root || Source.Root != Source.gameObject ||
                Source.GetComponents<JALLETIXNativeResolver>().Length != 1 ||
                !(Source.Form == JalletixNativeResolverForm.Root ||
                  Source.Form == JalletixNativeResolverForm.Source) ||
                (Source.Form == JalletixNativeResolverForm.Source &&
                 (Source.Kind != JALLETIXNativeResolverKind.Water &&
                  Source.Kind != JALLETIXNativeResolverKind.Lava &&
                  Source.Kind != JALLETIXNativeResolverKind.Waterfall)) ||
                (Source.Form != JalletixNativeResolverForm.Source &&
                 TransformOwnership.HasPropSpawnerInPath(
                     Source.transform.root,
                     Source.transform)))
                throw Invalid(Id, Source, "root, kind, or ownership is invalid", Argument);
            // Root-form resolvers get their volume validated unless they are CustomFluid with a
            // VisualOnly fluid definition; that one case skips ZoneVolumeContract. Source-form
            // resolvers never reach this check.
            if (Source.Form == JalletixNativeResolverForm.Root &&
                (Source.Kind != JALLETIXNativeResolverKind.CustomFluid ||
                 !Source.FluidDefinition ||
                 Source.FluidDefinition.Behavior !=
                 JalletixFluidBehavior.VisualOnly))
            {
                ZoneVolumeContract.Validate(
                    Source.Volume,
                    Id,
                    $"native resolver '{Source.name}'",
                    Argument);
            }
            // All four modifiers must pass FiniteNonnegative for every kind, because every variant
            // snapshots them and writes them to the manifest, even weather and spore cloud, whose
            // resolved forms do not take them.
            if (!FiniteNonnegative(Source.MovementModifierShallow) ||
                !FiniteNonnegative(Source.MovementModifierDeep) ||
                !FiniteNonnegative(Source.AnimModifierShallow) ||
                !FiniteNonnegative(Source.AnimModifierDeep))
                throw Invalid(Id, Source, "water movement or animation modifier is invalid", Argument);
        }

        /// <summary>
        /// For each reserved name, counts the direct children of Owner whose name matches
        /// ordinally. ExpectedName must occur exactly once and the other names zero times. An
        /// ExpectedName that matches no reserved name, such as the flow variant's empty string,
        /// requires all three to be absent. Grandchildren are not counted.
        /// </summary>
        static void ValidateReservedChildren(
            JALLETIXNativeResolver Source,
            GameObject Owner,
            string ExpectedName,
            BiomeId Id,
            bool Argument)
        {
            foreach (string Name in ReservedChildNames)
            {
                int Count = 0;
                for (int i = 0; i < Owner.transform.childCount; i++)
                    if (string.Equals(Owner.transform.GetChild(i).name, Name,
                        StringComparison.Ordinal))
                        Count++;
                if (Count != (Name == ExpectedName ? 1 : 0))
                    throw Invalid(Id, Source, "has an invalid reserved translated-child shape", Argument);
            }
        }

        /// <summary>
        /// Returns the index of the effect contract whose Source is this exact authoring object,
        /// compared by reference. It returns -1 when Source is null, destroyed or not listed, and
        /// that -1 later fails the metadata range check.
        /// </summary>
        static int FindPresentation(
            IReadOnlyList<EffectAuthoringContract> Effects,
            JalletixEffectAuthoring Source)
        {
            if (!Source) return -1;
            for (int i = 0; i < Effects.Count; i++)
                if (ReferenceEquals(Effects[i].Source, Source))
                    return i;
            return -1;
        }

        /// <summary>
        /// Finds the single direct child of Root with this exact ordinal name. No match and two or
        /// more matches both throw, and deeper descendants are ignored.
        /// </summary>
        static GameObject ExactChild(Transform Root, string Name, BiomeId Id)
        {
            GameObject Result = null;
            for (int i = 0; i < Root.childCount; i++)
            {
                GameObject Child = Root.GetChild(i).gameObject;
                if (!string.Equals(Child.name, Name, StringComparison.Ordinal)) continue;
                if (Result)
                    throw new ArgumentException(
                        $"Biome '{Id}' contains duplicate '{Name}' translations.", nameof(Root));
                Result = Child;
            }
            if (!Result)
                throw new ArgumentException(
                    $"Biome '{Id}' is missing translated child '{Name}'.", nameof(Root));
            return Result;
        }

        /// <summary>
        /// Builds the exception instead of throwing it, so call sites write throw Invalid(...).
        /// Argument true gives an ArgumentException with parameter name "source", used on capture
        /// paths; false gives an InvalidOperationException, used by later checks. A destroyed
        /// resolver is reported as "destroyed" in place of its name.
        /// </summary>
        static Exception Invalid(
            BiomeId Id,
            JALLETIXNativeResolver Source,
            string Reason,
            bool Argument)
        {
            if (Argument)
                return new ArgumentException(
                    $"Biome '{Id}' native resolver '{(Source ? Source.name : "destroyed")}' {Reason}.",
                    "source");
            return new InvalidOperationException(
                $"Biome '{Id}' native resolver '{(Source ? Source.name : "destroyed")}' {Reason}.");
        }

        /// <summary>
        /// Negative values and NaN fail the comparison with 0. Any remaining value must also be
        /// encodable by ManifestEncoding, since these values are later written with WriteScalar.
        /// </summary>
        static bool FiniteNonnegative(float Value) =>
            Value >= 0f && ManifestEncoding.CanEncode(Value);
        /// <summary>
        /// Exact element-by-element comparison: arrays of different length are unequal, and each
        /// pair must satisfy Equals, which for Unity vectors compares components exactly rather
        /// than within a tolerance.
        /// </summary>
        static bool Same<T>(T[] Left, T[] Right)
            where T : IEquatable<T>
        {
            if (Left.Length != Right.Length) return false;
            for (int i = 0; i < Left.Length; i++)
                if (!Left[i].Equals(Right[i])) return false;
            return true;
        }

        /// <summary>
        /// Kind-specific part of a contract. The constructor snapshots the resolver's header
        /// values, and each subclass adds its own bindings. Capture picks the subclass.
        /// ValidateTranslatedSource checks the reserved child names and then the subclass shape.
        /// WriteManifest writes the shared header followed by the subclass bindings and surface
        /// data.
        /// </summary>
        abstract class ResolverAlternative
        {
            internal JALLETIXNativeResolverKind Kind { get; }
            internal JalletixZoneVolume Volume { get; }
            internal float MovementShallow { get; }
            internal float MovementDeep { get; }
            internal float AnimationShallow { get; }
            internal float AnimationDeep { get; }
            /// <summary>
            /// Fingerprint of the translated object's local transform. For water, weather and spore
            /// cloud this is the owner child; for flows it is the resolver's own transform.
            /// </summary>
            protected LocalTransformFingerprint TranslatedTransform { get; }
            internal abstract int PresentationEffectIndex { get; }
            internal abstract int NativeSourceMask { get; }
            /// <summary>
            /// Only WeatherAlternative overrides this to true, and CreateAll uses it to allow at
            /// most one weather resolver per biome.
            /// </summary>
            internal virtual bool ReservesWeatherSingleton => false;
            internal abstract bool MatchesMetadata(JALLETIXNativeResolver Source);
            internal abstract void ValidateBindings(Transform Template, BiomeId Id);
            internal abstract void ValidateMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                bool Argument);
            protected abstract void ValidateTranslatedShape(
                JALLETIXNativeResolver Source,
                GameObject Owner,
                BiomeId Id,
                bool Argument);
            internal abstract ResolvedNativeResolver Resolve(
                Transform RuntimeRoot,
                JALLETIXNativeResolver Source,
                GameObject ResolvedRoot,
                BiomeId Id);
            protected abstract string ExpectedChildName { get; }
            protected abstract void WriteBindings(System.IO.BinaryWriter Writer);

            /// <summary>
            /// Copies the volume and the four modifiers from Source at capture time.
            /// ValidateResolvedHeader and the subclasses compare live values against these copies.
            /// </summary>
            protected ResolverAlternative(
                JALLETIXNativeResolverKind Kind,
                JALLETIXNativeResolver Source,
                LocalTransformFingerprint TranslatedTransform)
            {
                this.Kind = Kind;
                Volume = Source.Volume;
                MovementShallow = Source.MovementModifierShallow;
                MovementDeep = Source.MovementModifierDeep;
                AnimationShallow = Source.AnimModifierShallow;
                AnimationDeep = Source.AnimModifierDeep;
                this.TranslatedTransform = TranslatedTransform;
            }

            /// <summary>
            /// Source form, or a Lava or Waterfall kind in any form, always becomes a
            /// FlowAlternative. Otherwise the kind decides among Water, the three weather kinds and
            /// SporeCloud, and any other kind, CustomFluid included, throws with Argument true. For
            /// example, a Root-form Lava resolver becomes a flow, while a Root-form Water resolver
            /// becomes a WaterAlternative.
            /// </summary>
            internal static ResolverAlternative Capture(
                Transform Template,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                JALLETIXNativeResolver Source,
                Dictionary<JalletixFluidDefinition, FluidDefinitionContract> Definitions,
                IReadOnlyDictionary<JALLETIXNativeResolver, SurfaceTextureAuthoringContract> SurfaceTextures)
            {
                JALLETIXNativeResolverKind Kind = Source.Kind;
                if (Source.Form == JalletixNativeResolverForm.Source ||
                    Kind == JALLETIXNativeResolverKind.Lava ||
                    Kind == JALLETIXNativeResolverKind.Waterfall)
                    return new FlowAlternative(Source,
                        NativeFlowContract.Capture(
                            Template,
                            Id,
                            Source,
                            Definitions,
                            SurfaceTextures));
                // The cast to ResolverAlternative gives the switch expression one common type
                // across its differently typed arms.
                return Kind switch
                {
                    JALLETIXNativeResolverKind.Water => (ResolverAlternative)WaterAlternative.CaptureWater(
                        Template,
                        Id,
                        Source),
                    JALLETIXNativeResolverKind.Rain => WeatherAlternative.CaptureWeather(
                        Template,
                        Id,
                        Effects,
                        Source,
                        Kind),
                    JALLETIXNativeResolverKind.Wind => WeatherAlternative.CaptureWeather(
                        Template,
                        Id,
                        Effects,
                        Source,
                        Kind),
                    JALLETIXNativeResolverKind.Snow => WeatherAlternative.CaptureWeather(
                        Template,
                        Id,
                        Effects,
                        Source,
                        Kind),
                    JALLETIXNativeResolverKind.SporeCloud => SporeCloudAlternative.CaptureSporeCloud(
                        Template,
                        Id,
                        Effects,
                        Source),
                    _ => throw Invalid(
                        Id,
                        Source,
                        "root, kind, or ownership is invalid",
                        true)
                };
            }

            /// <summary>
            /// The reserved-name check runs before the subclass shape check, so a missing or
            /// duplicated translated child fails with the reserved-shape message first.
            /// </summary>
            internal void ValidateTranslatedSource(
                JALLETIXNativeResolver Source,
                GameObject Owner,
                BiomeId Id,
                bool Argument)
            {
                ValidateReservedChildren(
                    Source,
                    Owner,
                    ExpectedChildName,
                    Id,
                    Argument);
                ValidateTranslatedShape(Source, Owner, Id, Argument);
            }

            /// <summary>
            /// Layout: the kind as one byte, the volume, the four modifier scalars, the
            /// presentation index as a four-byte int, the subclass bindings, the translated
            /// transform fingerprint, then surface data. Non-water variants write a single false
            /// for the surface, while water writes its own surface record.
            /// </summary>
            internal void WriteManifest(System.IO.BinaryWriter Writer)
            {
                Writer.Write((byte)Kind);
                ZoneVolumeContract.WriteManifest(Writer, Volume);
                ManifestEncoding.WriteScalar(Writer, MovementShallow);
                ManifestEncoding.WriteScalar(Writer, MovementDeep);
                ManifestEncoding.WriteScalar(Writer, AnimationShallow);
                ManifestEncoding.WriteScalar(Writer, AnimationDeep);
                Writer.Write(PresentationEffectIndex);
                WriteBindings(Writer);
                TranslatedTransform.WriteManifest(Writer);
                WriteSurfaceManifest(Writer);
            }

            protected virtual void WriteSurfaceManifest(System.IO.BinaryWriter Writer)
            {
                Writer.Write(false);
            }
        }

        /// <summary>
        /// Flow variant: every flow detail lives in the NativeFlowContract, and this class forwards
        /// metadata checks, binding checks and manifest writing to it. Its shape and metadata hooks
        /// are empty, and Resolve throws because flows are resolved through ResolveFlow.
        /// </summary>
        sealed class FlowAlternative : ResolverAlternative
        {
            internal readonly NativeFlowContract Contract;
            internal FlowAlternative(
                JALLETIXNativeResolver Source,
                NativeFlowContract Contract)
                : base(
                      Source.Kind,
                      Source,
                      LocalTransformFingerprint.Create(Source.transform))
            {
                this.Contract = Contract;
            }
            internal override int PresentationEffectIndex => -1;
            internal override int NativeSourceMask => Contract.NativeSourceMask;
            /// <summary>
            /// The empty name matches no reserved child, so a flow resolver root may carry none of
            /// the three translated children.
            /// </summary>
            protected override string ExpectedChildName => string.Empty;
            internal override bool MatchesMetadata(
                JALLETIXNativeResolver Source) =>
                Contract.MatchesMetadata(Source);
            internal override void ValidateBindings(
                Transform Template,
                BiomeId Id) =>
                Contract.ValidateBindings(Template, Id);
            internal override void ValidateMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                bool Argument)
            {
            }
            protected override void ValidateTranslatedShape(
                JALLETIXNativeResolver Source,
                GameObject Owner,
                BiomeId Id,
                bool Argument)
            {
            }
            internal override ResolvedNativeResolver Resolve(
                Transform RuntimeRoot,
                JALLETIXNativeResolver Source,
                GameObject ResolvedRoot,
                BiomeId Id) =>
                throw new InvalidOperationException(
                    "Native flows are resolved under their source lifetime owner.");
            /// <summary>
            /// Flow contracts write their own manifest in place of the seven presence-flagged
            /// binding slots that the other variants write.
            /// </summary>
            protected override void WriteBindings(System.IO.BinaryWriter Writer) =>
                Contract.WriteManifest(Writer);
        }

        /// <summary>
        /// Water variant: binds the WaterZone on the __JALLETIX_WaterZone child and its surface
        /// MeshRenderer. It keeps a WaterSurface that records whether the surface is authored or
        /// generated.
        /// </summary>
        sealed class WaterAlternative : ResolverAlternative
        {
            readonly ComponentBinding<WaterZone> Zone;
            readonly ComponentBinding<MeshRenderer> Plane;
            readonly WaterSurface Surface;

            WaterAlternative(
                JALLETIXNativeResolver Source,
                ComponentBinding<WaterZone> Zone,
                ComponentBinding<MeshRenderer> Plane,
                WaterSurface Surface,
                LocalTransformFingerprint TranslatedTransform)
                : base(JALLETIXNativeResolverKind.Water, Source, TranslatedTransform)
            {
                this.Zone = Zone;
                this.Plane = Plane;
                this.Surface = Surface;
            }

            internal override int PresentationEffectIndex => -1;
            internal override int NativeSourceMask => 0;
            protected override string ExpectedChildName => "__JALLETIX_WaterZone";

            /// <summary>
            /// Checks water metadata, finds the translated child, and requires exactly one
            /// WaterZone on it with an assigned waterPlane. It then builds the contract and runs
            /// the full translated-shape check with Argument true before returning it.
            /// </summary>
            internal static WaterAlternative CaptureWater(
                Transform Template,
                BiomeId Id,
                JALLETIXNativeResolver Source)
            {
                ValidateWaterMetadata(Source, Id, true);
                GameObject Owner = ExactChild(
                    Source.Root.transform,
                    "__JALLETIX_WaterZone",
                    Id);
                // GetComponents looks only at the child object itself, not at its descendants.
                WaterZone[] Found = Owner.GetComponents<WaterZone>();
                if (Found.Length != 1)
                    throw Invalid(
                        Id,
                        Source,
                        "translated WaterZone shape is invalid",
                        true);
                MeshRenderer Plane = Found[0].waterPlane;
                if (Plane is null)
                    throw Invalid(
                        Id,
                        Source,
                        "translated WaterZone surface is not a MeshRenderer",
                        true);
                WaterAlternative Contract = new WaterAlternative(
                    Source,
                    ComponentBinding<WaterZone>.Create(Template, Found[0]),
                    ComponentBinding<MeshRenderer>.Create(Template, Plane),
                    WaterSurface.Capture(Source),
                    LocalTransformFingerprint.Create(Owner.transform));
                // Source.Root is passed as the owner; ValidateSourceHeader already made it the
                // resolver's own object.
                Contract.ValidateTranslatedSource(
                    Source,
                    Source.Root,
                    Id,
                    true);
                return Contract;
            }
            /// <summary>
            /// A water resolver must have no presentation, and its surface fields must still
            /// describe the captured surface mode for the bound plane.
            /// </summary>
            internal override bool MatchesMetadata(JALLETIXNativeResolver Source)
            {
                return !Source.Presentation &&
                       Surface.Matches(Source, Plane.Source);
            }
            internal override void ValidateBindings(Transform Template, BiomeId Id)
            {
                Zone.Validate(Template, Id, "translated WaterZone");
                Plane.Validate(Template, Id, "translated water surface");
            }
            internal override void ValidateMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                bool Argument) => ValidateWaterMetadata(Source, Id, Argument);
            /// <summary>
            /// Template-time shape check. Expected is the volume's world-space bounds from the
            /// owner's transform. The WaterZone must be the only one under the owner, sit on a
            /// direct child at the bounds' centre with identity rotation, and have a depth equal to
            /// the bounds' height and bounds equal to Expected. It must copy the four modifiers
            /// exactly. Two components means Transform plus the WaterZone.
            /// </summary>
            protected override void ValidateTranslatedShape(
                JALLETIXNativeResolver Source,
                GameObject Owner,
                BiomeId Id,
                bool Argument)
            {
                WaterZone Zone = this.Zone.Source;
                MeshRenderer Plane = this.Plane.Source;
                Bounds Expected = NativeResolverVolume.WorldBounds(
                    Owner.transform,
                    Volume);
                TranslatedTransform.Validate(
                    Zone.transform, Id, "translated WaterZone", Argument);
                if (Owner.GetComponentsInChildren<WaterZone>(true).Length != 1 ||
                    Zone.transform.parent != Owner.transform ||
                    !Zone.enabled ||
                    !Zone.gameObject.activeSelf ||
                    Zone.GetComponents<Component>().Length != 2 ||
                    !Zone.transform.position.Equals(Expected.center) ||
                    Zone.transform.rotation != Quaternion.identity ||
                    Zone.waterPlane != Plane ||
                    !Zone.waterDepth.Equals(Expected.size.y) ||
                    !Zone.zoneBounds.Equals(Expected) ||
                    !Zone.movementModifierShallow.Equals(MovementShallow) ||
                    !Zone.movementModifierDeep.Equals(MovementDeep) ||
                    !Zone.animModShallow.Equals(AnimationShallow) ||
                    !Zone.animModDeep.Equals(AnimationDeep))
                    throw Invalid(
                        Id,
                        Source,
                        "translated WaterZone shape is invalid",
                        Argument);
                Surface.Validate(Source, Owner, Plane, Volume, Id, Argument);
            }
            /// <summary>
            /// Runtime rebind. Repeats part of the template checks against the resolved objects,
            /// using bounds computed from the resolved root; parent, rotation, zoneBounds and the
            /// subtree WaterZone count are not rechecked here. Any mismatch throws
            /// InvalidOperationException.
            /// </summary>
            internal override ResolvedNativeResolver Resolve(
                Transform RuntimeRoot,
                JALLETIXNativeResolver Source,
                GameObject ResolvedRoot,
                BiomeId Id)
            {
                WaterZone Zone = this.Zone.Resolve(
                    RuntimeRoot,
                    Id,
                    "translated WaterZone");
                MeshRenderer Plane = this.Plane.Resolve(
                    RuntimeRoot,
                    Id,
                    "translated water surface");
                Bounds Expected = NativeResolverVolume.WorldBounds(
                    ResolvedRoot.transform,
                    Volume);
                // A presentation assigned after sealing makes the water resolver count as changed.
                if (Source.Presentation)
                    throw new InvalidOperationException(
                        $"Biome '{Id}' changed a native resolver after sealing.");
                TranslatedTransform.Validate(
                    Zone.transform, Id, "translated WaterZone", false);
                if (!Zone.enabled ||
                    !Zone.gameObject.activeSelf ||
                    Zone.GetComponents<Component>().Length != 2 ||
                    Zone.waterPlane != Plane ||
                    !Zone.transform.position.Equals(Expected.center) ||
                    !Zone.waterDepth.Equals(Expected.size.y) ||
                    !Zone.movementModifierShallow.Equals(MovementShallow) ||
                    !Zone.movementModifierDeep.Equals(MovementDeep) ||
                    !Zone.animModShallow.Equals(AnimationShallow) ||
                    !Zone.animModDeep.Equals(AnimationDeep))
                    throw new InvalidOperationException(
                        $"Biome '{Id}' changed its translated WaterZone after sealing.");
                Surface.Validate(
                    Source,
                    ResolvedRoot,
                    Plane,
                    Volume,
                    Id,
                    false);
                return ResolvedNativeResolver.CreateWater(
                    ResolvedRoot,
                    Volume,
                    Zone,
                    Plane,
                    MovementShallow,
                    MovementDeep,
                    AnimationShallow,
                    AnimationDeep);
            }
            /// <summary>
            /// Seven presence slots, the same number the other variants write: slots one and two
            /// hold the WaterZone and the plane, and the remaining five are written empty.
            /// </summary>
            protected override void WriteBindings(System.IO.BinaryWriter Writer)
            {
                Writer.Write(true);
                Zone.WriteManifest(Writer);
                Writer.Write(true);
                Plane.WriteManifest(Writer);
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(false);
            }
            protected override void WriteSurfaceManifest(
                System.IO.BinaryWriter Writer) =>
                Surface.WriteManifest(Writer);

            /// <summary>
            /// Requires a Box volume, no presentation and exactly one surface source. The pattern
            /// binds Surfaces to 1 when a surface renderer is set and to 0 otherwise, and adding
            /// the generated-material flag must give 1. With both set (2) or neither set (0), it
            /// throws.
            /// </summary>
            static void ValidateWaterMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                bool Argument)
            {
                if (Source.Volume.Shape != JalletixZoneShape.Box ||
                    Source.Presentation ||
                    (Source.SurfaceRenderer ? 1 : 0) is var Surfaces &&
                    (Surfaces + (Source.GeneratedSurfaceMaterial ? 1 : 0)) != 1)
                    throw Invalid(
                        Id,
                        Source,
                        "Water requires one Box volume and exactly one creator-owned surface mode",
                        Argument);
                // The resolver's local up axis, mapped to world space and normalized, must be
                // within 0.01 degrees of world up. Uniform scale makes no difference, but a
                // negative Y scale flips the axis to 180 degrees and throws.
                if (Vector3.Angle(
                        Source.transform.TransformVector(Vector3.up).normalized,
                        Vector3.up) > 0.01f)
                    throw Invalid(
                        Id,
                        Source,
                        "Water resolver must keep its positive Y axis upright",
                        Argument);
            }

            /// <summary>
            /// Captured water surface mode: either a renderer supplied by the creator, or a
            /// generated plane built with a given material.
            /// </summary>
            abstract class WaterSurface
            {
                internal abstract bool Matches(
                    JALLETIXNativeResolver Source,
                    MeshRenderer Plane);
                internal abstract void Validate(
                    JALLETIXNativeResolver Source,
                    GameObject Owner,
                    MeshRenderer Plane,
                    JalletixZoneVolume Volume,
                    BiomeId Id,
                    bool Argument);
                internal abstract void WriteManifest(
                    System.IO.BinaryWriter Writer);
                /// <summary>
                /// Metadata validation has already ensured that exactly one of SurfaceRenderer and
                /// GeneratedSurfaceMaterial is set, so this picks the one that is present.
                /// </summary>
                internal static WaterSurface Capture(JALLETIXNativeResolver Source)
                {
                    return Source.SurfaceRenderer
                        ? (WaterSurface)new AuthoredSurface()
                        : new GeneratedSurface(Source.GeneratedSurfaceMaterial);
                }
                /// <summary>
                /// Authored mode: the bound plane must be the resolver's own SurfaceRenderer, under
                /// the owner but not on the owner itself, with a mesh and at least one material,
                /// none of them missing. It stores nothing extra, so its manifest record is a
                /// single false.
                /// </summary>
                sealed class AuthoredSurface : WaterSurface
                {
                    internal override bool Matches(
                        JALLETIXNativeResolver Source,
                        MeshRenderer Plane) =>
                        Source.SurfaceRenderer == Plane &&
                        !Source.GeneratedSurfaceMaterial;
                    internal override void Validate(
                        JALLETIXNativeResolver Source,
                        GameObject Owner,
                        MeshRenderer Plane,
                        JalletixZoneVolume Volume,
                        BiomeId Id,
                        bool Argument)
                    {
                        if (!Owner || !Plane ||
                            !TransformOwnership.Contains(Owner.transform, Plane.transform))
                            throw Invalid(
                                Id,
                                Source,
                                "translated water surface is unowned",
                                Argument);
                        MeshFilter Filter = Plane.GetComponent<MeshFilter>();
                        Material[] Materials = Plane.sharedMaterials;
                        if (Source.SurfaceRenderer != Plane ||
                            Source.GeneratedSurfaceMaterial ||
                            Plane.transform == Owner.transform ||
                            !Filter ||
                            !Filter.sharedMesh ||
                            Materials.Length == 0 ||
                            Array.Exists(Materials, Value => !Value))
                            throw Invalid(
                                Id,
                                Source,
                                "authored water surface shape is invalid",
                                Argument);
                    }
                    internal override void WriteManifest(
                        System.IO.BinaryWriter Writer) => Writer.Write(false);
                }
                /// <summary>
                /// Generated mode: keeps the material captured at capture time. The plane must
                /// match an exact quad built from the volume's width and depth.
                /// </summary>
                sealed class GeneratedSurface : WaterSurface
                {
                    readonly Material Material;
                    internal GeneratedSurface(Material Material) =>
                        this.Material = Material;
                    internal override bool Matches(
                        JALLETIXNativeResolver Source,
                        MeshRenderer Plane) =>
                        !Source.SurfaceRenderer &&
                        Source.GeneratedSurfaceMaterial == Material;
                    internal override void Validate(
                        JALLETIXNativeResolver Source,
                        GameObject Owner,
                        MeshRenderer Plane,
                        JalletixZoneVolume Volume,
                        BiomeId Id,
                        bool Argument)
                    {
                        if (!Owner || !Plane ||
                            !TransformOwnership.Contains(Owner.transform, Plane.transform))
                            throw Invalid(
                                Id,
                                Source,
                                "translated water surface is unowned",
                                Argument);
                        MeshFilter Filter = Plane.GetComponent<MeshFilter>();
                        Mesh Mesh = Filter ? Filter.sharedMesh : null;
                        Material[] Materials = Plane.sharedMaterials;
                        // Corners of the quad in the plane's local XZ plane. With Volume.Size (4,
                        // 2, 6), HalfW is 2 and HalfD is 3, giving (-2,0,-3), (-2,0,3), (2,0,3)
                        // and (2,0,-3). The expected UVs follow the same corner order.
                        float HalfW = Volume.Size.x * .5f;
                        float HalfD = Volume.Size.z * .5f;
                        Vector3[] Vertices =
                        {
                            new Vector3(-HalfW, 0f, -HalfD),
                            new Vector3(-HalfW, 0f, HalfD),
                            new Vector3(HalfW, 0f, HalfD),
                            new Vector3(HalfW, 0f, -HalfD)
                        };
                        // The generated plane must be named __JALLETIX_WaterSurface, be a direct child
                        // of the owner, and hold exactly Transform, MeshFilter and MeshRenderer
                        // with no collider. It sits on the volume's top face: Center (0,1,0) with
                        // Size.y 2 puts it at (0,2,0). Its mesh must be the exact quad, with
                        // upward normals, corner UVs and triangles 0,1,2 and 0,2,3.
                        if (Source.SurfaceRenderer ||
                            Source.GeneratedSurfaceMaterial != Material ||
                            Plane.name != "__JALLETIX_WaterSurface" ||
                            Plane.transform.parent != Owner.transform ||
                            Plane.GetComponents<Component>().Length != 3 ||
                            !Filter ||
                            !Mesh ||
                            Plane.GetComponent<Collider>() ||
                            Plane.transform.localPosition !=
                            Volume.Center + Vector3.up * (Volume.Size.y * .5f) ||
                            Plane.transform.localRotation != Quaternion.identity ||
                            Plane.transform.localScale != Vector3.one ||
                            Materials.Length != 1 ||
                            Materials[0] != Material ||
                            !Same(Mesh.vertices, Vertices) ||
                            !Same(
                                Mesh.normals,
                                new[]
                                {
                                    Vector3.up, Vector3.up, Vector3.up, Vector3.up
                                }) ||
                            !Same(
                                Mesh.uv,
                                new[]
                                {
                                    Vector2.zero, Vector2.up, Vector2.one,
                                    Vector2.right
                                }) ||
                            !Same(Mesh.triangles, new[] { 0, 1, 2, 0, 2, 3 }))
                            throw Invalid(
                                Id,
                                Source,
                                "generated water surface shape is invalid",
                                Argument);
                    }
                    /// <summary>
                    /// Writes true, then the material name and its shader name, each written as an
                    /// empty string when missing. A destroyed material throws instead of writing.
                    /// </summary>
                    internal override void WriteManifest(
                        System.IO.BinaryWriter Writer)
                    {
                        Writer.Write(true);
                        if (!Material)
                            throw new InvalidOperationException(
                                "A native resolver generated-surface material was destroyed before manifest sealing.");
                        Writer.Write(Material.name ?? string.Empty);
                        Writer.Write(
                            Material.shader
                                ? Material.shader.name ?? string.Empty
                                : string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Weather variant for Rain, Wind and Snow: binds the PhotonView and WindChillZone on the
        /// __JALLETIX_NativeWeather child plus the resolver's presentation, and keeps the
        /// presentation's index in the effect list.
        /// </summary>
        sealed class WeatherAlternative : ResolverAlternative
        {
            readonly ComponentBinding<PhotonView> View;
            readonly ComponentBinding<WindChillZone> Zone;
            readonly ComponentBinding<JalletixEffectAuthoring> Presentation;
            readonly int PresentationIndex;

            WeatherAlternative(
                JALLETIXNativeResolverKind Kind,
                JALLETIXNativeResolver Source,
                ComponentBinding<PhotonView> View,
                ComponentBinding<WindChillZone> Zone,
                ComponentBinding<JalletixEffectAuthoring> Presentation,
                int PresentationIndex,
                LocalTransformFingerprint TranslatedTransform)
                : base(Kind, Source, TranslatedTransform)
            {
                this.View = View;
                this.Zone = Zone;
                this.Presentation = Presentation;
                this.PresentationIndex = PresentationIndex;
            }

            internal override int PresentationEffectIndex => PresentationIndex;
            /// <summary>
            /// One bit per weather kind, shifted by the kind's enum value; a kind whose value is 3
            /// would give 8.
            /// </summary>
            internal override int NativeSourceMask => 1 << (int)Kind;
            internal override bool ReservesWeatherSingleton => true;
            protected override string ExpectedChildName =>
                "__JALLETIX_NativeWeather";

            /// <summary>
            /// Finds the presentation index and checks weather metadata. It then requires exactly
            /// one PhotonView and one WindChillZone on the translated child before building the
            /// contract and running the full shape check.
            /// </summary>
            internal static WeatherAlternative CaptureWeather(
                Transform Template,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                JALLETIXNativeResolver Source,
                JALLETIXNativeResolverKind Kind)
            {
                int PresentationIndex = FindPresentation(
                    Effects,
                    Source.Presentation);
                ValidateWeatherMetadata(
                    Source,
                    Id,
                    Effects,
                    PresentationIndex,
                    true);
                GameObject Owner = ExactChild(
                    Source.Root.transform,
                    "__JALLETIX_NativeWeather",
                    Id);
                PhotonView[] Views = Owner.GetComponents<PhotonView>();
                WindChillZone[] Zones = Owner.GetComponents<WindChillZone>();
                if (Views.Length != 1 || Zones.Length != 1)
                    throw Invalid(
                        Id,
                        Source,
                        "translated native-weather shape is invalid",
                        true);
                WeatherAlternative Contract = new WeatherAlternative(
                    Kind,
                    Source,
                    ComponentBinding<PhotonView>.Create(Template, Views[0]),
                    ComponentBinding<WindChillZone>.Create(Template, Zones[0]),
                    ComponentBinding<JalletixEffectAuthoring>.Create(
                        Template,
                        Source.Presentation),
                    PresentationIndex,
                    LocalTransformFingerprint.Create(Owner.transform));
                Contract.ValidateTranslatedSource(
                    Source,
                    Source.Root,
                    Id,
                    true);
                return Contract;
            }
            internal override bool MatchesMetadata(JALLETIXNativeResolver Source) =>
                !Source.SurfaceRenderer &&
                !Source.GeneratedSurfaceMaterial &&
                Source.Presentation == Presentation.Source;
            internal override void ValidateBindings(Transform Template, BiomeId Id)
            {
                View.Validate(Template, Id, "translated weather PhotonView");
                Zone.Validate(Template, Id, "translated WindChillZone");
                Presentation.Validate(Template, Id, "native resolver presentation");
            }
            internal override void ValidateMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                bool Argument) => ValidateWeatherMetadata(
                    Source,
                    Id,
                    Effects,
                    PresentationIndex,
                    Argument);
            /// <summary>
            /// Template-time shape. The zone's object must be a direct child, itself inactive but
            /// with enabled components, holding exactly Transform, PhotonView and WindChillZone.
            /// Its view has no ID yet (0). Its world position and wind bounds must equal the
            /// volume's world bounds, with identity rotation.
            /// </summary>
            protected override void ValidateTranslatedShape(
                JALLETIXNativeResolver Source,
                GameObject Owner,
                BiomeId Id,
                bool Argument)
            {
                WindChillZone Zone = this.Zone.Source;
                PhotonView View = this.View.Source;
                Bounds Expected = NativeResolverVolume.WorldBounds(
                    Owner.transform,
                    Volume);
                TranslatedTransform.Validate(
                    Zone.transform, Id, "translated native weather", Argument);
                if (Owner.GetComponentsInChildren<WindChillZone>(true).Length != 1 ||
                    Zone.transform.parent != Owner.transform || Zone.gameObject.activeSelf || !Zone.enabled ||
                    Zone.GetComponents<Component>().Length != 3 || !View.enabled ||
                    View.gameObject != Zone.gameObject || View.ViewID != 0 ||
                    !Zone.transform.position.Equals(Expected.center) ||
                    Zone.transform.rotation != Quaternion.identity ||
                    !Zone.windZoneBounds.Equals(Expected))
                    throw Invalid(
                        Id,
                        Source,
                        "translated native-weather shape is invalid",
                        Argument);
            }
            /// <summary>
            /// Runtime rebind. The object must still be inactive with enabled components, and the
            /// view must now have a positive ViewID that PhotonNetwork.GetPhotonView maps back to
            /// this same view instance. Position and bounds are not rechecked here.
            /// </summary>
            internal override ResolvedNativeResolver Resolve(
                Transform RuntimeRoot,
                JALLETIXNativeResolver Source,
                GameObject ResolvedRoot,
                BiomeId Id)
            {
                PhotonView View = this.View.Resolve(RuntimeRoot, Id, "translated weather PhotonView");
                WindChillZone Zone = this.Zone.Resolve(RuntimeRoot, Id, "translated WindChillZone");
                JalletixEffectAuthoring Presentation = this.Presentation.Resolve(RuntimeRoot, Id, "native resolver presentation");
                // The surface fields must still be empty, and the live presentation must be the
                // same object as the resolved presentation binding.
                if (Source.SurfaceRenderer || Source.GeneratedSurfaceMaterial ||
                    Source.Presentation != Presentation)
                    throw new InvalidOperationException($"Biome '{Id}' changed a native resolver after sealing.");
                TranslatedTransform.Validate(Zone.transform, Id, "translated native weather", false);
                if (Zone.gameObject.activeSelf || !Zone.enabled ||
                    !View.enabled ||
                    View.gameObject != Zone.gameObject ||
                    View.ViewID <= 0 ||
                    !ReferenceEquals(PhotonNetwork.GetPhotonView(View.ViewID), View) ||
                    Zone.GetComponents<Component>().Length != 3)
                    throw new InvalidOperationException($"Biome '{Id}' changed its translated native-weather shape after sealing.");
                return ResolvedNativeResolver.CreateWeather(
                    ResolvedRoot,
                    Kind,
                    Volume,
                    PresentationIndex,
                    View,
                    Zone);
            }
            /// <summary>
            /// Slots three, four and seven are filled with PhotonView, WindChillZone and
            /// presentation; the other slots are written empty.
            /// </summary>
            protected override void WriteBindings(System.IO.BinaryWriter Writer)
            {
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(true);
                View.WriteManifest(Writer);
                Writer.Write(true);
                Zone.WriteManifest(Writer);
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(true);
                Presentation.WriteManifest(Writer);
            }

            /// <summary>
            /// Weather needs empty surface fields, a presentation found in Effects whose mode is
            /// Zone, and a Box volume. A missing presentation gives index -1, which fails the range
            /// test before Effects is indexed.
            /// </summary>
            static void ValidateWeatherMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                int PresentationIndex,
                bool Argument)
            {
                if (Source.SurfaceRenderer || Source.GeneratedSurfaceMaterial ||
                    PresentationIndex < 0 || PresentationIndex >= Effects.Count ||
                    Effects[PresentationIndex].Source.Mode != JalletixEffectMode.Zone)
                    throw Invalid(
                        Id,
                        Source,
                        "native weather and SporeCloud require one creator-owned Zone presentation",
                        Argument);
                if (Source.Volume.Shape != JalletixZoneShape.Box)
                    throw Invalid(
                        Id,
                        Source,
                        "native weather requires a Box volume",
                        Argument);
            }
        }

        /// <summary>
        /// Spore cloud variant: binds the WindAffectedStatusEmitter and DisableBasedOnRunSettings
        /// on the __JALLETIX_NativeSporeCloud child plus the resolver's presentation.
        /// </summary>
        sealed class SporeCloudAlternative : ResolverAlternative
        {
            readonly ComponentBinding<WindAffectedStatusEmitter> Emitter;
            readonly ComponentBinding<DisableBasedOnRunSettings> Setting;
            readonly ComponentBinding<JalletixEffectAuthoring> Presentation;
            readonly int PresentationIndex;

            SporeCloudAlternative(
                JALLETIXNativeResolver Source,
                ComponentBinding<WindAffectedStatusEmitter> Emitter,
                ComponentBinding<DisableBasedOnRunSettings> Setting,
                ComponentBinding<JalletixEffectAuthoring> Presentation,
                int PresentationIndex,
                LocalTransformFingerprint TranslatedTransform)
                : base(
                      JALLETIXNativeResolverKind.SporeCloud,
                      Source,
                      TranslatedTransform)
            {
                this.Emitter = Emitter;
                this.Setting = Setting;
                this.Presentation = Presentation;
                this.PresentationIndex = PresentationIndex;
            }

            internal override int PresentationEffectIndex => PresentationIndex;
            /// <summary>
            /// Uses the fixed value 32 instead of shifting by the kind as the weather variant does.
            /// </summary>
            internal override int NativeSourceMask => 32;
            protected override string ExpectedChildName =>
                "__JALLETIX_NativeSporeCloud";

            /// <summary>
            /// Finds the presentation index and checks spore cloud metadata. It then requires
            /// exactly one emitter and one run setting on the translated child before building the
            /// contract and running the full shape check.
            /// </summary>
            internal static SporeCloudAlternative CaptureSporeCloud(
                Transform Template,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                JALLETIXNativeResolver Source)
            {
                int PresentationIndex = FindPresentation(
                    Effects,
                    Source.Presentation);
                ValidateSporeCloudMetadata(
                    Source,
                    Id,
                    Effects,
                    PresentationIndex,
                    true);
                GameObject Owner = ExactChild(
                    Source.Root.transform,
                    "__JALLETIX_NativeSporeCloud",
                    Id);
                WindAffectedStatusEmitter[] Emitters =
                    Owner.GetComponents<WindAffectedStatusEmitter>();
                DisableBasedOnRunSettings[] Settings =
                    Owner.GetComponents<DisableBasedOnRunSettings>();
                if (Emitters.Length != 1 || Settings.Length != 1)
                    throw Invalid(
                        Id,
                        Source,
                        "translated SporeCloud shape is invalid",
                        true);
                SporeCloudAlternative Contract = new SporeCloudAlternative(
                    Source,
                    ComponentBinding<WindAffectedStatusEmitter>.Create(
                        Template,
                        Emitters[0]),
                    ComponentBinding<DisableBasedOnRunSettings>.Create(
                        Template,
                        Settings[0]),
                    ComponentBinding<JalletixEffectAuthoring>.Create(
                        Template,
                        Source.Presentation),
                    PresentationIndex,
                    LocalTransformFingerprint.Create(Owner.transform));
                Contract.ValidateTranslatedSource(
                    Source,
                    Source.Root,
                    Id,
                    true);
                return Contract;
            }
            internal override bool MatchesMetadata(JALLETIXNativeResolver Source) =>
                !Source.SurfaceRenderer &&
                !Source.GeneratedSurfaceMaterial &&
                Source.Presentation == Presentation.Source;
            internal override void ValidateBindings(Transform Template, BiomeId Id)
            {
                Emitter.Validate(Template, Id, "translated SporeCloud emitter");
                Setting.Validate(Template, Id, "translated SporeCloud run setting");
                Presentation.Validate(Template, Id, "native resolver presentation");
            }
            internal override void ValidateMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                bool Argument) => ValidateSporeCloudMetadata(
                    Source,
                    Id,
                    Effects,
                    PresentationIndex,
                    Argument);
            /// <summary>
            /// Template-time shape. The emitter's object must be an inactive direct child of the
            /// owner holding exactly Transform, the emitter and the run setting, with no PhotonView
            /// or Collider. Both components must be enabled and unique in the owner's subtree. It
            /// sits at the volume centre in local space with identity rotation and unit scale.
            /// </summary>
            protected override void ValidateTranslatedShape(
                JALLETIXNativeResolver Source,
                GameObject Owner,
                BiomeId Id,
                bool Argument)
            {
                WindAffectedStatusEmitter Emitter = this.Emitter.Source;
                DisableBasedOnRunSettings Setting = this.Setting.Source;
                TranslatedTransform.Validate(
                    Emitter.transform,
                    Id,
                    "translated SporeCloud",
                    Argument);
                if (Owner.GetComponentsInChildren<WindAffectedStatusEmitter>(true).Length != 1 ||
                    Owner.GetComponentsInChildren<DisableBasedOnRunSettings>(true).Length != 1 ||
                    Emitter.transform.parent != Owner.transform || Emitter.gameObject.activeSelf ||
                    !Emitter.enabled || !Setting.enabled ||
                    Setting.gameObject != Emitter.gameObject ||
                    Emitter.GetComponents<Component>().Length != 3 ||
                    Emitter.GetComponent<PhotonView>() ||
                    Emitter.GetComponent<Collider>() ||
                    Emitter.transform.localPosition != Volume.Center ||
                    Emitter.transform.localRotation != Quaternion.identity ||
                    Emitter.transform.localScale != Vector3.one)
                    throw Invalid(
                        Id,
                        Source,
                        "translated SporeCloud shape is invalid",
                        Argument);
            }
            /// <summary>
            /// Runtime rebind repeats the component-level checks but not the local position,
            /// rotation or scale.
            /// </summary>
            internal override ResolvedNativeResolver Resolve(
                Transform RuntimeRoot,
                JALLETIXNativeResolver Source,
                GameObject ResolvedRoot,
                BiomeId Id)
            {
                WindAffectedStatusEmitter Emitter = this.Emitter.Resolve(RuntimeRoot, Id, "translated SporeCloud emitter");
                DisableBasedOnRunSettings Setting = this.Setting.Resolve(RuntimeRoot, Id, "translated SporeCloud run setting");
                JalletixEffectAuthoring Presentation = this.Presentation.Resolve(RuntimeRoot, Id, "native resolver presentation");
                if (Source.SurfaceRenderer || Source.GeneratedSurfaceMaterial ||
                    Source.Presentation != Presentation)
                    throw new InvalidOperationException($"Biome '{Id}' changed a native resolver after sealing.");
                TranslatedTransform.Validate(Emitter.transform, Id, "translated SporeCloud", false);
                if (Emitter.gameObject.activeSelf || !Emitter.enabled || !Setting.enabled ||
                    Setting.gameObject != Emitter.gameObject ||
                    Emitter.GetComponents<Component>().Length != 3 ||
                    Emitter.GetComponent<PhotonView>() ||
                    Emitter.GetComponent<Collider>())
                    throw new InvalidOperationException($"Biome '{Id}' changed its translated SporeCloud shape after sealing.");
                return ResolvedNativeResolver.CreateSporeCloud(
                    ResolvedRoot,
                    Volume,
                    PresentationIndex,
                    Emitter,
                    Setting);
            }
            /// <summary>
            /// Slots five, six and seven hold the emitter, the run setting and the presentation;
            /// slots one to four are written empty.
            /// </summary>
            protected override void WriteBindings(System.IO.BinaryWriter Writer)
            {
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(false);
                Writer.Write(true);
                Emitter.WriteManifest(Writer);
                Writer.Write(true);
                Setting.WriteManifest(Writer);
                Writer.Write(true);
                Presentation.WriteManifest(Writer);
            }

            /// <summary>
            /// Spore clouds first share the weather presentation rule. They then need a Sphere
            /// volume, a presentation with Duration exactly 0, and a presentation root strictly
            /// inside the resolver root: an equal root fails, and so does one outside it.
            /// </summary>
            static void ValidateSporeCloudMetadata(
                JALLETIXNativeResolver Source,
                BiomeId Id,
                IReadOnlyList<EffectAuthoringContract> Effects,
                int PresentationIndex,
                bool Argument)
            {
                if (Source.SurfaceRenderer || Source.GeneratedSurfaceMaterial ||
                    PresentationIndex < 0 || PresentationIndex >= Effects.Count ||
                    Effects[PresentationIndex].Source.Mode != JalletixEffectMode.Zone)
                    throw Invalid(
                        Id,
                        Source,
                        "native weather and SporeCloud require one creator-owned Zone presentation",
                        Argument);
                if (Source.Volume.Shape != JalletixZoneShape.Sphere ||
                    Effects[PresentationIndex].Source.Duration != 0f ||
                    Effects[PresentationIndex].Root.Source == Source.Root ||
                    !TransformOwnership.Contains(
                        Source.Root.transform,
                        Effects[PresentationIndex].Root.Source.transform))
                    throw Invalid(
                        Id,
                        Source,
                        "SporeCloud requires a strict owned duration-zero Sphere presentation",
                        Argument);
                NativeResolverVolume.WorldSphereRadius(Source.Root.transform, Source.Volume);
            }
        }
    }
}
