/*
 * Builds an immutable lookup of every layout segment source, native ones first and then each
 * custom segment from a registry snapshot. Sources are indexed by name and by stable ID. Biome
 * groups from the snapshot are recorded as an owner with an ordered list of prefixes. Prefixes are
 * left out of the selectable set and can be looked up back to their owner either directly or by
 * metadata biome. Any duplicate name or stable ID makes Create throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JALLETIX.Library;

namespace JALLETIX.Library;

internal sealed class LayoutSegmentCatalog
{
    private readonly IReadOnlyDictionary<string, LayoutSegmentSource> SourcesByName;
    private readonly IReadOnlyDictionary<string, LayoutSegmentSource> SourcesByStableId;
    private readonly IReadOnlyList<LayoutSegmentSource> SelectableSources;
    /// <summary>
    /// Each list holds the group's prefixes in registry order, followed by the owner as the last
    /// entry.
    /// </summary>
    private readonly Dictionary<LayoutSegmentSource, IReadOnlyList<LayoutSegmentSource>> GroupSourcesByOwner;
    private readonly Dictionary<LayoutSegmentSource, LayoutSegmentSource> GroupOwnersByPrefix;
    private readonly Dictionary<BiomeId, LayoutSegmentSource> GroupOwnersByPrefixBiome;

    private LayoutSegmentCatalog(
        NativeSegmentCatalog Native,
        Dictionary<string, LayoutSegmentSource> SourcesByName,
        Dictionary<string, LayoutSegmentSource> SourcesByStableId,
        LayoutSegmentSource[] SelectableSources,
        Dictionary<LayoutSegmentSource, IReadOnlyList<LayoutSegmentSource>> GroupSourcesByOwner,
        Dictionary<LayoutSegmentSource, LayoutSegmentSource> GroupOwnersByPrefix,
        Dictionary<BiomeId, LayoutSegmentSource> GroupOwnersByPrefixBiome)
    {
        this.Native = Native;
        // The name, stable-ID and selectable collections are wrapped read-only. The three group
        // dictionaries are kept as passed in.
        this.SourcesByName = new ReadOnlyDictionary<string, LayoutSegmentSource>(SourcesByName);
        this.SourcesByStableId = new ReadOnlyDictionary<string, LayoutSegmentSource>(SourcesByStableId);
        this.SelectableSources = new ReadOnlyCollection<LayoutSegmentSource>(SelectableSources);
        this.GroupSourcesByOwner = GroupSourcesByOwner;
        this.GroupOwnersByPrefix = GroupOwnersByPrefix;
        this.GroupOwnersByPrefixBiome = GroupOwnersByPrefixBiome;
    }

    internal NativeSegmentCatalog Native { get; }

    /// <summary>
    /// Includes group prefixes. SelectableValues excludes them.
    /// </summary>
    internal IEnumerable<LayoutSegmentSource> AllValues => SourcesByName.Values;

    internal IEnumerable<LayoutSegmentSource> SelectableValues => SelectableSources;

    internal bool HasGroups => GroupSourcesByOwner.Count != 0;

    internal bool TryGetName(string Name, out LayoutSegmentSource Source)
    {
        return SourcesByName.TryGetValue(Name, out Source);
    }

    internal bool TryGetStableId(string StableId, out LayoutSegmentSource Source)
    {
        return SourcesByStableId.TryGetValue(StableId, out Source);
    }

    internal bool TryGetGroupSources(LayoutSegmentSource Owner, out IReadOnlyList<LayoutSegmentSource> Sources)
    {
        return GroupSourcesByOwner.TryGetValue(Owner, out Sources!);
    }

    internal bool TryGetGroupOwner(LayoutSegmentSource Prefix, out LayoutSegmentSource Owner)
    {
        return GroupOwnersByPrefix.TryGetValue(Prefix, out Owner!);
    }

    internal bool TryGetGroupOwner(BiomeId Prefix, out LayoutSegmentSource Owner)
    {
        return GroupOwnersByPrefixBiome.TryGetValue(Prefix, out Owner!);
    }

    /// <summary>
    /// Group owners and prefixes are looked up in customByDefinition, so each must be among the
    /// snapshot's segments or the indexer throws. A prefix or prefix biome listed twice makes
    /// Dictionary.Add throw.
    /// </summary>
    internal static LayoutSegmentCatalog Create(NativeSegmentCatalog Native)
    {
        if (Native is null)
        {
            throw new ArgumentNullException(nameof(Native));
        }

        Dictionary<string, LayoutSegmentSource> byName = new(StringComparer.Ordinal);
        Dictionary<string, LayoutSegmentSource> byStableId = new(StringComparer.Ordinal);

        foreach (LayoutSegmentSource source in Native.Sources.Values)
        {
            AddSource(source, byName, byStableId);
        }

        Dictionary<RegisteredSegment, CustomLayoutSegmentSource> customByDefinition = new();
        SegmentRegistrySnapshot snapshot = SegmentRegistry.Snapshot();
        foreach (RegisteredSegment definition in snapshot.Segments)
        {
            CustomLayoutSegmentSource source = new(definition);
            customByDefinition.Add(definition, source);
            AddSource(source, byName, byStableId);
        }

        Dictionary<LayoutSegmentSource, IReadOnlyList<LayoutSegmentSource>> groups = new();
        Dictionary<LayoutSegmentSource, LayoutSegmentSource> groupPrefixes = new();
        Dictionary<BiomeId, LayoutSegmentSource> groupPrefixesByBiome = new();
        foreach (RegisteredBiomeGroup group in snapshot.Groups)
        {
            CustomLayoutSegmentSource owner = customByDefinition[group.Owner];
            LayoutSegmentSource[] eligible = new LayoutSegmentSource[group.Prefixes.Count + 1];
            for (int index = 0; index < group.Prefixes.Count; index++)
            {
                eligible[index] = customByDefinition[group.Prefixes[index]];
            }

            eligible[eligible.Length - 1] = owner;
            groups.Add(owner, new ReadOnlyCollection<LayoutSegmentSource>(eligible));
            for (int index = 0; index < eligible.Length - 1; index++)
            {
                LayoutSegmentSource prefix = eligible[index];
                groupPrefixes.Add(prefix, owner);
                // The cast holds because every prefix came from customByDefinition.
                groupPrefixesByBiome.Add(((CustomLayoutSegmentSource)prefix).MetadataBiome, owner);
            }
        }

        // Every prefix key is also in byName, so this capacity is exactly the number of selectable
        // sources.
        List<LayoutSegmentSource> selectableSources = new(byName.Count - groupPrefixes.Count);
        foreach (LayoutSegmentSource source in byName.Values)
        {
            if (!groupPrefixes.ContainsKey(source))
            {
                selectableSources.Add(source);
            }
        }

        return new LayoutSegmentCatalog(
            Native,
            byName,
            byStableId,
            [.. selectableSources],
            groups,
            groupPrefixes,
            groupPrefixesByBiome);
    }

    /// <summary>
    /// The name is checked before the stable ID. A stable-ID clash therefore throws after the name
    /// was already added, and Create is abandoned either way.
    /// </summary>
    private static void AddSource(
        LayoutSegmentSource Source,
        Dictionary<string, LayoutSegmentSource> ByName,
        Dictionary<string, LayoutSegmentSource> ByStableId)
    {
        if (!ByName.TryAdd(Source.Id, Source))
        {
            throw new InvalidOperationException($"Layout segment name '{Source.Id}' is registered more than once.");
        }

        if (!ByStableId.TryAdd(Source.StableId, Source))
        {
            throw new InvalidOperationException($"Layout segment ID '{Source.StableId}' is registered more than once.");
        }
    }
}
