/*
 * Validates and freezes a biome group: an owner biome definition whose root prefab carries one
 * JalletixBiomeGroupAuthoring that lists prefix definitions. Capture builds a contract from the
 * carrier already on the owner's root prefab. Prepare builds one from a proposed root and prefix
 * list and stores no carrier, so its Carrier property throws. ValidateScope checks a whole set of
 * definitions, root assets and groups together: unique ownership of definitions and roots, carrier
 * bindings that still match each captured contract, prefixes inside the scope and used by one
 * group each, and no layout relationship aimed at a prefix. ValidateSource later re-reads the
 * owner's root and rejects any change to the captured carrier or prefix order.
 */
namespace JALLETIX.Library;

/// <summary>
/// Instances never change after construction: RequirePrefixes copies the prefixes into a new array,
/// and callers only see that array through a read-only wrapper.
/// </summary>
internal sealed class JalletixBiomeGroupContract
{
    private readonly UnityEngine.GameObject Root;
    /// <summary>
    /// Null for contracts made by Prepare; every read goes through Carrier, which turns that null
    /// into an exception.
    /// </summary>
    private readonly JalletixBiomeGroupAuthoring SourceCarrier;
    private readonly JalletixBiomeDefinition[] PrefixValues;
    /// <summary>
    /// Read-only view over PrefixValues, so holders of Prefixes cannot write into the stored array.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<JalletixBiomeDefinition> ReadOnlyPrefixes;

    private JalletixBiomeGroupContract(
        JalletixBiomeDefinition Owner,
        UnityEngine.GameObject Root,
        JalletixBiomeGroupAuthoring Carrier,
        JalletixBiomeDefinition[] Prefixes)
    {
        this.Owner = Owner;
        this.Root = Root;
        SourceCarrier = Carrier;
        PrefixValues = Prefixes;
        ReadOnlyPrefixes = new System.Collections.ObjectModel.ReadOnlyCollection<
            JalletixBiomeDefinition>(PrefixValues);
    }

    internal JalletixBiomeDefinition Owner { get; }
    /// <summary>
    /// Any comparison against Carrier, as in RequireCurrent, therefore fails loudly on a
    /// Prepare-made contract instead of comparing with null.
    /// </summary>
    internal JalletixBiomeGroupAuthoring Carrier =>
        SourceCarrier ?? throw new System.InvalidOperationException(
            "A proposed biome group has no source carrier.");
    internal System.Collections.Generic.IReadOnlyList<JalletixBiomeDefinition> Prefixes =>
        ReadOnlyPrefixes;


    /// <summary>
    /// The search includes inactive children. No carrier anywhere under the root means the biome is
    /// not a group, and the result is null rather than an exception. Otherwise there must be
    /// exactly one enabled carrier on the root itself plus a matching JalletixBiomeRoot, and the
    /// carrier's prefixes are validated and copied.
    /// </summary>
    internal static JalletixBiomeGroupContract Capture(JalletixBiomeDefinition Owner)
    {
        // Unity object truthiness, so a destroyed definition or prefab fails here as well as a
        // null one.
        if (!Owner || !Owner.RootPrefab)
        {
            throw new System.InvalidOperationException(
                "Biome group capture requires a definition with a root prefab.");
        }
        var root = Owner.RootPrefab;
        var carriers = root.GetComponentsInChildren<JalletixBiomeGroupAuthoring>(true);
        if (carriers.Length == 0)
        {
            return null;
        }
        var carrier = RequireCarrier(Owner, root, carriers);
        return new JalletixBiomeGroupContract(
            Owner,
            root,
            carrier,
            RequirePrefixes(Owner, carrier.Prefixes));
    }

