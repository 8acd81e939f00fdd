/*
 * Enums for interactive props, bridges and vines, mostly stored as single bytes. Several members
 * are aliases that share another member's value, so such a pair compares equal, and converting the
 * value to a string may give either name.
 */
namespace JALLETIX.Library;

/// <summary>
/// The break progress of an interactive prop, read back from a byte. Fallen is the highest value.
/// </summary>
internal enum PropBreakPhase : byte
{
    /// <summary>
    /// Intact is 0, so a zeroed byte reads back as intact.
    /// </summary>
    Intact,
    OverloadDelay,
    Warning,
    Fallen,
}

public enum JalletixPropBreakTrigger : byte
{
    Manual,
    Impact,
    SupportLoad,
}

public enum JalletixPropMotion : byte
{
    NativeBridgeResponse,
    VisualPivot,
    PhysicalPivot,
    /// <summary>
    /// Same value as VisualPivot.
    /// </summary>
    FaceOrbit = VisualPivot,
}

public enum JalletixPropOperation
{
    Break,
    SetBreakableEnabled,
    StartMotion,
    PauseMotion,
    ResumeMotion,
    SetPropMotionEnabled = StartMotion,
    PinProp = PauseMotion,
    UnpinProp = ResumeMotion,
}

public enum JalletixBridgeCapacity : byte
{
    Fixed,
    NativeRandom,
    SourceContract = NativeRandom,
}

public enum JalletixBridgeResponseProfile : byte
{
    NinjaGame2,
    Custom,
}

public enum JalletixVineProfile : byte
{
    Vine,
    HangingBridge,
    RidgeTraverse = Vine,
}

public enum JalletixVineEndpoints : byte
{
    Automatic,
    /// <summary>
    /// Spatial also shares this value, so all three names mean the same setting.
    /// </summary>
    OwnedAnchors = Automatic,
    NativePlatformConnection,
    Spatial = Automatic,
}

public enum JalletixVineAppearance : byte
{
    AutomaticRope,
    CustomSpan,
}
