/*
 * Keeps one BepInEx config file per custom biome and moves each registered batch of defaults
 * through pending, materialized and committed states. Initialize must run first to fix the owner
 * metadata and directory. RegisterDefaults queues defaults in Pending. Materialize binds
 * ConfigFile objects and snapshots any existing files. Commit writes staged copies over the
 * targets, moves the configurations into Configurations and undoes its steps on failure.
 * SealStartup freezes a sorted array that Capture and TryParseSnapshot read, and Unregister can
 * remove a pending or committed batch until SealRegistry runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace JALLETIX.Library;

internal static class CustomBiomeConfigRegistry
{
    private const string Section = "Generative Map";
    /// <summary>
    /// Upper bound on the readable part of a file name; the hash suffix is appended after it.
    /// </summary>
    private const int ReadableStemLength = 48;
    /// <summary>
    /// Defaults registered but not yet committed; RegisterDefaults rejects an id found here or in
    /// Configurations.
    /// </summary>
    private static readonly Dictionary<BiomeId, CustomBiomeConfigDefaults> Pending = new();
    private static readonly Dictionary<BiomeId, CustomBiomeConfig> Configurations = new();
    /// <summary>
    /// No BOM, and it throws on invalid UTF-16, so an id with a lone surrogate fails hashing
    /// instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static BepInPlugin ownerMetadata;
    private static string directory;
    /// <summary>
    /// Null until SealStartup; once set it blocks RegisterDefaults, and Capture reads it, so
    /// Capture expects SealStartup to have run.
    /// </summary>
    private static CustomBiomeConfig[] StartupConfigurations;
    /// <summary>
    /// Only Unregister checks this flag.
    /// </summary>
    private static bool registrySealed;

    /// <summary>
    /// Repeating the call with the same metadata instance and the same normalized directory does
    /// nothing; any other second call throws.
    /// </summary>
    internal static void Initialize(BepInPlugin metadata, string configDirectory)
    {
        if (metadata == null) throw new ArgumentNullException(nameof(metadata));
        if (configDirectory == null) throw new ArgumentNullException(nameof(configDirectory));
        // Normalizing lets relative and absolute spellings of one directory compare equal in the
        // ordinal check below.
        var normalized = Path.GetFullPath(configDirectory);
        if (ownerMetadata != null)
        {
            if (ReferenceEquals(ownerMetadata, metadata) &&
                string.Equals(directory, normalized, StringComparison.Ordinal)) return;
            throw new InvalidOperationException("The custom biome configuration registry is already initialized.");
        }
        ownerMetadata = metadata;
        directory = normalized;
    }

    /// <summary>
    /// Validates the whole list before touching Pending, so an invalid id or a duplicate (inside
    /// the list or already registered) adds nothing; the batch keeps ids in input order.
    /// </summary>
    internal static CustomBiomeConfigBatch RegisterDefaults(IReadOnlyList<CustomBiomeConfigDefaults> defaults)
    {
        if (defaults == null) throw new ArgumentNullException(nameof(defaults));
        if (StartupConfigurations != null)
            throw new InvalidOperationException("The startup custom biome configuration registry is sealed.");
        var ids = new HashSet<BiomeId>();
        var registered = new BiomeId[defaults.Count];
        for (var index = 0; index < defaults.Count; index++)
        {
            var id = defaults[index].Id;
            if (!id.IsValid || !ids.Add(id) || Pending.ContainsKey(id) || Configurations.ContainsKey(id))
                throw new InvalidOperationException($"Biome '{id}' already has a custom configuration.");
            registered[index] = id;
        }
        // Runs only after every id passed validation, so Pending.Add cannot meet a duplicate here.
        foreach (var value in defaults) Pending.Add(value.Id, value);
        return new CustomBiomeConfigBatch(registered);
    }

    /// <summary>
    /// A committed batch owns its ids in Configurations; a pending or materialized batch owns them
    /// in Pending.
    /// </summary>
    internal static void Unregister(CustomBiomeConfigBatch Batch)
    {
        if (Batch == null) throw new ArgumentNullException(nameof(Batch));
        if (registrySealed) throw new InvalidOperationException("The custom biome configuration registry is sealed.");
        if (Batch.State == CustomBiomeConfigBatchState.Unregistered)
            throw new InvalidOperationException("The custom biome configuration batch is already unregistered.");
        var committed = Batch.State == CustomBiomeConfigBatchState.Committed;
        // Ownership of every id is checked before any file is deleted or entry removed.
        foreach (var id in Batch.Ids)
        {
            var owned = committed ? Configurations.ContainsKey(id) : Pending.ContainsKey(id);
            if (!owned) throw new InvalidOperationException($"Biome '{id}' has no custom configuration owned by the batch.");
        }
        // Materialization recorded which paths did not exist yet; those are deleted, and
        // File.Delete does not throw for an absent path.
        if (Batch.State == CustomBiomeConfigBatchState.Materialized)
        {
            var errors = DeleteCreatedFiles(Batch.CreatedFiles);
            // On a deletion failure the ids and batch state stay as they were, so the call can be
            // repeated.
            if (errors != null) throw new AggregateException("Custom biome configuration unregister cleanup failed.", errors);
        }
        foreach (var id in Batch.Ids)
        {
            if (committed) Configurations.Remove(id); else Pending.Remove(id);
        }
        Batch.CompleteUnregister();
    }

    /// <summary>
    /// Pending entries stay in Pending until Commit; the ordinal sort makes Prepare bind and check
    /// paths in the same order whatever the registration order was.
    /// </summary>
    internal static void Materialize(CustomBiomeConfigBatch Batch)
    {
        if (Batch == null) throw new ArgumentNullException(nameof(Batch));
        if (Batch.State != CustomBiomeConfigBatchState.Pending)
            throw new InvalidOperationException("The custom biome configuration batch is not pending.");
        var defaults = new List<CustomBiomeConfigDefaults>(Batch.Ids.Length);
        foreach (var id in Batch.Ids)
        {
            if (!Pending.TryGetValue(id, out var value))
                throw new InvalidOperationException($"Biome '{id}' has no pending custom configuration.");
            defaults.Add(value);
        }
        defaults.Sort((left, right) => StringComparer.Ordinal.Compare(left.Id.Value, right.Id.Value));
        var configurations = Prepare(defaults, out var existingFiles, out var createdFiles);
        Batch.CompleteMaterialization(configurations, existingFiles, createdFiles);
    }

    internal static void Commit(CustomBiomeConfigBatch Batch)
    {
        if (Batch == null) throw new ArgumentNullException(nameof(Batch));
        if (Batch.State != CustomBiomeConfigBatchState.Materialized)
            throw new InvalidOperationException("The custom biome configuration batch is not materialized.");
        var committedConfigurations = 0;
        var renamedLegacyFiles = new List<string>();
        var stagedFiles = new List<(string Staged, string Target)>();
        try
        {
            foreach (var configuration in Batch.Configurations)
            {
                // Only configurations that Bind flagged as needing a write are staged; others
                // leave their file untouched.
                if (!configuration.RequiresCommitSave) continue;
                // The staged file sits beside its target with a random suffix, so File.Replace
                // works within one directory and names cannot clash.
                var staged = configuration.ConfigPath + "." + Guid.NewGuid().ToString("N") + ".new";
                stagedFiles.Add((staged, configuration.ConfigPath));
                // A separate ConfigFile at the staged path receives the entries so Save writes
                // there and not to the live target.
                var stagedFile = new ConfigFile(staged, false, ownerMetadata) { SaveOnConfigSet = false };
                foreach (var entry in configuration.File.Entries)
                    stagedFile.Entries.Add(entry.Key, entry.Value);
                foreach (var orphan in configuration.File.OrphanedEntries)
                    stagedFile.OrphanedEntries.Add(orphan.Key, orphan.Value);
                stagedFile.Save();
            }
            // Swapping starts only after every staged file saved, so a save failure leaves all
            // targets unchanged.
            foreach (var staged in stagedFiles)
            {
                if (File.Exists(staged.Target)) File.Replace(staged.Staged, staged.Target, null);
                else File.Move(staged.Staged, staged.Target);
            }
            // The counter records how many entries were added, so the catch block removes exactly
            // those.
            while (committedConfigurations < Batch.Configurations.Length)
            {
                Configurations.Add(Batch.Configurations[committedConfigurations].BiomeId,
                    Batch.Configurations[committedConfigurations]);
                committedConfigurations++;
            }
            // Legacy files are renamed only after the new files are in place; Prepare already made
            // sure no .bak file exists.
            foreach (var configuration in Batch.Configurations)
            {
                var legacyPath = configuration.LegacyPath;
                if (legacyPath == null) continue;
                File.Move(legacyPath, legacyPath + ".bak");
                renamedLegacyFiles.Add(legacyPath);
            }
            // Autosave is switched back on only after success, so later value changes write to
            // disk.
            foreach (var configuration in Batch.Configurations)
                configuration.File.SaveOnConfigSet = true;
            foreach (var id in Batch.Ids) Pending.Remove(id);
            Batch.CompleteCommit();
        }
        catch (Exception exception)
        {
            // Rollback removes added entries, restores renamed legacy files, rewrites each
            // existing file from the bytes captured in Prepare and deletes staged and created
            // files; every step catches its own errors so the others still run.
            for (var index = 0; index < committedConfigurations; index++)
                Configurations.Remove(Batch.Configurations[index].BiomeId);
            List<Exception> rollbackErrors = null;
            foreach (var legacyPath in renamedLegacyFiles)
            {
                try { File.Move(legacyPath + ".bak", legacyPath); }
                catch (Exception rollbackException) { (rollbackErrors ??= new List<Exception>()).Add(rollbackException); }
            }
            foreach (var existingFile in Batch.ExistingFiles)
            {
                try { File.WriteAllBytes(existingFile.Path, existingFile.Contents); }
                catch (Exception rollbackException) { (rollbackErrors ??= new List<Exception>()).Add(rollbackException); }
            }
            var stagedCleanup = DeleteCreatedFiles(stagedFiles.Select(staged => staged.Staged));
            if (stagedCleanup != null) (rollbackErrors ??= new List<Exception>()).AddRange(stagedCleanup);
            var createdCleanup = DeleteCreatedFiles(Batch.CreatedFiles);
            if (createdCleanup != null) (rollbackErrors ??= new List<Exception>()).AddRange(createdCleanup);
            // With a clean rollback the original exception is rethrown unchanged; the batch stays
            // Materialized and its ids stay in Pending.
            if (rollbackErrors != null)
            {
                rollbackErrors.Insert(0, exception);
                throw new AggregateException("Custom biome configuration commit and rollback both failed.", rollbackErrors);
            }
            throw;
        }
    }

    /// <summary>
    /// Repeat calls return early; all pending entries must be committed, and the ordinal sort makes
    /// the startup order independent of dictionary order.
    /// </summary>
    internal static void SealStartup()
    {
        if (StartupConfigurations != null) return;
        if (Pending.Count != 0)
            throw new InvalidOperationException(
                $"The startup custom biome configuration registry has {Pending.Count} uncommitted entries.");
        var configurations = Configurations.Values.ToArray();
        Array.Sort(configurations, (left, right) => StringComparer.Ordinal.Compare(left.BiomeId.Value, right.BiomeId.Value));
        StartupConfigurations = configurations;
    }

    /// <summary>
    /// Blocks Unregister only; registration and commits are governed by StartupConfigurations.
    /// </summary>
    internal static void SealRegistry() => registrySealed = true;

    /// <summary>
    /// Returns null when the id does not parse or has no committed configuration; it reads
    /// Configurations, not the startup array.
    /// </summary>
    internal static ConfigFile GetConfig(string Id) =>
        BiomeId.TryParse(Id, out var id) && Configurations.TryGetValue(id, out var value) ? value.File : null;

    /// <summary>
    /// Spawn chance is clamped to 0..100, so 150 becomes 100 and -5 becomes 0. In the spatial array
    /// native entries come first, so custom configuration i lands at NativeSpatial.Count + i.
    /// </summary>
    internal static BiomeLayoutConfigSnapshot Capture(IReadOnlyDictionary<string, VariationSequence> NativeVariations)
    {
        var configurations = StartupConfigurations;
        var values = new BiomeLayoutConfigValues[configurations.Length];
        for (var index = 0; index < values.Length; index++)
        {
            var configuration = configurations[index];
            var variations = VariationGroupConfig.Capture(configuration);
            var biomeId = configuration.BiomeId;
            values[index] = new BiomeLayoutConfigValues(
                biomeId,
                BiomeLayoutConfigSnapshot.ParseConfiguredIds(configuration.Favorites.Value, biomeId, false),
                BiomeLayoutConfigSnapshot.ParseConfiguredIds(configuration.Overwrites.Value, biomeId, true),
                BiomeLayoutConfigSnapshot.ParseConfiguredIds(configuration.Before.Value, biomeId, false),
                BiomeLayoutConfigSnapshot.ParseConfiguredIds(configuration.After.Value, biomeId, false),
                Math.Max(0, Math.Min(100, configuration.SpawnChance.Value)),
                variations);
        }
        var spatial = new BiomeSpatialSettings[FileManager.NativeSpatial.Count + configurations.Length];
        var captured = 0;
        foreach (var value in FileManager.NativeSpatial) spatial[captured++] = value.Capture();
        foreach (var configuration in configurations) spatial[captured++] = configuration.Spatial.Capture();
        return new BiomeLayoutConfigSnapshot(values, NativeVariations, spatial);
    }

    /// <summary>
    /// Null data yields the empty snapshot and false; other data is parsed against the sealed
    /// startup configurations.
    /// </summary>
    internal static bool TryParseSnapshot(string data, out BiomeLayoutConfigSnapshot snapshot, bool LegacySpatial = false)
    {
        if (data == null)
        {
            snapshot = BiomeLayoutConfigSnapshot.Empty;
            return false;
        }
        return BiomeLayoutConfigSnapshot.TryDeserialize(data, StartupConfigurations, out snapshot, LegacySpatial);
    }

    /// <summary>
    /// Paths are computed and checked before any disk access; the set compares case-insensitively,
    /// so two paths differing only by case count as a collision, as does a path already held by a
    /// committed configuration.
    /// </summary>
    private static CustomBiomeConfig[] Prepare(
        IReadOnlyList<CustomBiomeConfigDefaults> Defaults,
        out CustomBiomeConfigFileSnapshot[] ExistingFiles,
        out string[] CreatedFiles)
    {
        var metadata = ownerMetadata ?? throw new InvalidOperationException(
            "The custom biome configuration registry is not initialized.");
        var configurationDirectory = directory;
        var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var existing in Configurations.Values) reservedPaths.Add(existing.ConfigPath);
        var paths = new string[Defaults.Count];
        for (var index = 0; index < Defaults.Count; index++)
        {
            var id = Defaults[index].Id;
            var path = Path.Combine(configurationDirectory, FileName(id));
            if (!reservedPaths.Add(path))
                throw new InvalidOperationException($"Biome '{id}' collides with another custom configuration path.");
            paths[index] = path;
        }
        // The directory is created only when there is something to bind.
        if (Defaults.Count != 0) Directory.CreateDirectory(configurationDirectory);
        var existingFiles = new List<CustomBiomeConfigFileSnapshot>();
        var createdFiles = new List<string>();
        var configurations = new CustomBiomeConfig[Defaults.Count];
        try
        {
            for (var index = 0; index < configurations.Length; index++)
            {
                var path = paths[index];
                var existingPath = File.Exists(path);
                // A legacy file is migrated only when the new file is absent and the legacy one
                // exists; Commit later moves it to .bak, so an existing .bak stops the batch.
                var legacyPath = Path.Combine(configurationDirectory, FileName(Defaults[index].Id, Legacy: true));
                if (existingPath || !File.Exists(legacyPath)) legacyPath = null;
                else if (File.Exists(legacyPath + ".bak"))
                    throw new IOException($"Configuration backup '{legacyPath}.bak' already exists.");
                byte[] existingContents = null;
                if (existingPath) existingContents = File.ReadAllBytes(path);
                // A new file, or an existing one whose Version section holds another Content
                // Revision, must be written at commit; for example a file saying 3 against
                // defaults saying 4 is rewritten.
                var seed = !existingPath || !HasContentRevision(existingContents, Defaults[index].ContentRevision);
                configurations[index] = Bind(path, metadata, Defaults[index], seed, legacyPath);
                // Existing bytes are kept so Commit can restore them; new paths are recorded for
                // deletion on rollback or unregister.
                if (existingPath) existingFiles.Add(new CustomBiomeConfigFileSnapshot(path, existingContents));
                else createdFiles.Add(path);
            }
            ExistingFiles = existingFiles.ToArray();
            CreatedFiles = createdFiles.ToArray();
            return configurations;
        }
        catch (Exception exception)
        {
            // The original exception is placed first so it stays visible when cleanup also fails.
            var cleanupErrors = DeleteCreatedFiles(createdFiles);
            if (cleanupErrors != null)
            {
                cleanupErrors.Insert(0, exception);
                throw new AggregateException("Custom biome configuration materialization and rollback both failed.",
                    cleanupErrors);
            }
            throw;
        }
    }

    /// <summary>
    /// Attempts every path even after a failure and returns null when none failed, which is what
    /// callers test.
    /// </summary>
    private static List<Exception> DeleteCreatedFiles(IEnumerable<string> Paths)
    {
        List<Exception> errors = null;
        foreach (var path in Paths)
        {
            try { File.Delete(path); }
            catch (Exception exception) { (errors ??= new List<Exception>()).Add(exception); }
        }
        return errors;
    }

    /// <summary>
    /// An existing current file must belong to this biome id; autosave stays off so nothing is
    /// written until Commit, and each step below may raise RequiresCommitSave.
    /// </summary>
    private static CustomBiomeConfig Bind(
        string Path,
        BepInPlugin Metadata,
        CustomBiomeConfigDefaults Defaults,
        bool RequiresCommitSave,
        string LegacyPath = null)
    {
        var legacy = ConfigDocument.Read(LegacyPath ?? Path, false);
        if (LegacyPath == null && File.Exists(Path)) legacy.RequireCustomBiomeOwner(Defaults.Id.Value);
        var file = new ConfigFile(Path, false, Metadata) { SaveOnConfigSet = false };
        // Only a migrated legacy document is applied to the new file, and that happens before any
        // entry is bound.
        if (LegacyPath != null) legacy.Apply(file);
        file.Bind(
            "Biome",
            "ID",
            Defaults.Id.Value,
            "Stable biome ID used in LayoutOrder and biome relationships. Do not change this value.");
        var name = file.Bind(
            "Biome",
            "Name",
            Defaults.DisplayTitle,
            "Biome name from the loaded bundle. This value updates when the author renames the biome.");
        // The stored name is always replaced by the bundle's title; a differing stored value
        // forces a save.
        RequiresCommitSave |= name.Value != Defaults.DisplayTitle;
        name.Value = Defaults.DisplayTitle;
        var revision = file.Bind(
            "Version",
            "Content Revision",
            Defaults.ContentRevision,
            "Identifies the biome content in the loaded bundle.");
        // A revision mismatch needs no flag here because HasContentRevision already set
        // RequiresCommitSave for it.
        if (!string.Equals(revision.Value, Defaults.ContentRevision, StringComparison.Ordinal))
            revision.Value = Defaults.ContentRevision;
        var favorites = file.Bind(
            Section,
            "Favorites",
            FormatDefaults(Defaults.Favorites),
            "Prefers these neighboring biomes when JALLETIX chooses a layout. Separate IDs with >; leave empty for no preference.");
        var overwrites = file.Bind(
            Section,
            "Overwrites",
            FormatDefaults(Defaults.Overwrites),
            "Allows this biome to replace the listed biome IDs. Names and segment IDs keep their selected source. Separate IDs with >; leave empty to disable replacement.");
        var before = file.Bind(
            Section,
            "Before",
            FormatDefaults(Defaults.Before),
            "IDs of biomes this biome should come immediately before. Separate IDs with >; leave empty for no preference.");
        var after = file.Bind(
            Section,
            "After",
            FormatDefaults(Defaults.After),
            "IDs of biomes this biome should come immediately after. Separate IDs with >; leave empty for no preference.");
        var spawnChance = file.Bind(
            Section,
            "Spawn Chance",
            Defaults.SpawnChance,
            new ConfigDescription(
                "Generative Map only: chance from 0 to 100 to include this biome. Ordered layouts do not use this chance.",
                new AcceptableValueRange<int>(0, 100)));
        // Authoring contracts are looked up under the id with a "/segment" suffix.
        if (!BiomeAuthoringCatalog.TryGet(Defaults.Id.Value + "/segment", out var authoring))
            throw new InvalidOperationException($"Biome '{Defaults.Id}' has no registered authoring contract.");
        var expectedVariationKeys = legacy.VariationSettings();
        var variationGroups = new VariationGroupConfig[authoring.VariationGroups.Count];
        for (var index = 0; index < variationGroups.Length; index++)
        {
            variationGroups[index] = new VariationGroupConfig(file, authoring.VariationGroups[index], expectedVariationKeys);
            RequiresCommitSave |= variationGroups[index].RequiresSave;
        }
        // Ordinal sort by group id keeps the group order stable for Capture.
        Array.Sort(variationGroups, (left, right) => string.CompareOrdinal(left.Id, right.Id));
        // The keys are copied to an array first so entries can be removed while iterating;
        // dropping stale Variations entries forces a save.
        foreach (var orphan in file.OrphanedEntries.Keys.Where(Definition => Definition.Section.StartsWith("Variations.", StringComparison.Ordinal)).ToArray())
        {
            file.OrphanedEntries.Remove(orphan);
            RequiresCommitSave = true;
        }
        var spatial = new BiomeSpatialConfig(
            file,
            Defaults.Id,
            new ConfigDefinition("Spatial", "Wall Boxes"),
            new ConfigDefinition("Spatial", "Fog Cutout"));
        // A document without a Spatial section forces a save so the spatial settings get written.
        RequiresCommitSave |= !legacy.HasSpatialSettings("Spatial");
        return new CustomBiomeConfig(Defaults.Id, Path, file, favorites, overwrites, before, after, spawnChance,
            variationGroups, spatial, RequiresCommitSave, LegacyPath);
    }

    /// <summary>
    /// Scans the file as INI text, honoring a BOM; inside [Version] comment lines are skipped and
    /// the last Content Revision wins, so "Content Revision = 7" yields "7". A missing key leaves
    /// null, which never equals a non-null revision.
    /// </summary>
    private static bool HasContentRevision(byte[] Contents, string Revision)
    {
        using var reader = new StreamReader(new MemoryStream(Contents, false), Encoding.UTF8, true);
        var inVersion = false;
        string value = null;
        for (string line; (line = reader.ReadLine()) != null;)
        {
            var text = line.Trim();
            if (text.StartsWith('[') && text.EndsWith(']'))
                inVersion = string.Equals(text.Substring(1, text.Length - 2), "Version", StringComparison.Ordinal);
            else if (inVersion && !text.StartsWith('#'))
            {
                var separator = text.IndexOf('=');
                if (separator >= 0 && string.Equals(text.Substring(0, separator).Trim(), "Content Revision", StringComparison.Ordinal))
                    value = text.Substring(separator + 1).Trim();
            }
        }
        return string.Equals(value, Revision, StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins ids with " &gt; " to match the separator named in the entry descriptions; ids a and b
    /// become "a &gt; b".
    /// </summary>
    private static string FormatDefaults(IReadOnlyList<BiomeId> values)
    {
        if (values.Count == 0) return string.Empty;
        var builder = new StringBuilder(values.Count * 18);
        for (var index = 0; index < values.Count; index++)
        {
            if (index != 0) builder.Append(" > ");
            builder.Append(values[index].Value);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Keeps lowercase letters, digits, underscore and hyphen, turns each run of other characters
    /// after the first kept one into one hyphen, trims trailing hyphens and falls back to "biome".
    /// The suffix is the uppercase hex SHA-256 of the id: all 64 digits for legacy names, the first
    /// 16 otherwise. "My Biome" gives "y-iome-" plus the hash.
    /// </summary>
    private static string FileName(BiomeId id, bool Legacy = false)
    {
        var stem = new StringBuilder(Math.Min(id.Value.Length, ReadableStemLength));
        var separatorPending = false;
        foreach (var ch in id.Value)
        {
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')
            {
                // Reaching the length cap ends the scan; separators are also not added at the cap.
                if (stem.Length >= ReadableStemLength) break;
                stem.Append(ch);
                separatorPending = false;
            }
            else if (!separatorPending && stem.Length != 0 && stem.Length < ReadableStemLength)
            {
                stem.Append('-');
                separatorPending = true;
            }
        }
        while (stem.Length != 0 && stem[stem.Length - 1] == '-') stem.Length--;
        if (stem.Length == 0) stem.Append("biome");
        using var sha256 = SHA256.Create();
        var hash = BitConverter.ToString(sha256.ComputeHash(StrictUtf8.GetBytes(id.Value))).Replace("-", string.Empty);
        return $"{stem}-{(Legacy ? hash : hash.Substring(0, 16))}.cfg";
    }
}
