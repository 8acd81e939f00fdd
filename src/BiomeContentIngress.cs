/*
 * Turns an AssetBundle into prepared biome content, rejecting the bundle with an ArgumentException
 * from its own checks when any cross-reference is wrong. Prepare first checks that the single
 * registry, the definition assets and the root prefab assets match one to one. It then checks each
 * definition's prefab layout through ValidateDefinition and RequireOwned, and reads per-biome
 * dependency seals from asset names. Last, it builds index-aligned biome, segment and
 * configuration-default arrays plus validated group contracts, all bundled into
 * PreparedBiomeContent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal static class BiomeContentIngress
{
    internal static PreparedBiomeContent Prepare(AssetBundle Bundle)
    {
        JalletixBiomeRegistry[] Registries = Bundle.LoadAllAssets<JalletixBiomeRegistry>();
        // Zero registries and several registries are both rejected; only a bundle with exactly one
        // registry proceeds.
        if (Registries.Length != 1)
        {
            throw new ArgumentException(
                $"The AssetBundle must contain exactly one JalletixBiomeRegistry; found {Registries.Length}.",
                nameof(Bundle));
        }

        JalletixBiomeRegistry Registry = Registries[0];
        // Unity's overloaded bool test on Object is false for destroyed or missing objects, not
        // only for null references.
        if (!Registry)
        {
            throw new ArgumentException(
                "The AssetBundle contains a missing JalletixBiomeRegistry.",
                nameof(Bundle));
        }

        Registry.Validate();
        IReadOnlyList<JalletixBiomeDefinition> Definitions = Registry.Definitions;
        if (Definitions.Count == 0)
        {
            throw new ArgumentException(
                "The AssetBundle JalletixBiomeRegistry contains no biome definitions.",
                nameof(Bundle));
        }

        // Prepared keeps the registry's order, and later arrays use the same indices.
        // RegisteredDefinitions holds instance IDs for matching the bundle's definition assets.
        // DefinitionsByRootPrefab maps each root prefab's instance ID to its definition.
        JalletixBiomeDefinition[] Prepared = new JalletixBiomeDefinition[Definitions.Count];
        HashSet<int> RegisteredDefinitions = new();
        Dictionary<int, JalletixBiomeDefinition> DefinitionsByRootPrefab = new();
        for (int Index = 0; Index < Prepared.Length; Index++)
        {
            JalletixBiomeDefinition Definition = Definitions[Index];
            Prepared[Index] = Definition;
            // A definition listed twice in the registry would add one ID here but then fail the
            // root-prefab TryAdd below, because it shares its own root prefab.
            RegisteredDefinitions.Add(Definition.GetInstanceID());
            GameObject RootPrefab = Definition.RootPrefab;
            if (!RootPrefab)
            {
                throw new ArgumentException(
                    $"Biome '{Definition.BiomeId}' has no root prefab.",
                    nameof(Bundle));
            }
            // TryAdd returns false on a repeated key, so two definitions may never point at the
            // same root prefab.
            if (!DefinitionsByRootPrefab.TryAdd(RootPrefab.GetInstanceID(), Definition))
            {
                throw new ArgumentException(
                    $"Biome '{Definition.BiomeId}' shares its root prefab with another registry definition.",
                    nameof(Bundle));
            }
        }

        JalletixBiomeDefinition[] BundleDefinitions =
            Bundle.LoadAllAssets<JalletixBiomeDefinition>();
        // Equal counts plus the removal loop below give an exact pairing. For example, 3 registry
        // entries and 3 bundle assets pass only if all 3 IDs are removed; an extra unregistered
        // asset fails Remove.
        if (BundleDefinitions.Length != Prepared.Length)
        {
            throw new ArgumentException(
                $"The JalletixBiomeRegistry contains {Prepared.Length} definitions, but the AssetBundle contains " +
                $"{BundleDefinitions.Length} definition assets.",
                nameof(Bundle));
        }
        foreach (JalletixBiomeDefinition Definition in BundleDefinitions)
        {
            // Remove rather than Contains, so the same definition appearing twice among the bundle
            // assets fails on its second occurrence.
            if (!Definition || !RegisteredDefinitions.Remove(Definition.GetInstanceID()))
            {
                throw new ArgumentException(
                    $"Biome definition '{(Definition ? Definition.name : "missing")}' is not owned by the " +
                    "AssetBundle JalletixBiomeRegistry.",
                    nameof(Bundle));
            }
        }

        // Every GameObject asset is inspected; RootAssets is also handed to the group scope check
        // at the end.
        GameObject[] RootAssets = Bundle.LoadAllAssets<GameObject>();
        HashSet<int> VerifiedRoots = new();
        foreach (GameObject RootAsset in RootAssets)
        {
            if (!RootAsset)
            {
                throw new ArgumentException(
                    "The AssetBundle contains a missing root GameObject asset.",
                    nameof(Bundle));
            }
            int RootAssetId = RootAsset.GetInstanceID();
            // includeInactive is true, so a JalletixBiomeRoot on an inactive child is still found.
            JalletixBiomeRoot[] Links = RootAsset.GetComponentsInChildren<JalletixBiomeRoot>(true);
            if (!DefinitionsByRootPrefab.TryGetValue(RootAssetId, out JalletixBiomeDefinition? OwningDefinition))
            {
                // A GameObject asset that no definition claims is allowed only if it carries no
                // JalletixBiomeRoot anywhere in its hierarchy.
                if (Links.Length != 0)
                {
                    throw new ArgumentException(
                        $"AssetBundle root prefab '{RootAsset.name}' has a JalletixBiomeRoot but is not owned " +
                        "by the registry.",
                        nameof(Bundle));
                }
                continue;
            }
            // VerifiedRoots rejects a root prefab seen twice and is reused below to confirm that
            // every definition's root was seen.
            if (!VerifiedRoots.Add(RootAssetId))
            {
                throw new ArgumentException(
                    $"Biome '{OwningDefinition.BiomeId}' root prefab occurs more than once in the AssetBundle.",
                    nameof(Bundle));
            }
            // Because && binds tighter than ||, zero links pass. One link must sit on the root
            // object itself and reference the owning definition, and two or more always fail.
            if (Links.Length > 1 ||
                Links.Length == 1 &&
                    (Links[0].gameObject != RootAsset || Links[0].Definition != OwningDefinition))
            {
                throw new ArgumentException(
                    $"Biome '{OwningDefinition.BiomeId}' root link must be unique, direct, and reference " +
                    "its registry definition.",
                    nameof(Bundle));
            }
        }

        // Ensures each definition's root prefab was among the loaded GameObject assets, not merely
        // referenced by the definition.
        foreach (JalletixBiomeDefinition Definition in Prepared)
        {
            if (!VerifiedRoots.Contains(Definition.RootPrefab.GetInstanceID()))
            {
                throw new ArgumentException(
                    $"Biome '{Definition.BiomeId}' root prefab is not a root GameObject asset in the AssetBundle.",
                    nameof(Bundle));
            }
        }

        // This runs only after the root checks, so ValidateDefinition can use RootPrefab without
        // its own null check.
        foreach (JalletixBiomeDefinition Definition in Prepared)
        {
            ValidateDefinition(Definition);
        }

        // Seals holds only biomes that have a seal address; a biome without one is simply absent
        // from the dictionary.
        Dictionary<BiomeId, byte[]> Seals = ReadDependencySeals(Bundle, Prepared);
        CustomBiomeDefinition[] Biomes = new CustomBiomeDefinition[Prepared.Length];
        CustomSegmentDefinition[] Segments = new CustomSegmentDefinition[Prepared.Length];
        CustomBiomeConfigDefaults[] ConfigurationDefaults = new CustomBiomeConfigDefaults[Prepared.Length];
        for (int Index = 0; Index < Prepared.Length; Index++)
        {
            JalletixBiomeDefinition Definition = Prepared[Index];
            BiomeId Id = Definition.BiomeId;
            CustomBiomeConfigDefaults Defaults = CustomBiomeConfigDefaults.Create(Definition);
            ConfigurationDefaults[Index] = Defaults;
            Biomes[Index] = new CustomBiomeDefinition(
                Id.Value,
                Definition.ContentRevision,
                Definition.DayNightProfile,
                Definition.Behavior);
            // Segment IDs derive from the biome ID, e.g. biome "forest" gives segment
            // "forest/segment" and type "forest/segment-type". GetComponent is sound here because
            // ValidateDefinition required exactly one CustomSegmentRuntime directly on the root.
            Segments[Index] = new CustomSegmentDefinition(
                Id.Value + "/segment",
                Definition.ContentRevision,
                Id.Value + "/segment-type",
                Id.Value,
                Definition.RootPrefab,
                Definition.RootPrefab.GetComponent<CustomSegmentRuntime>(),
                Definition.Anchors);
        }

        List<JalletixBiomeGroupContract> PreparedGroups = new();
        foreach (JalletixBiomeDefinition Definition in Prepared)
        {
            // Capture yields null for definitions with no group, and only the non-null contracts
            // are passed on for scope validation.
            JalletixBiomeGroupContract? Group = JalletixBiomeGroupContract.Capture(Definition);
            if (Group != null)
            {
                PreparedGroups.Add(Group);
            }
        }

        // The group array stored in the result is the one ValidateScope returns, not
        // PreparedGroups itself.
        JalletixBiomeGroupContract[] Groups = JalletixBiomeGroupContract.ValidateScope(
            Prepared,
            RootAssets,
            PreparedGroups);
        return new PreparedBiomeContent(
            Prepared,
            Seals,
            Biomes,
            Segments,
            Groups,
            ConfigurationDefaults);
    }

    private static Dictionary<BiomeId, byte[]> ReadDependencySeals(
        AssetBundle Bundle,
        IReadOnlyList<JalletixBiomeDefinition> Definitions)
    {
        // Dictionary.Add throws on a repeated key, so two definitions sharing a BiomeId are
        // rejected here.
        Dictionary<BiomeId, JalletixBiomeDefinition> ByBiome = new();
        foreach (JalletixBiomeDefinition Definition in Definitions)
        {
            ByBiome.Add(Definition.BiomeId, Definition);
        }

        Dictionary<BiomeId, byte[]> Seals = new();
        // Asset names are scanned for seal addresses; names without the seal prefix are ignored.
        string[] Names = Bundle.GetAllAssetNames();
        foreach (string Name in Names)
        {
            if (!JalletixDependencySeal.HasAddressPrefix(Name))
            {
                continue;
            }
            if (!JalletixDependencySeal.TryParseAddress(Name, out BiomeId Biome, out byte[] Seal))
            {
                throw new ArgumentException(
                    "The AssetBundle contains a malformed presentation dependency seal address.",
                    nameof(Bundle));
            }

            // The asset stored at the seal address must be the very definition registered for the
            // parsed biome, compared with Unity object equality.
            JalletixBiomeDefinition? Created = Bundle.LoadAsset<JalletixBiomeDefinition>(Name);
            if (!Created ||
                !ByBiome.TryGetValue(Biome, out JalletixBiomeDefinition? Definition) ||
                Created != Definition)
            {
                throw new ArgumentException(
                    $"Presentation dependency seal for biome '{Biome}' does not identify its exact definition.",
                    nameof(Bundle));
            }
            // Each biome may have at most one seal address.
            if (!Seals.TryAdd(Biome, Seal))
            {
                throw new ArgumentException(
                    $"Biome '{Biome}' has more than one presentation dependency seal address.",
                    nameof(Bundle));
            }
        }

        return Seals;
    }

    /// <summary>
    /// Checks one definition's prefab layout: behavior, revision token, day/night profile, a single
    /// runtime and anchors component on the root, matching feature roots, a single Start port, and
    /// anchors owned by the root.
    /// </summary>
    private static void ValidateDefinition(JalletixBiomeDefinition Definition)
    {
        BiomeId Id = Definition.BiomeId;
        JalletixBiomeBehaviorCompatibility.RequireDefined(
            Definition.Behavior,
            $"Biome '{Id}'");
        SegmentRegistry.ValidateToken(Definition.ContentRevision, nameof(Definition.ContentRevision));
        if (!Definition.DayNightProfile)
        {
            throw new ArgumentException(
                $"Biome '{Id}' has no DayNightProfile.",
                nameof(Definition));
        }

        GameObject Root = Definition.RootPrefab;
        JalletixBiomePrefabAnchors Anchors = Definition.Anchors;
        if (!Anchors)
        {
            throw new ArgumentException(
                $"Biome '{Id}' has no JalletixBiomePrefabAnchors.",
                nameof(Definition));
        }

        // The search covers the whole hierarchy including inactive objects, so a second runtime on
        // any child also fails.
        CustomSegmentRuntime[] Runtimes = Root.GetComponentsInChildren<CustomSegmentRuntime>(true);
        if (Runtimes.Length != 1 || Runtimes[0].gameObject != Root)
        {
            throw new ArgumentException(
                $"Biome '{Id}' root must directly own exactly one CustomSegmentRuntime.",
                nameof(Definition));
        }

        JalletixBiomePrefabAnchors[] RootAnchors = Root.GetComponentsInChildren<JalletixBiomePrefabAnchors>(true);
        // ReferenceEquals demands the same component instance that the definition references, not
        // an equal one.
        if (RootAnchors.Length != 1 || !ReferenceEquals(RootAnchors[0], Anchors))
        {
            throw new ArgumentException(
                $"Biome '{Id}' root must own exactly the supplied JalletixBiomePrefabAnchors.",
                nameof(Definition));
        }

        CustomSegmentRuntime Runtime = Runtimes[0];
        // The anchors' floor and campfire roots must be the same objects as the runtime's
        // SegmentParent and SegmentCampfire.
        if (!Anchors.FloorRoot ||
            !Anchors.CampfireRoot ||
            !Runtime.SegmentParent ||
            !Runtime.SegmentCampfire ||
            Anchors.FloorRoot != Runtime.SegmentParent ||
            Anchors.CampfireRoot != Runtime.SegmentCampfire)
        {
            throw new ArgumentException(
                $"Biome '{Id}' floor and campfire roots must match CustomSegmentRuntime.",
                nameof(Definition));
        }

        SegmentPort[] Ports = Root.GetComponentsInChildren<SegmentPort>(true);
        SegmentPort? Start = null;
        // Only Start ports are counted; a second one throws immediately. Other port kinds may
        // appear any number of times.
        foreach (SegmentPort Port in Ports)
        {
            if (Port.Kind != SegmentPortKind.Start)
            {
                continue;
            }
            if (Start)
            {
                throw new ArgumentException(
                    $"Biome '{Id}' contains more than one Start port.",
                    nameof(Definition));
            }
            Start = Port;
        }
        // Fails both when no Start port exists and when StartAnchor points at a different
        // transform.
        if (!Start || Anchors.StartAnchor != Start.transform)
        {
            throw new ArgumentException(
                $"Biome '{Id}' Start anchor must be its exact Start SegmentPort transform.",
                nameof(Definition));
        }

        RequireOwned(Root.transform, Anchors.FloorRoot.transform, Id, "floor root");
        RequireOwned(Root.transform, Anchors.CampfireRoot.transform, Id, "campfire root");
        // PlayerFormationRoot is passed as null when missing, which RequireOwned rejects as
        // missing.
        RequireOwned(
            Root.transform,
            Anchors.PlayerFormationRoot
                ? Anchors.PlayerFormationRoot.transform
                : null,
            Id,
            "player formation root");
        RequireOwned(Root.transform, Anchors.PlaneAnchor, Id, "plane anchor");
        RequireOwned(Root.transform, Anchors.FogBeginAnchor, Id, "fog begin anchor");
        RequireOwned(Root.transform, Anchors.FogCutoffAnchor, Id, "fog cutoff anchor");
        // The statue root is optional; without it validation ends here.
        if (!Anchors.StatueRoot)
        {
            return;
        }

        RequireOwned(Root.transform, Anchors.StatueRoot.transform, Id, "statue root");
        // A statue root must sit under the segment parent or the campfire, not just anywhere under
        // the root.
        if (!TransformOwnership.Contains(Runtime.SegmentParent.transform, Anchors.StatueRoot.transform) &&
            !TransformOwnership.Contains(Runtime.SegmentCampfire.transform, Anchors.StatueRoot.transform))
        {
            throw new ArgumentException(
                $"Biome '{Id}' statue root must belong to a feature root.",
                nameof(Definition));
        }
    }

    private static void RequireOwned(
        Transform Root,
        Transform? Value,
        BiomeId Id,
        string Name)
    {
        // Rejects a value that is null, destroyed, or not contained by Root according to
        // TransformOwnership.Contains.
        if (!Value || !TransformOwnership.Contains(Root, Value))
        {
            throw new ArgumentException(
                $"Biome '{Id}' {Name} is missing or outside its root prefab.",
                "Definition");
        }
        // Walks from Value up through its parents, stopping at Root, so Value itself is checked
        // but Root is not. A PropSpawner on any transform in that chain rejects the anchor.
        for (Transform? Current = Value; Current != Root; Current = Current.parent)
        {
            if (Current!.GetComponent<PropSpawner>())
            {
                throw new ArgumentException(
                    $"Biome '{Id}' {Name} cannot be owned by a PropSpawner.",
                    "Definition");
            }
        }
    }

    /// <summary>
    /// Read-only result of Prepare. Definitions, Biomes, Segments and ConfigurationDefaults share
    /// index order, DependencySeals is keyed by BiomeId, and Groups comes from group scope
    /// validation.
    /// </summary>
    internal sealed class PreparedBiomeContent
    {
        internal PreparedBiomeContent(
            JalletixBiomeDefinition[] Definitions,
            Dictionary<BiomeId, byte[]> DependencySeals,
            CustomBiomeDefinition[] Biomes,
            CustomSegmentDefinition[] Segments,
            JalletixBiomeGroupContract[] Groups,
            CustomBiomeConfigDefaults[] ConfigurationDefaults)
        {
            this.Definitions = Definitions;
            this.DependencySeals = DependencySeals;
            this.Biomes = Biomes;
            this.Segments = Segments;
            this.Groups = Groups;
            this.ConfigurationDefaults = ConfigurationDefaults;
        }

        internal JalletixBiomeDefinition[] Definitions { get; }
        internal Dictionary<BiomeId, byte[]> DependencySeals { get; }
        internal CustomBiomeDefinition[] Biomes { get; }
        internal CustomSegmentDefinition[] Segments { get; }
        internal JalletixBiomeGroupContract[] Groups { get; }
        internal CustomBiomeConfigDefaults[] ConfigurationDefaults { get; }
    }
}
