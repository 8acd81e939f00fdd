using System;

namespace JALLETIX.Library;

/// <summary>
/// Applies the Roots correction to PEAK's native PlateauProps source.
///
/// The SporeShrooms (1) child of Cave Mania's Variant parent is authored with
/// 100200 PropSpawner placements.  Normalization verifies that authored count
/// on its single direct PropSpawner and replaces it with the corrected count.
/// </summary>
internal static class NativeRootsSourceContract
{
    /// <summary>
    /// Normalize requires this exact value before writing. A second call on the same spawner
    /// therefore throws, because the count is already CorrectedSpawnCount.
    /// </summary>
    private const int AuthoredSpawnCount = 100200;
    private const int CorrectedSpawnCount = 100;

    /// <summary>
    /// Mutates the live spawner. It throws before any write if the segment name, the path
    /// PlateauProps / - Cave Mania Variant / SporeShrooms (1), or the authored count differs.
    /// </summary>
    internal static void Normalize(UnityEngine.Transform SegmentParent)
    {
        if (!SegmentParent ||
            !string.Equals(
                SegmentParent.name,
                "Roots Segment",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "PEAK's native Roots segment identity changed.");
        }

        UnityEngine.Transform plateauProps = RequireDirectChild(
            SegmentParent,
            "PlateauProps");
        UnityEngine.Transform caveMania = RequireDirectChild(
            plateauProps,
            "- Cave Mania Variant");

        // Derived spawners also match GetComponents<PropSpawner>, so the
        // target must own exactly one component of the exact base type.
        UnityEngine.Transform target = RequireDirectChild(
            caveMania,
            "SporeShrooms (1)");
        PropSpawner[] spawners = target.GetComponents<PropSpawner>();
        if (spawners.Length != 1 ||
            spawners[0].GetType() != typeof(PropSpawner))
        {
            throw new InvalidOperationException(
                "PEAK's native Roots SporeShrooms (1) target must own one direct PropSpawner.");
        }
        // The exact match stops the method from overwriting a count the game has since changed.
        if (spawners[0].nrOfSpawns != AuthoredSpawnCount)
        {
            throw new InvalidOperationException(
                $"PEAK's native Roots SporeShrooms (1) count changed from {AuthoredSpawnCount} to {spawners[0].nrOfSpawns}.");
        }
        spawners[0].nrOfSpawns = CorrectedSpawnCount;
    }

    /// <summary>
    /// Looks only at direct children with an exact ordinal name match. None or several throw, so a
    /// renamed or duplicated node stops normalization.
    /// </summary>
    private static UnityEngine.Transform RequireDirectChild(
        UnityEngine.Transform Parent,
        string Name)
    {
        UnityEngine.Transform match = null;
        for (int index = 0; index < Parent.childCount; index++)
        {
            UnityEngine.Transform child = Parent.GetChild(index);
            if (!string.Equals(
                    child.name,
                    Name,
                    StringComparison.Ordinal))
            {
                continue;
            }
            if (match)
            {
                throw new InvalidOperationException(
                    $"PEAK's native Roots source owns multiple direct '{Name}' children.");
            }
            match = child;
        }

        return match
            ? match
            : throw new InvalidOperationException(
                $"PEAK's native Roots source is missing its direct '{Name}' child.");
    }
}
