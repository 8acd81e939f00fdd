using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace JALLETIX.Library;

/// <summary>
/// The plug-in's settings. Initialize opens the configuration file through ConfigDocument, which
/// migrates it and binds every setting through ConfigBindings, and points the custom biome
/// configuration registry at its folder. The entries below are those bindings; each is null until
/// Initialize has run. JalletixSettingsData reads Config by reflection.
/// </summary>
internal static class FileManager
{
    /// <summary>
    /// The folder under BepInEx's config folder that holds one configuration file per custom biome.
    /// </summary>
    private const string CustomBiomeConfigDirectoryName = "JALLETIX_Biomes";
    private static ConfigBindings Bindings;
    private static string ConfigPath;

    internal static void Initialize(BepInPlugin Metadata)
    {
        if (Metadata == null) throw new ArgumentNullException(nameof(Metadata));
        if (Bindings != null) return;
        string Path = System.IO.Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg");
        ConfigBindings Opened = ConfigDocument.Open(Path, Metadata);
        CustomBiomeConfigRegistry.Initialize(Metadata,
            System.IO.Path.Combine(Paths.ConfigPath, CustomBiomeConfigDirectoryName));
        ConfigPath = Path;
        Bindings = Opened;
    }

    internal static ConfigFile Config => Bindings?.Config;
    internal static IReadOnlyList<BiomeSpatialConfig> NativeSpatial => Bindings?.NativeSpatial;
    internal static Dictionary<string, ConfigEntry<string>> NativeVariations => Bindings?.NativeVariations;
    internal static Dictionary<string, ConfigEntry<string>> NativeVariationPatterns => Bindings?.NativeVariationPatterns;
    internal static ConfigEntry<string> LayoutOrder => Bindings?.LayoutOrder;
    internal static ConfigEntry<string> Seed => Bindings?.Seed;
    internal static ConfigEntry<bool> ReplaceGenerated => Bindings?.ReplaceGenerated;
    internal static ConfigEntry<bool> GetNote => Bindings?.GetNote;
    internal static ConfigEntry<bool> AdvertiseLayout => Bindings?.AdvertiseLayout;
    internal static ConfigEntry<bool> DisplayProgress => Bindings?.DisplayProgress;
    internal static ConfigEntry<int> LightMapMinimum => Bindings?.LightMapMinimum;
    internal static ConfigEntry<bool> DoOrder => Bindings?.DoOrder;
    internal static ConfigEntry<bool> GenerativeMap => Bindings?.GenerativeMap;
    internal static ConfigEntry<bool> InfiniteMap => Bindings?.InfiniteMap;
    internal static ConfigEntry<string> InfiniteMapRepeatable => Bindings?.InfiniteMapRepeatable;
    internal static ConfigEntry<string> InfiniteMapChances => Bindings?.InfiniteMapChances;
    internal static ConfigEntry<int> InfiniteMapScale => Bindings?.InfiniteMapScale;
    internal static ConfigEntry<int> InfiniteMapBeginIndex => Bindings?.InfiniteMapBeginIndex;
    internal static ConfigEntry<bool> InfiniteMapRemoveOld => Bindings?.InfiniteMapRemoveOld;
    internal static ConfigEntry<bool> Winnable => Bindings?.Winnable;
    internal static ConfigEntry<bool> PeakAtEnd => Bindings?.PeakAtEnd;
    internal static ConfigEntry<bool> GemlessNadir => Bindings?.GemlessNadir;
    internal static ConfigEntry<bool> WaterFollowsBeach => Bindings?.WaterFollowsBeach;
    internal static ConfigEntry<bool> VoidWaterFollowsNadir => Bindings?.VoidWaterFollowsNadir;
    internal static ConfigEntry<bool> RelocatePlane => Bindings?.RelocatePlane;
    internal static ConfigEntry<bool> RelocateStart => Bindings?.RelocateStart;
    internal static ConfigEntry<bool> ValidNadir => Bindings?.ValidNadir;
    internal static ConfigEntry<bool> LazyGeneration => Bindings?.LazyGeneration;
    internal static ConfigEntry<bool> Fogless => Bindings?.Fogless;
    internal static ConfigEntry<bool> NoRisingGhosts => Bindings?.NoRisingGhosts;
    internal static ConfigEntry<bool> NoSleepFog => Bindings?.NoSleepFog;
    internal static ConfigEntry<bool> NoWater => Bindings?.NoWater;
    internal static ConfigEntry<bool> NoVoidWater => Bindings?.NoVoidWater;
    internal static ConfigEntry<bool> NoPlane => Bindings?.NoPlane;
    internal static ConfigEntry<bool> NoSkyProps => Bindings?.NoSkyProps;
    internal static ConfigEntry<bool> RemoveOld => Bindings?.RemoveOld;

    /// <summary>
    /// The native variations of a run. Restored ones (from a quicksave) are used as they are;
    /// otherwise each biome's choice and pattern are read again from the file, so hand edits made
    /// since the last save count, and a setting the file lacks keeps its bound value.
    /// </summary>
    internal static IReadOnlyDictionary<string, VariationSequence> ReloadRunConfiguration(
        IReadOnlyDictionary<string, VariationSequence> Restored)
    {
        if (Restored != null) return Restored;
        if (Bindings == null) throw new InvalidOperationException("The JALLETIX configuration is not initialized.");
        Dictionary<string, string> Stored = File.Exists(ConfigPath)
            ? ConfigDocument.ReadVariationSettings(ConfigPath)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        var Result = new Dictionary<string, VariationSequence>(StringComparer.Ordinal);
        foreach (string Name in NativeSegmentCatalog.ConfigBiomeNames)
            Result.Add(Name, VariationSequence.FromSettings(
                Read(Stored, Name, Bindings.NativeVariations[Name]),
                Read(Stored, Name + " Pattern", Bindings.NativeVariationPatterns[Name])));
        return Result;
    }

    /// <summary>
    /// Writes each native biome's available variation choices into the file as the acceptable
    /// values of its variation setting, once the island's variations are known.
    /// </summary>
    internal static void BindNativeVariationChoices(Dictionary<string, string[]> ChoicesByBiome)
    {
        if (ChoicesByBiome == null) throw new ArgumentNullException(nameof(ChoicesByBiome));
        if (Bindings == null) throw new InvalidOperationException("The JALLETIX configuration is not initialized.");
        if (File.Exists(ConfigPath)) ConfigDocument.PublishNativeVariationDescriptions(ConfigPath, ChoicesByBiome);
        // The settings page reads the new choices from the file the next time it fills a tab.
        JalletixMenuFill._fileChoices.Clear();
    }

    private static string Read(Dictionary<string, string> Stored, string Key, ConfigEntry<string> Bound) =>
        Stored.TryGetValue("Variations\n" + Key, out string Value)
            ? TomlTypeConverter.ConvertToValue<string>(Value)
            : Bound.Value;
}
