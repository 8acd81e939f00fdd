/*
 * Validates and snapshots the game's native fog setup so other layout code can reuse it.
 * NativeFogCutoutTable checks every cutout zone under a handler and records a world-z threshold
 * for each one. It then maps a layout source to the zone whose threshold bucket holds the z of the
 * source's entry. NativeFogSource validates the fog origin, the cutout and the SpecialDay values,
 * then copies them once. It can stamp the cutout values onto other zones, compare itself with
 * another capture, or write itself into a manifest. NativeFogRuntime holds one published source:
 * Require throws until Publish is called, and again after Clear.
 */
using System;
using System.IO;

namespace JALLETIX.Library;

/// <summary>
/// Captures PEAK's native fog cutout catalog and selects a zone by its strictly increasing
/// transition thresholds.
/// </summary>
internal sealed class NativeFogCutoutTable
{
    /// <summary>
    /// Zones in catalog order, each paired with its threshold. Capture guarantees at least one
    /// entry and strictly increasing thresholds, which Select relies on.
    /// </summary>
    private readonly (FogCutoutZone Zone, float Threshold)[] Entries;
    private NativeFogCutoutTable((FogCutoutZone Zone, float Threshold)[] Entries) =>
        this.Entries = Entries;
    internal static NativeFogCutoutTable Capture(FogCutoutHandler Handler)
    {
        FogCutoutZone[] Catalog = Handler.cutoutZones;
        // A null or empty catalog is rejected here, so Entries is never empty and Select can
        // always fall back to the first entry.
        if (Catalog == null || Catalog.Length == 0)
            throw new InvalidOperationException(
                "PEAK's native fog cutout catalog is empty.");
        (FogCutoutZone Zone, float Threshold)[] Captured =
            new (FogCutoutZone, float)[Catalog.Length];
        for (int I = 0; I < Catalog.Length; ++I)
        {
            FogCutoutZone Zone = Catalog[I];
            // Each zone must be a live, enabled component in the handler's scene and a direct
            // child of the handler. It must also be the only FogCutoutZone on its object, with a
            // finite position and transition point. Any failure aborts the whole capture rather
            // than skipping the zone.
            if (!Zone || !Zone.enabled
                || Zone.gameObject.scene != Handler.gameObject.scene
                || Zone.transform.parent != Handler.transform
                || Zone.GetComponents<FogCutoutZone>().Length != 1
                || !UnityValueContract.Finite(Zone.transform.position)
                || !float.IsFinite(Zone.transitionPoint))
                throw new InvalidOperationException(
                    "PEAK's native fog cutout catalog contains an invalid zone.");
            // The threshold is the zone's world z plus its transition offset; for example, z 100
            // with transitionPoint 25 gives 125. Two finite floats can still add up to infinity,
            // hence the second finiteness check.
            float Threshold = Zone.transform.position.z + Zone.transitionPoint;
            // Equal thresholds are rejected as well: with two equal bounds, Select would step past
            // the second zone for every z above them, so that zone could never be chosen.
            if (!float.IsFinite(Threshold) || I > 0 && Threshold <= Captured[I - 1].Threshold)
                throw new InvalidOperationException(
                    "PEAK's native fog cutout thresholds are not strictly increasing.");
            Captured[I] = (Zone, Threshold);
        }
        return new NativeFogCutoutTable(Captured);
    }
    internal FogCutoutZone Select(LayoutSegmentSource Source)
    {
        LayoutPort ExitPort;
        // PeakAttachmentSource uses its bridge exit port. Every other source must have exactly one
        // entry port, and that port's pose supplies the z used for selection.
        switch (Source)
        {
            case PeakAttachmentSource Peak:
                ExitPort = Peak.BridgeExit;
                break;
            default:
                if (Source.EntryPorts.Count != 1)
                    throw new InvalidOperationException(
                        $"Native source '{Source.Id}' has no unique fog cutout entry.");
                ExitPort = Source.EntryPorts[0];
                break;
        }
        float CumulativeZ = Source.AuthoredPosition(ExitPort.Pose).z;
        if (!float.IsFinite(CumulativeZ))
            throw new InvalidOperationException(
                $"Native source '{Source.Id}' has a non-finite fog cutout entry.");
        // Linear scan that stops at the first zone whose threshold is not below CumulativeZ, or at
        // the last zone. With thresholds 10, 20, 30: z 5 picks zone 0, z 20 picks zone 1, z 25
        // picks zone 2, and z 99 also picks zone 2.
        int Bucket = 0;
        while (Bucket + 1 < Entries.Length
            && CumulativeZ > Entries[Bucket].Threshold)
            ++Bucket;
        return Entries[Bucket].Zone;
    }
}

/// <summary>
/// Static holder for a single NativeFogSource. Publish overwrites any earlier value without
/// comparing the two.
/// </summary>
internal static class NativeFogRuntime
{
    private static NativeFogSource Source;
    internal static void Publish(NativeFogSource Fog) => Source = Fog;
    internal static NativeFogSource Require() => Source
        ?? throw new InvalidOperationException(
            "PEAK's native Caldera fog source was not sealed.");
    internal static void Clear() => Source = null;
}

