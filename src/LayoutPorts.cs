/*
 * Decides how two consecutive layout segments join, and which map layout mode applies.
 * LayoutTransition stores the connector name, the exit and entry poses, and an extra rotation for
 * one segment pair. TryResolve tests each exit port of the previous segment against each entry
 * port of the next, in order, and keeps the first pair TryCreate accepts. A pair passes with
 * identity rotation when JalletixConnectorContract finds the connectors compatible at their
 * authored rotations. A Peak attachment followed by a Nadir segment has a fallback that uses the
 * Nadir's peak successor entry and a correcting rotation about the vertical.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

internal readonly struct LayoutTransition
{
    private LayoutTransition(LayoutPort Exit, LayoutPort Entry, Quaternion Rotation)
    {
        Connector = Exit.Connector;
        this.Exit = Exit.Pose;
        this.Entry = Entry.Pose;
        this.Rotation = Rotation;
    }

    internal string Connector { get; }
    internal Pose Exit { get; }
    internal Pose Entry { get; }
    internal Quaternion Rotation { get; }

    internal static LayoutTransition Create(LayoutPort Exit, LayoutPort Entry, Quaternion Rotation) => new(Exit, Entry, Rotation);

    /// <summary>
    /// Same search as TryResolve, but a missing match throws with both segment IDs instead of
    /// returning false.
    /// </summary>
    internal static LayoutTransition Resolve(LayoutSegmentSource Previous, LayoutSegmentSource Next)
    {
        if (Previous is null) { throw new ArgumentNullException(nameof(Previous)); }
        if (Next is null) { throw new ArgumentNullException(nameof(Next)); }
        if (TryResolve(Previous, Next, out LayoutTransition transition)) { return transition; }
        throw new InvalidOperationException(
            "No compatible segment connector exists from '" + Previous.Id + "' to '" + Next.Id + "'.");
    }

    internal static bool TryResolve(LayoutSegmentSource Previous, LayoutSegmentSource Next, out LayoutTransition Transition)
    {
        if (Previous is null) { throw new ArgumentNullException(nameof(Previous)); }
        if (Next is null) { throw new ArgumentNullException(nameof(Next)); }
        foreach (LayoutPort exit in Previous.ExitPorts)
        foreach (LayoutPort entry in Next.EntryPorts)
        {
            // The first accepted pair wins, so port order in ExitPorts and then EntryPorts decides
            // which connector is used.
            if (TryCreate(Previous, Next, exit, entry, out Transition)) { return true; }
        }
        Transition = default;
        return false;
    }

    private static bool TryCreate(LayoutSegmentSource Previous, LayoutSegmentSource Next, LayoutPort Exit, LayoutPort Entry, out LayoutTransition Transition)
    {
        // On the Peak-to-Nadir path the passed entry port is replaced, so every inner iteration
        // tests the same successor entry.
        bool newPlayerOnPeak = Previous is PeakAttachmentSource && Next is NadirLayoutSegmentSource;
        if (newPlayerOnPeak) { Entry = ((NadirLayoutSegmentSource)Next).PeakSuccessorEntry; }
        Quaternion exitRotation = Previous.AuthoredRotation(Exit.Pose);
        Quaternion entryRotation = Next.AuthoredRotation(Entry.Pose);
        if (JalletixConnectorContract.Compatible(
            Exit.Connector, exitRotation,
            Entry.Connector, entryRotation))
        {
            Transition = new LayoutTransition(Exit, Entry, Quaternion.identity);
            return true;
        }
        // The fallback applies only to Peak-to-Nadir pairs whose connector names are equal under
        // ordinal comparison.
        if (!newPlayerOnPeak || !string.Equals(Exit.Connector, Entry.Connector, StringComparison.Ordinal))
        {
            Transition = default;
            return false;
        }
        // Chosen so that rotation * entryRotation equals exitRotation, turning the entry's
        // authored orientation onto the exit's.
        Quaternion rotation = exitRotation * Quaternion.Inverse(entryRotation);
        if (!UnityValueContract.Finite(rotation))
        {
            throw new InvalidOperationException("PEAK's native Peak-to-Nadir connector rotation is invalid.");
        }
        rotation = rotation.normalized;
        // The rotation may only turn about the vertical; a dot of at least 0.999999 allows a tilt
        // of about 0.08 degrees, so a pure 90-degree yaw passes and any visible tilt throws.
        if (Vector3.Dot(rotation * Vector3.up, Vector3.up) < 0.999999F)
        {
            throw new InvalidOperationException("PEAK's native Peak-to-Nadir connector rotation is not horizontal.");
        }
        Transition = new LayoutTransition(Exit, Entry, rotation);
        return true;
    }
}

internal static class MapLayoutModeResolver
{
    /// <summary>
    /// Order of precedence: Ordered when doOrder is set or a non-default layout is selected, then
    /// Generative, then Infinite, else Base; for example, default ID with generativeMap and
    /// infiniteMap both true gives Generative.
    /// </summary>
    internal static MapLayoutMode Resolve(LayoutId selectedLayoutId, bool doOrder, bool generativeMap, bool infiniteMap) =>
        doOrder || !selectedLayoutId.IsDefault
            ? MapLayoutMode.Ordered
            : generativeMap
                ? MapLayoutMode.Generative
                : infiniteMap
                    ? MapLayoutMode.Infinite
                    : MapLayoutMode.Base;
}
