using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

// JALLETIX-owned ordinary segment with the same occupant signature as native segments.
internal sealed partial class CustomLayoutSegmentSource : OrdinaryLayoutSegmentSource
{
    /// <summary>
    /// Reads everything from the registration's template. The reconnect point is left null, so
    /// placement builds it from Start instead of inheriting a template transform. The progression
    /// axis is the Entry port's authored forward, flattened.
    /// </summary>
    internal CustomLayoutSegmentSource(RegisteredSegment Registration)
        : base(
            new MetadataLayoutSegmentIdentity(Registration.Id, Registration.Id, Registration.Revision,
                Registration.SegmentTypeId, Registration.BiomeId, new BiomeId(Registration.BiomeId)),
            Registration.SegmentParent.Source.gameObject,
            Registration.SegmentCampfire.Source.gameObject,
            Registration.WallNext.Source.gameObject,
            Registration.WallPrevious.Source.gameObject,
            null,
            Registration.DayNightProfile,
            Registration.Template.transform,
            Flatten(Registration.TemplatePose.rotation * Registration.Entry.LocalPose.rotation * UnityEngine.Vector3.forward),
            Registration.Start.LocalPose,
            Registration.Start.Connector,
            new[] { Port(Registration.Entry) },
            new[] { Port(Registration.Exit) },
            Registration.Exit.LocalPose,
            Registration.TemplatePose,
            Registration.TemplateScale)
    {
        this.Registration = Registration;
    }

    private static UnityEngine.Vector3 Flatten(UnityEngine.Vector3 Axis) => new UnityEngine.Vector3(Axis.x, 0f, Axis.z).normalized;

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
