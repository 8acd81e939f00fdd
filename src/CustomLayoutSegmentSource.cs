using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

// JALLETIX-owned ordinary segment with the same occupant signature as native segments.
internal sealed partial class CustomLayoutSegmentSource : OrdinaryLayoutSegmentSource
{
    internal RegisteredSegment Registration { get; }
    internal JalletixBiomeBehavior Behavior => Registration.Behavior;
    /// <summary>
    /// Segments missing from BiomeAuthoringCatalog keep the base defaults of no coverage and no
    /// bindings.
    /// </summary>
    internal override int AmuletOpportunityCoverage
        => BiomeAuthoringCatalog.TryGet(Id, out var Contract) ? Contract.AmuletOpportunityCoverage : 0;
    internal override IReadOnlyList<string> AmuletSourceBindings =>
        BiomeAuthoringCatalog.TryGet(Id, out var Contract) ? Contract.AmuletSourceBindings : Array.Empty<string>();
    /// <summary>
    /// The cast requires custom segments to be built with a metadata identity. Any other identity
    /// throws InvalidCastException here.
    /// </summary>
    internal BiomeId MetadataBiome => ((MetadataLayoutSegmentIdentity)Identity).MetadataBiome;

    private static LayoutPort Port(PortBinding Port) => new(Port.Connector, Port.LocalPose);
}