/// <summary>
/// Captures Caldera's unmodified fog singletons. Every scene Cutout receives the exact source
/// field values.
/// </summary>
internal sealed class NativeFogSource
{
    private readonly bool OriginEnabled;
    private readonly float OriginSize;
    private readonly float OriginMoveOnHeight;
    private readonly float OriginMoveOnForward;
    private readonly bool OriginDisablesFog;
    private NativeFogSource(FogSphereOrigin Origin, FogCutoutZone Cutout,
        SpecialDayZone SpecialDay)
    {
        OriginEnabled = Origin.enabled;
        OriginSize = Origin.size;
        OriginMoveOnHeight = Origin.moveOnHeight;
        OriginMoveOnForward = Origin.moveOnForward;
        OriginDisablesFog = Origin.disableFog;
        CutoutMin = Cutout.min;
        CutoutMax = Cutout.max;
        CutoutAmount = Cutout.amount;
        OverrideFog = SpecialDay.overrideFog;
        // Density is forced to 0 when overrideFog is off, so captures that differ only in an
        // unused density still match and write identical manifests.
        FogDensity = OverrideFog ? SpecialDay.fogDensity : 0f;
    }
    internal float CutoutMin { get; }
    internal float CutoutMax { get; }
    internal float CutoutAmount { get; }
    internal bool OverrideFog { get; }
    internal float FogDensity { get; }
    internal static NativeFogSource Capture(FogSphereOrigin Origin, FogCutoutZone Cutout,
        SpecialDayZone SpecialDay)
    {
        // Every value that reaches the manifest must pass CanEncode before construction. The
        // origin must also be enabled, active on its own object, and have disableFog set.
        if (!Origin || !Origin.enabled || !Origin.gameObject.activeSelf
            || !Origin.disableFog || !ManifestEncoding.CanEncode(Origin.size)
            || !ManifestEncoding.CanEncode(Origin.moveOnHeight)
            || !ManifestEncoding.CanEncode(Origin.moveOnForward))
            throw new InvalidOperationException(
                "PEAK's native Caldera fog origin contract is invalid.");
        if (!Cutout || !Cutout.enabled || !ManifestEncoding.CanEncode(Cutout.min)
            || !ManifestEncoding.CanEncode(Cutout.max)
            || !ManifestEncoding.CanEncode(Cutout.amount))
            throw new InvalidOperationException(
                "PEAK's native Caldera fog cutout contract is invalid.");
        // SpecialDay must not be a global zone. Its density is checked only when overrideFog is
        // set, matching the constructor, which ignores the density otherwise.
        if (!SpecialDay || !SpecialDay.enabled || !SpecialDay.gameObject.activeSelf
            || SpecialDay.globalZone || (SpecialDay.overrideFog
                && !ManifestEncoding.CanEncode(SpecialDay.fogDensity)))
            throw new InvalidOperationException(
                "PEAK's native Caldera SpecialDay fog contract is invalid.");
        return new NativeFogSource(Origin, Cutout, SpecialDay);
    }
    /// <summary>
    /// Copies only min, max and amount onto the target; its transform, transition point and enabled
    /// state are left untouched.
    /// </summary>
    internal void ApplyCutout(FogCutoutZone Target)
    {
        if (!Target)
            throw new ArgumentNullException(nameof(Target));
        Target.min = CutoutMin;
        Target.max = CutoutMax;
        Target.amount = CutoutAmount;
    }
    /// <summary>
    /// Compares field by field with float.Equals, which treats two NaNs as equal, unlike ==. Other
    /// must not be null.
    /// </summary>
    internal bool Matches(NativeFogSource Other) => OriginEnabled == Other.OriginEnabled
        && OriginSize.Equals(Other.OriginSize)
        && OriginMoveOnHeight.Equals(Other.OriginMoveOnHeight)
        && OriginMoveOnForward.Equals(Other.OriginMoveOnForward)
        && OriginDisablesFog == Other.OriginDisablesFog
        && CutoutMin.Equals(Other.CutoutMin) && CutoutMax.Equals(Other.CutoutMax)
        && CutoutAmount.Equals(Other.CutoutAmount)
        && OverrideFog == Other.OverrideFog && FogDensity.Equals(Other.FogDensity);
    /// <summary>
    /// The order of these writes is the manifest layout: origin, then cutout, then SpecialDay.
    /// Reordering them changes the bytes of every manifest.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(OriginEnabled);
        ManifestEncoding.WriteScalar(Writer, OriginSize);
        ManifestEncoding.WriteScalar(Writer, OriginMoveOnHeight);
        ManifestEncoding.WriteScalar(Writer, OriginMoveOnForward);
        Writer.Write(OriginDisablesFog);
        ManifestEncoding.WriteScalar(Writer, CutoutMin);
        ManifestEncoding.WriteScalar(Writer, CutoutMax);
        ManifestEncoding.WriteScalar(Writer, CutoutAmount);
        Writer.Write(OverrideFog);
        ManifestEncoding.WriteScalar(Writer, FogDensity);
    }
}
