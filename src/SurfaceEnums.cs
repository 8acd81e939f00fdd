using System;

namespace JALLETIX.Library;

/// <summary>
/// The masks a surface layer combines; a layer's mask lies between 1 and 31.
/// </summary>
[Flags]
public enum JalletixSurfaceMask : byte
{
    Slope = 1,
    Height = 2,
    Curvature = 4,
    Vertex = 8,
    Texture = 16,
}

/// <summary>
/// Stored in the material's _SurfaceMode: 1 is the cutout mode and 2 the transparent fluid mode.
/// </summary>
public enum JalletixSurfaceRenderMode : byte
{
    Opaque,
    Cutout,
    FluidTransparent,
}

public enum JalletixSurfaceTarget : byte
{
    SelectedAssetRenderers,
    GeneratedFluidSurface,
}

public enum JalletixSurfaceCoordinates : byte
{
    Local,
    Biome,
    World,
}

public enum JalletixZoneShape : byte
{
    Box,
    Sphere,
}
