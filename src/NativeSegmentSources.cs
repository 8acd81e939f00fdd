namespace JALLETIX.Library;

/// <summary>
/// A layout source that stands for one of the game's own segments, with its segment role and biome.
/// </summary>
internal interface INativeLayoutSegmentSource
{
    Segment NativeRole { get; }
    Biome.BiomeType NativeBiome { get; }
}

/// <summary>
/// A native source bound to one of the map handler's authored segments.
/// </summary>
internal interface INativeMapSegmentSource
{
    MapHandler.MapSegment AuthoredSegment { get; }
}
