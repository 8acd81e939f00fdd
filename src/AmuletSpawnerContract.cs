/*
 * Records each authored amulet-statue source beneath a biome's floor root as a contract, so the
 * same components can later be found in a sealed instance and their native statue generator
 * configured. CreateAll runs once on the template. It rejects sources inside generated candidates,
 * gathers terrain materials reachable from the floor, builds the contracts and sorts them by key,
 * then asks the authoring type for statue coverage. AmuletSpawnerPlan wraps the sorted contracts,
 * and a provider must be bound before Configure, or before WriteManifest with External set.
 * Configure resolves each contract in key order, hands it to the run's recipe and enrolls it for
 * quicksave. Validate and WriteManifest compare and serialize the facts captured at construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Peak;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>One fixed amulet source and its supported physical-support contract.</summary>
    internal sealed class AmuletSpawnerContract
    {
        /// <summary>
        /// Bindings recorded relative to the template root, so Resolve and Validate can locate the
        /// matching authoring component, its single native generator and its biome marker in
        /// another copy of the hierarchy.
        /// </summary>
        private readonly ComponentBinding<JalletixAmuletSpawnerAuthoring> Component;
        private readonly ComponentBinding<PropSpawner_AmuletStatues> Generator;
        private readonly ComponentBinding<Biome> BiomeMarker;
        /// <summary>
        /// Authored volume, raw category and presentation captured at construction; Validate
        /// compares the live source against these field by field or by reference.
        /// </summary>
        private readonly JalletixZoneVolume Volume;
        private readonly JalletixAmuletOpportunityCategory AuthoredCategory;
        private readonly JalletixAmuletPresentation Presentation;
        /// <summary>
        /// Assigned only in the custom-pedestal branch of the constructor, so ResolveAnchor and the
        /// anchor checks are meaningful for custom pedestals alone.
        /// </summary>
        private readonly TransformBinding Anchor;
        /// <summary>
        /// One array built by CreateAll and shared by every contract it creates; Configure hands it
        /// to PSC_RequiredMaterial constraints.
        /// </summary>
        private readonly Material[] TerrainMaterials;

        /// <summary>Gets the sealed valid amulet statue category.</summary>
        internal int Category { get; }

        /// <summary>Gets the deterministic root-relative source identity.</summary>
        internal string Key { get; }

        /// <summary>Gets the retained authored source.</summary>
        internal JalletixAmuletSpawnerAuthoring Source { get { return Component.Source; } }

        /// <summary>Gets the retained public pedestal presentation.</summary>
        internal JalletixAmuletPresentation Pedestal { get { return Presentation; } }

        /// <summary>Prepares all fixed three-slot sources after candidate amounts are captured.</summary>
        /// <param name="Definition">The sealed biome definition.</param>
        /// <param name="Root">The fixed sealed-template root.</param>
        /// <param name="Graph">The normal physical level-candidate graph.</param>
        /// <param name="OpportunityCoverage">The exact-only statue range owned by typed sources.</param>
        internal static AmuletSpawnerContract[] CreateAll(JalletixBiomeDefinition Definition, Transform Root, AuthoringCandidateGraph Graph, out int OpportunityCoverage)
        {
            // The floor root bounds where sources may live and is the starting point of the
            // terrain-material search.
            Transform floor = Definition.Anchors.FloorRoot.transform;
            JalletixAmuletSpawnerAuthoring[] sources = Root.GetComponentsInChildren<JalletixAmuletSpawnerAuthoring>(includeInactive: true);
            // Runs before the empty check, so a candidate holding an authoring component, even an
            // inactive one, fails the biome whether or not any template sources exist.
            foreach (GameObject Candidate in Graph.Ordered)
                if (Candidate.GetComponentInChildren<JalletixAmuletSpawnerAuthoring>(true))
                    throw new ArgumentException("An amulet source cannot be a generated candidate.", nameof(Definition));
            // With no sources, coverage is zero and the material search is skipped;
            // AmuletSpawnerPlan.Create turns the empty array into a null plan.
            if (sources.Length == 0)
            {
                OpportunityCoverage = 0;
                return Array.Empty<AmuletSpawnerContract>();
            }

            // Materials are captured once for the whole biome, and a biome with any source must
            // yield at least one material.
            Material[] materials = CaptureTerrainMaterials(floor, Graph);
            if (materials.Length == 0)
                throw new ArgumentException("An amulet source requires material-bearing physical terrain.", nameof(Definition));
            AmuletSpawnerContract[] contracts = new AmuletSpawnerContract[sources.Length];
            for (int S = 0; S < sources.Length; S++)
            {
                JalletixAmuletSpawnerAuthoring Source = sources[S];
                // A source must be enabled, lie strictly below the floor root rather than on it,
                // sit in the floor's hierarchy, and have no PropSpawner on the path from the
                // floor.
                if (!Source.enabled || Source.transform == floor || !TransformOwnership.Contains(floor, Source.transform) || TransformOwnership.HasPropSpawnerInPath(floor, Source.transform))
                    throw new ArgumentException("An amulet source must be enabled beneath FloorRoot and outside generated storage.", nameof(Definition));
                ZoneVolumeContract.Validate(Source.Volume, Definition.BiomeId, Source.name, true);
                // Sources come in GetComponentsInChildren order here; the sort below replaces that
                // with key order.
                contracts[S] = new AmuletSpawnerContract(Root, Source, Definition.Behavior, materials);
            }
            // An ordinal sort on the structural key makes the order independent of hierarchy
            // enumeration, and SourceBindings, Configure and the manifest all follow this order.
            Array.Sort(contracts, delegate(AmuletSpawnerContract Left, AmuletSpawnerContract Right)
            {
                return StringComparer.Ordinal.Compare(Left.Key, Right.Key);
            });
            (int Coverage, int Actual) = JalletixAmuletSpawnerAuthoring.CapturePotential(
                floor,
                Definition.VariationDefinitions,
                contracts,
                delegate(AmuletSpawnerContract Source) { return (Source.Source.transform, Source.Category); });
            // CapturePotential returns both the coverage and a count; a count above one means an
            // occurrence could select two sources, which is refused.
            if (Actual > 1)
                throw new ArgumentException("An occurrence can contain only one selected amulet source.", nameof(Definition));
            OpportunityCoverage = Coverage;
            return contracts;
        }

        /// <summary>
        /// Binds the source and its native parts, resolves the category and checks that the
        /// presentation type is supported.
        /// </summary>
        private AmuletSpawnerContract(Transform Root, JalletixAmuletSpawnerAuthoring Source, JalletixBiomeBehavior Behavior, Material[] TerrainMaterials)
        {
            Component = ComponentBinding<JalletixAmuletSpawnerAuthoring>.Create(Root, Source);
            LevelGenStep[] Steps = Source.GetComponentsInChildren<LevelGenStep>(true);
            Biome[] Markers = Source.GetComponentsInChildren<Biome>(true);
            // The source subtree must hold exactly one LevelGenStep, whose runtime type is exactly
            // PropSpawner_AmuletStatues and not a subclass, plus exactly one Biome marker.
            if (Steps.Length != 1 || !(Steps[0] is PropSpawner_AmuletStatues Native) || Native.GetType() != typeof(PropSpawner_AmuletStatues) || Markers.Length != 1)
                throw new ArgumentException("An amulet source requires its compiled native generator and biome marker.", nameof(Source));
            Generator = ComponentBinding<PropSpawner_AmuletStatues>.Create(Root, Native);
            BiomeMarker = ComponentBinding<Biome>.Create(Root, Markers[0]);
            Volume = Source.Volume;
            AuthoredCategory = Source.Category;
            Presentation = Source.Presentation;
            // The category used by the generator comes from the authored value combined with the
            // biome behavior, while AuthoredCategory keeps the raw value for Validate.
            Category = JalletixAmuletSpawnerAuthoring.ResolveCategory(Source.Category, Behavior);
            this.TerrainMaterials = TerrainMaterials;
            // The key is the source's structural path relative to Root, so copies of the same
            // template produce the same key.
            Key = DeterministicObjectIdentity.RelativeComponentStructuralPath(Source, Root);
            // A custom pedestal must pass its own validity check, and its anchor is bound relative
            // to the model prefab's transform. A native pedestal needs nothing further, and any
            // other presentation type is rejected.
            if (Presentation is JalletixCustomAmuletPedestal Custom)
            {
                Custom.RequireValid();
                Anchor = TransformBinding.Create(Custom.ModelPrefab.transform, Custom.AmuletAnchor);
                return;
            }
            if (!(Presentation is JalletixNativeAmuletPedestal))
                throw new ArgumentException("The amulet presentation is unsupported.", nameof(Source));
        }

        /// <summary>Resolves and validates this source in a sealed instance.</summary>
        internal ResolvedAmuletSpawner Resolve(Transform Root, BiomeId Id)
        {
            // Finds the instance counterparts of the three bound components and packages them with
            // this contract for configuration.
            return new ResolvedAmuletSpawner(
                this,
                Component.Resolve(Root, Id, "amulet source"),
                Generator.Resolve(Root, Id, "amulet generator"),
                BiomeMarker.Resolve(Root, Id, "amulet biome marker"));
        }

        /// <summary>Validates retained source and native component identities.</summary>
        internal void Validate(Transform Root, BiomeId Id)
        {
            // After the binding checks, the authored category, each volume field and the
            // presentation reference must still equal the captured values; otherwise an exception
            // is thrown.
            Component.Validate(Root, Id, "amulet source");
            Generator.Validate(Root, Id, "amulet generator");
            BiomeMarker.Validate(Root, Id, "amulet biome marker");
            JalletixZoneVolume live = Source.Volume;
            if (Source.Category != AuthoredCategory || live.Shape != Volume.Shape || live.Center != Volume.Center || live.Size != Volume.Size || live.Radius != Volume.Radius || !ReferenceEquals(Source.Presentation, Presentation))
                throw new InvalidOperationException($"Biome '{Id}' changed its sealed amulet source.");
            // For custom pedestals, the anchor binding is rechecked against the model prefab's
            // current hierarchy.
            if (Presentation is JalletixCustomAmuletPedestal Custom)
            {
                Custom.RequireValid();
                Anchor.Validate(Custom.ModelPrefab.transform, Id.Value, "amulet anchor");
            }
        }

        /// <summary>Copies the sealed volume, category and exact physical placement policy.</summary>
        internal void Configure(ResolvedAmuletSpawner Resolved, MapHandler Handler, GameObject[] Candidates, Material NativeSentinel)
        {
            PropSpawner_AmuletStatues Generator = Resolved.Generator;
            Transform Source = Resolved.Authoring.transform;
            // A box uses Size x, z and y; any other shape uses the diameter for all three. For a
            // radius of 3, width, depth and cast depth are all 6.
            float width = Volume.Shape == JalletixZoneShape.Box ? Volume.Size.x : Volume.Radius * 2f;
            float depth = Volume.Shape == JalletixZoneShape.Box ? Volume.Size.z : Volume.Radius * 2f;
            float castDepth = Volume.Shape == JalletixZoneShape.Box ? Volume.Size.y : Volume.Radius * 2f;
            // TransformVector applies the source's rotation and scale, and the magnitude gives the
            // world length. A box width of 4 under a uniform scale of 2 gives area.x = 8.
            Generator.area = new Vector2(Source.TransformVector(Vector3.right * width).magnitude, Source.TransformVector(Vector3.forward * depth).magnitude);
            Generator.rayLength = Source.TransformVector(Vector3.up * castDepth).magnitude;
            Generator.statueIndex = Category;
            Generator.props = Candidates;
            // Every PSC_RequiredMaterial constraint on the generator receives the shared
            // terrain-material array; other constraint types are left as they are.
            foreach (PropSpawnerConstraint Constraint in Generator.constraints)
                if (Constraint is PSC_RequiredMaterial Required)
                    Required.RequiredMaterial = TerrainMaterials;
            // The test is by reference, so a custom pedestal replaces material whenever its match
            // material is not literally null. A native pedestal replaces the sentinel, and a
            // custom one replaces its own match material.
            Generator.ReplaceMaterial = Presentation is JalletixNativeAmuletPedestal || (Presentation is JalletixCustomAmuletPedestal Native && !ReferenceEquals(Native.NativeSurfaceMatchMaterial, null));
            Generator.replaceThis = Presentation is JalletixCustomAmuletPedestal Custom
                ? Custom.NativeSurfaceMatchMaterial
                : NativeSentinel;
            Resolved.Biome.mapHandler = Handler;
        }

        /// <summary>Returns the fixed visual anchor after strict contract validation.</summary>
        internal Transform ResolveAnchor(GameObject Model)
        {
            // Looks up the bound anchor inside a spawned model, relying on the binding captured
            // for custom pedestals.
            return Anchor.Resolve(Model.transform);
        }

        /// <summary>Writes this voluntary optional-extension occurrence contract.</summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            // Order matters for the seal: three bindings, category, volume, custom flag, then, for
            // custom pedestals only, the anchor and whether a match material is set.
            Component.WriteManifest(Writer);
            Generator.WriteManifest(Writer);
            BiomeMarker.WriteManifest(Writer);
            Writer.Write(Category);
            ZoneVolumeContract.WriteManifest(Writer, Volume);
            Writer.Write(Presentation is JalletixCustomAmuletPedestal);
            if (!(Presentation is JalletixCustomAmuletPedestal Custom))
                return;
            Anchor.WriteManifest(Writer);
            Writer.Write(!ReferenceEquals(Custom.NativeSurfaceMatchMaterial, null));
        }

        /// <summary>
        /// Breadth-first search from the floor. It collects distinct materials from solid
        /// colliders' renderers and follows prop spawners into graph candidates, visiting each
        /// object at most once.
        /// </summary>
        private static Material[] CaptureTerrainMaterials(Transform Floor, AuthoringCandidateGraph Graph)
        {
            List<Material> registered = new List<Material>();
            HashSet<Material> seen = new HashSet<Material>();
            Queue<GameObject> pending = new Queue<GameObject>();
            HashSet<GameObject> visited = new HashSet<GameObject>();
            pending.Enqueue(Floor.gameObject);
            visited.Add(Floor.gameObject);
            while (pending.Count > 0)
            {
                GameObject Object = pending.Dequeue();
                foreach (Collider Collider in Object.GetComponentsInChildren<Collider>(true))
                {
                    // Skips disabled, trigger and rigidbody-attached colliders, and any collider
                    // under a FakeItem, Luggage, ScoutStatue or amulet source.
                    if (!Collider.enabled || Collider.isTrigger || Collider.attachedRigidbody || Collider.GetComponentInParent<FakeItem>(true) || Collider.GetComponentInParent<Luggage>(true) || Collider.GetComponentInParent<ScoutStatue>(true) || Collider.GetComponentInParent<JalletixAmuletSpawnerAuthoring>(true))
                        continue;
                    foreach (MeshRenderer Renderer in Collider.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Walks from the renderer up to, but not including, the collider's object.
                        // Any inactive step without a VariantObject excludes the renderer.
                        bool active = true;
                        for (Transform Item = Renderer.transform; Item != Collider.transform; Item = Item.parent)
                            if (!Item.gameObject.activeSelf && !Item.GetComponent<VariantObject>())
                                active = false;
                        if (!active)
                            continue;
                        foreach (Material Material in Renderer.sharedMaterials)
                            if (Material && seen.Add(Material))
                                registered.Add(Material);
                    }
                }
                foreach (PropSpawner Spawner in Object.GetComponentsInChildren<PropSpawner>(true))
                {
                    // Spawners inside an amulet source are not followed, so their props add no
                    // terrain materials.
                    if (Spawner.GetComponentInParent<JalletixAmuletSpawnerAuthoring>(true))
                        continue;
                    GameObject[] Props = NativePrefabContracts.EffectiveProps(Spawner);
                    // Only props that belong to the candidate graph are queued, and the visited
                    // set stops repeats and cycles.
                    if (Props != null)
                        foreach (GameObject Prop in Props)
                            if (Graph.Contains(Prop) && visited.Add(Prop))
                                pending.Enqueue(Prop);
                }
            }
            return registered.ToArray();
        }
    }

    /// <summary>One resolved amulet source in one current sealed biome.</summary>
    internal readonly struct ResolvedAmuletSpawner
    {
        internal ResolvedAmuletSpawner(AmuletSpawnerContract Contract, JalletixAmuletSpawnerAuthoring Authoring, PropSpawner_AmuletStatues Generator, Biome Biome)
        {
            this.Contract = Contract;
            this.Authoring = Authoring;
            this.Generator = Generator;
            this.Biome = Biome;
        }

        /// <summary>Gets the sealed source contract.</summary>
        internal AmuletSpawnerContract Contract { get; }

        /// <summary>Gets the current authored source component.</summary>
        internal JalletixAmuletSpawnerAuthoring Authoring { get; }

        /// <summary>Gets the native amulet-statue generator.</summary>
        internal PropSpawner_AmuletStatues Generator { get; }

        /// <summary>Gets the native biome participation marker.</summary>
        internal Biome Biome { get; }
    }

    /// <summary>Every fixed enabled amulet source in one biome, assigned to occurrence slots.</summary>
    internal sealed class AmuletSpawnerPlan
    {
        /// <summary>
        /// Contracts in key order; SourceBindings uses the same indexes.
        /// </summary>
        private readonly AmuletSpawnerContract[] Contracts;
        /// <summary>
        /// Set by BindProvider and cleared by ClearExternal; Configure, and WriteManifest with
        /// External set, throw while it is null.
        /// </summary>
        private NativeAmuletSourceContract Provider;

        private AmuletSpawnerPlan(AmuletSpawnerContract[] Contracts, int Coverage)
        {
            this.Contracts = Contracts;
            OpportunityCoverage = Coverage;
            string[] bindings = new string[Contracts.Length];
            // Each binding is "authored:" followed by the contract key, so a source with key "A/B"
            // binds as "authored:A/B".
            for (int I = 0; I < bindings.Length; I++) bindings[I] = "authored:" + Contracts[I].Key;
            SourceBindings = Array.AsReadOnly(bindings);
        }

        /// <summary>Gets the exact contiguous statue range owned by authored sources.</summary>
        internal int OpportunityCoverage { get; }

        /// <summary>Gets deterministic recovery bindings for the fixed native sources.</summary>
        internal IReadOnlyList<string> SourceBindings { get; }

        /// <summary>Prepares typed sources after amounts and before any instantiation.</summary>
        internal static AmuletSpawnerPlan Create(JalletixBiomeDefinition Definition, Transform Root, AuthoringCandidateGraph Graph)
        {
            AmuletSpawnerContract[] Contracts = AmuletSpawnerContract.CreateAll(Definition, Root, Graph, out int Coverage);
            // Callers receive null rather than an empty plan when the biome has no sources.
            return Contracts.Length == 0 ? null : new AmuletSpawnerPlan(Contracts, Coverage);
        }

        /// <summary>Binds the sealed optional extension provider after activation.</summary>
        internal void BindProvider(NativeAmuletSourceContract Provider)
        {
            this.Provider = Provider;
        }

        /// <summary>Removes an optional extension's live binding during cleanup.</summary>
        internal void ClearExternal()
        {
            Provider = null;
        }

        /// <summary>Configures every sealed native amulet source and registers every live slot.</summary>
        internal void Configure(Transform Root, BiomeId Id, MapRun Run, MapSlot Owner)
        {
            // The provider is checked before any contract is resolved, so a missing provider
            // configures nothing.
            NativeAmuletRecipe Recipe = Run.AmuletRecipe(Provider ?? throw new InvalidOperationException("The native amulet provider was not sealed before placement."));
            for (int I = 0; I < Contracts.Length; I++)
            {
                // Each contract is resolved, configured through the recipe, then enrolled under
                // the binding with the same index.
                ResolvedAmuletSpawner Resolved = Contracts[I].Resolve(Root, Id);
                Recipe.Configure(Resolved, Run.Handler);
                Run.Quicksave.EnrollAmuletSource(Owner, Resolved.Generator, SourceBindings[I]);
            }
        }

        /// <summary>Validates every fixed source and generator identity before reveal.</summary>
        internal void Validate(Transform Root, BiomeId Id)
        {
            // Stops at the first contract that throws.
            Array.ForEach(Contracts, Contract => Contract.Validate(Root, Id));
        }

        /// <summary>Writes construction and external-provider half of the occurrence seal.</summary>
        internal void WriteManifest(BinaryWriter Writer, bool External)
        {
            // The layout is a versioned header, the count, the coverage, then each contract in key
            // order, with the provider fingerprint appended only when External is true.
            Writer.Write("JALLETIX/AmuletSpawner/v1");
            Writer.Write(Contracts.Length);
            Writer.Write(OpportunityCoverage);
            Array.ForEach(Contracts, Contract => Contract.WriteManifest(Writer));
            if (External)
                (Provider ?? throw new InvalidOperationException("The native amulet provider has no live compatibility seal.")).WriteFactoryFingerprint(Writer);
        }
    }
}
