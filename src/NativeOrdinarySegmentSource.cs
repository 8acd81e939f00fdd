/*
 * Wraps a cloned native map segment as an ordinary layout source. The public constructor first
 * runs Capture, which collects the parent, campfire, container, role segment, ports and an
 * optional Caldera Peak entry. The private constructor then lets the segment's own wall, reconnect
 * and profile values override the role segment's, and builds the identity. AttachPeak may run once
 * afterwards; when the segment has no exits of its own, it creates one summit exit from the Peak
 * attachment, which ExitPorts then returns. The amulet contract and variant-selection flag are
 * computed once, at construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

// Native PEAK segment sourced only after session startup has cloned live roles.
internal sealed partial class NativeOrdinarySegmentSource : OrdinaryLayoutSegmentSource, INativeMapSegmentSource, INativeLayoutSegmentSource
{
    /// <summary>
    /// Null until AttachPeak creates a summit exit; while null, ExitPorts returns the constructor's
    /// list.
    /// </summary>
    private IReadOnlyList<LayoutPort> BoundExitPorts;
    /// <summary>
    /// Set once by AttachPeak; a non-null value makes any later call throw.
    /// </summary>
    private PeakAttachmentSource BoundPeak;

    internal NativeOrdinarySegmentSource(MapHandler Handler, string Id, string StableId, Segment Role,
        MapHandler.MapSegment Segment, MountainProgressHandler.ProgressPoint ProgressPoint)
        : this(Handler, Id, StableId, Role, Segment, ProgressPoint,
            Capture(Handler, Id, Role, Segment))
    {
    }

    /// <summary>
    /// As in NativeSegmentPorts.Create, a wall, reconnect anchor or profile set on Segment wins
    /// over the role segment's. The root is the container's world pose and scale.
    /// </summary>
    private NativeOrdinarySegmentSource(MapHandler Handler, string Id, string StableId, Segment Role,
        MapHandler.MapSegment Segment, MountainProgressHandler.ProgressPoint ProgressPoint,
        NativeOrdinaryBindings Bindings)
        : base(CreateIdentity(Id, StableId, Role, Segment),
            Bindings.SegmentParent,
            Bindings.SegmentCampfire,
            Segment.wallNext ? Segment.wallNext : Bindings.RoleSegment.wallNext,
            Segment.wallPrevious ? Segment.wallPrevious : Bindings.RoleSegment.wallPrevious,
            Segment.reconnectSpawnPos ? Segment.reconnectSpawnPos : Bindings.RoleSegment.reconnectSpawnPos,
            Segment._dayNightProfile ? Segment._dayNightProfile : Bindings.RoleSegment._dayNightProfile,
            Bindings.Container,
            Handler.transform.forward.normalized,
            Bindings.Ports.Start,
            Bindings.Ports.Start.HasValue ? PrireVel.StartConnector : null,
            Bindings.Ports.Entries,
            Bindings.Ports.Exits,
            Bindings.Ports.Exits.Count != 0 ? Bindings.Ports.Exits[0].Pose : default,
            new Pose(Bindings.Container.position, Bindings.Container.rotation),
            Bindings.Container.lossyScale)
    {
        // Biome and variant flag come from the given segment, not from the role segment.
        NativeRole = Role;
        NativeBiome = Segment._biome;
        AuthoredSegment = Segment;
        IsNativeVariant = Segment.isVariant;
        PeakSuccessorEntry = Bindings.PeakSuccessorEntry;
        EntryGroundDrop = Bindings.Ports.EntryGroundDrop;
        ExitGroundDrop = Bindings.Ports.ExitGroundDrop;
        // Read from the container once; later scene changes are not picked up.
        NadirAmulets = NativeAmuletSourceContract.Capture(Bindings.Container);
        RequiresNativeVariantSelection = NativeVariantSelectionRequired(Bindings.Container);
        NativeProgressPoint = ProgressPoint;
    }

    /// <summary>
    /// The revision encodes the role's byte value, as in "peak/runtime-role/3" for a role whose
    /// value is 3. Gloom and Citadel get fixed segment-type IDs; every other Id gets a role-based
    /// one. The occurrence biome uses the segment's biome enum value.
    /// </summary>
    private static LayoutSegmentIdentity CreateIdentity(string Id, string StableId,
        Segment Role, MapHandler.MapSegment Segment)
    {
        string Revision = "peak/runtime-role/" + ((int)(byte)Role).ToString();
        string SegmentType = Id switch
        {
            "Gloom" => SegmentId.Gloom.Value,
            "Citadel" => SegmentId.Citadel.Value,
            _ => "peak/segment-role/" + ((int)(byte)Role).ToString(),
        };
        string OccurrenceBiome = "peak/biome-type/" + ((int)Segment._biome).ToString();
        // Caldera gets a non-metadata identity, so it has no metadata biome. Every other role gets
        // "peak/" plus the lowercased Id, so "Roots" becomes "peak/roots".
        if (Role == global::Segment.Caldera) return new NonMetadataLayoutSegmentIdentity(Id, StableId, Revision, SegmentType, OccurrenceBiome);
        return new MetadataLayoutSegmentIdentity(Id, StableId, Revision, SegmentType, OccurrenceBiome,
            new BiomeId("peak/" + Id.ToLowerInvariant()));
    }

    public Segment NativeRole { get; }
    public Biome.BiomeType NativeBiome { get; }
    public MapHandler.MapSegment AuthoredSegment { get; }
    public bool IsNativeVariant { get; }

    internal LayoutPort? PeakSuccessorEntry { get; }
    internal float EntryGroundDrop { get; }
    internal float ExitGroundDrop { get; }
    internal NativeAmuletSourceContract NadirAmulets { get; }
    internal override int AmuletOpportunityCoverage => NadirAmulets.CoverageBit;
    internal override IReadOnlyList<string> AmuletSourceBindings => NadirAmulets.SourceBindings;
    internal bool RequiresNativeVariantSelection { get; }
    internal MountainProgressHandler.ProgressPoint NativeProgressPoint { get; }
    internal PeakAttachmentSource ContextualPeak => BoundPeak;
    /// <summary>
    /// Once AttachPeak has bound a summit exit it replaces the constructor's exits.
    /// </summary>
    internal override IReadOnlyList<LayoutPort> ExitPorts => BoundExitPorts ?? base.ExitPorts;

    /// <summary>
    /// Throws on a null Peak or a second call. If the segment already has exits, the Peak is only
    /// recorded for ContextualPeak.
    /// </summary>
    internal void AttachPeak(PeakAttachmentSource Peak)
    {
        if (BoundPeak != null || Peak == null)
        {
            throw new InvalidOperationException("Segment '" + Id + "' repeated its native Peak attachment binding.");
        }
        BoundPeak = Peak;
        if (base.ExitPorts.Count != 0) return;
        LayoutPort SummitBoundary = Peak.BridgeExit;
        LayoutPort BridgeSuccessorBoundary = Peak.BridgeSuccessorBoundary;
        // A summit exit is created only when the Peak has exactly one exit and that exit, the
        // bridge exit and the bridge successor boundary share one connector name, compared
        // ordinally.
        if (Peak.ExitPorts.Count != 1
            || !string.Equals(SummitBoundary.Connector, BridgeSuccessorBoundary.Connector, StringComparison.Ordinal)
            || !string.Equals(SummitBoundary.Connector, Peak.ExitPorts[0].Connector, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Segment '" + Id + "' has no native Peak summit exit.");
        }
        // Position comes from the Peak's exit and rotation from the bridge successor boundary.
        BoundExitPorts = new[] { new LayoutPort(SummitBoundary.Connector,
            new Pose(Peak.ExitPorts[0].Pose.position, BridgeSuccessorBoundary.Pose.rotation)) };
    }

    private static NativeOrdinaryBindings Capture(MapHandler Handler, string Id, Segment Role,
        MapHandler.MapSegment Segment)
    {
        GameObject Parent = Segment._segmentParent;
        if (!Parent) throw new InvalidOperationException("PEAK's native " + Id + " segment root was not found.");
        GameObject Campfire = Segment._segmentCampfire;
        // The container is the parent's own parent, or the parent itself when it has none.
        Transform Container = Parent.transform.parent ?? Parent.transform;
        // Roots is normalized before the ports are created, so the ports are read from the
        // normalized transform.
        if (string.Equals(Id, "Roots", StringComparison.Ordinal))
        {
            NativeRootsSourceContract.Normalize(Parent.transform);
        }
        // The role segment is indexed by the role's byte value; a null entry throws.
        MapHandler.MapSegment RoleSegment = Handler.segments[(int)(byte)Role]
            ?? throw new InvalidOperationException("PEAK's native " + Role + " role was not found.");
        NativePortProfile Ports = NativeSegmentPorts.Create(Handler, Role, Segment, Container);
        // Only a non-variant Caldera gets a Peak successor entry; every other segment gets null.
        return new NativeOrdinaryBindings(Parent, Campfire, Container, RoleSegment, Ports,
            Role == global::Segment.Caldera && !Segment.isVariant
                ? NativeSegmentPorts.CreateCalderaPeakEntry(Container, Parent.transform)
                : null);
    }

    /// <summary>
    /// Carries Capture's results into the private constructor, so the handler and segment are read
    /// only once.
    /// </summary>
    private readonly struct NativeOrdinaryBindings
    {
        internal NativeOrdinaryBindings(GameObject SegmentParent, GameObject SegmentCampfire, Transform Container,
            MapHandler.MapSegment RoleSegment, NativePortProfile Ports, LayoutPort? PeakSuccessorEntry)
        {
            this.SegmentParent = SegmentParent;
            this.SegmentCampfire = SegmentCampfire;
            this.Container = Container;
            this.RoleSegment = RoleSegment;
            this.Ports = Ports;
            this.PeakSuccessorEntry = PeakSuccessorEntry;
        }

        internal GameObject SegmentParent { get; }
        internal GameObject SegmentCampfire { get; }
        internal Transform Container { get; }
        internal MapHandler.MapSegment RoleSegment { get; }
        internal NativePortProfile Ports { get; }
        internal LayoutPort? PeakSuccessorEntry { get; }
    }

    /// <summary>
    /// True only when the container holds VariantObjects and has a parent, and no selector sits at
    /// or under the container. Its parent must carry exactly one component whose type is exactly
    /// VariantObjectSelector, not a subclass. Every VariantObject under that parent must also lie
    /// strictly inside the container.
    /// </summary>
    private static bool NativeVariantSelectionRequired(Transform Container)
    {
        VariantObject[] Descendants = Container.GetComponentsInChildren<VariantObject>(true);
        Transform WrapperParent = Container.parent;
        if (Descendants.Length == 0
            || !WrapperParent
            || Container.GetComponentsInChildren<VariantObjectSelector>(true).Length != 0)
        {
            return false;
        }

        VariantObjectSelector[] WrapperSelectors = WrapperParent.GetComponents<VariantObjectSelector>();
        if (WrapperSelectors.Length != 1 || WrapperSelectors[0].GetType() != typeof(VariantObjectSelector))
        {
            return false;
        }
        VariantObject[] Selected = WrapperParent.GetComponentsInChildren<VariantObject>(true);
        // The container's VariantObjects are also counted under the parent, so a larger count
        // means some lie outside the container.
        if (Selected.Length != Descendants.Length) return false;
        foreach (VariantObject State in Selected)
        {
            // A VariantObject on the container itself also returns false, since it is not strictly
            // inside.
            if (!State || State.transform == Container || !State.transform.IsChildOf(Container)) return false;
        }
        return true;
    }
}
