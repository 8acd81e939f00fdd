/*
 * Tracks one batch of custom biome configurations as it moves from Pending through Materialized to
 * Committed, or to Unregistered. It keeps the configurations, snapshots of existing files as path
 * plus bytes, and the paths of created files.
 */
using System;

namespace JALLETIX.Library;

internal readonly struct CustomBiomeConfigFileSnapshot
{
    /// <summary>
    /// Keeps the array reference it is given, so later changes to that array show through Contents.
    /// </summary>
    internal CustomBiomeConfigFileSnapshot(string Path, byte[] Contents)
    {
        this.Path = Path;
        this.Contents = Contents;
    }

    internal string Path { get; }
    internal byte[] Contents { get; }
}

internal sealed class CustomBiomeConfigBatch
{
    internal CustomBiomeConfigBatch(BiomeId[] Ids)
    {
        this.Ids = Ids;
    }

    internal BiomeId[] Ids { get; }
    internal CustomBiomeConfig[] Configurations { get; private set; } = Array.Empty<CustomBiomeConfig>();
    internal CustomBiomeConfigFileSnapshot[] ExistingFiles { get; private set; } =
        Array.Empty<CustomBiomeConfigFileSnapshot>();
    internal string[] CreatedFiles { get; private set; } = Array.Empty<string>();
    internal CustomBiomeConfigBatchState State { get; private set; }

    /// <summary>
    /// Only allowed while Pending. It stores the arrays as given and moves to Materialized, so a
    /// second call throws.
    /// </summary>
    internal void CompleteMaterialization(
        CustomBiomeConfig[] Configurations,
        CustomBiomeConfigFileSnapshot[] ExistingFiles,
        string[] CreatedFiles)
    {
        if (State != CustomBiomeConfigBatchState.Pending)
            throw new InvalidOperationException("The custom biome configuration batch is not pending.");
        this.Configurations = Configurations;
        this.ExistingFiles = ExistingFiles;
        this.CreatedFiles = CreatedFiles;
        State = CustomBiomeConfigBatchState.Materialized;
    }

    /// <summary>
    /// Requires Materialized. It drops the file records but keeps Configurations.
    /// </summary>
    internal void CompleteCommit()
    {
        if (State != CustomBiomeConfigBatchState.Materialized)
            throw new InvalidOperationException("The custom biome configuration batch is not materialized.");
        ExistingFiles = Array.Empty<CustomBiomeConfigFileSnapshot>();
        CreatedFiles = Array.Empty<string>();
        State = CustomBiomeConfigBatchState.Committed;
    }

    /// <summary>
    /// Has no state check: from any state it clears all three arrays and sets Unregistered, leaving
    /// Ids as they are.
    /// </summary>
    internal void CompleteUnregister()
    {
        Configurations = Array.Empty<CustomBiomeConfig>();
        ExistingFiles = Array.Empty<CustomBiomeConfigFileSnapshot>();
        CreatedFiles = Array.Empty<string>();
        State = CustomBiomeConfigBatchState.Unregistered;
    }
}
