/*
 * Reads the morale-boost radius and cook time from the one Campfire under the first map segment's
 * campfire object, which is treated as the Beach. It throws InvalidOperationException when the
 * segment, the campfire or either value does not fit.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Captures PEAK's native Beach campfire interaction contract: its
/// morale-boost radius and its cook time, both of which must be positive and
/// finite.
/// </summary>
internal sealed class NativeCampfireCheckpoint
{
    private NativeCampfireCheckpoint(float Radius, float InteractTime)
    {
        this.Radius = Radius;
        this.InteractTime = InteractTime;
    }

    internal float Radius { get; }
    internal float InteractTime { get; }

    internal static NativeCampfireCheckpoint Capture(MapHandler Handler)
    {
        if (!Handler)
        {
            throw new ArgumentNullException(nameof(Handler));
        }

        if (Handler.segments == null || Handler.segments.Length == 0)
        {
            throw new InvalidOperationException(
                "PEAK's native Beach segment is unavailable.");
        }
        // Index 0 is taken as the Beach; a null entry is rejected like an empty array.
        MapHandler.MapSegment beach = Handler.segments[0] ??
            throw new InvalidOperationException(
                "PEAK's native Beach segment is unavailable.");
        GameObject campfireParent = beach._segmentCampfire;
        // A missing campfire object yields an empty array, which then fails the single-campfire
        // check.
        global::Campfire[] campfires = campfireParent
            ? campfireParent.GetComponentsInChildren<global::Campfire>(true)
            : Array.Empty<global::Campfire>();
        if (campfires.Length != 1)
        {
            throw new InvalidOperationException(
                "PEAK's native Beach campfire interaction contract is invalid.");
        }
        global::Campfire campfire = campfires[0];
        // The negated comparisons also reject NaN, since every comparison with NaN is false;
        // IsFinite rejects infinity.
        if (!(campfire.moraleBoostRadius > 0f) ||
            !float.IsFinite(campfire.moraleBoostRadius) ||
            !(campfire.cookTime > 0f) ||
            !float.IsFinite(campfire.cookTime))
        {
            throw new InvalidOperationException(
                "PEAK's native Beach campfire interaction contract is invalid.");
        }
        return new NativeCampfireCheckpoint(
            campfire.moraleBoostRadius,
            campfire.cookTime);
    }
}
