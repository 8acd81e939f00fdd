/*
 * Holds one biome's resolved layout settings: its ID, four lists of related biome IDs, a spawn
 * chance and its variation groups. The relation queries scan those lists one by one. Variation
 * weights are found by group ID and then handed to that group to compute.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

internal sealed class BiomeLayoutConfigValues {
    internal BiomeLayoutConfigValues(
        BiomeId id,
        BiomeId[] favorites,
        BiomeId[] overwrites,
        BiomeId[] before,
        BiomeId[] after,
        int spawnChance,
        IReadOnlyList<VariationGroupValues> Variations = null) {
        Id = id;
        Favorites = favorites;
        Overwrites = overwrites;
        Before = before;
        After = after;
        SpawnChance = spawnChance;
        // A null argument becomes an empty list, so the lookup loop below can run without a null
        // check.
        this.Variations = Variations ?? Array.Empty<VariationGroupValues>();
    }

    internal BiomeId Id { get; }
    internal BiomeId[] Favorites { get; }
    internal BiomeId[] Overwrites { get; }
    internal BiomeId[] Before { get; }
    internal BiomeId[] After { get; }
    internal int SpawnChance { get; }
    internal IReadOnlyList<VariationGroupValues> Variations { get; }

    /// <summary>
    /// Returns the result from the first group whose ID matches exactly, by ordinal string
    /// equality. With no match it throws rather than return a default weight.
    /// </summary>
    internal float EffectiveVariationWeight(string GroupId, string EntryId, int OccurrenceIndex) {
        foreach (var Group in Variations) {
            if (Group.Id == GroupId) {
                return Group.EffectiveWeight(EntryId, OccurrenceIndex);
            }
        }
        throw new InvalidOperationException(
            $"Biome '{Id}' has no captured variation group '{GroupId}'."
        );
    }

    internal bool Favors(BiomeId id) => Contains(Favorites, id);
    internal bool OverwritesBiome(BiomeId id) => Contains(Overwrites, id);
    internal bool PrefersBefore(BiomeId id) => Contains(Before, id);
    internal bool PrefersAfter(BiomeId id) => Contains(After, id);

    private static bool Contains(IReadOnlyList<BiomeId> values, BiomeId id) {
        for (var I = 0; I < values.Count; I++) {
            if (values[I] == id) {
                return true;
            }
        }
        return false;
    }
}
