/*
 * Creates the main settings file and binds every global option, recording each bound entry with
 * its value kind and whether it may be migrated. All the private Bind overloads go through Add, so
 * the Settings list follows binding order. That order is the schema revision first, then the map,
 * field, behaviour, prerequisite and optimisation options, then two variation entries per native
 * biome, then two spatial entries per spatial biome. Callers get an instance from Bind and read
 * the typed entry properties. The two variation dictionaries look up each native biome's entries
 * by name.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

internal sealed class ConfigBindings {
    private const string DefaultSeed = "";
    /// <summary>
    /// Default for InfiniteMap: Scale, which lies inside that entry's 1 to 255 range.
    /// </summary>
    private const int DefaultScale = 8;

    /// <summary>
    /// This is the only way to construct an instance, and all binding happens in the constructor,
    /// so the returned object is fully populated.
    /// </summary>
    internal static ConfigBindings Bind(string Path, BepInPlugin OwnerMetadata, string SchemaRevision) =>
        new(Path, OwnerMetadata, SchemaRevision);

    /// <summary>
    /// Every entry bound by this instance, in binding order, including the spatial entries that
    /// come from BiomeSpatialConfig rather than from the Bind overloads.
    /// </summary>
    private readonly List<BoundConfigSetting> BoundSettings = [];

    /// <summary>
    /// Keyed by native biome name with ordinal, case-sensitive comparison, and filled in the
    /// constructor with one variation choice per name.
    /// </summary>
    internal Dictionary<string, ConfigEntry<string>> NativeVariations { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Uses the same keys as NativeVariations and holds each biome's pattern text.
    /// </summary>
    internal Dictionary<string, ConfigEntry<string>> NativeVariationPatterns { get; } =
        new(StringComparer.Ordinal);

    private ConfigBindings(string Path, BepInPlugin OwnerMetadata, string SchemaRevision) {
        // The file is not saved when opened (second argument false) and SaveOnConfigSet is off.
        // Setting an entry's value therefore changes memory only, until Save is called on Config.
        Config = new ConfigFile(Path, false, OwnerMetadata) { SaveOnConfigSet = false };
        // The schema revision is the only entry bound with Migratable false, so it is still
        // recorded in Settings but marked as not to be carried over.
        Bind("Version", "SchemaRevision", SchemaRevision, "Tracks the configuration schema.", false);

        Seed = Bind("Map", "Seed", DefaultSeed, "Leave empty for a random world seed. Enter text to reuse the same seed.", true);
        ReplaceGenerated = Bind("Map", "Replace Generated", true, "Rebuilds native props that PEAK has already generated using the selected seed.");
        GetNote = Bind("JALLETIX", "Get Note", true, "Fetches the Lorvalor Foundation developer note when PEAK's main menu loads.");
        AdvertiseLayout = Bind("JALLETIX", "Advertise Layout", false, "Shows one configured JALLETIX layout label beneath PEAK's ascent name.");
        DisplayProgress = Bind("JALLETIX", "Display Progress", false, "Shows map loading progress and estimated time remaining above PEAK's loading text.");
        // AcceptableValueRange makes BepInEx clamp values outside 25 to 500, so for example 600 in
        // the file becomes 500.
        LightMapMinimum = Bind(
            "Map",
            "Light Map Minimum",
            25,
            new ConfigDescription(
                "Maximum light map size per map segment, in MiB. Applies only to this player.",
                new AcceptableValueRange<int>(25, 500)
            )
        );

        // The value is kept as raw text; nothing here splits the '>'-separated names or checks
        // them.
        LayoutOrder = Bind(
            "Map",
            "LayoutOrder",
            "Beach > Tropics > Roots > Alpine > Mesa > Volcano > Citadel > Nadir",
            "Map segments in order, separated by >. Use native segment names or custom segment IDs. Volcano and Citadel include their lower zones.",
            true
        );
        DoOrder = Bind("Map", "DoOrder", true, "Enables LayoutOrder for the map.");
        GenerativeMap = Bind("Map", "Generative Map", false, "Chooses an order for loaded native and custom biomes using the map seed. Requires DoOrder to be disabled.");
        InfiniteMap = Bind("Map", "InfiniteMap", false, "Enables infinite map generation.");
        InfiniteMapRepeatable = Bind("Fields", "InfiniteMap: Repeatable", "", "Segments to repeat, separated by >. Accepts up to 255 entries.", true);
        InfiniteMapChances = Bind("Fields", "InfiniteMap: Chances", "", "Relative weights for InfiniteMap: Repeatable, in the same order and separated by >. Use non-negative values; zero excludes an entry.", true);
        // The 1 to 255 range is enforced the same way, so 0 becomes 1 and 300 becomes 255.
        InfiniteMapScale = Bind(
            "Fields",
            "InfiniteMap: Scale",
            DefaultScale,
            new ConfigDescription(
                "Requested total segment count, from 1 to 255. PEAK supports at most 254 ordinary zones, including the lower zones of Volcano, Citadel, and biome groups. Multiplayer also limits generated network objects.",
                new AcceptableValueRange<int>(1, 255)
            )
        );
        // Unlike Scale, this integer has no acceptable range here, so any integer, including the
        // default -1, is stored as written.
        InfiniteMapBeginIndex = Bind("Fields", "InfiniteMap: Begin Index", -1, "Insertion position, counting from zero. -1 adds repeated segments at the end, before a final Nadir. Other values are limited to the layout's range.");
        InfiniteMapRemoveOld = Bind("Fields", "InfiniteMap: Remove Old", false, "Removes the default layout so only InfiniteMap: Repeatable segments are used.");

        Winnable = Bind("Behaviors", "Winnable", true, "Allows the run to end with a win. A final Peak can use a flare even when Nadir follows. On Ascent 8, Nadir must still be completed.");
        PeakAtEnd = Bind("Behaviors", "Peak at end", false, "Adds Peak after the last zone. Volcano and Citadel already include Peak.");
        GemlessNadir = Bind("Behaviors", "Gemless Nadir", false, "Allows each Nadir section to load without Scout's Honor.");
        WaterFollowsBeach = Bind("Behaviors", "Water follows Beach", true, "Activates the water floor when Beach is reached; otherwise enables it beneath the first segment from the start.");
        VoidWaterFollowsNadir = Bind("Behaviors", "Void Water follows Nadir", true, "Activates PEAK's Void Water when its Nadir section is reached. Otherwise the water is active from the start.");

        RelocatePlane = Bind("Prerequisites", "Relocate Plane", true, "Moves the crashed plane to the first biome's plane anchor or ground surface.");
        RelocateStart = Bind("Prerequisites", "Relocate Start", true, "Moves PEAK's four player spawn points to the first segment's Start port.");
        ValidNadir = Bind("Prerequisites", "Valid Nadir", true, "Nadir requires Scout's Honor only if earlier segments can provide all four amulet types. Otherwise Nadir does not require the gem.");

        LazyGeneration = Bind("Optimizations", "Lazy Generation", true, "Defers procedural prop generation until its prerequisite zone is reached.");
        Fogless = Bind("Optimizations", "Fogless", false, "Disables the fog sphere and its relocation behavior.");
        NoRisingGhosts = Bind("Optimizations", "No Rising Ghosts", false, "Disables Nadir's rising lost-soul fog and Citadel's rising Gloom.");
        NoSleepFog = Bind("Optimizations", "No Sleep Fog", false, "Disables Gloom's stationary sleep fog field.");
        NoWater = Bind("Optimizations", "No Water", false, "Disables Beach water and all water relocation behavior.");
        NoVoidWater = Bind("Optimizations", "No Void Water", false, "Disables PEAK's Nadir-local Void Water surface and WaterZone.");
        NoPlane = Bind("Optimizations", "No Plane", false, "Removes the crashed plane and its attached objects, but keeps the spawn points.");
        NoSkyProps = Bind("Optimizations", "No Sky Props", true, "Limits native raycast-placed props to their segment. Citadel treasure can land on the temple floor, but not on the Peak bridge or another segment.");
        RemoveOld = Bind("Optimizations", "Remove Old", true, "Destroys map zones older than the immediately previous zone after progression.");

        // Two string entries per native biome go in the Variations section, one named by the biome
        // and one by the biome plus Pattern. Dictionary.Add throws if ConfigBiomeNames repeats a
        // name.
        foreach (var NativeBiome in NativeSegmentCatalog.ConfigBiomeNames) {
            NativeVariations.Add(
                NativeBiome,
                Bind(
                    "Variations",
                    NativeBiome,
                    "Random",
                    "Selects a native biome variation. Available choices appear after the island loads. Random uses PEAK's selection; Pattern follows the biome's pattern.",
                    true
                )
            );
            // Pattern entries default to an empty string and take their description text from
            // VariationSequence.
            NativeVariationPatterns.Add(
                NativeBiome,
                Bind(
                    "Variations",
                    NativeBiome + " Pattern",
                    string.Empty,
                    VariationSequence.PatternDescription,
                    true
                )
            );
        }

        // One spatial config per spatial biome, in the same index order as SpatialBiomeNames, so
        // NativeSpatial[I] belongs to SpatialBiomeNames[I].
        var NativeSpatialConfig = new BiomeSpatialConfig[
            BiomeLayoutConfigSnapshot.SpatialBiomeNames.Count
        ];
        for (var I = 0; I < NativeSpatialConfig.Length; I++) {
            var BiomeName = BiomeLayoutConfigSnapshot.SpatialBiomeNames[I];
            // The spatial config receives this file and two definitions, one in Boundaries and one
            // in Fog.
            NativeSpatialConfig[I] = new BiomeSpatialConfig(
                Config,
                BiomeLayoutConfigSnapshot.NativeSpatialId(BiomeName),
                new ConfigDefinition("Boundaries", BiomeName + " Wall Boxes"),
                new ConfigDefinition("Fog", BiomeName + " Fog Cutout")
            );
            // These are added to BoundSettings directly, as migratable strings, because they are
            // not created by the Bind overloads.
            BoundSettings.Add(new BoundConfigSetting(NativeSpatialConfig[I].Boxes, ConfigValueKind.String, true));
            BoundSettings.Add(new BoundConfigSetting(NativeSpatialConfig[I].FogCutout, ConfigValueKind.String, true));
        }
        // The array is wrapped read-only so callers cannot replace its elements.
        NativeSpatial = Array.AsReadOnly(NativeSpatialConfig);
    }

    internal ConfigFile Config { get; }

    internal IReadOnlyList<BiomeSpatialConfig> NativeSpatial { get; }
    /// <summary>
    /// Exposes the live list rather than a copy, so it shows entries in the order they were bound.
    /// </summary>
    internal IReadOnlyList<BoundConfigSetting> Settings => BoundSettings;
    internal ConfigEntry<string> LayoutOrder { get; }
    internal ConfigEntry<string> Seed { get; }
    internal ConfigEntry<bool> ReplaceGenerated { get; }
    internal ConfigEntry<bool> GetNote { get; }
    internal ConfigEntry<bool> AdvertiseLayout { get; }
    internal ConfigEntry<bool> DisplayProgress { get; }
    internal ConfigEntry<int> LightMapMinimum { get; }
    internal ConfigEntry<bool> DoOrder { get; }
    internal ConfigEntry<bool> GenerativeMap { get; }
    internal ConfigEntry<bool> InfiniteMap { get; }
    internal ConfigEntry<string> InfiniteMapRepeatable { get; }
    internal ConfigEntry<string> InfiniteMapChances { get; }
    internal ConfigEntry<int> InfiniteMapScale { get; }
    internal ConfigEntry<int> InfiniteMapBeginIndex { get; }
    internal ConfigEntry<bool> InfiniteMapRemoveOld { get; }
    internal ConfigEntry<bool> Winnable { get; }
    internal ConfigEntry<bool> PeakAtEnd { get; }
    internal ConfigEntry<bool> GemlessNadir { get; }
    internal ConfigEntry<bool> WaterFollowsBeach { get; }
    internal ConfigEntry<bool> VoidWaterFollowsNadir { get; }
    internal ConfigEntry<bool> RelocatePlane { get; }
    internal ConfigEntry<bool> RelocateStart { get; }
    internal ConfigEntry<bool> ValidNadir { get; }
    internal ConfigEntry<bool> LazyGeneration { get; }
    internal ConfigEntry<bool> Fogless { get; }
    internal ConfigEntry<bool> NoRisingGhosts { get; }
    internal ConfigEntry<bool> NoSleepFog { get; }
    internal ConfigEntry<bool> NoWater { get; }
    internal ConfigEntry<bool> NoVoidWater { get; }
    internal ConfigEntry<bool> NoPlane { get; }
    internal ConfigEntry<bool> NoSkyProps { get; }
    internal ConfigEntry<bool> RemoveOld { get; }

    /// <summary>
    /// String entries are migratable by default; only a caller passing false opts out.
    /// </summary>
    private ConfigEntry<string> Bind(string Section, string Key, string DefaultValue, string Description, bool Migratable = true) =>
        Add(Config.Bind(Section, Key, DefaultValue, Description), ConfigValueKind.String, Migratable);

    /// <summary>
    /// The Boolean and integer overloads always mark their entry migratable.
    /// </summary>
    private ConfigEntry<bool> Bind(string Section, string Key, bool DefaultValue, string Description) =>
        Add(Config.Bind(Section, Key, DefaultValue, Description), ConfigValueKind.Boolean, true);

    private ConfigEntry<int> Bind(string Section, string Key, int DefaultValue, string Description) =>
        Add(Config.Bind(Section, Key, DefaultValue, Description), ConfigValueKind.Int32, true);

    /// <summary>
    /// Used where a ConfigDescription carries an acceptable range; the recorded kind is still
    /// Int32.
    /// </summary>
    private ConfigEntry<int> Bind(string Section, string Key, int DefaultValue, ConfigDescription Description) =>
        Add(Config.Bind(Section, Key, DefaultValue, Description), ConfigValueKind.Int32, true);

    /// <summary>
    /// Records the entry and hands it back unchanged, so each Bind call can be assigned straight to
    /// a property.
    /// </summary>
    private ConfigEntry<T> Add<T>(
        ConfigEntry<T> Entry,
        ConfigValueKind Kind,
        bool Migratable
    ) {
        BoundSettings.Add(new BoundConfigSetting(Entry, Kind, Migratable));
        return Entry;
    }
}
