/*
 * Captures the prop-spawner constraint layout and an optional custom statue from a biome template
 * as sealed contracts. It then re-checks them against the template, against stable and generated
 * runtime objects, and writes them into a binary manifest.
 * SpawnerConstraintAuthoringContract.Create builds prop-zone contracts first, because they report
 * which spawners are zone-bound. It builds no-spawn markers next, because their count decides
 * whether every spawner must carry a no-spawn constraint, and spawner contracts last.
 * StatueContract must have ResolveExternal called before Resolve will hand out a ResolvedStatue,
 * and ClearExternal undoes that step.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Groups the three kinds of constraint contracts for one biome so they are created, validated and
/// written together; the arrays are fixed at Create and never replaced.
/// </summary>
internal sealed class SpawnerConstraintAuthoringContract
{
    private readonly PropZoneContract[] PropZones;
    private readonly NoSpawnContract[] NoSpawnMarkers;
    private readonly SpawnerConstraintContract[] SpawnerConstraints;

    private SpawnerConstraintAuthoringContract(
        PropZoneContract[] PropZones,
        NoSpawnContract[] NoSpawnMarkers,
        SpawnerConstraintContract[] SpawnerConstraints)
    {
        this.PropZones = PropZones;
        this.NoSpawnMarkers = NoSpawnMarkers;
        this.SpawnerConstraints = SpawnerConstraints;
    }

    /// <summary>
    /// True when the template has at least one no-spawn marker; each spawner contract then demands
    /// exactly one no-spawn constraint, otherwise exactly none.
    /// </summary>
    private bool RequiresNoSpawn => NoSpawnMarkers.Length != 0;

    internal static SpawnerConstraintAuthoringContract Create(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        // Zones are built first because CreateAll also reports, through ZonedSpawners, the
        // spawners that a zone covers; spawner contracts read that set to decide whether they must
        // carry a zone constraint.
        PropZoneContract[] Zones = PropZoneContract.CreateAll(
            Template,
            Floor,
            Campfire,
            Id,
            Graph,
            out HashSet<PropSpawner> ZonedSpawners);
        NoSpawnContract[] NoSpawn = NoSpawnContract.CreateAll(Template, Id, Graph);
        // The flag passed here is the same test as RequiresNoSpawn, so creation and later
        // validation apply the same no-spawn rule.
        SpawnerConstraintContract[] Spawners = SpawnerConstraintContract.CreateAll(
            Template,
            Id,
            Graph,
            NoSpawn.Length != 0,
            ZonedSpawners);
        return new SpawnerConstraintAuthoringContract(Zones, NoSpawn, Spawners);
    }

    /// <summary>
    /// Re-checks every captured contract against the same template inputs used by Create; any
    /// contract that no longer matches throws from its own Validate.
    /// </summary>
    internal void Validate(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        foreach (PropZoneContract Zone in PropZones)
            Zone.Validate(Template, Floor, Campfire, Id, Graph);
        foreach (NoSpawnContract Marker in NoSpawnMarkers)
            Marker.Validate(Template, Id, Graph);
        foreach (SpawnerConstraintContract Spawner in SpawnerConstraints)
            Spawner.Validate(Template, Id, Graph, RequiresNoSpawn);
    }

    /// <summary>
    /// Only contracts whose owner is not generated are resolved under the runtime root here;
    /// generated ones are checked instead by ValidateGeneratedRuntime, which matches discovered
    /// components back to contracts.
    /// </summary>
    internal void ValidateStableRuntime(Transform Root, BiomeId Id)
    {
        foreach (PropZoneContract Zone in PropZones)
        {
            if (!Zone.Generated) Zone.ValidateStableRuntime(Root, Id);
        }

        foreach (NoSpawnContract Marker in NoSpawnMarkers)
        {
            if (!Marker.Generated) Marker.ValidateStableRuntime(Root, Id);
        }

        foreach (SpawnerConstraintContract Spawner in SpawnerConstraints)
        {
            if (!Spawner.Generated) Spawner.ValidateStableRuntime(Root, Id, RequiresNoSpawn);
        }
    }

    /// <summary>
    /// Scans the feature root, including inactive children, and considers only components that sit
    /// under a PropSpawner ancestor. Each prop-zone source and no-spawn marker found must match
    /// exactly one sealed contract, or RequireOne throws.
    /// </summary>
    internal void ValidateGeneratedRuntime(Transform FeatureRoot, BiomeId Id)
    {
        foreach (JalletixPropZoneAuthoring Source in FeatureRoot.GetComponentsInChildren<JalletixPropZoneAuthoring>(true))
        {
            if (Source && NativePrefabContracts.HasPropSpawnerAncestor(FeatureRoot, Source.transform))
            {
                RequireOne(
                    PropZones,
                    Contract => Contract.TryValidateGenerated(Source, Id),
                    Id,
                    "prop-zone authoring",
                    Source);
            }
        }

        foreach (JALLETIXNoPropSpawn Source in FeatureRoot.GetComponentsInChildren<JALLETIXNoPropSpawn>(true))
        {
            if (Source && NativePrefabContracts.HasPropSpawnerAncestor(FeatureRoot, Source.transform))
            {
                RequireOne(
                    NoSpawnMarkers,
                    Contract => Contract.TryValidateGenerated(Source, Id),
                    Id,
                    "no-prop-spawn marker",
                    Source);
            }
        }

        // PropSpawners follow a looser rule than the loops above: matching no contract is allowed,
        // but matching two throws, and an unmatched spawner may not carry either translated
        // constraint type.
        foreach (PropSpawner Source in FeatureRoot.GetComponentsInChildren<PropSpawner>(true))
        {
            if (!Source || !NativePrefabContracts.HasPropSpawnerAncestor(FeatureRoot, Source.transform))
                continue;
            bool Matched = false;
            foreach (SpawnerConstraintContract Contract in SpawnerConstraints)
            {
                if (!Contract.TryValidateGenerated(Source, Id, RequiresNoSpawn))
                    continue;
                if (Matched)
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' generated PropSpawner '{Source.name}' matches more than one sealed source contract.");
                }
                Matched = true;
            }

            // A matched spawner was already fully checked by TryValidateGenerated, and a null
            // constraint list holds nothing to inspect, so both skip the translated-type scan.
            if (Matched || Source.constraints == null)
                continue;
            foreach (PropSpawnerConstraint Constraint in Source.constraints)
            {
                if (Constraint is JalletixNoPropSpawnConstraint or JalletixPropZoneConstraint)
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' generated an unsealed translated PropSpawner '{Source.name}'.");
                }
            }
        }
    }

    /// <summary>
    /// Layout is a count followed by that many entries, for zones, then no-spawn markers, then
    /// spawners; anything reading the manifest has to follow the same order.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(PropZones.Length);
        foreach (PropZoneContract Zone in PropZones)
            Zone.WriteManifest(Writer);
        Writer.Write(NoSpawnMarkers.Length);
        foreach (NoSpawnContract Marker in NoSpawnMarkers)
            Marker.WriteManifest(Writer);
        Writer.Write(SpawnerConstraints.Length);
        foreach (SpawnerConstraintContract Spawner in SpawnerConstraints)
            Spawner.WriteManifest(Writer);
    }

    /// <summary>
    /// Runs Match on every contract without stopping early, so a second match can still be
    /// detected. For example, zero matches throws "unsealed" and two matches throws "more than one
    /// sealed source contract"; exactly one returns normally.
    /// </summary>
    private static void RequireOne<T>(
        IReadOnlyList<T> Contracts,
        Func<T, bool> Match,
        BiomeId Id,
        string Name,
        Component Source)
    {
        bool Matched = false;
        foreach (T Contract in Contracts)
        {
            if (!Match(Contract)) continue;
            if (Matched)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' generated {Name} '{Source.name}' matches more than one sealed source contract.");
            }
            Matched = true;
        }
        if (!Matched)
            throw new InvalidOperationException($"Biome '{Id}' generated an unsealed {Name} '{Source.name}'.");
    }
}

/// <summary>
/// Records, for one PropSpawner, the ordered type name and mute flag of each of its constraints,
/// plus whether a prop zone covers it. Later checks compare the live constraint list against this
/// snapshot position by position.
/// </summary>
internal sealed class SpawnerConstraintContract
{
    private readonly AuthoringBindingOwner Owner;
    private readonly ComponentBinding<PropSpawner> Spawner;
    /// <summary>
    /// Types and Muted are parallel arrays of the same length: index i describes the spawner's i-th
    /// constraint.
    /// </summary>
    private readonly string[] Types;
    private readonly bool[] Muted;
    /// <summary>
    /// Set when the spawner was in the ZonedSpawners set from prop-zone creation; ValidateResolved
    /// then requires exactly one zone constraint, otherwise none.
    /// </summary>
    private readonly bool ZoneBound;

    private SpawnerConstraintContract(
        AuthoringBindingOwner Owner,
        ComponentBinding<PropSpawner> Spawner,
        string[] Types,
        bool[] Muted,
        bool ZoneBound)
    {
        this.Owner = Owner;
        this.Spawner = Spawner;
        this.Types = Types;
        this.Muted = Muted;
        this.ZoneBound = ZoneBound;
    }

    internal bool Generated => Owner.Generated;

    internal static SpawnerConstraintContract[] CreateAll(
        Transform Template,
        BiomeId Id,
        AuthoringCandidateGraph Graph,
        bool RequireNoSpawn,
        ISet<PropSpawner> ZonedSpawners)
    {
        // Each tuple gives the binding owner and the spawner found through the graph; the path
        // element is not used here.
        List<(AuthoringBindingOwner Owner, string Path, PropSpawner Spawner)> Components =
            AuthoringBindingOwner.GraphComponents<PropSpawner>(Template, Id, Graph, "PropSpawner");
        SpawnerConstraintContract[] Contracts = new SpawnerConstraintContract[Components.Count];
        for (int Index = 0; Index < Contracts.Length; Index++)
        {
            var Item = Components[Index];
            // A null list cannot be snapshotted, so it is reported as an argument error against
            // the template instead of being treated as empty.
            List<PropSpawnerConstraint> Constraints = Item.Spawner.constraints
                ?? throw new ArgumentException(
                    $"Biome '{Id}' PropSpawner '{Item.Spawner.name}' has a null staged constraint list.",
                    nameof(Template));
            string[] Types = new string[Constraints.Count];
            bool[] Mutes = new bool[Constraints.Count];
            for (int Constraint = 0; Constraint < Constraints.Count; Constraint++)
            {
                PropSpawnerConstraint Value = Constraints[Constraint]
                    ?? throw new ArgumentException(
                        $"Biome '{Id}' PropSpawner '{Item.Spawner.name}' has a null constraint.",
                        nameof(Template));
                Types[Constraint] = ConstraintType(Value);
                Mutes[Constraint] = Value.mute;
            }
            SpawnerConstraintContract Contract = new(
                Item.Owner,
                ComponentBinding<PropSpawner>.Create(Item.Owner.BindingRoot, Item.Spawner),
                Types,
                Mutes,
                ZonedSpawners.Contains(Item.Spawner));
            // The fresh snapshot is checked at once with Argument set to true, so an invalid order
            // in the staged template surfaces as an ArgumentException rather than as a "changed"
            // error.
            Contract.ValidateResolved(Item.Spawner, RequireNoSpawn, Id, true);
            Contracts[Index] = Contract;
        }
        return Contracts;
    }

    internal void Validate(
        Transform Template,
        BiomeId Id,
        AuthoringCandidateGraph Graph,
        bool RequireNoSpawn)
    {
        // Checks that the owner still sits in the graph and that the binding still resolves before
        // comparing the constraint list.
        Owner.Validate(Template, Graph, Spawner.Source.transform, Id, "PropSpawner");
        Spawner.Validate(Owner.BindingRoot, Id, "PropSpawner");
        ValidateResolved(Spawner.Source, RequireNoSpawn, Id, false);
    }

    internal void ValidateStableRuntime(Transform RuntimeRoot, BiomeId Id, bool RequireNoSpawn)
    {
        // Resolves the bound spawner under the runtime root, then applies the same order and
        // coverage rules as at creation.
        ValidateResolved(Spawner.Resolve(RuntimeRoot, Id, "PropSpawner"), RequireNoSpawn, Id, false);
    }

    internal bool TryValidateGenerated(PropSpawner Source, BiomeId Id, bool RequireNoSpawn)
    {
        // Returns false only when the binding does not match this source; once it matches, an
        // order or coverage mismatch throws instead of returning false.
        if (!Spawner.TryMatchGenerated(Owner, Source, Id, "generated PropSpawner", out _))
            return false;
        ValidateResolved(Source, RequireNoSpawn, Id, false);
        return true;
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        Owner.WriteManifest(Writer);
        Spawner.WriteManifest(Writer);
        // Each spawner entry is owner, binding, constraint count, then one type-name and mute pair
        // per constraint, in list order.
        Writer.Write(Types.Length);
        for (int Index = 0; Index < Types.Length; Index++)
        {
            Writer.Write(Types[Index]);
            Writer.Write(Muted[Index]);
        }
    }

    /// <summary>
    /// Enforces one fixed order: native constraints first, then no-spawn constraints, then at most
    /// one zone constraint at the end. For example, [A, B, NoSpawn, Zone] passes when both a
    /// no-spawn and a zone constraint are required, while [A, Zone, B] throws at B. A sequence of
    /// two no-spawn constraints passes the loop but fails the final count check.
    /// </summary>
    private void ValidateResolved(
        PropSpawner Source,
        bool RequireNoSpawn,
        BiomeId Id,
        bool Argument)
    {
        List<PropSpawnerConstraint> Actual = Source.constraints;
        // The length check comes before the loop, so indexing Types by the live list's positions
        // cannot run past the snapshot.
        if (Actual == null || Actual.Count != Types.Length)
            throw Invalid(Id, Source, Argument);

        int NoSpawn = 0;
        int Zone = 0;
        bool NoSpawnSeen = false;
        for (int Index = 0; Index < Actual.Count; Index++)
        {
            PropSpawnerConstraint Value = Actual[Index];
            if (Value == null || ConstraintType(Value) != Types[Index] || Value.mute != Muted[Index])
                throw Invalid(Id, Source, Argument);
            // NoSpawnSeen is set only by a zone constraint, so a no-spawn constraint placed after
            // the zone constraint throws here; a muted no-spawn constraint also throws.
            if (Value is JalletixNoPropSpawnConstraint)
            {
                if (NoSpawnSeen || Value.mute) throw Invalid(Id, Source, Argument);
                NoSpawn++;
            }
            else if (Value is JalletixPropZoneConstraint)
            {
                // The pre-increment lets a second zone constraint fail here, and setting
                // NoSpawnSeen afterwards forbids anything from following the zone constraint.
                if (Value.mute || ++Zone != 1) throw Invalid(Id, Source, Argument);
                NoSpawnSeen = true;
            }
            else if (NoSpawn != 0 | NoSpawnSeen)
            {
                throw Invalid(Id, Source, Argument);
            }
        }

        // Coverage check: the no-spawn count must be exactly 1 when required and 0 otherwise, and
        // the zone count must be 1 exactly when ZoneBound.
        if (NoSpawn != (RequireNoSpawn ? 1 : 0) || Zone != (ZoneBound ? 1 : 0))
            throw Invalid(Id, Source, Argument);
    }

    /// <summary>
    /// Constraints are identified by type name so the snapshot can be compared and written to the
    /// manifest; the simple name is used when FullName is null.
    /// </summary>
    private static string ConstraintType(PropSpawnerConstraint Constraint)
        => Constraint.GetType().FullName ?? Constraint.GetType().Name;

    /// <summary>
    /// Argument true is used only for the check at creation and yields an ArgumentException; every
    /// later check reports an InvalidOperationException saying the sealed layout changed.
    /// </summary>
    private static Exception Invalid(BiomeId Id, PropSpawner Spawner, bool Argument)
    {
        if (!Argument)
        {
            return new InvalidOperationException(
                $"Biome '{Id}' PropSpawner '{Spawner.name}' changed its sealed constraint order or coverage.");
        }
        return new ArgumentException(
            $"Biome '{Id}' PropSpawner '{Spawner.name}' has an invalid generated constraint order or coverage.",
            "source");
    }
}

/// <summary>
/// Seals at most one custom statue per biome template: its authoring component, RespawnChest,
/// PhotonView, Animator, model, skeleton, spawn point, item list and luggage fingerprint. Later
/// calls compare live objects against these captured values and throw on any difference.
/// </summary>
internal sealed class StatueContract
{
    private readonly ComponentBinding<JalletixStatueAuthoring> AuthoringBinding;
    private readonly ComponentBinding<RespawnChest> ChestBinding;
    private readonly ComponentBinding<PhotonView> ViewBinding;
    private readonly ComponentBinding<Animator> AnimatorBinding;
    private readonly ObjectBinding RootBinding;
    private readonly ObjectBinding ModelRootBinding;
    private readonly ObjectBinding SkeletonRootBinding;
    private readonly TransformBinding SpawnPointBinding;
    private readonly ItemContract[] Items;
    private readonly NativeLuggageFingerprint Fingerprint;
    private readonly string DisplayName;
    private readonly float OpenTime;
    /// <summary>
    /// AuthoredAnimatorController is what the authoring component names and may be null;
    /// AnimatorController is the controller the Animator actually held at capture, and the checks
    /// compare against it.
    /// </summary>
    private readonly RuntimeAnimatorController AuthoredAnimatorController;
    private readonly RuntimeAnimatorController AnimatorController;
    /// <summary>
    /// Set by ResolveExternal and cleared by ClearExternal; Resolve refuses to run while it is
    /// false.
    /// </summary>
    private bool ExternalResolved;

    private StatueContract(
        ComponentBinding<JalletixStatueAuthoring> AuthoringBinding,
        ComponentBinding<RespawnChest> ChestBinding,
        ComponentBinding<PhotonView> ViewBinding,
        ComponentBinding<Animator> AnimatorBinding,
        ObjectBinding RootBinding,
        ObjectBinding ModelRootBinding,
        ObjectBinding SkeletonRootBinding,
        TransformBinding SpawnPointBinding,
        ItemContract[] Items,
        NativeLuggageFingerprint Fingerprint,
        string DisplayName,
        float OpenTime,
        RuntimeAnimatorController AuthoredAnimatorController,
        RuntimeAnimatorController AnimatorController)
    {
        this.AuthoringBinding = AuthoringBinding;
        this.ChestBinding = ChestBinding;
        this.ViewBinding = ViewBinding;
        this.AnimatorBinding = AnimatorBinding;
        this.RootBinding = RootBinding;
        this.ModelRootBinding = ModelRootBinding;
        this.SkeletonRootBinding = SkeletonRootBinding;
        this.SpawnPointBinding = SpawnPointBinding;
        this.Items = Items;
        this.Fingerprint = Fingerprint;
        this.DisplayName = DisplayName;
        this.OpenTime = OpenTime;
        this.AuthoredAnimatorController = AuthoredAnimatorController;
        this.AnimatorController = AnimatorController;
    }

    /// <summary>
    /// Returns null when the template has no statue authoring, and throws when there is more than
    /// one or when the single one is destroyed.
    /// </summary>
    internal static StatueContract CreateOptional(
        Transform Template,
        GameObject Anchor,
        BiomeId BiomeId)
    {
        JalletixStatueAuthoring[] Sources = Template.GetComponentsInChildren<JalletixStatueAuthoring>(true);
        if (Sources.Length == 0)
            return null;
        if (Sources.Length != 1 || !Sources[0])
        {
            throw new ArgumentException(
                $"Biome '{BiomeId}' must contain at most one valid JalletixStatueAuthoring.",
                "template");
        }
        JalletixStatueAuthoring Source = Sources[0];
        GameObject Root = Source.gameObject;
        GameObject ModelRoot = Source.ModelRoot;
        // With no explicit skeleton root, the model root stands in for the skeleton in this check
        // and in every later one.
        GameObject Skeleton = Source.SkeletonRoot ? Source.SkeletonRoot : ModelRoot;
        Transform SpawnPoint = Source.SpawnPoint;
        // The statue must be enabled and anchored on its own object, not the template root, and
        // its path may not pass through a PropSpawner. Model, skeleton and spawn point must each
        // lie under the root, be active below it, and differ from it. It also needs presentation
        // on the model, a non-empty display name, and an open time that is positive and encodable.
        if (!Source.enabled || Anchor != Root || Root.transform == Template
            || !TransformOwnership.DiscoverableWhenActivated(Template, Root.transform)
            || TransformOwnership.HasPropSpawnerInPath(Template, Root.transform)
            || !ModelRoot || !Skeleton || !SpawnPoint
            || ModelRoot == Root || Skeleton == Root || ModelRoot == SpawnPoint.gameObject
            || !TransformOwnership.Contains(Root.transform, ModelRoot.transform)
            || !TransformOwnership.Contains(Root.transform, Skeleton.transform)
            || !TransformOwnership.Contains(Root.transform, SpawnPoint)
            || !FinalForceAuthoringContract.ActiveBelow(ModelRoot.transform, Root.transform, null)
            || !FinalForceAuthoringContract.ActiveBelow(Skeleton.transform, Root.transform, null)
            || !FinalForceAuthoringContract.ActiveBelow(SpawnPoint, Root.transform, null)
            || !NativePrefabContracts.HasPresentation(ModelRoot)
            || string.IsNullOrEmpty(Source.DisplayName)
            || !ManifestEncoding.CanEncode(Source.OpenTime) || Source.OpenTime <= 0f)
        {
            throw new ArgumentException(
                $"Biome '{BiomeId}' custom statue source is incomplete or outside its stable anchored wrapper.",
                "template");
        }

        // The root must carry exactly one each of RespawnChest, Luggage, PhotonView and Animator;
        // the chest must be exactly the RespawnChest type, not a subclass, and the view's ViewID
        // must still be 0.
        RespawnChest[] Chests = Root.GetComponents<RespawnChest>();
        Luggage[] Luggages = Root.GetComponents<Luggage>();
        PhotonView[] Views = Root.GetComponents<PhotonView>();
        Animator[] Animators = Root.GetComponents<Animator>();
        if (Chests.Length != 1 || Luggages.Length != 1 || Chests[0].GetType() != typeof(RespawnChest)
            || !Chests[0].enabled || Chests[0].IsOpen || Chests[0].skeleton != Skeleton
            || Views.Length != 1 || !Views[0] || !Views[0].enabled || Views[0].ViewID != 0
            || Animators.Length != 1 || !Animators[0] || !Animators[0].enabled
            || !Animators[0].runtimeAnimatorController
            || (Source.AnimatorController && Animators[0].runtimeAnimatorController != Source.AnimatorController)
            || Chests[0].displayName != Source.DisplayName || !Chests[0].timeToOpen.Equals(Source.OpenTime)
            || !ValidSpawner(Chests[0], SpawnPoint))
        {
            throw new ArgumentException(
                $"Biome '{BiomeId}' custom statue does not match its staged RespawnChest contract.",
                "template");
        }

        // Items keep their authored order; null and duplicate references are rejected before each
        // one is turned into an ItemContract.
        ItemContract[] Items = new ItemContract[Source.Items.Count];
        HashSet<GameObject> Unique = new();
        for (int Index = 0; Index < Items.Length; Index++)
        {
            GameObject Item = Source.Items[Index];
            if (!Item || !Unique.Add(Item))
            {
                throw new ArgumentException(
                    $"Biome '{BiomeId}' custom statue has a missing or duplicate item.",
                    "template");
            }
            Items[Index] = ItemContract.Create(Item, BiomeId, "statue");
        }
        // Every binding is created relative to Template, so Resolve and Validate can find the same
        // objects again from a template root.
        return new StatueContract(
            ComponentBinding<JalletixStatueAuthoring>.Create(Template, Source),
            ComponentBinding<RespawnChest>.Create(Template, Chests[0]),
            ComponentBinding<PhotonView>.Create(Template, Views[0]),
            ComponentBinding<Animator>.Create(Template, Animators[0]),
            ObjectBinding.Create(Template, Root),
            ObjectBinding.Create(Template, ModelRoot),
            ObjectBinding.Create(Template, Skeleton),
            TransformBinding.Create(Template, SpawnPoint),
            Items,
            NativeLuggageFingerprint.Create(Chests[0]),
            Source.DisplayName,
            Source.OpenTime,
            Source.AnimatorController,
            Animators[0].runtimeAnimatorController);
    }

    /// <summary>
    /// Resolves each item against the database catalog first; if any item throws, the flag is left
    /// as it was, so Resolve stays blocked after a first failure.
    /// </summary>
    internal void ResolveExternal(ItemDatabaseCatalog Catalog, BiomeId BiomeId)
    {
        foreach (ItemContract Item in Items)
            Item.ResolveDatabase(Catalog, BiomeId, "statue");
        ExternalResolved = true;
    }

    internal void ClearExternal()
    {
        foreach (ItemContract Item in Items)
            Item.ClearExternal();
        ExternalResolved = false;
    }

    /// <summary>
    /// Re-resolves every binding from the template and compares the results with the captured
    /// values, including the live controller and a fresh luggage fingerprint. It returns the
    /// authoring, the chest and one runtime prefab per item, or throws if anything drifted.
    /// </summary>
    internal ResolvedStatue Resolve(Transform Template, BiomeId BiomeId)
    {
        if (!ExternalResolved)
            throw new InvalidOperationException($"Biome '{BiomeId}' statue item compatibility was not sealed.");
        JalletixStatueAuthoring Source =
            AuthoringBinding.Resolve(Template, BiomeId, "statue authoring");
        GameObject ResolvedRoot = RootBinding.Resolve(Template, BiomeId, "statue root");
        GameObject ResolvedModelRoot = ModelRootBinding.Resolve(Template, BiomeId, "statue model root");
        GameObject ResolvedSkeleton =
            SkeletonRootBinding.Resolve(Template, BiomeId, "statue skeleton root");
        Transform ResolvedSpawnPoint =
            SpawnPointBinding.ResolveValidated(Template, BiomeId.Value, "statue spawn point");
        RespawnChest Chest = ChestBinding.Resolve(Template, BiomeId, "statue RespawnChest");
        PhotonView View = ViewBinding.Resolve(Template, BiomeId, "statue PhotonView");
        Animator ResolvedAnimator = AnimatorBinding.Resolve(Template, BiomeId, "statue Animator");
        if (Source.gameObject != ResolvedRoot || Source.ModelRoot != ResolvedModelRoot
            || (Source.SkeletonRoot ? Source.SkeletonRoot : Source.ModelRoot) != ResolvedSkeleton
            || Source.SpawnPoint != ResolvedSpawnPoint
            || Source.DisplayName != DisplayName || !Source.OpenTime.Equals(OpenTime)
            || Source.AnimatorController != AuthoredAnimatorController
            || Chest.gameObject != ResolvedRoot || Chest.skeleton != ResolvedSkeleton
            || !Chest.enabled || Chest.IsOpen || Chest.displayName != DisplayName
            || !Chest.timeToOpen.Equals(OpenTime) || !ValidSpawner(Chest, ResolvedSpawnPoint)
            || View.gameObject != ResolvedRoot || !View.enabled
            || ResolvedAnimator.gameObject != ResolvedRoot || !ResolvedAnimator.enabled
            || ResolvedAnimator.runtimeAnimatorController != AnimatorController
            || !NativePrefabContracts.HasPresentation(ResolvedModelRoot)
            || !NativeLuggageFingerprint.Create(Chest).Equals(Fingerprint)
            || Source.Items.Count != Items.Length)
        {
            throw new InvalidOperationException($"Biome '{BiomeId}' runtime custom statue changed its sealed contract.");
        }
        // Prefabs is index-aligned with the authored item list; each slot is checked for identity
        // before its runtime prefab is resolved.
        GameObject[] Prefabs = new GameObject[Items.Length];
        for (int Index = 0; Index < Items.Length; Index++)
        {
            if (Source.Items[Index] != Items[Index].Source)
                throw new InvalidOperationException($"Biome '{BiomeId}' runtime custom statue changed its item catalog.");
            Prefabs[Index] = Items[Index].ResolveRuntime(BiomeId, "statue");
        }
        return new ResolvedStatue(Source, Chest, Prefabs);
    }

    /// <summary>
    /// Runs the checks before sealing against the objects the bindings captured, not freshly
    /// resolved ones. Unlike Resolve, it also requires the authoring to stay enabled and the
    /// PhotonView's ViewID to still be 0.
    /// </summary>
    internal void Validate(Transform Template, BiomeId BiomeId)
    {
        AuthoringBinding.Validate(Template, BiomeId, "statue authoring");
        ChestBinding.Validate(Template, BiomeId, "statue RespawnChest");
        ViewBinding.Validate(Template, BiomeId, "statue PhotonView");
        AnimatorBinding.Validate(Template, BiomeId, "statue Animator");
        RootBinding.Validate(Template, BiomeId, "statue root");
        ModelRootBinding.Validate(Template, BiomeId, "statue model root");
        SkeletonRootBinding.Validate(Template, BiomeId, "statue skeleton root");
        SpawnPointBinding.Validate(Template, BiomeId.Value, "statue spawn point");
        JalletixStatueAuthoring Source = AuthoringBinding.Source;
        if (!Source.enabled
            || Source.gameObject != RootBinding.Source
            || Source.ModelRoot != ModelRootBinding.Source
            || (Source.SkeletonRoot ? Source.SkeletonRoot : Source.ModelRoot) != SkeletonRootBinding.Source
            || Source.SpawnPoint != SpawnPointBinding.Source
            || Source.DisplayName != DisplayName || !Source.OpenTime.Equals(OpenTime)
            || Source.AnimatorController != AuthoredAnimatorController
            || ChestBinding.Source.gameObject != RootBinding.Source
            || ChestBinding.Source.skeleton != SkeletonRootBinding.Source || !ChestBinding.Source.enabled
            || ChestBinding.Source.IsOpen || ChestBinding.Source.displayName != DisplayName
            || !ChestBinding.Source.timeToOpen.Equals(OpenTime)
            || !ValidSpawner(ChestBinding.Source, SpawnPointBinding.Source)
            || !ViewBinding.Source.enabled || ViewBinding.Source.ViewID != 0
            || !AnimatorBinding.Source.enabled
            || AnimatorBinding.Source.runtimeAnimatorController != AnimatorController
            || !NativePrefabContracts.HasPresentation(ModelRootBinding.Source)
            || !NativeLuggageFingerprint.Create(ChestBinding.Source).Equals(Fingerprint)
            || Source.Items.Count != Items.Length)
        {
            throw new InvalidOperationException(
                $"Biome '{BiomeId}' changed its custom statue before sealing.");
        }
        // Each item validates its own source before its identity in the authored list is compared.
        for (int Index = 0; Index < Items.Length; Index++)
        {
            Items[Index].ValidateSource(BiomeId, "statue");
            if (Source.Items[Index] != Items[Index].Source)
            {
                throw new InvalidOperationException(
                    $"Biome '{BiomeId}' changed its custom statue item catalog before sealing.");
            }
        }
    }

    /// <summary>
    /// Order is the eight bindings, the fingerprint, display name, open time, both controllers by
    /// name (an empty string when unset), then the item count and each item.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        AuthoringBinding.WriteManifest(Writer);
        ChestBinding.WriteManifest(Writer);
        ViewBinding.WriteManifest(Writer);
        AnimatorBinding.WriteManifest(Writer);
        RootBinding.WriteManifest(Writer);
        ModelRootBinding.WriteManifest(Writer);
        SkeletonRootBinding.WriteManifest(Writer);
        SpawnPointBinding.WriteManifest(Writer);
        Fingerprint.WriteManifest(Writer);
        Writer.Write(DisplayName);
        Writer.Write(OpenTime);
        Writer.Write(AuthoredAnimatorController ? AuthoredAnimatorController.name : "");
        Writer.Write(AnimatorController ? AnimatorController.name : "");
        Writer.Write(Items.Length);
        foreach (ItemContract Item in Items)
            Item.WriteManifest(Writer);
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so spawnSpots[0] is read only after MatchesStagedSpawner has
    /// accepted the chest with these arguments; the first spawn spot must then be the authored
    /// spawn point.
    /// </summary>
    private static bool ValidSpawner(RespawnChest Value, Transform Point)
    {
        return NativeLuggageSelection.MatchesStagedSpawner(Value, false, 1)
            && Value.spawnSpots[0] == Point;
    }
}

/// <summary>
/// Immutable result of StatueContract.Resolve; Items holds runtime prefabs in the same order as the
/// authoring component's item list.
/// </summary>
internal readonly struct ResolvedStatue
{
    internal ResolvedStatue(JalletixStatueAuthoring Authoring, RespawnChest Chest, GameObject[] Items)
    {
        this.Authoring = Authoring;
        this.Chest = Chest;
        this.Items = Items;
    }

    internal JalletixStatueAuthoring Authoring { get; }
    internal RespawnChest Chest { get; }
    internal GameObject[] Items { get; }
}
