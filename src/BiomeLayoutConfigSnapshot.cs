/*
 * Builds an immutable snapshot of custom biome layout values, native variation choices and
 * per-biome spatial settings, and writes it to one length-prefixed string in the constructor.
 * TryDeserialize reads that string field by field, checks every id and count against the expected
 * custom biomes and the native catalog, rebuilds the snapshot, and accepts the input only when the
 * rebuilt text is identical to it. The spatial list puts native biomes first, in SpatialBiomeNames
 * order, then one entry per custom value in Values order. SpatialIds, the constructor and
 * TryDeserialize all depend on that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JALLETIX.Library;

internal sealed class BiomeLayoutConfigSnapshot
{
    /// <summary>
    /// These are the native names that get spatial settings. "Peak" is left out, so a native source
    /// whose Id is not in this list makes SpatialFor throw.
    /// </summary>
    internal static readonly IReadOnlyList<string> SpatialBiomeNames = Array.AsReadOnly(NativeSegmentCatalog.ConfigBiomeNames
        .Where(Name => Name != "Peak").ToArray());
    /// <summary>
    /// Maps each name to an id made of "peak/" and the lowercased name, so "Abc" becomes
    /// "peak/abc". Static initializers run in textual order, so this field must stay below
    /// SpatialBiomeNames and above Empty, whose constructor reads its Count.
    /// </summary>
    private static readonly Dictionary<string, BiomeId> NativeSpatialIds = CreateNativeSpatialIds();
    /// <summary>
    /// Written after the base section. TryDeserialize refuses any other revision text, and with
    /// LegacySpatial it reads no spatial section at all.
    /// </summary>
    private const string SpatialRevision = "1";
    private readonly Dictionary<BiomeId, BiomeLayoutConfigValues> byId;
    private readonly Dictionary<string, BiomeSpatialSettings> NativeSpatial;
    private readonly Dictionary<BiomeId, BiomeSpatialSettings> CustomSpatial;

    /// <summary>
    /// Indexes values by id, where Add throws on a duplicate id. It fills the spatial list with
    /// empty settings or copies the supplied list, splits the result into a name-keyed native map
    /// and an id-keyed custom map, then builds Serialized.
    /// </summary>
    internal BiomeLayoutConfigSnapshot(
        BiomeLayoutConfigValues[] values,
        IReadOnlyDictionary<string, VariationSequence> NativeVariations = null,
        IReadOnlyList<BiomeSpatialSettings> Spatial = null)
    {
        Values = values;
        byId = new(values.Length);
        foreach (BiomeLayoutConfigValues value in values) byId.Add(value.Id, value);
        this.NativeVariations = NativeVariations ?? new Dictionary<string, VariationSequence>(StringComparer.Ordinal);
        // With N native names and 2 values, indices 0 to N-1 are native, and N and N+1 belong to
        // values[0] and values[1].
        var spatial = new BiomeSpatialSettings[NativeSpatialIds.Count + values.Length];
        if (Spatial == null)
        {
            BiomeId[] ids = SpatialIds(values);
            for (int i = 0; i < ids.Length; ++i) spatial[i] = BiomeSpatialSettings.Empty(ids[i]);
        }
        else
        {
            // Only the length is checked here. Supplied entries are matched to biomes purely by
            // position.
            if (Spatial.Count != spatial.Length)
                throw new ArgumentException("Spatial settings do not match the biome catalog.", nameof(Spatial));
            for (int i = 0; i < spatial.Length; ++i) spatial[i] = Spatial[i];
        }
        NativeSpatial = new Dictionary<string, BiomeSpatialSettings>(NativeSpatialIds.Count, StringComparer.Ordinal);
        CustomSpatial = new Dictionary<BiomeId, BiomeSpatialSettings>(values.Length);
        for (int i = 0; i < SpatialBiomeNames.Count; ++i) NativeSpatial.Add(SpatialBiomeNames[i], spatial[i]);
        for (int i = 0; i < values.Length; ++i) CustomSpatial.Add(values[i].Id, spatial[NativeSpatialIds.Count + i]);
        SpatialValues = Array.AsReadOnly(spatial);
        // The order is WriteBase output, then the revision, the spatial count and each spatial
        // entry. TryDeserialize reads the fields in exactly this order.
        var result = new StringBuilder();
        WriteBase(result, values, this.NativeVariations);
        LengthPrefixedText.Append(result, SpatialRevision);
        LengthPrefixedText.Append(result, spatial.Length.ToString(CultureInfo.InvariantCulture));
        foreach (BiomeSpatialSettings settings in spatial) settings.Write(result);
        Serialized = result.ToString();
    }

    internal IReadOnlyList<BiomeLayoutConfigValues> Values { get; }
    internal string Serialized { get; }
    internal IReadOnlyDictionary<string, VariationSequence> NativeVariations { get; }
    internal IReadOnlyList<BiomeSpatialSettings> SpatialValues { get; }
    /// <summary>
    /// Has no values, no native variations, and empty spatial settings for the native names only.
    /// TryDeserialize hands it back on every failure.
    /// </summary>
    internal static readonly BiomeLayoutConfigSnapshot Empty = new(Array.Empty<BiomeLayoutConfigValues>());

    /// <summary>
    /// Custom sources are looked up by MetadataBiome and all other sources by Source.Id. A missing
    /// key throws KeyNotFoundException instead of giving a default.
    /// </summary>
    internal BiomeSpatialSettings SpatialFor(LayoutSegmentSource Source) =>
        Source is CustomLayoutSegmentSource custom ? CustomSpatial[custom.MetadataBiome] : NativeSpatial[Source.Id];

    /// <summary>
    /// Throws KeyNotFoundException for any name outside SpatialBiomeNames, including "Peak".
    /// </summary>
    internal static BiomeId NativeSpatialId(string Name) => NativeSpatialIds[Name];

    /// <summary>
    /// Gives the ids in spatial-list order: native ids first, then each value's Id.
    /// </summary>
    private static BiomeId[] SpatialIds(IReadOnlyList<BiomeLayoutConfigValues> Values)
    {
        var ids = new BiomeId[NativeSpatialIds.Count + Values.Count];
        int index = 0;
        foreach (string name in SpatialBiomeNames) ids[index++] = NativeSpatialIds[name];
        foreach (BiomeLayoutConfigValues values in Values) ids[index++] = values.Id;
        return ids;
    }

    private static Dictionary<string, BiomeId> CreateNativeSpatialIds()
    {
        var ids = new Dictionary<string, BiomeId>(StringComparer.Ordinal);
        foreach (string name in SpatialBiomeNames) ids.Add(name, new("peak/" + name.ToLowerInvariant()));
        return ids;
    }

    /// <summary>
    /// True as soon as one native sequence is not random; an empty dictionary gives false.
    /// </summary>
    internal bool HasForcedNativeVariation
    {
        get
        {
            foreach (VariationSequence sequence in NativeVariations.Values)
                if (!sequence.IsRandom) return true;
            return false;
        }
    }

    internal bool TryGet(BiomeId id, out BiomeLayoutConfigValues values) =>
        byId.TryGetValue(id, out values);

    /// <summary>
    /// Unlike TryGet, this throws when the id has no values.
    /// </summary>
    internal BiomeLayoutConfigValues this[BiomeId Id] => byId[Id];

    /// <summary>
    /// For each custom value it writes the id, four '&gt;'-joined id lists, the spawn chance and
    /// the variation groups. It then writes the native count and name/sequence pairs in
    /// ConfigBiomeNames order, using "Random" for random sequences. Only catalog names that have a
    /// dictionary entry are written.
    /// </summary>
    private static void WriteBase(
        StringBuilder Result,
        IReadOnlyList<BiomeLayoutConfigValues> Values,
        IReadOnlyDictionary<string, VariationSequence> NativeVariations)
    {
        LengthPrefixedText.Append(Result, Values.Count.ToString(CultureInfo.InvariantCulture));
        foreach (BiomeLayoutConfigValues values in Values)
        {
            LengthPrefixedText.Append(Result, values.Id.Value);
            LengthPrefixedText.Append(Result, FormatIds(values.Favorites));
            LengthPrefixedText.Append(Result, FormatIds(values.Overwrites));
            LengthPrefixedText.Append(Result, FormatIds(values.Before));
            LengthPrefixedText.Append(Result, FormatIds(values.After));
            LengthPrefixedText.Append(Result, values.SpawnChance.ToString(CultureInfo.InvariantCulture));
            VariationGroupValues.Write(Result, values.Variations);
        }
        LengthPrefixedText.Append(Result, NativeVariations.Count.ToString(CultureInfo.InvariantCulture));
        foreach (string name in NativeSegmentCatalog.ConfigBiomeNames)
        {
            if (!NativeVariations.TryGetValue(name, out VariationSequence sequence)) continue;
            LengthPrefixedText.Append(Result, name);
            LengthPrefixedText.Append(Result, sequence.IsRandom ? "Random" : sequence.Serialized);
        }
    }

    /// <summary>
    /// Returns false, with snapshot left as Empty, on any mismatch. Because the final result must
    /// serialize back to the same text, non-canonical input such as "05" or unsorted id lists fails
    /// even when every field parses.
    /// </summary>
    internal static bool TryDeserialize(
        string data,
        IReadOnlyList<CustomBiomeConfig> expected,
        out BiomeLayoutConfigSnapshot snapshot,
        bool LegacySpatial = false)
    {
        snapshot = Empty;
        // Input larger than 32767 UTF-8 bytes is refused before any parsing starts.
        if (Encoding.UTF8.GetByteCount(data) > 32767) return false;
        int read = 0;
        // NumberStyles.None accepts plain digits only, with no sign or whitespace.
        if (!LengthPrefixedText.TryRead(data, ref read, out string countText, int.MaxValue) ||
            !int.TryParse(countText, NumberStyles.None, CultureInfo.InvariantCulture, out int count) ||
            count != expected.Count) return false;
        var values = new BiomeLayoutConfigValues[count];
        for (int index = 0; index < values.Length; ++index)
        {
            BiomeId id = expected[index].BiomeId;
            // Fields are read in WriteBase order. The id must equal the expected one by ordinal
            // comparison, id lists must already be canonical, and overwrite lists also refuse
            // reserved biomes. The chance must lie in 0 to 100, so "101" fails.
            if (!LengthPrefixedText.TryRead(data, ref read, out string actualId, int.MaxValue) ||
                !string.Equals(actualId, id.Value, StringComparison.Ordinal) ||
                !LengthPrefixedText.TryRead(data, ref read, out string favorites, int.MaxValue) ||
                !TryParseCanonicalIds(favorites, id, out BiomeId[] favoriteIds) ||
                !LengthPrefixedText.TryRead(data, ref read, out string overwrites, int.MaxValue) ||
                !TryParseCanonicalIds(overwrites, id, out BiomeId[] overwriteIds, true) ||
                !LengthPrefixedText.TryRead(data, ref read, out string before, int.MaxValue) ||
                !TryParseCanonicalIds(before, id, out BiomeId[] beforeIds) ||
                !LengthPrefixedText.TryRead(data, ref read, out string after, int.MaxValue) ||
                !TryParseCanonicalIds(after, id, out BiomeId[] afterIds) ||
                !LengthPrefixedText.TryRead(data, ref read, out string rawChance, int.MaxValue) ||
                !int.TryParse(rawChance, NumberStyles.None, CultureInfo.InvariantCulture, out int chance) ||
                chance < 0 || chance > 100 ||
                !VariationGroupValues.TryRead(data, ref read, expected[index].Variations, out VariationGroupValues[] groups))
                return false;
            values[index] = new(id, favoriteIds, overwriteIds, beforeIds, afterIds, chance, groups);
        }
        // An entry is required for every catalog name, so data written from a partial native
        // dictionary is refused here.
        if (!LengthPrefixedText.TryRead(data, ref read, out string native, int.MaxValue) ||
            !int.TryParse(native, NumberStyles.None, CultureInfo.InvariantCulture, out int nativeCount) ||
            nativeCount != NativeSegmentCatalog.ConfigBiomeNames.Count) return false;
        var NativeVariations = new Dictionary<string, VariationSequence>(nativeCount, StringComparer.Ordinal);
        foreach (string name in NativeSegmentCatalog.ConfigBiomeNames)
        {
            if (!LengthPrefixedText.TryRead(data, ref read, out string configName, int.MaxValue) ||
                configName != name ||
                !LengthPrefixedText.TryRead(data, ref read, out string sequenceData, int.MaxValue) ||
                sequenceData.Length == 0 ||
                !VariationSequence.TryParse(sequenceData, out VariationSequence sequence))
                return false;
            NativeVariations.Add(configName, sequence);
        }
        // Legacy data ends after the native section. It must have no trailing text and must equal
        // WriteBase output exactly, and the constructor then supplies empty spatial settings.
        if (LegacySpatial)
        {
            if (read != data.Length) return false;
            var legacy = new StringBuilder();
            WriteBase(legacy, values, NativeVariations);
            if (legacy.ToString() != data) return false;
            snapshot = new(values, NativeVariations);
            return true;
        }
        // Expected ids come from the parsed values, so each spatial entry is checked against the
        // native-then-custom order.
        BiomeId[] spatialIds = SpatialIds(values);
        if (!LengthPrefixedText.TryRead(data, ref read, out string revision, int.MaxValue) ||
            revision != SpatialRevision ||
            !LengthPrefixedText.TryRead(data, ref read, out string settingsText, int.MaxValue) ||
            !int.TryParse(settingsText, NumberStyles.None, CultureInfo.InvariantCulture, out int settingsCount) ||
            settingsCount != spatialIds.Length) return false;
        var spatial = new BiomeSpatialSettings[settingsCount];
        for (int index = 0; index < spatial.Length; ++index)
        {
            BiomeId id = spatialIds[index];
            if (!LengthPrefixedText.TryRead(data, ref read, out string actualId, int.MaxValue) ||
                actualId != id.Value ||
                !LengthPrefixedText.TryRead(data, ref read, out string climateText, int.MaxValue) ||
                !LengthPrefixedText.TryRead(data, ref read, out string rarityText, int.MaxValue) ||
                !BiomeSpatialSettings.TryParse(id, climateText, rarityText, false, out spatial[index]))
                return false;
        }
        // Text left over after the last spatial entry is refused. The closing comparison rejects
        // input that parsed but is not canonical.
        if (read != data.Length) return false;
        snapshot = new(values, NativeVariations, spatial);
        return string.Equals(snapshot.Serialized, data, StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins the ids with '&gt;' in the order given and does not sort them. The text is canonical
    /// only if the list already is; an empty list gives an empty string.
    /// </summary>
    internal static string FormatIds(IReadOnlyList<BiomeId> values)
    {
        if (values.Count == 0) return string.Empty;
        var result = new StringBuilder(values.Count * 16);
        for (int index = 0; index < values.Count; ++index)
        {
            if (index != 0) result.Append('>');
            result.Append(values[index].Value);
        }
        return result.ToString();
    }

    /// <summary>
    /// Lenient parse of configured text. It drops empty pieces, trims each piece, skips unparseable
    /// ids and the owner, keeps one copy of each duplicate, and sorts the result ordinally. For
    /// example, " y &gt; x&gt;y&gt;" with another owner gives [x, y], and FormatIds turns that into
    /// "x&gt;y". With rejectReservedNonLayout set, a reserved id throws instead of being skipped.
    /// </summary>
    internal static BiomeId[] ParseConfiguredIds(string value, BiomeId owner, bool rejectReservedNonLayout = false)
    {
        if (string.IsNullOrEmpty(value)) return Array.Empty<BiomeId>();
        var result = new List<BiomeId>();
        var seen = new HashSet<BiomeId>();
        foreach (string piece in value.Split(new[] { '>' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!BiomeId.TryParse(piece.Trim(), out BiomeId id) || id == owner) continue;
            if (rejectReservedNonLayout && IsReservedNonLayoutBiome(id))
                throw new InvalidOperationException(string.Format("Biome '{0}' cannot overwrite reserved non-layout biome '{1}'.", owner, id));
            if (seen.Add(id)) result.Add(id);
        }
        result.Sort(CompareIds);
        return result.ToArray();
    }

    /// <summary>
    /// Peak, Caldera and Gloom are the reserved ids that overwrite lists may not contain.
    /// </summary>
    internal static bool IsReservedNonLayoutBiome(BiomeId id) =>
        id == NativeBiomeIds.Peak || id == NativeBiomeIds.Caldera || id == NativeBiomeIds.Gloom;

    /// <summary>
    /// Strict counterpart of ParseConfiguredIds, which does no trimming and no skipping. Every
    /// piece must parse, differ from owner, pass the reserved check when asked, and be ordinally
    /// greater than the piece before it. That also rules out duplicates: "x&gt;y" passes, while
    /// "y&gt;x" and "x&gt;x" fail. On failure, result is reset to empty.
    /// </summary>
    private static bool TryParseCanonicalIds(
        string value,
        BiomeId owner,
        out BiomeId[] result,
        bool rejectReservedNonLayout = false)
    {
        result = Array.Empty<BiomeId>();
        if (value.Length == 0) return true;
        string[] pieces = value.Split('>');
        result = new BiomeId[pieces.Length];
        for (int index = 0; index < pieces.Length; ++index)
        {
            if (!BiomeId.TryParse(pieces[index], out BiomeId id) || id == owner ||
                (rejectReservedNonLayout && IsReservedNonLayoutBiome(id)) ||
                (index != 0 && StringComparer.Ordinal.Compare(result[index - 1].Value, id.Value) >= 0))
            {
                result = Array.Empty<BiomeId>();
                return false;
            }
            result[index] = id;
        }
        return true;
    }

    /// <summary>
    /// Ordinal comparison on Value, the same order that TryParseCanonicalIds requires.
    /// </summary>
    private static int CompareIds(BiomeId left, BiomeId right) =>
        StringComparer.Ordinal.Compare(left.Value, right.Value);
}
