using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

/// <summary>
/// The public entry surface for other mods. Every member forwards to an internal runtime, and this
/// class holds no state itself.
/// </summary>
public static class PrireVel
{
    public const string PluginGuid = "af.jalletix.library";
    public const string PluginName = "AF.JALLETIX.Library";
    public const string PluginVersion = "6.1.0";
    public const string StartConnector = "af.jalletix.library/connector/start/v1";
    public const string LayoutConnector = "af.jalletix.library/connector/layout/v1";
    /// <summary>
    /// Each of these three is null outside a run or before the current slot is ready. The ?. chain
    /// yields null instead of throwing.
    /// </summary>
    public static string CurrentSegmentId => Map.CurrentRun?.ReadyCurrentSlot?.Source.Id;
    public static string CurrentSegmentTypeId => Map.CurrentRun?.ReadyCurrentSlot?.Source.SegmentTypeId;
    public static string CurrentBiomeId => Map.CurrentRun?.ReadyCurrentSlot?.Source.BiomeId;

    // Returns the number of currently inside Effect Zones registered for Hook and this exact Biome.
    public static int GetOccupiedEffectZoneCount(BiomeId BiomeId, string Hook)
        => AuthoringRuntime.GetOccupiedEffectZoneCount(BiomeId, Hook);

    // Returns how many JALLETIX-owned Effects were successfully emitted for Hook.
    public static int EmitEffect(string hook) => AuthoringRuntime.Emit(hook);
    // Returns how many active instances matching Hook were stopped.
    public static int StopEffects(string hook) => AuthoringRuntime.Stop(hook);
    public static int EmitStinger(string hook) => AuthoringRuntime.EmitStinger(hook);
    // Returns how many active instances owned by JALLETIX Stingers matching Hook were stopped.
    public static int StopStingers(string hook) => AuthoringRuntime.StopStingers(hook);
    // Returns how many currently inside Climb Surface Effect Zones registered for Hook became climbable.
    public static int EmitClimbSurface(string Hook) => AuthoringRuntime.EmitClimbSurface(Hook);
    // Stamina usage is clamped from zero through ten; speed is clamped from 0.25 through four.
    public static int EmitClimbSurface(string Hook, float StaminaUsageMultiplier, float SpeedMultiplier)
        => AuthoringRuntime.EmitClimbSurface(Hook, StaminaUsageMultiplier, SpeedMultiplier);
    public static int StopClimbSurface(string Hook) => AuthoringRuntime.StopClimbSurface(Hook);

    // Registers a custom terminal layout. Call this from Awake() in your BepInEx plugin class.
    public static void DeployLayout(LayoutDefinition definition) => LayoutRegistry.Register(definition);

    // Adds your segments to an existing layout by its ID.
    public static void ModifyLayout(LayoutModification modification) => LayoutRegistry.Register(modification);

    // Plugin-owned entity factories are resolved only through a pinned manifest, never by materialized number.
    public static void RegisterEntityFactory(
        BepInEx.BaseUnityPlugin Provider,
        string FactoryId,
        string Revision,
        IJalletixPluginEntityFactory Factory)
        => PluginEntityFactoryRegistry.Register(Provider, FactoryId, Revision, Factory);

    // Creates a provider-owned config; BepInEx saves it as usual and values still come from the owner.
    public static BepInEx.Configuration.ConfigFile GetConfig(string Id)
        => CustomBiomeConfigRegistry.GetConfig(Id);

    public static IReadOnlyList<JALLETIXHookedProp> HookedProps => HookedPropRuntime.HookedProps;
    public static IReadOnlyList<JALLETIXHookedProp> GetHookedProps(string hook) => HookedPropRuntime.Get(hook);
    // Returns 0 before a run and the monotonic Segment revision in a run.
    public static int RequestPropGeneration(string Hook) => Map.CurrentRun?.HookedGeneration.Request(Hook) ?? 0;
    /// <summary>
    /// This event has no backing field of its own. Add and remove go straight to AuthoringRuntime,
    /// so only a remove through this event detaches a handler added here.
    /// </summary>
    public static event Action<JalletixEffectZoneOccupancyChange> EffectZoneOccupancyChanged
    {
        add => AuthoringRuntime.AddEffectZoneOccupancyChanged(value);
        remove => AuthoringRuntime.RemoveEffectZoneOccupancyChanged(value);
    }
    /// <summary>
    /// Handlers are attached directly to HookedPropRuntime.Added. This class stores no copy of
    /// them.
    /// </summary>
    public static event Action<JALLETIXHookedProp> HookedPropAdded
    {
        add => HookedPropRuntime.Added += value;
        remove => HookedPropRuntime.Added -= value;
    }
    /// <summary>
    /// Raised through HookedPropRuntime.Removing, so it fires while the prop is still listed.
    /// </summary>
    public static event Action<JALLETIXHookedProp> HookedPropRemoving
    {
        add => HookedPropRuntime.Removing += value;
        remove => HookedPropRuntime.Removing -= value;
    }
    /// <summary>
    /// Internal so that only the library reports destruction. Other mods observe it only through
    /// HookedPropRemoving and the prop lists.
    /// </summary>
    internal static void NotifyHookedPropDestroyed(JALLETIXHookedProp value)
        => HookedPropRuntime.NotifyDestroyed(value);
}

/// <summary>
/// A snapshot of one Biome and Hook pair passed to EffectZoneOccupancyChanged. The internal
/// constructor means only the library creates it.
/// </summary>
public readonly struct JalletixEffectZoneOccupancyChange
{
    internal JalletixEffectZoneOccupancyChange(BiomeId BiomeId, string Hook, int OccupiedZoneCount)
    {
        this.BiomeId = BiomeId;
        this.Hook = Hook;
        this.OccupiedZoneCount = OccupiedZoneCount;
    }

    public BiomeId BiomeId { get; }
    public string Hook { get; }
    public int OccupiedZoneCount { get; }
    /// <summary>
    /// Any nonzero count counts as inside. A count of zero is the only outside state.
    /// </summary>
    public bool IsInside => OccupiedZoneCount != 0;
}

/// <summary>
/// Spawn context handed to plugin entity factories. Mods receive it but cannot construct it.
/// </summary>
public readonly struct JalletixPluginEntitySpawn
{
    internal JalletixPluginEntitySpawn(
        string SegmentId,
        int OccurrenceIndex,
        string ZoneId,
        int SpawnOrdinal,
        int Seed)
    {
        this.SegmentId = SegmentId;
        this.OccurrenceIndex = OccurrenceIndex;
        this.ZoneId = ZoneId;
        this.SpawnOrdinal = SpawnOrdinal;
        this.Seed = Seed;
    }

    public string SegmentId { get; }
    public int OccurrenceIndex { get; }
    public string ZoneId { get; }
    public int SpawnOrdinal { get; }
    public int Seed { get; }
}
