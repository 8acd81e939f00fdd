/*
 * Defines the shared contract that placement reads from every layout segment: an abstract base
 * that checks and holds a segment's identity, scene objects, ports and root transform; an ordinary
 * subclass that adds a Peak attachment pose; and the Peak attachment source, whose constructors
 * chain to build its bridge profile first, then its single summit exit and progression axis,
 * before reaching the base. LayoutSegmentBehavior maps any source to a native role and biome.
 * Custom sources are mapped through their behavior, native ones through their own role and biome.
 * AuthoredPosition and AuthoredRotation turn poses given in a segment's authored frame into world
 * values through the root pose and scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal static class LayoutSegmentBehavior
{
    /// <summary>
    /// Custom sources take compatibility from their behavior object, and native sources build it
    /// from their own role and biome. Any other source yields null, so callers must handle a
    /// missing compatibility.
    /// </summary>
    internal static NativeCompatibility? Resolve(LayoutSegmentSource Source) => Source switch
    {
        CustomLayoutSegmentSource Custom => JalletixBiomeBehaviorCompatibility.Resolve(Custom.Behavior),
        INativeLayoutSegmentSource Native => new NativeCompatibility(Native.NativeRole, Native.NativeBiome),
        _ => null,
    };

    /// <summary>
    /// A null compatibility falls back to the biome enum's zero value instead of throwing.
    /// </summary>
    internal static Biome.BiomeType CarrierBiome(LayoutSegmentSource Source) => Resolve(Source)?.Biome ?? 0;
}

// Source-neutral segment contract exposed after PEAK's native empty Peak prefab has been cloned.
internal abstract class LayoutSegmentSource
{
    /// <summary>
    /// Kept apart from the virtual ExitPorts so a subclass can override ExitPorts and still reach
    /// the constructor's list through base.ExitPorts.
    /// </summary>
    private readonly IReadOnlyList<LayoutPort> ExitPortValues;

    /// <summary>
    /// Identity, SegmentParent, Container, EntryPorts and ExitPorts are required. Campfire, walls,
    /// reconnect anchor, day/night profile, Start and StartConnector may be null; the Peak
    /// attachment passes null for several of them.
    /// </summary>
    protected LayoutSegmentSource(
        LayoutSegmentIdentity Identity,
        GameObject SegmentParent,
        GameObject SegmentCampfire,
        GameObject WallNext,
        GameObject WallPrevious,
        Transform ReconnectSpawnPos,
        DayNightProfile DayNightProfile,
        Transform Container,
        Vector3 ProgressionAxis,
        Pose? Start,
        string StartConnector,
        IReadOnlyList<LayoutPort> EntryPorts,
        IReadOnlyList<LayoutPort> ExitPorts,
        Pose RootPose,
        Vector3 RootScale)
    {
        this.Identity = Identity ?? throw new ArgumentNullException(nameof(Identity));
        // Unity's bool conversion is used here, so a destroyed GameObject is rejected as well as a
        // null reference; the same holds for Container below.
        if (!SegmentParent) throw new ArgumentNullException(nameof(SegmentParent));
        this.SegmentParent = SegmentParent;
        this.SegmentCampfire = SegmentCampfire;
        this.WallNext = WallNext;
        this.WallPrevious = WallPrevious;
        this.ReconnectSpawnPos = ReconnectSpawnPos;
        this.DayNightProfile = DayNightProfile;
        if (!Container) throw new ArgumentNullException(nameof(Container));
        this.Container = Container;
        this.ProgressionAxis = ProgressionAxis;
        this.Start = Start;
        this.StartConnector = StartConnector;
        this.EntryPorts = EntryPorts ?? throw new ArgumentNullException(nameof(EntryPorts));
        ExitPortValues = ExitPorts ?? throw new ArgumentNullException(nameof(ExitPorts));
        this.RootPose = RootPose;
        this.RootScale = RootScale;
    }

    internal LayoutSegmentIdentity Identity { get; }
    /// <summary>
    /// Id through BiomeId only forward to Identity, so they change only if the identity object
    /// does.
    /// </summary>
    internal string Id => Identity.Id;
    internal string StableId => Identity.StableId;
    internal string Revision => Identity.Revision;
    internal string SegmentTypeId => Identity.SegmentTypeId;
    internal string BiomeId => Identity.BiomeId;
    internal GameObject SegmentParent { get; }
    internal GameObject SegmentCampfire { get; }
    internal GameObject WallNext { get; }
    internal GameObject WallPrevious { get; }
    internal Transform ReconnectSpawnPos { get; }
    internal DayNightProfile DayNightProfile { get; }
    internal Transform Container { get; }
    internal Vector3 ProgressionAxis { get; }
    internal Pose? Start { get; }
    internal string StartConnector { get; }
    internal IReadOnlyList<LayoutPort> EntryPorts { get; }
    /// <summary>
    /// Virtual so a native source can substitute exits bound after construction.
    /// </summary>
    internal virtual IReadOnlyList<LayoutPort> ExitPorts => ExitPortValues;
    internal Pose RootPose { get; }
    internal Vector3 RootScale { get; }
    /// <summary>
    /// Zero coverage and no bindings unless a subclass overrides these; custom and native ordinary
    /// sources both do.
    /// </summary>
    internal virtual int AmuletOpportunityCoverage => 0;
    internal virtual IReadOnlyList<string> AmuletSourceBindings => Array.Empty<string>();
    /// <summary>
    /// Only a metadata identity carries a biome ID. Any other identity, such as the Peak
    /// attachment's, returns false with a default value.
    /// </summary>
    internal bool TryGetMetadataBiome(out BiomeId Biome)
    {
        if (Identity is MetadataLayoutSegmentIdentity Metadata)
        {
            Biome = Metadata.MetadataBiome;
            return true;
        }
        Biome = default;
        return false;
    }

    /// <summary>
    /// The local position is scaled component by component by RootScale, then rotated, then offset
    /// by the root position. Example: root at (10,0,0) with identity rotation and scale (2,1,1)
    /// maps local (1,1,1) to (12,1,1).
    /// </summary>
    internal Vector3 AuthoredPosition(Pose Pose) => RootPose.position + RootPose.rotation * Vector3.Scale(RootScale, Pose.position);
    /// <summary>
    /// Scale does not affect rotation; the local rotation is applied inside the root's frame.
    /// </summary>
    internal Quaternion AuthoredRotation(Pose Pose) => RootPose.rotation * Pose.rotation;
}

// Non-Peak ordinary layout contract whose entry origins independently derive PEAK progress.
internal abstract class OrdinaryLayoutSegmentSource : LayoutSegmentSource
{
    protected OrdinaryLayoutSegmentSource(
        LayoutSegmentIdentity Identity,
        GameObject SegmentParent,
        GameObject SegmentCampfire,
        GameObject WallNext,
        GameObject WallPrevious,
        Transform ReconnectSpawnPos,
        DayNightProfile DayNightProfile,
        Transform Container,
        Vector3 ProgressionAxis,
        Pose? Start,
        string StartConnector,
        IReadOnlyList<LayoutPort> EntryPorts,
        IReadOnlyList<LayoutPort> ExitPorts,
        Pose PeakAttachmentPose,
        Pose RootPose,
        Vector3 RootScale)
        : base(Identity, SegmentParent, SegmentCampfire, WallNext, WallPrevious, ReconnectSpawnPos,
            DayNightProfile, Container, ProgressionAxis, Start, StartConnector, EntryPorts, ExitPorts,
            RootPose, RootScale)
    {
        this.PeakAttachmentPose = PeakAttachmentPose;
    }

    /// <summary>
    /// Custom sources pass their Exit port's local pose. Native sources pass their first exit's
    /// pose, or a default pose when they have no exits.
    /// </summary>
    internal Pose PeakAttachmentPose { get; }
}

internal sealed partial class PeakAttachmentSource : LayoutSegmentSource, INativeLayoutSegmentSource
{
    /// <summary>
    /// Validates the bridge statue on Peak and builds the bridge profile against the terminal's
    /// container before any other constructor step runs; a failure there stops construction.
    /// </summary>
    internal PeakAttachmentSource(
        NativeOrdinarySegmentSource Terminal,
        Transform Peak,
        Transform Reconnect,
        MountainProgressHandler.ProgressPoint Summit)
        : this(Terminal, Peak, Reconnect, Summit,
            NativeSegmentPorts.CreatePeakBridge(Terminal.Container, Peak,
                NativeFixtures.ValidateBridgeStatue(Peak, false, true)))
    {
    }

    /// <summary>
    /// The single summit exit and the progression axis both come from the bridge contact toward
    /// the summit.
    /// </summary>
    private PeakAttachmentSource(
        NativeOrdinarySegmentSource Terminal,
        Transform Peak,
        Transform Reconnect,
        MountainProgressHandler.ProgressPoint Summit,
        PeakBridgeProfile Bridge)
        : this(Terminal, Peak, Reconnect, Summit, Bridge,
            NativeSegmentPorts.CreatePeakExit(Terminal.Container, Summit.transform, Bridge.Contact,
                out Vector3 ProgressionAxis),
            ProgressionAxis)
    {
    }

    /// <summary>
    /// Uses a non-metadata identity, so TryGetMetadataBiome returns false for the Peak. The
    /// revision is the terminal's revision plus "/attachment/" plus its biome ID. There is no
    /// campfire, walls, Start or entry ports. Profile, container, root pose and scale come from the
    /// terminal, so authored poses resolve in the terminal's frame.
    /// </summary>
    private PeakAttachmentSource(
        NativeOrdinarySegmentSource Terminal,
        Transform Peak,
        Transform Reconnect,
        MountainProgressHandler.ProgressPoint Summit,
        PeakBridgeProfile Bridge,
        IReadOnlyList<LayoutPort> ExitPorts,
        Vector3 ProgressionAxis)
        : base(
            new NonMetadataLayoutSegmentIdentity("Peak", SegmentId.Peak.Value,
                Terminal.Revision + "/attachment/" + Terminal.BiomeId,
                "peak/segment-role/" + ((int)(byte)Segment.Peak).ToString(),
                Terminal.BiomeId),
            Peak.gameObject,
            null,
            null,
            null,
            Reconnect,
            Terminal.DayNightProfile,
            Terminal.Container,
            ProgressionAxis,
            null,
            null,
            NativeSegmentPorts.Empty,
            ExitPorts,
            Terminal.RootPose,
            Terminal.RootScale)
    {
        BridgeRoot = Bridge.Source;
        BridgeExit = Bridge.Exit;
        BridgeContact = Bridge.Contact;
        BridgeOwnerBoundary = Bridge.OwnerBoundary;
        BridgeSuccessorBoundary = Bridge.SuccessorBoundary;
        BridgeCampfire = Bridge.BridgeCampfire;
        BridgeWalkingClearance = Bridge.WalkingClearance;
        Translation = Vector3.zero;
        // The Peak's world pose re-expressed in the terminal container's local frame.
        // InverseTransformPoint also undoes container scale, while the rotation only removes the
        // container's rotation.
        HashPose = new Pose(
            Terminal.Container.InverseTransformPoint(Peak.position),
            Quaternion.Inverse(Terminal.Container.rotation) * Peak.rotation);
        // The reconnect anchor's pose relative to the same container.
        RespawnPose = NativeSegmentPorts.LocalPose(Terminal.Container, Reconnect);
        NativeProgressPoint = Summit;
        // Biome and variant flag are copied from the terminal segment rather than read from the
        // Peak object.
        NativeBiome = Terminal.NativeBiome;
        IsNativeVariant = Terminal.IsNativeVariant;
    }

    public Segment NativeRole => Segment.Peak;
    public Biome.BiomeType NativeBiome { get; }
    public bool IsNativeVariant { get; }

    internal Transform BridgeRoot { get; }
    internal LayoutPort BridgeExit { get; }
    internal Pose BridgeContact { get; }
    internal Pose BridgeOwnerBoundary { get; }
    internal LayoutPort BridgeSuccessorBoundary { get; }
    internal Pose BridgeCampfire { get; }
    internal float BridgeWalkingClearance { get; }
    internal Vector3 Translation { get; }
    internal Pose HashPose { get; }
    internal Pose RespawnPose { get; }
    internal MountainProgressHandler.ProgressPoint NativeProgressPoint { get; }

    /// <summary>
    /// Requires exactly one SpecialDayZone, inactive ones included, under the handler's
    /// normalSpecialDay object. That object must be a direct child of the handler and must itself
    /// carry the zone. Any other arrangement throws instead of picking a zone.
    /// </summary>
    internal static SpecialDayZone RequireNormalSpecialDayZone(PeakHandler Handler)
    {
        if (!Handler) throw new ArgumentNullException(nameof(Handler));
        GameObject BonfireZone = Handler.normalSpecialDay;
        // A missing bonfire object gives an empty array, which the check below turns into the
        // exception.
        SpecialDayZone[] Zones = BonfireZone
            ? BonfireZone.GetComponentsInChildren<SpecialDayZone>(true)
            : Array.Empty<SpecialDayZone>();
        if (!BonfireZone || BonfireZone.transform.parent != Handler.transform
            || Zones.Length != 1 || Zones[0].gameObject != BonfireZone)
        {
            throw new InvalidOperationException("PEAK's normal Peak SpecialDayZone binding is ambiguous.");
        }
        return Zones[0];
    }
}
