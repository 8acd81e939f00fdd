/*
 * Holds the bound entries for one custom biome's own config file, and turns a biome definition
 * into checked defaults. Create checks the spawn chance range. CopyIds then copies each relation
 * list into a new array, rejects invalid, self-referencing or duplicate IDs, and sorts the result
 * ordinally. For Overwrites it also refuses reserved non-layout biomes.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
namespace JALLETIX.Library;

internal sealed class CustomBiomeConfig {
    /// <summary>
    /// Stores its arguments as given; LegacyPath defaults to null, and RequiresCommitSave is only
    /// carried here, not acted on.
    /// </summary>
    internal CustomBiomeConfig(BiomeId biomeId, string configPath, ConfigFile file, ConfigEntry<string> favorites, ConfigEntry<string> overwrites, ConfigEntry<string> before, ConfigEntry<string> after, ConfigEntry<int> spawnChance, VariationGroupConfig[] Variations, BiomeSpatialConfig Spatial, bool RequiresCommitSave, string LegacyPath = null) {
        BiomeId = biomeId;
        ConfigPath = configPath;
        File = file;
        Favorites = favorites;
        Overwrites = overwrites;
        Before = before;
        After = after;
        SpawnChance = spawnChance;
        this.Variations = Variations;
        this.Spatial = Spatial;
        this.RequiresCommitSave = RequiresCommitSave;
        this.LegacyPath = LegacyPath;
    }

    internal BiomeId BiomeId { get; }
    internal string ConfigPath { get; }
    internal ConfigEntry<string> Favorites { get; }
    internal ConfigEntry<string> Overwrites { get; }
    internal ConfigEntry<string> Before { get; }
    internal ConfigEntry<string> After { get; }
    internal ConfigEntry<int> SpawnChance { get; }
    internal ConfigFile File { get; }
    internal IReadOnlyList<VariationGroupConfig> Variations { get; }
    internal BiomeSpatialConfig Spatial { get; }
    internal bool RequiresCommitSave { get; }
    internal string LegacyPath { get; }
}

internal readonly struct CustomBiomeConfigDefaults {
    private CustomBiomeConfigDefaults(
        BiomeId Id,
        string DisplayTitle,
        string ContentRevision,
        BiomeId[] Favorites,
        BiomeId[] Overwrites,
        BiomeId[] Before,
        BiomeId[] After,
        int SpawnChance) {
        this.Id = Id;
        this.DisplayTitle = DisplayTitle;
        this.ContentRevision = ContentRevision;
        this.Favorites = Favorites;
        this.Overwrites = Overwrites;
        this.Before = Before;
        this.After = After;
        this.SpawnChance = SpawnChance;
    }

    internal BiomeId Id { get; }
    internal string DisplayTitle { get; }
    internal string ContentRevision { get; }
    internal BiomeId[] Favorites { get; }
    internal BiomeId[] Overwrites { get; }
    internal BiomeId[] Before { get; }
    internal BiomeId[] After { get; }
    internal int SpawnChance { get; }

    internal static CustomBiomeConfigDefaults Create(JalletixBiomeDefinition definition) {
        // Rejects a definition that fails its boolean test before any of its members is read.
        if (!definition) {
            throw new ArgumentNullException(nameof(definition));
        }

        var Id = definition.BiomeId;
        var LegalSpawnChance = definition.SpawnChance;
        // The bounds are inclusive: 0 and 100 pass, while -1 or 101 throws.
        if (LegalSpawnChance is < 0 or > 100) {
            throw new ArgumentOutOfRangeException(
                nameof(definition),
                LegalSpawnChance,
                $"Biome '{Id}' SpawnChance must be between 0 and 100."
            );
        }
        // Each list becomes a fresh sorted array, so later changes to the definition's lists do
        // not reach the defaults. Only Overwrites passes true, so only it refuses reserved
        // non-layout biomes.
        return new CustomBiomeConfigDefaults(
            Id,
            definition.DisplayTitle,
            definition.ContentRevision,
            CopyIds(definition.Favorites, Id, "Favorites"),
            CopyIds(definition.Overwrites, Id, "Overwrites", true),
            CopyIds(definition.Before, Id, "Before"),
            CopyIds(definition.After, Id, "After"),
            LegalSpawnChance
        );
    }

    private static BiomeId[] CopyIds(
        IReadOnlyList<BiomeId> source,
        BiomeId owner,
        string name,
        bool rejectReservedNonLayout = false) {
        // The copy is sized from source.Count, so an empty list yields an empty array and neither
        // loop runs.
        var Copy = new BiomeId[source.Count];
        for (var I = 0; I < Copy.Length; I++) {
            var Id = source[I];
            // An entry naming the owning biome counts as invalid, just like an ID whose IsValid is
            // false.
            if (!Id.IsValid || Id == owner) {
                throw new ArgumentException(
                    $"Biome '{owner}' contains an invalid {name} entry.", nameof(source)
                );
            }
            if (rejectReservedNonLayout && BiomeLayoutConfigSnapshot.IsReservedNonLayoutBiome(Id)) {
                throw new ArgumentException(
                    $"Biome '{owner}' cannot overwrite reserved non-layout biome '{Id}'.",
                    nameof(source)
                );
            }
            Copy[I] = Id;
        }
        // Sorting puts equal IDs next to each other, so one pass over neighbours finds duplicates.
        // For example b, a, b sorts to a, b, b and throws at the second b.
        Array.Sort(Copy, CompareIds);
        for (var I = 1; I < Copy.Length; I++) {
            if (Copy[I - 1] == Copy[I]) {
                throw new ArgumentException(
                    $"Biome '{owner}' contains duplicate {name} entry '{Copy[I]}'.",
                    nameof(source)
                );
            }
        }
        return Copy;
    }

    /// <summary>
    /// Ordinal comparison of the underlying string is case-sensitive, so Z sorts before a.
    /// </summary>
    private static int CompareIds(BiomeId left, BiomeId right) =>
        StringComparer.Ordinal.Compare(left.Value, right.Value);
}
