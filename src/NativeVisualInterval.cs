/*
 * Turns one segment source into a span of projections along a progression axis, which the catalog
 * uses to place components by their bounds centers. Create projects the single entry and exit
 * ports onto the source's own axis. CreatePeak instead projects the Peak's bridge exit and summit
 * exit onto another interval's axis.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class NativeVisualInterval
{
    private NativeVisualInterval(
        JalletixNativeVisualPreset preset,
        LayoutSegmentSource Source,
        Vector3 entryPosition,
        Vector3 exitPosition,
        NativeVisualInterval ProjectionOwner)
    {
        if (!Source.DayNightProfile)
            throw new InvalidOperationException($"PEAK's native visual preset '{preset}' has no DayNightProfile.");
        Preset = preset;
        this.Source = Source;
        Container = Source.Container;
        Axis = Source.ProgressionAxis.normalized;
        // Normalizing a zero axis gives a zero vector, which the squared-length test rejects, as
        // the finite check rejects NaN or infinite components.
        if (!UnityValueContract.Finite(Axis) || Axis.sqrMagnitude < 0.999f)
            throw new InvalidOperationException($"PEAK's native visual preset '{preset}' has an invalid progression axis.");
        EntryPosition = entryPosition;
        ExitPosition = exitPosition;
        ProjectionAxis = ProjectionOwner?.ProjectionAxis ?? Axis;
        var entry = Vector3.Dot(entryPosition, ProjectionAxis);
        var exit = Vector3.Dot(exitPosition, ProjectionAxis);
        // Own-axis intervals keep entry as Lower and exit as Upper, so an exit behind the entry
        // gives a reversed interval that the catalog rejects. Borrowed-axis intervals take the min
        // and max instead: entry 40 and exit 10 give Lower 10 and Upper 40.
        Lower = ProjectionOwner == null ? entry : Math.Min(entry, exit);
        Upper = ProjectionOwner == null ? exit : Math.Max(entry, exit);
    }

    internal JalletixNativeVisualPreset Preset { get; }
    internal LayoutSegmentSource Source { get; }
    internal Transform Container { get; }
    internal Vector3 Axis { get; }
    internal Vector3 ProjectionAxis { get; }
    internal Vector3 EntryPosition { get; }
    internal Vector3 ExitPosition { get; }
    internal float Lower { get; }
    internal float Upper { get; }
    /// <summary>
    /// Set by the catalog after grouping: true only for the last interval of each container group.
    /// </summary>
    internal bool UpperInclusive { get; set; }

    internal static NativeVisualInterval Create(
        JalletixNativeVisualPreset Preset,
        LayoutSegmentSource Source)
    {
        if (Source.EntryPorts.Count != 1 || Source.ExitPorts.Count != 1)
            throw new InvalidOperationException($"PEAK's native visual preset '{Preset}' must expose one entry and one exit.");
        return new NativeVisualInterval(
            Preset,
            Source,
            Source.AuthoredPosition(Source.EntryPorts[0].Pose),
            Source.AuthoredPosition(Source.ExitPorts[0].Pose),
            null);
    }

    internal static NativeVisualInterval CreatePeak(PeakAttachmentSource Peak, NativeVisualInterval ProjectionOwner)
    {
        // Peak's lower bound comes from its bridge exit, not from an entry port, and it needs
        // exactly one summit exit.
        LayoutPort bridgeExit = Peak.BridgeExit;
        if (Peak.ExitPorts.Count != 1)
            throw new InvalidOperationException("PEAK's generic Peak visual interval has no bridge or summit boundary.");
        return new NativeVisualInterval(
            JalletixNativeVisualPreset.Peak,
            Peak,
            Peak.AuthoredPosition(bridgeExit.Pose),
            Peak.AuthoredPosition(Peak.ExitPorts[0].Pose),
            ProjectionOwner);
    }
}
