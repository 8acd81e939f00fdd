/*
 * Decides whether curve keys describe a flat zero line: every key value is zero and each segment's
 * tangents are zero or infinite (step).
 */
namespace JALLETIX.Library;

using UnityEngine;

static class AudioCurveContract
{
    internal static bool IsConstantZero(Keyframe[] Keys)
    {
        foreach (Keyframe Key in Keys)
        {
            if (!Key.value.Equals(0f))
            {
                return false;
            }
        }
        // An empty or single-key array skips this loop, so it passes on the values check alone.
        for (int Index = 0; Index + 1 < Keys.Length; Index++)
        {
            if (!IsZeroOrStep(Keys[Index].outTangent)
                || !IsZeroOrStep(Keys[Index + 1].inTangent))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsZeroOrStep(float Value)
        => Value.Equals(0f) || float.IsInfinity(Value);
}
