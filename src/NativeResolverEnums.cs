namespace JALLETIX.Library;

/// <summary>
/// The native source a JALLETIXNativeResolver stands in for. Each kind that the game supplies sets the
/// bit of its value in a source mask: Water 1, the weather kinds Rain, Wind and Snow 2 to 4 with
/// SporeCloud after them at 5, and Lava 6. The content tool walks Rain through SporeCloud in one
/// loop, so those four stay contiguous.
/// </summary>
public enum JALLETIXNativeResolverKind : byte
{
    Water = 1,
    Rain,
    Wind,
    Snow,
    SporeCloud,
    Lava,
    Waterfall,
    CustomFluid,
    Fog,
    Particles,
}

/// <summary>
/// How a native resolver is placed: as the native root itself, as a flow source, or as a fluid
/// zone surface.
/// </summary>
public enum JalletixNativeResolverForm : byte
{
    Root,
    Source,
    Fluid,
}

public enum JalletixNativeFlowProfile : byte
{
    RayWaterfall,
    SimulatedSpline,
    AuthoredSurface,
}

public enum JalletixNativeFlowLandingPolicy : byte
{
    Start,
    AuthoredEndpoint,
}

public enum JalletixFluidBehavior : byte
{
    Water,
    Lava,
    VisualOnly,
}

public enum JalletixFluidContactMode : byte
{
    Authored,
    Visual,
}

public enum JalletixFluidMaterialMode : byte
{
    Native,
    Custom,
    Inherited,
    NativeDefault = Native,
    NativeOverrides = Inherited,
}

/// <summary>
/// One output of a flow (landing model, splash, samples, details). Auto and Default are resolved
/// to a concrete choice by the contracts.
/// </summary>
public enum JalletixFlowOutput : byte
{
    None,
    Native,
    Custom,
    Audio,
    Auto = Audio,
    Default,
    UseFluidDefault = Default,
}
