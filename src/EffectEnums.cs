namespace JALLETIX.Library;

public enum JalletixEffectMode : byte
{
    Timed,
    Zone,
    EmitHook,
}

public enum JalletixEffectParticleColorMode : byte
{
    Original,
    Inherit = Original,
    Override,
}

public enum JalletixEffectMaterialColorChannel : byte
{
    None,
    Inherit = None,
    Color,
    BaseColor,
    Tint,
}

/// <summary>
/// The game's Gloom campfire particle graphs. The catalog captures values 1 to 3 (mask 14).
/// </summary>
public enum JalletixNativeEffectParticles : byte
{
    None,
    Fire,
    SmokeOff,
    SmokeLit,
}

/// <summary>
/// The occupancy edge an effect zone action runs on. Compiled actions are range checked up to Exit.
/// </summary>
public enum JalletixEffectZoneTransition : byte
{
    Enter,
    Exit,
}

/// <summary>
/// Values.IsDefined accepts 0 and 1 only.
/// </summary>
public enum JalletixEffectZoneEnvironmentFog : byte
{
    Preserve,
    EnvironmentalFogless,
}

/// <summary>
/// Compiled actions are range checked up to Deactivate.
/// </summary>
public enum JalletixFogZoneOperation : byte
{
    Activate,
    Deactivate,
}

/// <summary>
/// Compiled actions are range checked up to Deactivate.
/// </summary>
public enum JalletixNativeSourceOperation : byte
{
    Activate,
    Deactivate,
}

public enum JalletixClimbSurfaceMode : byte
{
    Always,
    EmitHook,
}

public enum JalletixBiomeStingerMode : byte
{
    OnEnter,
    EmitHook,
    OnEnterAndEmitHook,
}