    /// <summary>
    /// Checks a proposed root that may differ from Owner.RootPrefab. If the root already holds
    /// carriers they must form one valid direct carrier; if it holds none, only the owner link is
    /// checked. The carrier is not stored. ValidateScope skips RequireCurrent for its EditedGroup,
    /// which is the path by which a contract without a carrier gets through there.
    /// </summary>
    internal static JalletixBiomeGroupContract Prepare(
        JalletixBiomeDefinition Owner,
        UnityEngine.GameObject Root,
        System.Collections.Generic.IReadOnlyList<JalletixBiomeDefinition> Prefixes)
    {
        var carriers = Root.GetComponentsInChildren<JalletixBiomeGroupAuthoring>(true);
        if (carriers.Length != 0)
        {
            // The returned carrier is discarded; the call is made only for the checks it throws
            // on.
            RequireCarrier(Owner, Root, carriers);
        }
        else
        {
            RequireOwnerLink(Owner, Root);
        }
        return new JalletixBiomeGroupContract(
            Owner,
            Root,
            null,
            RequirePrefixes(Owner, Prefixes));
    }

    private static JalletixBiomeDefinition[] RequirePrefixes(
        JalletixBiomeDefinition Owner,
        System.Collections.Generic.IReadOnlyList<JalletixBiomeDefinition> Values)
    {
        // An empty list throws, so every group has at least one prefix besides its owner.
        if (Values.Count == 0)
        {
            throw new System.InvalidOperationException(
                "Biome group '" + Owner.BiomeId + "' must contain at least one prefix.");
        }
        // The prefixes plus the owner make the ordinary segment count: 253 prefixes give 254 and
        // pass, 254 prefixes give 255 and throw. Summing in long keeps the +1 from overflowing
        // int.
        var ordinarySegmentCount = (long)Values.Count + 1L;
        if (ordinarySegmentCount > 254L)
        {
            throw new System.InvalidOperationException(
                "Biome group '" + Owner.BiomeId + "' contains " +
                ordinarySegmentCount + " ordinary segments; the maximum is 254.");
        }
        var result = new JalletixBiomeDefinition[Values.Count];
        // Instance IDs identify the Unity object, so a definition listed twice throws at its
        // second index.
        var seen = new System.Collections.Generic.HashSet<int>();
        for (var index = 0; index < result.Length; index++)
        {
            var prefix = Values[index];
            // Catches null and destroyed entries alike; the index in the message is zero-based.
            if (!prefix)
            {
                throw new System.InvalidOperationException(
                    "Biome group '" + Owner.BiomeId + "' prefix " + index + " is missing.");
            }
            // A group may not list its own owner among its prefixes.
            if (ReferenceEquals(prefix, Owner))
            {
                throw new System.InvalidOperationException(
                    "Biome group '" + Owner.BiomeId + "' cannot contain its owner as a prefix.");
            }
            if (!seen.Add(prefix.GetInstanceID()))
            {
                throw new System.InvalidOperationException(
                    "Biome group '" + Owner.BiomeId + "' contains duplicate prefix '" +
                    prefix.BiomeId + "'.");
            }
            result[index] = prefix;
        }
        return result;
    }

