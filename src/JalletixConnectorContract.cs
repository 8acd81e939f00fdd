/*
 * Decides whether a segment's exit connector can join the next segment's entry connector inside a
 * biome group: the connector names must match exactly (ordinal, case-sensitive) and the two
 * rotations must describe the same orientation.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

internal static class JalletixConnectorContract
{
    internal static bool Compatible(
        string ExitConnector,
        Quaternion ExitRotation,
        string EntryConnector,
        Quaternion EntryRotation)
    {
        // The absolute dot product of normalized quaternions treats q and -q as the same rotation;
        // the 0.999999 threshold allows only a very small angular difference.
        return string.Equals(ExitConnector, EntryConnector, StringComparison.Ordinal) &&
               Math.Abs(Quaternion.Dot(ExitRotation.normalized, EntryRotation.normalized)) >= 0.999999f;
    }

    /// <summary>
    /// Throws with the group and both segment IDs when Compatible returns false.
    /// </summary>
    internal static void Require(
        string GroupId,
        string PreviousId,
        string ExitConnector,
        Quaternion ExitRotation,
        string NextId,
        string EntryConnector,
        Quaternion EntryRotation)
    {
        if (Compatible(
                ExitConnector,
                ExitRotation,
                EntryConnector,
                EntryRotation))
        {
            return;
        }
        throw new InvalidOperationException(
            "Biome group '" + GroupId + "' has no compatible internal connector from '" +
            PreviousId + "' to '" + NextId + "'.");
    }
}
