namespace JALLETIX.Library;

/// <summary>
/// The native biome whose behaviour a custom biome borrows. Values.IsDefined accepts the byte
/// range 1 to 10 only, so 0 stays undefined and the ten members are contiguous from 1.
/// </summary>
public enum JalletixBiomeBehavior : byte
{
    Authored = 1,
    Beach,
    Tropics,
    Roots,
    Alpine,
    Mesa,
    Caldera,
    Gloom,
    Volcano,
    Citadel,
}

public enum JalletixAmuletOpportunityCategory : byte
{
    InheritBiome,
    First,
    Second,
    Third,
    Fourth,
}

/// <summary>
/// The game's native visual environments. The catalog captures the values 1 to 11 (mask 4094), so those
/// eleven presets are contiguous from 1.
/// </summary>
public enum JalletixNativeVisualPreset : byte
{
    None,
    Beach,
    Tropics,
    Roots,
    Alpine,
    Mesa,
    Caldera,
    Volcano,
    Peak,
    Gloom,
    Citadel,
    Nadir,
}

/// <summary>
/// Where a custom visual lives: tracking the observed player, or attached to its segment.
/// </summary>
public enum JalletixCustomVisualSpace : byte
{
    ObservedPlayer,
    SegmentAttached,
}

public enum JalletixFogMode : byte
{
    Normal,
    Fogless,
    ActivateWhenEntered,
}

public enum JalletixFogShaderAdapterKind : byte
{
    Wrapped,
    LayeredDirect,
}