    /// <summary>
    /// Runs its checks in fixed phases, each using the maps built before it. Any violation throws,
    /// so a returned array means the whole scope passed. The result is a copy of Groups sorted by
    /// owner ID. EditedGroup swaps its own Root in for its owner's RootPrefab and is exempt from
    /// the carrier re-check.
    /// </summary>
    internal static JalletixBiomeGroupContract[] ValidateScope(
        System.Collections.Generic.IReadOnlyList<JalletixBiomeDefinition> Definitions,
        System.Collections.Generic.IReadOnlyList<UnityEngine.GameObject> RootAssets,
        System.Collections.Generic.IReadOnlyList<JalletixBiomeGroupContract> Groups,
        JalletixBiomeGroupContract EditedGroup = null)
    {
        var definitions = new System.Collections.Generic.Dictionary<
            int,
            JalletixBiomeDefinition>(Definitions.Count);
        var rootOwners = new System.Collections.Generic.Dictionary<
            int,
            JalletixBiomeDefinition>(Definitions.Count);
        // Each definition needs a live root prefab, and a definition that appears twice fails
        // TryAdd.
        foreach (var definition in Definitions)
        {
            if (!definition || !definition.RootPrefab || !definitions.TryAdd(
                    definition.GetInstanceID(),
                    definition))
            {
                throw new System.InvalidOperationException(
                    "Biome group scope contains duplicate or missing definition ownership.");
            }
        }
        var groups = new System.Collections.Generic.Dictionary<
            int,
            JalletixBiomeGroupContract>(Groups.Count);
        foreach (var group in Groups)
        {
            // Each group's owner must be one of the scope's definitions, and only one group per
            // owner is allowed.
            if (group == null ||
                !group.Owner ||
                !definitions.TryGetValue(
                    group.Owner.GetInstanceID(),
                    out var currentOwner) ||
                !ReferenceEquals(currentOwner, group.Owner) ||
                !groups.TryAdd(group.Owner.GetInstanceID(), group))
            {
                throw new System.InvalidOperationException(
                    "Biome group scope contains a duplicate or foreign owner.");
            }
        }
        foreach (var definition in Definitions)
        {
            // The edited group's proposed root replaces its owner's stored prefab, so the
            // ownership and presence checks see the pending state.
            var root = EditedGroup != null && ReferenceEquals(EditedGroup.Owner, definition)
                ? EditedGroup.Root
                : definition.RootPrefab;
            // Two definitions resolving to the same root fail here.
            if (!rootOwners.TryAdd(root.GetInstanceID(), definition))
            {
                throw new System.InvalidOperationException(
                    "Biome group scope contains duplicate root ownership.");
            }
        }

        var assetRoots = new System.Collections.Generic.HashSet<int>();
        foreach (var root in RootAssets)
        {
            if (root == null)
            {
                throw new System.InvalidOperationException(
                    "Biome group scope contains a missing root asset.");
            }
            // A repeated root asset is skipped after its first appearance, so each root is
            // examined once.
            if (!assetRoots.Add(root.GetInstanceID()))
            {
                continue;
            }
            var carriers = root.GetComponentsInChildren<JalletixBiomeGroupAuthoring>(true);
            // A root that no definition owns must carry no group authoring at all.
            if (!rootOwners.TryGetValue(root.GetInstanceID(), out var owner))
            {
                if (carriers.Length != 0)
                {
                    throw new System.InvalidOperationException(
                        "Non-biome root '" + root.name +
                        "' cannot contain JalletixBiomeGroupAuthoring.");
                }
                continue;
            }
            groups.TryGetValue(owner.GetInstanceID(), out var group);
            // A biome root with neither a contract nor a carrier is an ordinary, ungrouped biome.
            if (group == null && carriers.Length == 0)
            {
                continue;
            }
            // Carriers without a contract mean the root has authoring that no captured group
            // accounts for.
            if (group == null)
            {
                throw new System.InvalidOperationException(
                    "Biome group '" + owner.BiomeId +
                    "' changed its owner-root carrier binding.");
            }
            // Every other group must still match its captured carrier and prefixes exactly. The
            // edited group is skipped because it may come from Prepare and have no carrier.
            if (!ReferenceEquals(group, EditedGroup))
            {
                group.RequireCurrent(root, carriers);
            }
        }
        // Each definition's root, including the edited substitute, must appear among RootAssets.
        foreach (var definition in Definitions)
        {
            var root = EditedGroup != null && ReferenceEquals(EditedGroup.Owner, definition)
                ? EditedGroup.Root
                : definition.RootPrefab;
            if (!assetRoots.Contains(root.GetInstanceID()))
            {
                throw new System.InvalidOperationException(
                    "Biome group scope omits root prefab for biome '" +
                    definition.BiomeId + "'.");
            }
        }

        // Maps each definition's instance ID to the single group it belongs to, whether as owner
        // or as prefix.
        var participation = new System.Collections.Generic.Dictionary<
            int,
            JalletixBiomeGroupContract>();
        var prefixIds = new System.Collections.Generic.HashSet<BiomeId>();
        foreach (var group in Groups)
        {
            // The owner is claimed first, so an owner that also sits in another group's prefixes
            // is reported as belonging to both groups.
            Claim(group.Owner, group);
            foreach (var prefix in group.PrefixValues)
            {
                // Each prefix must be one of the scope's definitions, found by instance ID and
                // confirmed as the same object.
                if (!definitions.TryGetValue(
                        prefix.GetInstanceID(),
                        out var currentPrefix) ||
                    !ReferenceEquals(currentPrefix, prefix))
                {
                    throw new System.InvalidOperationException(
                        "Biome group '" + group.Owner.BiomeId + "' prefix '" +
                        prefix.BiomeId + "' is outside the bundle definition scope.");
                }
                Claim(prefix, group);
                RequireNeutralPrefix(prefix);
                // Collects BiomeId values, so the relationship check below matches prefixes by ID
                // rather than by object.
                prefixIds.Add(prefix.BiomeId);
            }
        }

        // No definition, grouped or not, may name a prefix in Favorites, Overwrites, Before or
        // After.
        foreach (var definition in Definitions)
        {
            RejectPrefixTargets(
                definition,
                definition.Favorites,
                prefixIds,
                "Favorites");
            RejectPrefixTargets(
                definition,
                definition.Overwrites,
                prefixIds,
                "Overwrites");
            RejectPrefixTargets(
                definition,
                definition.Before,
                prefixIds,
                "Before");
            RejectPrefixTargets(
                definition,
                definition.After,
                prefixIds,
                "After");
        }

        // Copying into a new array keeps the sort from reordering the caller's list.
        var groupArray = new JalletixBiomeGroupContract[Groups.Count];
        for (var groupIndex = 0; groupIndex < groupArray.Length; groupIndex++)
        {
            groupArray[groupIndex] = Groups[groupIndex];
        }
        // Ordinal comparison gives culture-independent order, so for example "Zeta" sorts before
        // "alpha" because uppercase letters have lower code points.
        System.Array.Sort(
            groupArray,
            (Left, Right) =>
                System.StringComparer.Ordinal.Compare(
                    Left.Owner.BiomeId.Value,
                    Right.Owner.BiomeId.Value));
        return groupArray;

        // Throws with both group owners named the second time any definition is claimed.
        void Claim(JalletixBiomeDefinition Member, JalletixBiomeGroupContract Group)
        {
            if (participation.TryAdd(Member.GetInstanceID(), Group))
            {
                return;
            }
            throw new System.InvalidOperationException(
                "Biome '" + Member.BiomeId +
                "' participates in both group '" +
                participation[Member.GetInstanceID()].Owner.BiomeId +
                "' and group '" + Group.Owner.BiomeId + "'.");
        }
    }

