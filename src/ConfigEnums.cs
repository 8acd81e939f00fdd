namespace JALLETIX.Library;

/// <summary>
/// The value type of a bound setting; ConfigValueKindOperations names each one as BepInEx writes
/// it in "# Setting type:".
/// </summary>
internal enum ConfigValueKind
{
    String,
    Boolean,
    Int32,
}

/// <summary>
/// A custom biome configuration batch starts Pending, the default value, and moves to Materialized,
/// then Committed; Unregistered ends it.
/// </summary>
internal enum CustomBiomeConfigBatchState
{
    Pending,
    Materialized,
    Committed,
    Unregistered,
}
