/*
 * Adds a metadata biome ID to the base identity strings. Construction throws ArgumentException
 * unless that ID reports itself valid, so every instance holds a biome ID that passed IsValid.
 */
using System;

namespace JALLETIX.Library;

// Stable runtime-owned identity independent of prefab name, object path, or Unity instance ID.
internal sealed class MetadataLayoutSegmentIdentity : LayoutSegmentIdentity
{
    internal MetadataLayoutSegmentIdentity(
        string Id,
        string StableId,
        string Revision,
        string SegmentTypeId,
        string BiomeId,
        BiomeId MetadataBiome)
        : base(Id, StableId, Revision, SegmentTypeId, BiomeId)
    {
        if (!MetadataBiome.IsValid)
        {
            throw new ArgumentException("A valid metadata biome ID is required.", nameof(MetadataBiome));
        }
        this.MetadataBiome = MetadataBiome;
    }

    internal BiomeId MetadataBiome { get; }
}