    /// <summary>
    /// Searches inactive children too; Context is only used to name the object in the message.
    /// </summary>
    internal static void RequireNoCarrier(
        UnityEngine.GameObject Root,
        string Context)
    {
        var carriers = Root.GetComponentsInChildren<JalletixBiomeGroupAuthoring>(true);
        if (carriers.Length != 0)
        {
            throw new System.InvalidOperationException(
                Context + " cannot contain JalletixBiomeGroupAuthoring.");
        }
    }

    /// <summary>
    /// Reads the owner's current RootPrefab, not the captured Root, so a replaced prefab passes
    /// only if it still holds the same carrier object with the same prefixes. On a Prepare-made
    /// contract it throws through Carrier.
    /// </summary>
    internal void ValidateSource()
    {
        var root = Owner.RootPrefab;
        if (!root)
        {
            throw new System.InvalidOperationException(
                "Biome group '" + Owner.BiomeId +
                "' lost its owner root before sealing.");
        }
        RequireCurrent(
            root,
            root.GetComponentsInChildren<JalletixBiomeGroupAuthoring>(true));
    }

    private void RequireCurrent(
        UnityEngine.GameObject Root,
        JalletixBiomeGroupAuthoring[] Carriers)
    {
        var carrier = RequireCarrier(Owner, Root, Carriers);
        var currentPrefixes = carrier.Prefixes;
        // A different carrier object or a changed prefix count is reported as a change before
        // sealing.
        if (!ReferenceEquals(carrier, Carrier) ||
            currentPrefixes.Count != PrefixValues.Length)
        {
            throw new System.InvalidOperationException(
                "Biome group '" + Owner.BiomeId + "' changed before sealing.");
        }
        for (var index = 0; index < PrefixValues.Length; index++)
        {
            // Order matters: the same prefixes in a new order fail at the first differing index,
            // as does a destroyed entry.
            if (!currentPrefixes[index] ||
                !ReferenceEquals(currentPrefixes[index], PrefixValues[index]))
            {
                throw new System.InvalidOperationException(
                    "Biome group '" + Owner.BiomeId + "' prefix " + index +
                    " changed before sealing.");
            }
        }
    }

