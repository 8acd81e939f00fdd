/*
 * Validate throws ArgumentException or InvalidOperationException, chosen by the Argument flag,
 * when the authoring contract reports a zone volume failure. WriteManifest serializes a volume in
 * a fixed order.
 */
using System;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal static class ZoneVolumeContract
{
    internal static void Validate(
        JalletixZoneVolume Volume,
        BiomeId Biome,
        string Owner,
        bool Argument)
    {
        (string Field, string Failure)? Error = JalletixAuthoringValueContract.ZoneVolumeFailure(Volume);
        if (Error is not { } Value)
        {
            return;
        }

        string Message = $"{Value.Failure} Biome '{Biome}', zone owner '{Owner}', shape {Volume.Shape}.";
        if (Argument)
        {
            throw new ArgumentException(Message, "volume");
        }
        throw new InvalidOperationException(Message);
    }

    internal static void WriteManifest(BinaryWriter Writer, JalletixZoneVolume Volume)
    {
        // Order is shape byte, center, size, then radius; all four are always written, whatever
        // the shape.
        Writer.Write((byte)Volume.Shape);
        ManifestEncoding.WriteVector(Writer, Volume.Center);
        ManifestEncoding.WriteVector(Writer, Volume.Size);
        ManifestEncoding.WriteScalar(Writer, Volume.Radius);
    }
}
