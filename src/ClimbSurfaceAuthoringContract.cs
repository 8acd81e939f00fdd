/*
 * Builds, re-checks and resolves the climb-surface rules a biome template authors, either per
 * GameObject or per PhysicsMaterial on the template root. CreateAll walks the template and then
 * each graph in Graph.Ordered, groups eligible Colliders by GameObject, pairs each targeted
 * GameObject with exactly one native ClimbModifierSurface, and returns object contracts first,
 * then one contract per material rule. ValidateAll reruns that discovery and compares the result
 * with earlier contracts position by position. ResolveAll binds the contracts to a runtime root
 * and map slot, rejects any drift, and builds a catalog whose definition indices equal contract
 * positions. Authoring errors are ArgumentException; runtime drift is InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// One climb definition: an object rule tied to a single GameObject, or one material rule from the
/// root carrier. Kind decides which of ObjectAuthoring and MaterialAuthoring is set; the other
/// stays null.
/// </summary>
internal sealed class ClimbSurfaceAuthoringContract
{
    /// <summary>
    /// The byte value is the first thing WriteManifest writes for a contract, so these numbers are
    /// part of the manifest layout.
    /// </summary>
    private enum DefinitionKind : byte
    {
        Object = 0,
        Material = 1,
    }

    /// <summary>
    /// One target GameObject's native surface and its eligible Colliders, kept as ComponentBindings
    /// relative to the owner's binding root so the same components can be found again under a
    /// runtime root.
    /// </summary>
    private sealed class TargetBinding
    {
        internal TargetBinding(
            AuthoringBindingOwner owner,
            ComponentBinding<ClimbModifierSurface> surface,
            ComponentBinding<Collider>[] colliders,
            string[] colliderTypes,
            int layer)
        {
            Owner = owner;
            Surface = surface;
            Colliders = colliders;
            ColliderTypes = colliderTypes;
            Layer = layer;
        }

        internal AuthoringBindingOwner Owner { get; }
        internal ComponentBinding<ClimbModifierSurface> Surface { get; }
        internal ComponentBinding<Collider>[] Colliders { get; }
        internal string[] ColliderTypes { get; }
        internal int Layer { get; }

        /// <summary>
        /// Authoring-time check: the surface must pass ValidNative with speed and stamina
        /// multipliers both exactly 1. Each Collider must sit on Target itself, and its runtime
        /// type name is stored so Resolve can detect a replaced component.
        /// </summary>
        internal static TargetBinding Create(TargetDraft Draft, ClimbModifierSurface Surface, BiomeId Id)
        {
            if (!ValidNative(Surface, RequireNeutralMultipliers: true))
                throw Invalid(Id, Draft.Target, "has a nonneutral native climb surface");
            ComponentBinding<Collider>[] colliders = new ComponentBinding<Collider>[Draft.Colliders.Count];
            string[] colliderTypes = new string[Draft.Colliders.Count];
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = Draft.Colliders[i];
                if (collider.gameObject != Draft.Target)
                    throw Invalid(Id, Draft.Target, "has foreign Collider coverage");
                colliders[i] = ComponentBinding<Collider>.Create(Draft.Owner.BindingRoot, collider);
                // FullName can be null for some types, so the short Name is stored instead of
                // null.
                colliderTypes[i] = collider.GetType().FullName ?? collider.GetType().Name;
            }
            return new TargetBinding(
                Draft.Owner,
                ComponentBinding<ClimbModifierSurface>.Create(Draft.Owner.BindingRoot, Surface),
                colliders,
                colliderTypes,
                Draft.Target.layer);
        }

        /// <summary>
        /// Only for owners that are not generated; the binding is resolved straight under
        /// RuntimeRoot, and no generated root is recorded.
        /// </summary>
        internal ResolvedTargetBinding ResolveStable(Transform RuntimeRoot, BiomeId Id)
        {
            if (Owner.Generated)
                throw new InvalidOperationException(
                    "Biome '" + Id + "' cannot resolve a generated climb target as stable.");
            return Resolve(RuntimeRoot, null, Id);
        }

        /// <summary>
        /// Returns false without error when the owner is not generated or the candidate does not
        /// match the surface binding. On a match, the candidate's root serves both as the binding
        /// root and as GeneratedRoot, so ValidateCarrier later looks up the object authoring under
        /// that same root.
        /// </summary>
        internal bool TryResolveGenerated(
            ClimbModifierSurface Candidate,
            BiomeId Id,
            out ResolvedTargetBinding Resolved)
        {
            Resolved = default;
            if (!Owner.Generated ||
                !Surface.TryMatchGenerated(
                    Owner,
                    Candidate,
                    Id,
                    "generated climb surface",
                    out Transform candidateRoot))
                return false;
            Resolved = Resolve(candidateRoot, candidateRoot, Id);
            return true;
        }

        /// <summary>
        /// Layout: owner, surface binding, layer, Collider count, then one (binding, type name)
        /// pair per Collider in stored order, then a fixed block of native-state values.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Owner.WriteManifest(Writer);
            Surface.WriteManifest(Writer);
            Writer.Write(Layer);
            Writer.Write(Colliders.Length);
            for (int i = 0; i < Colliders.Length; i++)
            {
                Colliders[i].WriteManifest(Writer);
                Writer.Write(ColliderTypes[i]);
            }
            // Native timing and status state must be genuinely neutral.
            Writer.Write(false);
            ManifestEncoding.WriteScalar(Writer, 1f);
            ManifestEncoding.WriteScalar(Writer, 0f);
            ManifestEncoding.WriteScalar(Writer, 1f);
            Writer.Write(false);
            Writer.Write(0);
            Writer.Write(false);
            ManifestEncoding.WriteScalar(Writer, 0.5f);
            ManifestEncoding.WriteScalar(Writer, 0.5f);
            Writer.Write(false);
            Writer.Write(false);
            ManifestEncoding.WriteScalar(Writer, 0f);
        }

        /// <summary>
        /// Compares source components by reference and layer by value. Colliders are compared
        /// pairwise in order, which only lines up because CreateAll sorts them by path on every
        /// run.
        /// </summary>
        internal bool SameSource(TargetBinding Other)
        {
            if (!ReferenceEquals(Owner.SourceRoot, Other.Owner.SourceRoot) ||
                !ReferenceEquals(Surface.Source, Other.Surface.Source) ||
                Layer != Other.Layer ||
                Colliders.Length != Other.Colliders.Length)
                return false;
            for (int i = 0; i < Colliders.Length; i++)
                if (!ReferenceEquals(Colliders[i].Source, Other.Colliders[i].Source) ||
                    !string.Equals(
                        ColliderTypes[i],
                        Other.ColliderTypes[i],
                        StringComparison.Ordinal))
                    return false;
            return true;
        }

        /// <summary>
        /// Resolves the surface and each Collider under BindingRoot, then requires the original
        /// layer, a native state that still passes ValidNative, and the same Collider set.
        /// Multipliers here only need to be valid; neutrality is required at authoring time alone.
        /// </summary>
        private ResolvedTargetBinding Resolve(
            Transform BindingRoot,
            Transform GeneratedRoot,
            BiomeId Id)
        {
            ClimbModifierSurface surface = Surface.Resolve(BindingRoot, Id, "climb surface");
            Collider[] colliders = new Collider[Colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
                colliders[i] = Colliders[i].Resolve(BindingRoot, Id, "climb-surface Collider");
            if (surface.gameObject.layer != Layer ||
                !ValidNative(surface, RequireNeutralMultipliers: false) ||
                !CollidersMatch(surface, colliders, ColliderTypes))
                throw Changed(Id, "changed native target shape at runtime");
            return new ResolvedTargetBinding(surface, colliders, GeneratedRoot);
        }

        /// <summary>
        /// Walks the Colliders on the surface's GameObject in GetComponents order, skips ineligible
        /// ones, and requires each eligible one to equal the next expected entry by reference,
        /// owning object and type name. Example: expected [A, B], actual [A, trigger T, B] passes
        /// because T is skipped; actual [B, A] fails on B; actual [A] fails at the end because 1 !=
        /// 2.
        /// </summary>
        private static bool CollidersMatch(
            ClimbModifierSurface Surface,
            IReadOnlyList<Collider> Expected,
            IReadOnlyList<string> ExpectedTypes)
        {
            Collider[] actual = Surface.GetComponents<Collider>();
            int expectedIndex = 0;
            foreach (Collider collider in actual)
            {
                if (!Eligible(collider))
                    continue;
                // The index check comes first, so an extra eligible Collider returns false instead
                // of indexing past Expected.
                if (expectedIndex >= Expected.Count ||
                    !ReferenceEquals(collider, Expected[expectedIndex]) ||
                    collider.gameObject != Surface.gameObject ||
                    !string.Equals(
                        collider.GetType().FullName,
                        ExpectedTypes[expectedIndex],
                        StringComparison.Ordinal))
                    return false;
                expectedIndex++;
            }
            return expectedIndex == Expected.Count;
        }

        /// <summary>
        /// Requires an enabled surface on the Terrain or Map layer, alone on its GameObject, with
        /// every native side effect at its inert value: no slide-down, slip, status, petrify,
        /// static cost, climb action or always-climbable range. Both multipliers must be valid;
        /// RequireNeutralMultipliers additionally pins them to exactly 1.
        /// </summary>
        private static bool ValidNative(
            ClimbModifierSurface Surface,
            bool RequireNeutralMultipliers)
        {
            return Surface.enabled &&
                   Surface.gameObject.layer is TerrainLayer or MapLayer &&
                   Surface.GetComponents<ClimbModifierSurface>().Length == 1 &&
                   !Surface.onlySlideDown &&
                   Surface.slipModifier.Equals(0f) &&
                   !Surface.applyStatus &&
                   Surface.statusType == default(CharacterAfflictions.STATUSTYPE) &&
                   !Surface.applyPetrify &&
                   Surface.statusAmount.Equals(0.5f) &&
                   Surface.statusCooldown.Equals(0.5f) &&
                   !Surface.staticClimbCost &&
                   Surface.onClimbAction == null &&
                   !Surface.hasAlwaysClimbableRange &&
                   Surface.alwaysClimbableRange.Equals(0f) &&
                   ValidMultiplier(Surface.speedMultiplier) &&
                   ValidMultiplier(Surface.staminaUsageMultiplier) &&
                   (!RequireNeutralMultipliers ||
                    (Surface.speedMultiplier.Equals(1f) &&
                     Surface.staminaUsageMultiplier.Equals(1f)));
        }
    }

    /// <summary>
    /// A value snapshot of a PhysicsMaterial, so a rule can be rejected when its material keeps the
    /// same reference but its name, friction, bounce or combine modes change.
    /// </summary>
    private readonly struct PhysicsMaterialIdentity : IEquatable<PhysicsMaterialIdentity>
    {
        private readonly string Name;
        private readonly float DynamicFriction;
        private readonly float StaticFriction;
        private readonly float Bounciness;
        private readonly PhysicsMaterialCombine FrictionCombine;
        private readonly PhysicsMaterialCombine BounceCombine;

        private PhysicsMaterialIdentity(
            string Name,
            float DynamicFriction,
            float StaticFriction,
            float Bounciness,
            PhysicsMaterialCombine FrictionCombine,
            PhysicsMaterialCombine BounceCombine)
        {
            this.Name = Name;
            this.DynamicFriction = DynamicFriction;
            this.StaticFriction = StaticFriction;
            this.Bounciness = Bounciness;
            this.FrictionCombine = FrictionCombine;
            this.BounceCombine = BounceCombine;
        }

        /// <summary>
        /// Rejects a null or destroyed material and any non-finite friction or bounce value. A null
        /// name becomes empty so the manifest string write always gets a value.
        /// </summary>
        internal static PhysicsMaterialIdentity Capture(PhysicsMaterial Material, BiomeId Id)
        {
            if (!Material ||
                !float.IsFinite(Material.dynamicFriction) ||
                !float.IsFinite(Material.staticFriction) ||
                !float.IsFinite(Material.bounciness))
                throw new ArgumentException(
                    "Biome '" + Id + "' climb material has invalid physics values.",
                    "Template");
            return new PhysicsMaterialIdentity(
                Material.name ?? string.Empty,
                Material.dynamicFriction,
                Material.staticFriction,
                Material.bounciness,
                Material.frictionCombine,
                Material.bounceCombine);
        }

        /// <summary>
        /// Floats are written raw here, unlike the contract multipliers, which go through
        /// ManifestEncoding.WriteScalar.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(Name);
            Writer.Write(DynamicFriction);
            Writer.Write(StaticFriction);
            Writer.Write(Bounciness);
            Writer.Write((int)FrictionCombine);
            Writer.Write((int)BounceCombine);
        }

        /// <summary>
        /// float.Equals compares exact values, so any change in a captured number makes the
        /// identities differ.
        /// </summary>
        public bool Equals(PhysicsMaterialIdentity Other)
        {
            return string.Equals(Name, Other.Name, StringComparison.Ordinal) &&
                   DynamicFriction.Equals(Other.DynamicFriction) &&
                   StaticFriction.Equals(Other.StaticFriction) &&
                   Bounciness.Equals(Other.Bounciness) &&
                   FrictionCombine == Other.FrictionCombine &&
                   BounceCombine == Other.BounceCombine;
        }
    }

    /// <summary>
    /// A mutable per-GameObject accumulator used only inside CreateAll. A definition index of -1
    /// means that kind of rule does not apply.
    /// </summary>
    private sealed class TargetDraft
    {
        internal TargetDraft(AuthoringBindingOwner Owner, GameObject Target)
        {
            this.Owner = Owner;
            this.Target = Target;
        }

        internal AuthoringBindingOwner Owner { get; }
        internal GameObject Target { get; }
        internal List<Collider> Colliders { get; } = new List<Collider>();
        internal int ObjectDefinition { get; set; } = -1;
        internal int MaterialDefinition { get; set; } = -1;
    }

    /// <summary>
    /// The runtime counterpart of TargetDraft, keyed by the resolved surface; -1 again means no
    /// definition of that kind.
    /// </summary>
    private sealed class ResolvedTargetDraft
    {
        internal ResolvedTargetDraft(ClimbModifierSurface Surface)
        {
            this.Surface = Surface;
        }

        internal ClimbModifierSurface Surface { get; }
        internal int ObjectDefinition { get; set; } = -1;
        internal int MaterialDefinition { get; set; } = -1;
    }

    /// <summary>
    /// Both layer numbers are checked against the Terrain and Map layer names in
    /// SealInstalledProvider.
    /// </summary>
    private const int TerrainLayer = 20;
    private const int MapLayer = 21;
    /// <summary>
    /// Bits 20 and 21 set, that is 1048576 + 2097152 = 3145728; it must equal
    /// HelperFunctions.terrainMapMask.
    /// </summary>
    private const int TerrainMapMask = (1 << TerrainLayer) | (1 << MapLayer);
    /// <summary>
    /// Runs the layer check once, while the type initializes; if it throws, the first use of this
    /// class fails with a TypeInitializationException.
    /// </summary>
    private static readonly bool ProviderSealed = SealInstalledProvider();

    private readonly DefinitionKind Kind;
    private readonly AuthoringBindingOwner Owner;
    private readonly ComponentBinding<JalletixClimbSurfaceAuthoring> ObjectAuthoring;
    private readonly ComponentBinding<JalletixClimbSurfaceMaterialAuthoring> MaterialAuthoring;
    /// <summary>
    /// -1 for object contracts; otherwise the rule's position in the carrier's Rules list.
    /// </summary>
    private readonly int MaterialRuleIndex;
    /// <summary>
    /// 0 for object contracts; otherwise the carrier's rule count, rechecked at runtime so that an
    /// inserted or removed rule is rejected.
    /// </summary>
    private readonly int MaterialRuleCount;
    private readonly PhysicsMaterial Material;
    private readonly PhysicsMaterialIdentity MaterialIdentity;
    private readonly JalletixClimbSurfaceMode Mode;
    private readonly string Hook;
    private readonly float StaminaUsageMultiplier;
    private readonly float SpeedMultiplier;
    /// <summary>
    /// An object contract holds exactly one target. A material contract holds every target assigned
    /// to its rule, which is at least one, because CreateAll rejects uncovered rules.
    /// </summary>
    private readonly TargetBinding[] Targets;

    private ClimbSurfaceAuthoringContract(
        DefinitionKind Kind,
        AuthoringBindingOwner Owner,
        ComponentBinding<JalletixClimbSurfaceAuthoring> ObjectAuthoring,
        ComponentBinding<JalletixClimbSurfaceMaterialAuthoring> MaterialAuthoring,
        int MaterialRuleIndex,
        int MaterialRuleCount,
        PhysicsMaterial Material,
        PhysicsMaterialIdentity MaterialIdentity,
        JalletixClimbSurfaceMode Mode,
        string Hook,
        float StaminaUsageMultiplier,
        float SpeedMultiplier,
        TargetBinding[] Targets)
    {
        this.Kind = Kind;
        this.Owner = Owner;
        this.ObjectAuthoring = ObjectAuthoring;
        this.MaterialAuthoring = MaterialAuthoring;
        this.MaterialRuleIndex = MaterialRuleIndex;
        this.MaterialRuleCount = MaterialRuleCount;
        this.Material = Material;
        this.MaterialIdentity = MaterialIdentity;
        this.Mode = Mode;
        this.Hook = Hook;
        this.StaminaUsageMultiplier = StaminaUsageMultiplier;
        this.SpeedMultiplier = SpeedMultiplier;
        this.Targets = Targets;
    }

    /// <summary>
    /// Reading the field forces the type initializer, so a caller can make the layer check run at a
    /// chosen moment.
    /// </summary>
    internal static void SealProvider()
    {
        _ = ProviderSealed;
    }

    /// <summary>
    /// Applies the same multiplier rule used for authored values to a value supplied at runtime,
    /// naming the offending parameter.
    /// </summary>
    internal static void ValidateRuntimeMultiplier(float Value, string Parameter)
    {
        if (!ValidMultiplier(Value))
            throw new ArgumentOutOfRangeException(
                Parameter,
                Value,
                "A climb multiplier must be finite, nonnegative, and exactly synchronizable.");
    }

    /// <summary>
    /// The result order is the contract order that ValidateAll and ResolveAll rely on: object rules
    /// in objectSources order, then material rules in rule-list order.
    /// </summary>
    internal static ClimbSurfaceAuthoringContract[] CreateAll(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        var objectSources = AuthoringBindingOwner.GraphComponents<JalletixClimbSurfaceAuthoring>(
            Template,
            Id,
            Graph,
            "climb-surface authoring");
        var materialSources = AuthoringBindingOwner.GraphComponents<JalletixClimbSurfaceMaterialAuthoring>(
            Template,
            Id,
            Graph,
            "climb-surface material authoring");
        // At most one material carrier is allowed, and it must sit directly on Template, not in a
        // generated graph or on a child.
        if (materialSources.Count > 1 ||
            materialSources.Count == 1 &&
            (materialSources[0].Owner.Generated ||
             materialSources[0].Source.transform != Template))
            throw new ArgumentException(
                "Biome '" + Id + "' climb-surface material authoring must be unique and direct on the root.",
                "Template");

        // Maps each object-rule GameObject to its index in objectSources; TryAdd rejects a second
        // rule on the same GameObject.
        var objectDefinitions = new Dictionary<GameObject, int>();
        for (int i = 0; i < objectSources.Count; i++)
        {
            var authoring = objectSources[i];
            ValidateObjectSource(
                authoring.Owner,
                authoring.Source,
                Floor,
                Campfire,
                Id);
            if (!objectDefinitions.TryAdd(authoring.Source.gameObject, i))
                throw Invalid(Id, authoring.Source.gameObject, "contains multiple object rules on one GameObject");
        }

        JalletixClimbSurfaceMaterialAuthoring materialAuthoring = null;
        IReadOnlyList<JalletixClimbSurfaceMaterialRule> rules =
            Array.Empty<JalletixClimbSurfaceMaterialRule>();
        Dictionary<PhysicsMaterial, int> materialRules = null;
        PhysicsMaterialIdentity[] materialIdentities =
            Array.Empty<PhysicsMaterialIdentity>();
        if (materialSources.Count != 0)
        {
            materialAuthoring = materialSources[0].Source;
            // A carrier that is disabled, or one that shares its GameObject with another carrier,
            // is rejected instead of ignored.
            if (!materialAuthoring.enabled ||
                materialAuthoring.GetComponents<JalletixClimbSurfaceMaterialAuthoring>().Length != 1)
                throw Invalid(
                    Id,
                    materialAuthoring.gameObject,
                    "has a disabled or duplicate material-rule carrier");
            rules = materialAuthoring.Rules;
            if (rules.Count == 0)
                throw Invalid(Id, materialAuthoring.gameObject, "has no material rules");
            materialRules = new Dictionary<PhysicsMaterial, int>(rules.Count);
            materialIdentities = new PhysicsMaterialIdentity[rules.Count];
            for (int i = 0; i < rules.Count; i++)
            {
                JalletixClimbSurfaceMaterialRule rule = rules[i];
                // Rules are keyed by PhysicsMaterial object, so the same material in two rules
                // fails here, as do a null rule and a missing material.
                if (rule == null ||
                    !rule.PhysicsMaterial ||
                    !materialRules.TryAdd(rule.PhysicsMaterial, i))
                    throw Invalid(
                        Id,
                        materialAuthoring.gameObject,
                        "contains a missing or duplicate PhysicsMaterial rule");
                ValidateValues(
                    rule.Mode,
                    rule.EmitHook,
                    rule.StaminaUsageMultiplier,
                    rule.SpeedMultiplier,
                    Id,
                    "material rule");
                materialIdentities[i] = PhysicsMaterialIdentity.Capture(rule.PhysicsMaterial, Id);
            }
        }

        // targetDrafts keeps discovery order, which becomes binding and contract target order;
        // draftByObject only removes duplicates.
        var targetDrafts = new List<TargetDraft>();
        var draftByObject = new Dictionary<GameObject, TargetDraft>();
        // Builds an owner for the graph, gathers every Collider under it including inactive ones,
        // and sorts them by relative component path so drafts and their Collider lists follow path
        // order rather than hierarchy order.
        void AddColliderTargets(GameObject GraphRoot)
        {
            AuthoringBindingOwner owner = AuthoringBindingOwner.Create(
                Template,
                Graph,
                GraphRoot.transform,
                Id,
                "climb-surface Collider graph");
            Collider[] allColliders = GraphRoot.GetComponentsInChildren<Collider>(true);
            var sorted = new (string Path, Collider Collider)[allColliders.Length];
            for (int i = 0; i < sorted.Length; i++)
            {
                // A destroyed Collider stops discovery instead of being skipped, because skipping
                // it would silently change the target set.
                if (!allColliders[i])
                    throw Invalid(Id, GraphRoot, "contains a destroyed Collider");
                sorted[i] = (
                    DeterministicObjectIdentity.RelativeComponentPath<Collider>(
                        allColliders[i],
                        owner.BindingRoot,
                        0),
                    allColliders[i]);
            }
            Array.Sort(sorted, (Left, Right) =>
                StringComparer.Ordinal.Compare(Left.Path, Right.Path));
            foreach ((string _, Collider collider) in sorted)
            {
                // Ineligible Colliders, and Colliders outside the owner's allowed area, are
                // dropped without error; only object-rule carriers get a hard ownership check.
                if (!Eligible(collider) ||
                    !ValidOwnership(owner, collider.transform, Floor, Campfire))
                    continue;
                // draftByObject is shared across all graphs, so a GameObject reached from several
                // roots keeps the first owner, with Template visited first, and its Colliders once.
                if (!draftByObject.TryGetValue(collider.gameObject, out TargetDraft draft))
                {
                    draft = new TargetDraft(owner, collider.gameObject);
                    draftByObject.Add(collider.gameObject, draft);
                    targetDrafts.Add(draft);
                }
                if (!draft.Colliders.Contains(collider))
                    draft.Colliders.Add(collider);
            }
        }

        // The template comes first so that its owner wins for objects that other graphs also
        // reach.
        AddColliderTargets(Template.gameObject);
        foreach (GameObject graph in Graph.Ordered)
            AddColliderTargets(graph);
        // One flag per material rule; the array is empty when there is no carrier, so the coverage
        // check below does nothing.
        var materialRuleCovered = new bool[rules.Count];
        foreach (TargetDraft draft in targetDrafts)
        {
            draft.ObjectDefinition = objectDefinitions.TryGetValue(draft.Target, out int objectIndex)
                ? objectIndex : -1;
            // Only an Always object rule suppresses material matching. An EmitHook object rule
            // leaves the GameObject open to a material rule as well, so it can end up with both
            // definitions.
            bool alwaysMode = draft.ObjectDefinition >= 0 &&
                               objectSources[draft.ObjectDefinition].Source.Mode ==
                               JalletixClimbSurfaceMode.Always;
            if (!alwaysMode && materialRules != null)
            {
                // Every Collider of a GameObject must map to the same rule, or none may. Example:
                // A and B both on material rule 0 gives matched 0 with 2 of 2 Colliders; A on rule
                // 0 and B unmatched gives 1 of 2 and throws; A on rule 0 and B on rule 1 throws as
                // mixed.
                int matched = -1;
                int matchedColliders = 0;
                foreach (Collider collider in draft.Colliders)
                {
                    if (collider.sharedMaterial &&
                        materialRules.TryGetValue(collider.sharedMaterial, out int candidate))
                    {
                        if (matched >= 0 && matched != candidate)
                            throw Invalid(
                                Id,
                                draft.Target,
                                "mixes PhysicsMaterial rules on one fallback GameObject");
                        matched = candidate;
                        matchedColliders++;
                    }
                }
                if (matchedColliders != 0 && matchedColliders != draft.Colliders.Count)
                    throw Invalid(
                        Id,
                        draft.Target,
                        "mixes matched and unmatched Colliders on one fallback GameObject");
                draft.MaterialDefinition = matched;
                if (matched >= 0)
                    materialRuleCovered[matched] = true;
            }
        }
        // Each material rule must match at least one eligible target; materialAuthoring is
        // non-null whenever this array has entries.
        for (int i = 0; i < materialRuleCovered.Length; i++)
            if (!materialRuleCovered[i])
                throw Invalid(
                    Id,
                    materialAuthoring.gameObject,
                    "material rule " + i + " has no eligible fallback target");
        // An object rule on a GameObject that produced no draft has no eligible, owned Collider to
        // act on, so it is rejected.
        foreach (var object_ in objectDefinitions)
            if (!draftByObject.ContainsKey(object_.Key))
                throw Invalid(Id, object_.Key, "has no enabled non-trigger Collider on Terrain or Map layer");

        // Every authored Collider target must already own one immutable native
        // surface. Runtime resolution never adds native ownership.
        var nativeByObject = new Dictionary<GameObject, ClimbModifierSurface>();
        // Collects native surfaces by GameObject across all graphs. Meeting the same component
        // again through overlapping graphs is allowed; a second, different surface on one
        // GameObject throws. The && groups before the ||.
        void AddNativeSurfaces(GameObject GraphRoot)
        {
            foreach (ClimbModifierSurface native in GraphRoot.GetComponentsInChildren<ClimbModifierSurface>(true))
                if (!native ||
                    !nativeByObject.TryAdd(native.gameObject, native) &&
                    !ReferenceEquals(nativeByObject[native.gameObject], native))
                    throw Invalid(Id, GraphRoot, "contains a missing or duplicate native climb surface");
        }
        AddNativeSurfaces(Template.gameObject);
        foreach (GameObject graph in Graph.Ordered)
            AddNativeSurfaces(graph);

        // Only drafts with an object or material definition get bindings, and each removes its
        // native surface from nativeByObject, so anything left over belongs to no definition.
        var targetByObject = new Dictionary<GameObject, TargetBinding>();
        foreach (TargetDraft draft in targetDrafts)
        {
            if (draft.ObjectDefinition < 0 && draft.MaterialDefinition < 0)
                continue;
            if (!nativeByObject.Remove(draft.Target, out ClimbModifierSurface native))
                throw Invalid(Id, draft.Target, "has no paired native climb surface");
            targetByObject.Add(
                draft.Target,
                TargetBinding.Create(draft, native, Id));
        }
        // The loop throws on the first leftover entry, so only one unowned surface is named per
        // failure.
        if (nativeByObject.Count != 0)
            foreach (KeyValuePair<GameObject, ClimbModifierSurface> geometry in nativeByObject)
                throw Invalid(Id, geometry.Key, "contains an unowned native climb surface");

        var result = new ClimbSurfaceAuthoringContract[
            objectSources.Count + rules.Count];
        for (int i = 0; i < objectSources.Count; i++)
        {
            (AuthoringBindingOwner Owner, string Path, JalletixClimbSurfaceAuthoring Source) authoring =
                objectSources[i];
            JalletixClimbSurfaceAuthoring Source = authoring.Source;
            result[i] = new ClimbSurfaceAuthoringContract(
                DefinitionKind.Object,
                authoring.Owner,
                ComponentBinding<JalletixClimbSurfaceAuthoring>.Create(
                    authoring.Owner.BindingRoot,
                    Source),
                null,
                -1,
                0,
                null,
                default,
                Source.Mode,
                Source.EmitHook,
                Source.StaminaUsageMultiplier,
                Source.SpeedMultiplier,
                new[] { targetByObject[Source.gameObject] });
        }
        if (materialAuthoring is not null)
        {
            (AuthoringBindingOwner Owner, string Path, JalletixClimbSurfaceMaterialAuthoring Source) material =
                materialSources[0];
            // One carrier binding is shared by every material contract.
            var binding = ComponentBinding<JalletixClimbSurfaceMaterialAuthoring>.Create(
                material.Owner.BindingRoot,
                materialAuthoring);
            for (int ruleIndex = 0; ruleIndex < rules.Count; ruleIndex++)
            {
                JalletixClimbSurfaceMaterialRule rule = rules[ruleIndex];
                // Collects in targetDrafts order, matching the order used on every rerun of
                // discovery.
                var matching = new List<TargetBinding>();
                foreach (TargetDraft draft in targetDrafts)
                    if (draft.MaterialDefinition == ruleIndex)
                        matching.Add(targetByObject[draft.Target]);
                result[objectSources.Count + ruleIndex] = new ClimbSurfaceAuthoringContract(
                    DefinitionKind.Material,
                    material.Owner,
                    null,
                    binding,
                    ruleIndex,
                    rules.Count,
                    rule.PhysicsMaterial,
                    materialIdentities[ruleIndex],
                    rule.Mode,
                    rule.EmitHook,
                    rule.StaminaUsageMultiplier,
                    rule.SpeedMultiplier,
                    matching.ToArray());
            }
        }
        return result;
    }

    /// <summary>
    /// Reruns discovery and requires the same count and, position by position, the same source
    /// components and values. Authoring failures during the rerun are rethrown as
    /// InvalidOperationException with the cause attached; other exception types pass through
    /// unchanged.
    /// </summary>
    internal static void ValidateAll(
        IReadOnlyList<ClimbSurfaceAuthoringContract> Contracts,
        Transform Template,
        Transform Floor,
        Transform Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        ClimbSurfaceAuthoringContract[] discovered;
        try { discovered = CreateAll(Template, Floor, Campfire, Id, Graph); }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            throw new InvalidOperationException(
                "Biome '" + Id + "' changed its climb-surface catalog before sealing.",
                exception);
        }
        if (discovered.Length != Contracts.Count)
            throw Changed(Id, "changed its definition count");
        for (int i = 0; i < discovered.Length; i++)
            if (!Contracts[i].SameSource(discovered[i]))
                throw Changed(Id, "changed component identity or values");
    }

    /// <summary>
    /// Requires a live root and an unreleased slot. Generated targets are matched against surfaces
    /// from the terrain and campfire segments, each included only when ready, and deduplicated by
    /// instance ID. Stable targets resolve straight under RuntimeRoot.
    /// </summary>
    internal static ResolvedClimbSurfaceCatalog ResolveAll(
        IReadOnlyList<ClimbSurfaceAuthoringContract> Contracts,
        Transform RuntimeRoot,
        MapSlot Slot,
        BiomeId Id)
    {
        if (!RuntimeRoot || Slot.Released)
            throw new InvalidOperationException(
                "Biome '" + Id + "' climb-surface runtime root is unavailable.");
        var candidateSurfaces = new List<ClimbModifierSurface>();
        var seenSurfaces = new HashSet<int>();
        void AddSurfaces(GameObject FeatureRoot)
        {
            if (!FeatureRoot)
                return;
            // Inactive children are included, matching the discovery pass in CreateAll.
            foreach (ClimbModifierSurface surface in FeatureRoot.GetComponentsInChildren<ClimbModifierSurface>(true))
                if (surface && seenSurfaces.Add(surface.GetInstanceID()))
                    candidateSurfaces.Add(surface);
        }
        if (Slot.TerrainReady)
            AddSurfaces(Slot.Segment.segmentParent);
        if (Slot.CampfireReady)
            AddSurfaces(Slot.Segment.segmentCampfire);

        JalletixClimbSurfaceMaterialAuthoring materialCarrier = null;
        var definitions = new ResolvedClimbSurfaceDefinition[Contracts.Count];
        var drafts = new List<ResolvedTargetDraft>();
        var targetIndices = new Dictionary<ClimbModifierSurface, int>();
        for (int contractIndex = 0; contractIndex < Contracts.Count; contractIndex++)
        {
            ClimbSurfaceAuthoringContract contract = Contracts[contractIndex];
            JalletixClimbSurfaceMaterialRule resolvedRule = null;
            if (contract.Kind == DefinitionKind.Material)
            {
                // The carrier is resolved once, then reused for every later material contract.
                materialCarrier ??= contract.MaterialAuthoring.Resolve(
                    RuntimeRoot,
                    Id,
                    "climb-surface material authoring");
                resolvedRule = contract.ValidateMaterialCarrier(materialCarrier, RuntimeRoot, Id);
            }
            // Definition index equals contract index, and resolved targets refer to definitions by
            // that index.
            definitions[contractIndex] = new ResolvedClimbSurfaceDefinition(
                contract.Mode,
                contract.Hook,
                contract.StaminaUsageMultiplier,
                contract.SpeedMultiplier);
            foreach (TargetBinding binding in contract.Targets)
            {
                // A stable binding resolves exactly once, and failure throws.
                if (!binding.Owner.Generated)
                {
                    ResolvedTargetBinding resolved = binding.ResolveStable(RuntimeRoot, Id);
                    contract.ValidateCarrier(resolved, RuntimeRoot, resolvedRule, Id);
                    ApplyResolvedTarget(resolved, contract.Kind, contractIndex, ref drafts, ref targetIndices, Id);
                    continue;
                }
                // A generated binding may match several candidates or none; with no match it adds
                // nothing and raises no error.
                foreach (ClimbModifierSurface candidate in candidateSurfaces)
                {
                    if (!binding.TryResolveGenerated(candidate, Id, out ResolvedTargetBinding resolved))
                        continue;
                    contract.ValidateCarrier(resolved, RuntimeRoot, resolvedRule, Id);
                    ApplyResolvedTarget(
                        resolved, contract.Kind, contractIndex, ref drafts, ref targetIndices, Id);
                }
            }
        }
        // Targets appear in the order their surfaces were first resolved.
        var targets = new ResolvedClimbSurfaceTarget[drafts.Count];
        for (int i = 0; i < targets.Length; i++)
            targets[i] = new ResolvedClimbSurfaceTarget(
                drafts[i].Surface,
                drafts[i].ObjectDefinition,
                drafts[i].MaterialDefinition);
        return new ResolvedClimbSurfaceCatalog(definitions, targets);
    }

    /// <summary>
    /// Mode is stored as a single bool, which is enough because ValidateValues accepts only Always
    /// and EmitHook. Material identity bytes follow only when a material is present.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write((byte)Kind);
        Owner.WriteManifest(Writer);
        Writer.Write(ObjectAuthoring != null);
        ObjectAuthoring?.WriteManifest(Writer);
        Writer.Write(MaterialAuthoring != null);
        MaterialAuthoring?.WriteManifest(Writer);
        Writer.Write(MaterialRuleIndex);
        Writer.Write(MaterialRuleCount);
        Writer.Write(Mode == JalletixClimbSurfaceMode.EmitHook);
        Writer.Write(Hook);
        ManifestEncoding.WriteScalar(Writer, StaminaUsageMultiplier);
        ManifestEncoding.WriteScalar(Writer, SpeedMultiplier);
        Writer.Write(Material is not null);
        if (Material is not null)
            MaterialIdentity.WriteManifest(Writer);
        Writer.Write(Targets.Length);
        foreach (TargetBinding binding in Targets)
            binding.WriteManifest(Writer);
    }

    /// <summary>
    /// Source components and material are compared by reference and scalars by exact value. Object
    /// contracts carry a default MaterialIdentity on both sides, so that comparison passes for
    /// them.
    /// </summary>
    private bool SameSource(ClimbSurfaceAuthoringContract Other)
    {
        if (Kind != Other.Kind ||
            !ReferenceEquals(Owner.SourceRoot, Other.Owner.SourceRoot) ||
            !ReferenceEquals(ObjectAuthoring?.Source, Other.ObjectAuthoring?.Source) ||
            !ReferenceEquals(MaterialAuthoring?.Source, Other.MaterialAuthoring?.Source) ||
            MaterialRuleIndex != Other.MaterialRuleIndex ||
            MaterialRuleCount != Other.MaterialRuleCount ||
            !ReferenceEquals(Material, Other.Material) ||
            !MaterialIdentity.Equals(Other.MaterialIdentity) ||
            Mode != Other.Mode ||
            !string.Equals(Hook, Other.Hook, StringComparison.Ordinal) ||
            !StaminaUsageMultiplier.Equals(Other.StaminaUsageMultiplier) ||
            !SpeedMultiplier.Equals(Other.SpeedMultiplier) ||
            Targets.Length != Other.Targets.Length)
            return false;
        for (int i = 0; i < Targets.Length; i++)
            if (!Targets[i].SameSource(Other.Targets[i]))
                return false;
        return true;
    }

    /// <summary>
    /// The carrier must still be enabled, alone on its GameObject, directly on RuntimeRoot and hold
    /// the same rule count. The rule at this contract's index must keep the same material
    /// reference, captured material values, mode, hook and multipliers, and its values are then
    /// checked again.
    /// </summary>
    private JalletixClimbSurfaceMaterialRule ValidateMaterialCarrier(
        JalletixClimbSurfaceMaterialAuthoring Carrier,
        Transform RuntimeRoot,
        BiomeId Id)
    {
        if (!Carrier.enabled ||
            Carrier.GetComponents<JalletixClimbSurfaceMaterialAuthoring>().Length != 1 ||
            Carrier.transform != RuntimeRoot ||
            Carrier.Rules.Count != MaterialRuleCount)
            throw Changed(Id, "changed its runtime material carrier");
        JalletixClimbSurfaceMaterialRule rule = Carrier.Rules[MaterialRuleIndex];
        if (rule == null ||
            !ReferenceEquals(rule.PhysicsMaterial, Material) ||
            !MaterialIdentity.Equals(
                PhysicsMaterialIdentity.Capture(rule.PhysicsMaterial, Id)) ||
            rule.Mode != Mode ||
            !string.Equals(rule.EmitHook, Hook, StringComparison.Ordinal) ||
            !rule.StaminaUsageMultiplier.Equals(StaminaUsageMultiplier) ||
            !rule.SpeedMultiplier.Equals(SpeedMultiplier))
            throw Changed(Id, "changed a runtime material rule");
        ValidateValues(
            rule.Mode,
            rule.EmitHook,
            rule.StaminaUsageMultiplier,
            rule.SpeedMultiplier,
            Id,
            "runtime material rule");
        return rule;
    }

    /// <summary>
    /// For an object contract, the object carrier is looked up under the generated root when there
    /// is one, else under RuntimeRoot, and it must sit on the resolved surface's GameObject. For a
    /// material contract, each resolved Collider must still reference the rule's exact material.
    /// </summary>
    private void ValidateCarrier(
        ResolvedTargetBinding Target,
        Transform RuntimeRoot,
        JalletixClimbSurfaceMaterialRule RuntimeMaterialRule,
        BiomeId Id)
    {
        if (Kind == DefinitionKind.Object)
        {
            Transform bindingRoot = Target.GeneratedRoot ?? RuntimeRoot;
            JalletixClimbSurfaceAuthoring carrier = ObjectAuthoring.Resolve(
                bindingRoot,
                Id,
                "climb-surface authoring");
            if (carrier.gameObject != Target.Surface.gameObject)
                throw Changed(Id, "moved a runtime object carrier from its target");
            ValidateObjectCarrier(carrier, Id);
            return;
        }
        if (RuntimeMaterialRule == null)
            throw new InvalidOperationException(
                "Biome '" + Id + "' runtime material rule was not resolved.");
        foreach (Collider collider in Target.Colliders)
            if (!ReferenceEquals(collider.sharedMaterial, RuntimeMaterialRule.PhysicsMaterial))
                throw Changed(Id, "changed a runtime material target");
    }

    /// <summary>
    /// Every authored value must match the contract exactly before the shared value rules are
    /// applied again.
    /// </summary>
    private void ValidateObjectCarrier(JalletixClimbSurfaceAuthoring Carrier, BiomeId Id)
    {
        if (!Carrier.enabled ||
            Carrier.GetComponents<JalletixClimbSurfaceAuthoring>().Length != 1 ||
            Carrier.Mode != Mode ||
            !string.Equals(Carrier.EmitHook, Hook, StringComparison.Ordinal) ||
            !Carrier.StaminaUsageMultiplier.Equals(StaminaUsageMultiplier) ||
            !Carrier.SpeedMultiplier.Equals(SpeedMultiplier))
            throw Changed(Id, "changed a runtime object rule");
        ValidateValues(
            Carrier.Mode,
            Carrier.EmitHook,
            Carrier.StaminaUsageMultiplier,
            Carrier.SpeedMultiplier,
            Id,
            "runtime object rule");
    }

    /// <summary>
    /// Object carriers, unlike Colliders, fail hard when disabled, duplicated, or outside the
    /// owner's allowed area.
    /// </summary>
    private static void ValidateObjectSource(
        AuthoringBindingOwner Owner,
        JalletixClimbSurfaceAuthoring Source,
        Transform Floor,
        Transform Campfire,
        BiomeId Id)
    {
        if (!Source.enabled ||
            Source.GetComponents<JalletixClimbSurfaceAuthoring>().Length != 1 ||
            !ValidOwnership(Owner, Source.transform, Floor, Campfire))
            throw Invalid(
                Id,
                Source.gameObject,
                "has invalid ownership or a disabled or duplicate object carrier");
        ValidateValues(
            Source.Mode,
            Source.EmitHook,
            Source.StaminaUsageMultiplier,
            Source.SpeedMultiplier,
            Id,
            "object rule");
    }

    /// <summary>
    /// Both multipliers must be valid. Always requires an empty hook; EmitHook requires a hook that
    /// HookedPropRuntime.ValidateHook accepts. Always with a hook, and any other mode value, both
    /// reach the final throw.
    /// </summary>
    private static void ValidateValues(
        JalletixClimbSurfaceMode Mode,
        string Hook,
        float StaminaUsageMultiplier,
        float SpeedMultiplier,
        BiomeId Id,
        string Name)
    {
        if (!ValidMultiplier(StaminaUsageMultiplier) || !ValidMultiplier(SpeedMultiplier))
            throw new ArgumentException(
                "Biome '" + Id + "' climb " + Name +
                " multipliers must be finite, nonnegative, and exactly synchronizable.",
                "Template");
        switch (Mode)
        {
            case JalletixClimbSurfaceMode.Always:
                if (Hook.Length == 0)
                    return;
                break;
            case JalletixClimbSurfaceMode.EmitHook:
                try { HookedPropRuntime.ValidateHook(Hook, "Hook"); }
                catch (ArgumentException exception)
                {
                    throw new ArgumentException(
                        "Biome '" + Id + "' climb " + Name + " has an invalid emit hook.",
                        "Template",
                        exception);
                }
                return;
        }
        throw new ArgumentException(
            "Biome '" + Id + "' climb " + Name + " has an invalid mode or hook pairing.",
            "Template");
    }

    /// <summary>
    /// Only enabled, non-trigger Colliders on the Terrain or Map layer count; a destroyed or null
    /// Collider fails the first test.
    /// </summary>
    private static bool Eligible(Collider Collider)
    {
        return Collider &&
               Collider.enabled &&
               !Collider.isTrigger &&
               (Collider.gameObject.layer is TerrainLayer or MapLayer);
    }

    /// <summary>
    /// A stable owner's transform must lie under Floor or Campfire with no prop spawner on its
    /// path. A generated owner's transform must have no prop spawner on its path and no object
    /// named RuntimeMarkers or Presentation from itself up to the binding root, not counting the
    /// root.
    /// </summary>
    private static bool ValidOwnership(
        AuthoringBindingOwner Owner,
        Transform Value,
        Transform Floor,
        Transform Campfire)
    {
        if (!Owner.Generated)
            return (TransformOwnership.Contains(Floor, Value) ||
                    TransformOwnership.Contains(Campfire, Value)) &&
                   !TransformOwnership.HasPropSpawnerInPath(Owner.BindingRoot, Value);
        if (TransformOwnership.HasPropSpawnerInPath(Owner.BindingRoot, Value))
            return false;
        for (Transform current = Value;
             current && current != Owner.BindingRoot;
             current = current.parent)
            if (string.Equals(current.name, "RuntimeMarkers", StringComparison.Ordinal) ||
                string.Equals(current.name, "Presentation", StringComparison.Ordinal))
                return false;
        return true;
    }

    /// <summary>
    /// Fails when the installed layer names or the shared terrain-and-map mask differ from the
    /// constants above, since eligibility tests layers by number.
    /// </summary>
    private static bool SealInstalledProvider()
    {
        if (LayerMask.NameToLayer("Terrain") != TerrainLayer ||
            LayerMask.NameToLayer("Map") != MapLayer ||
            HelperFunctions.terrainMapMask.value != TerrainMapMask)
            throw new InvalidOperationException(
                "PEAK's Terrain and Map layer contract does not match climb-surface authoring.");
        return true;
    }

    /// <summary>
    /// NaN fails the comparison and negatives are rejected; the value must also round-trip exactly
    /// through ManifestEncoding.
    /// </summary>
    private static bool ValidMultiplier(float Value)
    {
        return Value >= 0f && ManifestEncoding.CanEncodeExactly(Value);
    }
    /// <summary>
    /// Authoring errors always name Template as the parameter, whichever nested object failed.
    /// </summary>
    private static ArgumentException Invalid(BiomeId Id, GameObject Target, string Reason)
    {
        return new ArgumentException(
            $"Biome '{Id}' climb target '{Target.name}' {Reason}.",
            "Template");
    }

    /// <summary>
    /// Used for drift found while comparing or resolving, as opposed to invalid authoring.
    /// </summary>
    private static InvalidOperationException Changed(BiomeId Id, string Reason)
    {
        return new InvalidOperationException($"Biome '{Id}' climb-surface catalog {Reason}.");
    }

    /// <summary>
    /// Merges resolved targets by surface. A surface may receive one object definition and one
    /// material definition; a repeat with the same index is accepted, while a different index of
    /// the same kind throws.
    /// </summary>
    private static void ApplyResolvedTarget(
        ResolvedTargetBinding Resolved,
        DefinitionKind ResolvedKind,
        int DefinitionIndex,
        ref List<ResolvedTargetDraft> Drafts,
        ref Dictionary<ClimbModifierSurface, int> Indices,
        BiomeId Id)
    {
        if (!Indices.TryGetValue(Resolved.Surface, out int index))
        {
            index = Drafts.Count;
            Indices.Add(Resolved.Surface, index);
            Drafts.Add(new ResolvedTargetDraft(Resolved.Surface));
        }
        ResolvedTargetDraft draft = Drafts[index];
        if (ResolvedKind == DefinitionKind.Object)
        {
            if (draft.ObjectDefinition >= 0 && draft.ObjectDefinition != DefinitionIndex)
                throw new InvalidOperationException(
                    "Biome '" + Id + "' runtime climb target has multiple object rules.");
            draft.ObjectDefinition = DefinitionIndex;
            return;
        }
        if (draft.MaterialDefinition >= 0 && draft.MaterialDefinition != DefinitionIndex)
            throw new InvalidOperationException(
                "Biome '" + Id + "' runtime climb target has multiple material rules.");
        draft.MaterialDefinition = DefinitionIndex;
    }
}