    /// <summary>
    /// Exactly one carrier may exist in the whole hierarchy, inactive objects included, and it must
    /// be enabled and sit on Root itself; a carrier on a child fails. The owner link is checked
    /// before it is returned.
    /// </summary>
    private static JalletixBiomeGroupAuthoring RequireCarrier(
        JalletixBiomeDefinition Owner,
        UnityEngine.GameObject Root,
        JalletixBiomeGroupAuthoring[] Carriers)
    {
        if (Carriers.Length != 1 ||
            !Carriers[0] ||
            !Carriers[0].enabled ||
            !ReferenceEquals(Carriers[0].gameObject, Root))
        {
            throw new System.InvalidOperationException(
                "Biome '" + Owner.BiomeId +
                "' must own one enabled direct JalletixBiomeGroupAuthoring.");
        }
        RequireOwnerLink(Owner, Root);
        return Carriers[0];
    }

    private static void RequireOwnerLink(
        JalletixBiomeDefinition Owner,
        UnityEngine.GameObject Root)
    {
        var links = Root.GetComponents<JalletixBiomeRoot>();
        // Exactly one JalletixBiomeRoot directly on the root, and its Definition must be this owner.
        if (links.Length != 1 || !ReferenceEquals(links[0].Definition, Owner))
        {
            throw new System.InvalidOperationException(
                "Biome group '" + Owner.BiomeId +
                "' requires one direct JalletixBiomeRoot linked to its owner definition.");
        }
    }

    /// <summary>
    /// Spawn Chance must be exactly 100 and all four relationship lists empty; any other value
    /// throws.
    /// </summary>
    private static void RequireNeutralPrefix(JalletixBiomeDefinition Prefix)
    {
        if (Prefix.SpawnChance == 100 &&
            Prefix.Favorites.Count == 0 &&
            Prefix.Overwrites.Count == 0 &&
            Prefix.Before.Count == 0 &&
            Prefix.After.Count == 0)
        {
            return;
        }
        throw new System.InvalidOperationException(
            "Biome group prefix '" + Prefix.BiomeId +
            "' must have Spawn Chance 100 and no layout relationships.");
    }

    /// <summary>
    /// Field is only used to name the relationship list in the message; the first matching target
    /// throws.
    /// </summary>
    private static void RejectPrefixTargets(
        JalletixBiomeDefinition Owner,
        System.Collections.Generic.IReadOnlyList<BiomeId> Relationships,
        System.Collections.Generic.HashSet<BiomeId> PrefixIds,
        string Field)
    {
        foreach (var target in Relationships)
        {
            if (PrefixIds.Contains(target))
            {
                throw new System.InvalidOperationException(
                    "Biome '" + Owner.BiomeId + "' " + Field +
                    " targets internal group member '" + target + "'.");
            }
        }
    }
}
