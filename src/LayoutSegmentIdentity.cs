/*
 * Carries the five string identifiers of a layout segment: ID, stable ID, revision, segment type
 * and biome. The constructor rejects null for each and stores them unchanged. The sealed
 * non-metadata subclass only forwards these values to the base.
 */
using System;

namespace JALLETIX.Library;

internal abstract class LayoutSegmentIdentity
{
    protected LayoutSegmentIdentity(
        string Id,
        string StableId,
        string Revision,
        string SegmentTypeId,
        string BiomeId)
    {
        // Only null is rejected. Empty or malformed strings are stored as given.
        this.Id = Id ?? throw new ArgumentNullException(nameof(Id));
        this.StableId = StableId ?? throw new ArgumentNullException(nameof(StableId));
        this.Revision = Revision ?? throw new ArgumentNullException(nameof(Revision));
        this.SegmentTypeId = SegmentTypeId ?? throw new ArgumentNullException(nameof(SegmentTypeId));
        this.BiomeId = BiomeId ?? throw new ArgumentNullException(nameof(BiomeId));
    }

    internal string Id { get; }

    internal string StableId { get; }

    internal string Revision { get; }

    internal string SegmentTypeId { get; }

    internal string BiomeId { get; }
}

internal sealed class NonMetadataLayoutSegmentIdentity : LayoutSegmentIdentity
{
    internal NonMetadataLayoutSegmentIdentity(
        string Id,
        string StableId,
        string Revision,
        string SegmentTypeId,
        string BiomeId)
        : base(Id, StableId, Revision, SegmentTypeId, BiomeId)
    {
    }
}
