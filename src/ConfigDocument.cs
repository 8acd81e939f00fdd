/*
 * Reads a BepInEx-style configuration file as raw text, grouped by section and key, and uses it to
 * validate, migrate and rewrite the plugin's bound settings. Open runs the steps in order: Read
 * parses the lines and works out the schema revision, ApplySchemaMigration copies legacy values
 * into freshly bound entries, FindMismatchedSettings compares stored text with each bound kind,
 * and Replace rebuilds the file when needed. Replace writes a staged copy beside the file, swaps
 * it in with File.Replace, then binds the real path again. Other helpers check biome ownership,
 * collect variation settings and their entry markers, and rewrite the acceptable-value comments of
 * the [Variations] section in place.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace JALLETIX.Library;

sealed class ConfigDocument
{
    /// <summary>
    /// Open accepts each revision listed here. Any other stored value is rejected, including the
    /// empty string used when an existing file has no Version.SchemaRevision.
    /// </summary>
    const string LegacyPublicSchemaRevision = "17";
    const string PublicSchemaRevision20 = "20";
    const string PublicSchemaRevision21 = "21";
    const string LightMapCategorySchemaRevision = "22";
    const string PublicSchemaRevision23 = "23";
    const string PublicSchemaRevision24 = "24";
    const string PreviousPublicSchemaRevision = "25";
    const string PublicSchemaRevision26 = "26";
    const string NativeSpatialSchemaRevision = "27";
    const string PublicSchemaRevision28 = "28";
    const string CurrentSchemaRevision = "29";

    /// <summary>
    /// These definitions are left out of the orphaned entries when Replace migrates an older
    /// revision. LegacyLightMapMinimum is also the source value for the revision-22 migration.
    /// </summary>
    static readonly ConfigDefinition LegacyPeakCampfire =
        new("Behaviors", "Treat Peak As Normal Campfire");
    static readonly ConfigDefinition LegacyDynamicLightMap =
        new("Optimizations", "Dynamic Light Map");
    static readonly ConfigDefinition LegacyLightMapMinimum =
        new("JALLETIX", "Light Map Minimum");
    /// <summary>
    /// Exists records whether the file was present when read; a missing file counts as current and
    /// is created by Open.
    /// </summary>
    readonly string Path;
    readonly bool Exists;
    /// <summary>
    /// Maps section, then key, to the last setting parsed there; both levels compare names
    /// ordinally.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, RawSetting>> RawSettings =
        new(StringComparer.Ordinal);

    ConfigDocument(string Path, bool Exists, IEnumerable<string> Lines,
        bool IgnoreNativeVariationDuplicates = false)
    {
        this.Path = Path;
        this.Exists = Exists;
        Parse(Lines, IgnoreNativeVariationDuplicates);
        // The revision is the raw text after '=', compared with the constants without TOML
        // conversion, so a quoted value would not match any of them.
        SchemaRevision = !Exists ? CurrentSchemaRevision :
            TryGet("Version", "SchemaRevision", out RawSetting Value) ? Value.Value :
            string.Empty;
    }

    string SchemaRevision { get; }

    internal static ConfigBindings Open(string Path, BepInPlugin OwnerMetadata)
    {
        ConfigDocument Document = Read(Path);
        // An unsupported revision fails here, before any binding is made or the file is touched.
        if (Document.Exists && Document.SchemaRevision is not LegacyPublicSchemaRevision
            and not NativeSpatialSchemaRevision and not PublicSchemaRevision20
            and not PublicSchemaRevision21 and not LightMapCategorySchemaRevision
            and not PublicSchemaRevision23 and not PublicSchemaRevision24
            and not PreviousPublicSchemaRevision and not PublicSchemaRevision26
            and not PublicSchemaRevision28 and not CurrentSchemaRevision)
            throw new InvalidDataException(
                $"Configuration schema '{Document.SchemaRevision}' is unsupported; expected '{CurrentSchemaRevision}'.");
        ConfigBindings Bindings = ConfigBindings.Bind(Path, OwnerMetadata, CurrentSchemaRevision);
        // Migration writes into the bound entries before the mismatch check, so migrated values
        // flow into Replace.
        Document.ApplySchemaMigration(Bindings);
        List<BoundConfigSetting> Mismatched = Document.FindMismatchedSettings(Bindings);
        // A rewrite is needed when the file is on an older revision or any stored value or type
        // disagrees with its binding.
        bool Replace = Document.SchemaRevision != CurrentSchemaRevision || Mismatched.Count != 0;
        // Migratable mismatched entries are reset to defaults so that Replace copies defaults
        // instead of the unreadable values; mismatched entries that are not migratable still force
        // the rewrite.
        foreach (BoundConfigSetting Setting in Mismatched.Where(Setting => Setting.Migratable))
            Setting.Entry.BoxedValue = Setting.Entry.DefaultValue;
        // With no rewrite, a file that did not exist is created by saving the fresh bindings.
        if (Replace)
            Bindings = Document.Replace(Bindings, OwnerMetadata);
        else if (!Document.Exists)
            Bindings.Config.Save();
        // Set last, after the migration and resets above, so that later changes to entries save
        // the file as they happen.
        Bindings.Config.SaveOnConfigSet = true;
        return Bindings;
    }

    /// <summary>
    /// The decoder throws on invalid UTF-8, and a missing file is parsed as having no lines.
    /// </summary>
    internal static ConfigDocument Read(string Path, bool IgnoreNativeVariationDuplicates = false)
    {
        bool Exists = File.Exists(Path);
        return new ConfigDocument(Path, Exists, Exists ? File.ReadLines(Path,
            new UTF8Encoding(false, true)) : Array.Empty<string>(),
            IgnoreNativeVariationDuplicates);
    }

    internal void RequireCustomBiomeOwner(string Id)
    {
        // A missing Biome.ID counts as a mismatch; the stored value is converted from TOML before
        // it is compared, so a quoted string matches its unquoted Id.
        if (!TryGet("Biome", "ID", out RawSetting Value) ||
            TomlTypeConverter.ConvertToValue<string>(Value.Value) != Id)
            throw new InvalidDataException(
                $"Configuration '{Path}' does not belong to biome '{Id}'. Move the file before registering this biome.");
    }

    internal static Dictionary<string, string> ReadVariationSettings(string Path) =>
        Read(Path).VariationSettings();

    /// <summary>
    /// Both spatial keys must be present in the section.
    /// </summary>
    internal bool HasSpatialSettings(string Section) =>
        TryGet(Section, "Wall Boxes", out _) && TryGet(Section, "Fog Cutout", out _);

    /// <summary>
    /// Keys are "section\nkey". Every key of "Variations" is taken, but only Selected, Pattern and
    /// weight keys are taken from "Variations.*" groups. Parse attaches entry IDs only to "Weight -
    /// " keys in those groups, so the slice is safe: "Weight - Dunes" with ID x in Variations.Shore
    /// also yields "Variations.Shore\nEntry ID - Dunes" = x.
    /// </summary>
    internal Dictionary<string, string> VariationSettings()
    {
        Dictionary<string, string> Result = new(StringComparer.Ordinal);
        foreach (var Section in RawSettings)
        {
            if (Section.Key != "Variations" && !Section.Key.StartsWith("Variations.",
                StringComparison.Ordinal)) continue;
            foreach (var Setting in Section.Value)
                if (Section.Key == "Variations" ||
                    Setting.Key is "Selected" or "Pattern" ||
                    Setting.Key.StartsWith("Weight.", StringComparison.Ordinal) ||
                    Setting.Key.StartsWith("Weight - ", StringComparison.Ordinal))
                {
                    Result.Add(Section.Key + "\n" + Setting.Key, Setting.Value.Value);
                    if (Setting.Value.VariationEntryId is string EntryId)
                        Result.Add(Section.Key + "\nEntry ID - " + Setting.Key["Weight - ".Length..], EntryId);
                }
        }
        return Result;
    }

    /// <summary>
    /// In the [Variations] section, each setting whose key names a biome in ChoicesByBiome gets its
    /// "# Acceptable values:" comment lines replaced by a description built from that biome's
    /// choices. All other text, the encoding and the line endings are kept.
    /// </summary>
    internal static void PublishNativeVariationDescriptions(string Path,
        IReadOnlyDictionary<string, string[]> ChoicesByBiome)
    {
        using FileStream Original = new(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        Encoding Encoding;
        string Source;
        using (StreamReader Reader = new(Original, new UTF8Encoding(false, true), true, 1024, true))
        {
            // Peek forces byte-order-mark detection. The clone is writable, so both fallbacks can
            // be made to throw on bad text.
            Reader.Peek();
            Encoding = (Encoding)Reader.CurrentEncoding.Clone();
            Encoding.DecoderFallback = DecoderFallback.ExceptionFallback;
            Encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
            // Rewinds to just past any byte order mark and reads again with detection off, so the
            // mark is not read as text.
            Original.Position = Encoding.GetPreamble().Length;
            using StreamReader Text = new(Original, Encoding, false, 1024, true);
            Source = Text.ReadToEnd();
        }
        StringBuilder Result = new(Source.Length);
        List<(int Start, int TextLength, int FullLength)> PendingLines = [];
        bool InVariationBiome = false;
        // Tracks the last line terminator read; an inserted description uses it, so CRLF files
        // stay CRLF.
        string NewLine = Environment.NewLine;
        for (int Index = 0; Index < Source.Length;)
        {
            int Start = Index;
            while (Index < Source.Length && Source[Index] is not '\r' and not '\n') Index++;
            int TextLength = Index - Start, FullLength;
            if (Index < Source.Length)
            {
                int LineEnd = Index++;
                // A CR followed by LF is one terminator. TextLength excludes it and FullLength
                // includes it.
                if (Source[LineEnd] == '\r' && Index < Source.Length && Source[Index] == '\n') Index++;
                NewLine = Source.Substring(LineEnd, Index - LineEnd);
            }
            FullLength = Index - Start;
            ReadOnlySpan<char> Full = Source.AsSpan(Start, TextLength);
            string Trimmed = Full.Trim().ToString();
            // A header ends the previous section, so buffered comments are emitted unchanged
            // before the header is copied.
            if (Trimmed.StartsWith('[') && Trimmed.EndsWith(']'))
            {
                Flush(null);
                InVariationBiome = Trimmed == "[Variations]";
                Result.Append(Source, Start, FullLength);
                continue;
            }
            if (!InVariationBiome)
            {
                Result.Append(Source, Start, FullLength);
                continue;
            }
            int Separator = Trimmed.IndexOf('=');
            // Comments and blank lines are held until the next setting decides whether stale
            // acceptable-value lines among them are dropped.
            if (Separator < 0 || Trimmed.StartsWith('#'))
            {
                PendingLines.Add((Start, TextLength, FullLength));
                continue;
            }
            // The key before the first '=' is looked up; keys with no choices flush their comments
            // unchanged.
            Flush(ChoicesByBiome.TryGetValue(Trimmed[..Separator].Trim(), out string[]? Choices)
                ? new AcceptableValueList<string>(Choices).ToDescriptionString() : null);
            Result.Append(Source, Start, FullLength);
        }
        // Comments after the last setting are kept as they are.
        Flush(null);

        string Serialized = Result.ToString();
        // An unchanged result leaves the file untouched.
        if (Serialized == Source) return;

        // A random name with CreateNew means an existing file is never overwritten by the staging
        // copy.
        string Temp = Path + ".variations." + Guid.NewGuid().ToString("N") + ".new";
        FileStream TempFile = new(Temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            using (TempFile)
            using (StreamWriter Writer = new(TempFile, Encoding, 1024, true))
                Writer.Write(Serialized);
            // The writer's encoding re-emits a preamble when it has one, so a byte order mark read
            // from the file is written back.
            File.Replace(Temp, Path, null);
        }
        catch (Exception Primary)
        {
            // If cleanup also fails, both exceptions are reported together. Otherwise the original
            // exception is rethrown.
            try { File.Delete(Temp); }
            catch (Exception Cleanup) { throw new AggregateException("Native variation descriptions could not publish or discard their staged file.", Primary, Cleanup); }
            throw;
        }

        // With a description, pending lines starting "# Acceptable values:" are dropped and the
        // new description follows the kept comments, directly above the setting. Without one,
        // every pending line is copied.
        void Flush(string? Description)
        {
            foreach (var Line in PendingLines)
            {
                if (Description is null || !Source.Substring(Line.Start, Line.TextLength).TrimStart()
                        .StartsWith("# Acceptable values:", StringComparison.Ordinal))
                    Result.Append(Source, Line.Start, Line.FullLength);
            }
            if (Description is not null) Result.Append(Description).Append(NewLine);
            PendingLines.Clear();
        }
    }

    internal void Apply(ConfigFile Configuration)
    {
        // Orphans are refreshed first, so stored keys with no binding survive the next save.
        CopyOrphans(Configuration);

        // The entries are copied to an array before values are set. Entries absent from the file
        // are reset to defaults rather than keeping their current values.
        foreach (ConfigEntryBase Entry in Configuration.Values.ToArray())
        {
            if (TryGet(Entry.Definition.Section, Entry.Definition.Key, out RawSetting Setting))
                Entry.SetSerializedValue(Setting.Value);
            else
                Entry.BoxedValue = Entry.DefaultValue;
        }
    }

    /// <summary>
    /// Rebuilds OrphanedEntries from every raw setting that has no bound entry. When migrating, the
    /// three legacy definitions are dropped so the rewritten file loses them.
    /// </summary>
    void CopyOrphans(ConfigFile Configuration, bool Migrating = false)
    {
        Dictionary<ConfigDefinition, string> Orphans = Configuration.OrphanedEntries;
        Orphans.Clear();
        foreach (Dictionary<string, RawSetting> Section in RawSettings.Values)
            foreach (RawSetting Setting in Section.Values)
                if (!Configuration.ContainsKey(Setting.Definition))
                {
                    if (Migrating && (Setting.Definition.Equals(LegacyPeakCampfire) ||
                        Setting.Definition.Equals(LegacyDynamicLightMap) ||
                        Setting.Definition.Equals(LegacyLightMapMinimum)))
                        continue;
                    Orphans.Add(Setting.Definition, Setting.Value);
                }
    }

    void Parse(IEnumerable<string> Lines, bool IgnoreNativeVariationDuplicates)
    {
        string Section = string.Empty;
        string? Type = null;
        string? PendingVariationEntry = null;
        foreach (string Raw in Lines)
        {
            string Line = Raw.Trim();
            // A header sets the section and clears any pending type, which applies only within its
            // own section.
            if (Line.StartsWith('[') && Line.EndsWith(']'))
            {
                if (PendingVariationEntry is not null)
                    throw new InvalidDataException("Variation entry marker has no weight setting.");
                Section = Line[1..^1];
                Type = null;
                continue;
            }
            // A marker must sit in a "Variations.*" group and be followed by a "Weight - " setting
            // before another marker or header. Each such weight needs its own marker.
            if (Line.StartsWith("## JALLETIX variation entry: ", StringComparison.Ordinal))
            {
                if (PendingVariationEntry is not null)
                    throw new InvalidDataException("Variation entry marker is repeated before its weight setting.");
                // Skips the leading "## " (three characters) and the marker label, leaving the
                // entry ID.
                PendingVariationEntry = Line[(3 + "JALLETIX variation entry: ".Length)..].Trim();
                if (!Section.StartsWith("Variations.", StringComparison.Ordinal) ||
                    !JalletixAuthoringValueContract.IsVariationEntryId(PendingVariationEntry))
                    throw new InvalidDataException("Variation entry marker is invalid or outside a variation group.");
                continue;
            }
            // The recorded type applies to the next setting line, even if other comments come
            // between.
            if (Line.StartsWith("# Setting type:", StringComparison.Ordinal))
            {
                Type = Line["# Setting type:".Length..].Trim();
                continue;
            }
            int Separator = Line.IndexOf('=');
            // Keys end at the first '=', so values may contain '=' but keys cannot.
            if (Separator < 0 || Line.StartsWith('#')) continue;
            string Key = Line[..Separator].Trim();
            if (PendingVariationEntry is not null && !Key.StartsWith("Weight - ", StringComparison.Ordinal))
                throw new InvalidDataException("Variation entry marker does not describe a weight setting.");
            if (Section.StartsWith("Variations.", StringComparison.Ordinal) &&
                Key.StartsWith("Weight - ", StringComparison.Ordinal) &&
                PendingVariationEntry is null)
                throw new InvalidDataException("Variation weight has no entry marker.");
            string Value = Line[(Separator + 1)..].Trim();
            if (!RawSettings.TryGetValue(Section, out Dictionary<string, RawSetting>? Settings))
            {
                Settings = new Dictionary<string, RawSetting>(StringComparer.Ordinal);
                RawSettings.Add(Section, Settings);
            }
            // Duplicates are always an error inside "Variations.*" groups, and in "Variations"
            // unless the caller ignores them; in other sections the last value wins.
            if ((Section == "Variations" && !IgnoreNativeVariationDuplicates ||
                Section.StartsWith("Variations.",
                StringComparison.Ordinal)) && Settings.ContainsKey(Key))
                throw new InvalidDataException($"Variation setting '{Key}' is duplicated.");
            // Spatial keys may repeat only with an identical value and type; a repeat that matches
            // changes nothing.
            if ((Section.StartsWith("Biome.", StringComparison.Ordinal) &&
                (Key is "Wall Boxes" or "Fog Cutout") ||
                Section == "Boundaries" && Key.EndsWith(" Wall Boxes",
                    StringComparison.Ordinal) ||
                Section == "Fog" && Key.EndsWith(" Fog Cutout",
                    StringComparison.Ordinal)) && Settings.TryGetValue(Key, out RawSetting Existing))
            {
                if (Existing.Value != Value || Existing.SettingType != Type)
                    throw new InvalidDataException(
                        $"Spatial setting '{Key}' has conflicting duplicate values or types.");
            }
            Settings[Key] = new RawSetting(new ConfigDefinition(Section, Key), Type,
                Value, PendingVariationEntry);
            // The type and marker are used up by this setting.
            Type = null;
            PendingVariationEntry = null;
        }
        if (PendingVariationEntry is not null)
            throw new InvalidDataException("Variation entry marker has no weight setting.");
    }

    List<BoundConfigSetting> FindMismatchedSettings(ConfigBindings Bindings)
    {
        List<BoundConfigSetting> Mismatched = [];
        // Only settings present in the file are checked. A type mismatch counts only when a "#
        // Setting type:" comment was recorded.
        foreach (BoundConfigSetting Setting in Bindings.Settings)
            if (TryGet(Setting.Entry.Definition.Section, Setting.Entry.Definition.Key,
                out RawSetting Raw) &&
                ((Raw.SettingType is not null && Raw.SettingType != ConfigValueKindOperations.TypeName(Setting.Kind)) ||
                    !ConfigValueKindOperations.ValueMatches(Setting.Kind, Raw.Value)))
                Mismatched.Add(Setting);
        return Mismatched;
    }

    void ApplySchemaMigration(ConfigBindings Bindings)
    {
        // Only a revision-22 file has its legacy Light Map Minimum copied into LightMapMinimum,
        // and only when it is untyped or Int32 and parses as an invariant integer.
        if (SchemaRevision == LightMapCategorySchemaRevision &&
            TryGet(LegacyLightMapMinimum.Section, LegacyLightMapMinimum.Key,
            out RawSetting LegacyMinimum) && LegacyMinimum.SettingType is null or "Int32" &&
            int.TryParse(LegacyMinimum.Value, NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int Migrated))
            Bindings.LightMapMinimum.Value = Migrated;
        for (int Index = 0; Index < Bindings.NativeSpatial.Count; Index++)
        {
            // Bindings are matched to biome names by index, so both lists share one order.
            string Section = "Biome." + BiomeLayoutConfigSnapshot.SpatialBiomeNames[Index];
            if (!RawSettings.TryGetValue(Section, out var Settings)) continue;
            // Old per-biome sections are accepted only from a revision-27 file.
            if (SchemaRevision != NativeSpatialSchemaRevision)
                throw new InvalidDataException("Native spatial section '" + Section + "' requires schema '" + NativeSpatialSchemaRevision + "' migration.");
            foreach (var Setting in Settings.Values)
            {
                ConfigEntry<string> Target = Setting.Definition.Key switch
                {
                    "Wall Boxes" => Bindings.NativeSpatial[Index].Boxes,
                    "Fog Cutout" => Bindings.NativeSpatial[Index].FogCutout,
                    _ => throw new InvalidDataException("Native spatial section '" + Section + "' has unknown setting '" + Setting.Definition.Key + "'."),
                };
                if (Setting.SettingType is not null and not nameof(String))
                    throw new InvalidDataException("Native spatial setting '" + Setting.Definition.Key + "' has type '" + Setting.SettingType + "'; expected 'String'.");
                // A value already stored at the target must agree with the old section, or the
                // migration stops.
                if (TryGet(Target.Definition.Section, Target.Definition.Key, out RawSetting Existing) &&
                    (Existing.Value != Setting.Value ||
                        Existing.SettingType is not null and not nameof(String)))
                    throw new InvalidDataException("Native spatial setting '" + Target.Definition.Key + "' conflicts with its old biome section.");
                Target.SetSerializedValue(Setting.Value);
            }
            // Removing the section keeps its keys out of the orphans and the mismatch check.
            RawSettings.Remove(Section);
        }
    }

    bool TryGet(string Section, string Key, out RawSetting Setting)
    {
        if (RawSettings.TryGetValue(Section, out var Settings) && Settings.TryGetValue(Key, out Setting))
            return true;
        Setting = default;
        return false;
    }

    /// <summary>
    /// Migratable values are captured by definition from the current bindings, bound into a staging
    /// file with the same definitions, and then written out. The staged file replaces the original
    /// and the original path is bound again. The staging path is cleared before and after, so a
    /// failure leaves no ".new" file behind.
    /// </summary>
    ConfigBindings Replace(ConfigBindings Source, BepInPlugin OwnerMetadata)
    {
        Dictionary<ConfigDefinition, object> Migratable = [];
        foreach (BoundConfigSetting Setting in Source.Settings)
            if (Setting.Migratable)
                Migratable.Add(Setting.Entry.Definition, Setting.Entry.BoxedValue);
        string Temp = Path + ".new";
        if (File.Exists(Temp)) File.Delete(Temp);
        try
        {
            ConfigBindings Replacement = ConfigBindings.Bind(Temp, OwnerMetadata,
                CurrentSchemaRevision);
            CopyOrphans(Replacement.Config, Migrating: SchemaRevision != CurrentSchemaRevision);
            foreach (BoundConfigSetting Setting in Replacement.Settings)
                if (Setting.Migratable)
                    Setting.Entry.BoxedValue = Migratable[Setting.Entry.Definition];
            Replacement.Config.Save();
            File.Replace(Temp, Path, null);
        }
        finally
        {
            if (File.Exists(Temp)) File.Delete(Temp);
        }
        return ConfigBindings.Bind(Path, OwnerMetadata, CurrentSchemaRevision);
    }

    /// <summary>
    /// One parsed setting line holds its trimmed text after '=', the type from a preceding comment
    /// and the ID from a variation marker. The type and the ID may each be null.
    /// </summary>
    readonly struct RawSetting(ConfigDefinition Definition, string? SettingType, string Value,
        string? VariationEntryId)
    {
        internal string? SettingType { get; } = SettingType;
        internal ConfigDefinition Definition { get; } = Definition;
        internal string Value { get; } = Value;
        internal string? VariationEntryId { get; } = VariationEntryId;
    }
}
