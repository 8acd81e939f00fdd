/*
 * Validation rules for authored values. UnityValueContract rejects non-finite vectors, rotations
 * and colors; JalletixAuthoringValueContract checks strings, particle settings, enum ranges, zone
 * volumes and weights. Numeric checks share a fixed-point scale: CanEncode requires a value times
 * ManifestQuantum to fit a signed 64-bit range, and CanEncodeExactly also requires it to survive
 * rounding to that scale. Failure methods return null when valid, otherwise a message, plus the
 * property path for zones.
 */
namespace JALLETIX.Library;

using System;
using UnityEngine;

/// <summary>
/// Each overload is true only when every component is finite, rejecting NaN and both infinities.
/// </summary>
static class UnityValueContract
{
    internal static bool Finite(Vector3 Value)
    {
        return float.IsFinite(Value.x)
            && float.IsFinite(Value.y)
            && float.IsFinite(Value.z);
    }

    internal static bool Finite(Quaternion Value)
    {
        return float.IsFinite(Value.x)
            && float.IsFinite(Value.y)
            && float.IsFinite(Value.z)
            && float.IsFinite(Value.w);
    }

    internal static bool Finite(Color Value)
    {
        return float.IsFinite(Value.r)
            && float.IsFinite(Value.g)
            && float.IsFinite(Value.b)
            && float.IsFinite(Value.a);
    }
}

static class JalletixAuthoringValueContract
{
    internal const double ManifestQuantum = 10000.0d;

    internal static bool IsHook(string Value)
        => HookFailure(Value) == null;

    /// <summary>
    /// Returns null when valid, otherwise the message for the first broken rule; IsHook is the null
    /// test on this result.
    /// </summary>
    internal static string? HookFailure(string Value)
    {
        if (Value == null || Value.Length is < 1 or > 128)
        {
            return "The hook must contain 1 to 128 characters (UTF-16).";
        }
        for (int Index = 0; Index < Value.Length; Index++)
        {
            char Character = Value[Index];
            if (char.IsWhiteSpace(Character) || char.IsControl(Character)
                || Character is '>' or '\\')
            {
                return "The hook cannot contain whitespace, control characters, '\\', or '>'.";
            }
            if (char.IsHighSurrogate(Character))
            {
                if (++Index >= Value.Length || !char.IsLowSurrogate(Value[Index]))
                {
                    return "The hook contains an invalid Unicode sequence.";
                }
                continue;
            }
            if (char.IsLowSurrogate(Character))
            {
                return "The hook contains an invalid Unicode sequence.";
            }
        }
        return null;
    }

    /// <summary>
    /// The object cast bypasses Unity's overloaded null check, so this is true only for a real
    /// reference that fails the alive test; an unassigned field returns false.
    /// </summary>
    internal static bool DestroyedReference(UnityEngine.Object Value)
        => (object)Value != null && Value.GetInstanceID() != 0 && !Value;

    /// <summary>
    /// Reports the first callback setting found: stop action, then collision messages, then any
    /// trigger overlap action set to Callback.
    /// </summary>
    internal static string? ParticleCallbackFailure(ParticleSystem Particle)
    {
        if (Particle.main.stopAction != ParticleSystemStopAction.None)
        {
            return "The particle system uses a Stop callback.";
        }
        var Collision = Particle.collision;
        if (Collision.enabled && Collision.sendCollisionMessages)
        {
            return "The particle system sends collision callbacks.";
        }
        var Trigger = Particle.trigger;
        if (Trigger.enabled
            && (
                Trigger.inside == ParticleSystemOverlapAction.Callback
                || Trigger.outside == ParticleSystemOverlapAction.Callback
                || Trigger.enter == ParticleSystemOverlapAction.Callback
                || Trigger.exit == ParticleSystemOverlapAction.Callback))
        {
            return "The particle system uses trigger callbacks.";
        }
        return null;
    }

    internal static string? TransitionFailure(float Seconds)
    {
        // Negative zero passes because -0f >= 0f holds.
        if (!CanEncode(Seconds) || !(Seconds >= 0f))
        {
            return "Cover Delay must be zero or more seconds within the supported range.";
        }
        return null;
    }

    internal static string? ParticleTransitionFailure(
        ParticleSystem Particle)
    {
        // The system must loop, skip prewarm, have no stop action, emit with zero bursts, and use
        // encodable non-negative rates.
        if (!Particle.main.loop
            || Particle.main.prewarm
            || Particle.main.stopAction != ParticleSystemStopAction.None
            || !Particle.emission.enabled
            || Particle.emission.burstCount != 0
            || !CanEncode(Particle.emission.rateOverTimeMultiplier)
            || !(Particle.emission.rateOverTimeMultiplier >= 0f)
            || !CanEncode(Particle.emission.rateOverDistanceMultiplier)
            || !(Particle.emission.rateOverDistanceMultiplier >= 0f))
        {
            return "Cover Delay requires continuous looping particles without prewarm, bursts, or Stop callbacks.";
        }
        return null;
    }

    /// <summary>
    /// Compares the raw byte, so behavior values 1 to 10 pass and 0 fails, while the other three
    /// enums accept 0 up to their limit.
    /// </summary>
    internal static bool IsDefined(
        JalletixBiomeBehavior Value)
        => (byte)Value is >= 1 and <= 10;

    internal static bool IsDefined(
        JalletixEffectZoneEnvironmentFog Value)
        => (byte)Value is <= 1;

    internal static bool IsDefined(
        JalletixLuggageContentsMode Value)
        => (byte)Value is <= 2;

    internal static bool IsDefined(
        JalletixLuggageRepeatMode Value)
        => (byte)Value is <= 1;

    /// <summary>
    /// For example "tree_01" passes, while "a/b", "a b" or a 65-unit string fails.
    /// </summary>
    internal static bool IsLocalId(string Value)
    {
        if (Value == null || Value.Length is < 1 or > 64)
        {
            return false;
        }
        for (int Index = 0; Index < Value.Length; Index++)
        {
            char Character = Value[Index];
            if (Character is '/' or '>' or '\\' || char.IsControl(Character)
                || char.IsWhiteSpace(Character))
            {
                return false;
            }
            if (char.IsHighSurrogate(Character))
            {
                if (++Index >= Value.Length || !char.IsLowSurrogate(Value[Index]))
                {
                    return false;
                }
                continue;
            }
            if (char.IsLowSurrogate(Character))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsDisplayText(string Value)
    {
        if (Value == null || Value.Length is < 1 or > 128)
        {
            return false;
        }
        // Any non-whitespace unit sets Visible, so a string of only spaces returns false.
        bool Visible = false;
        for (int Index = 0; Index < Value.Length; Index++)
        {
            char Character = Value[Index];
            if (char.IsControl(Character))
            {
                return false;
            }
            if (!char.IsWhiteSpace(Character))
            {
                Visible = true;
            }
            if (char.IsHighSurrogate(Character))
            {
                if (++Index >= Value.Length || !char.IsLowSurrogate(Value[Index]))
                {
                    return false;
                }
                continue;
            }
            if (char.IsLowSurrogate(Character))
            {
                return false;
            }
        }
        return Visible;
    }

    internal static bool CanEncode(float Value)
    {
        // The float widens to double first, so scaling never overflows; 1e15 scales to 1e19,
        // beyond 2^63, and fails, while 1e14 gives 1e18 and passes.
        double Scaled = Value * ManifestQuantum;
        return !double.IsNaN(Scaled)
            && !double.IsInfinity(Scaled)
            && Scaled > -9223372036854775808d
            && Scaled < 9223372036854775808d;
    }

    internal static bool CanEncode(Vector3 Value)
    {
        return CanEncode(Value.x) && CanEncode(Value.y) && CanEncode(Value.z);
    }

    /// <summary>
    /// Round-trips through four decimals, midpoint away from zero, and compares as float: 0.1f
    /// rounds to 1000 and back to 0.1f, passing, while 0.00005f scales to about 0.5, rounds to 1,
    /// returns 0.0001 and fails.
    /// </summary>
    internal static bool CanEncodeExactly(float Value)
    {
        if (!CanEncode(Value))
        {
            return false;
        }
        return ((float)(
            Math.Round(
                Value * ManifestQuantum,
                MidpointRounding.AwayFromZero) / ManifestQuantum))
                    .Equals(Value);
    }

    internal static (string Property, string Message)?
        ZoneVolumeFailure(JalletixZoneVolume Volume)
        => ZoneVolumeFailure(
            Volume.Shape,
            Volume.Center,
            Volume.Size,
            Volume.Radius);

    internal static (string Property, string Message)?
        ZoneVolumeFailure(
            JalletixZoneShape Shape,
            Vector3 Center,
            Vector3 Size,
            float Radius)
    {
        // All seven scalars are checked in fixed order before the shape, so a sphere with NaN
        // size.x fails on size.x.
        if (!CanEncode(Center.x))
        {
            return InvalidScalar("center.x", Center.x);
        }
        if (!CanEncode(Center.y))
        {
            return InvalidScalar("center.y", Center.y);
        }
        if (!CanEncode(Center.z))
        {
            return InvalidScalar("center.z", Center.z);
        }
        if (!CanEncode(Size.x))
        {
            return InvalidScalar("size.x", Size.x);
        }
        if (!CanEncode(Size.y))
        {
            return InvalidScalar("size.y", Size.y);
        }
        if (!CanEncode(Size.z))
        {
            return InvalidScalar("size.z", Size.z);
        }
        if (!CanEncode(Radius))
        {
            return InvalidScalar("radius", Radius);
        }
        switch (Shape)
        {
        case JalletixZoneShape.Box:
            // NaN already failed above, so <= 0f catches every remaining bad component.
            if (Size.x <= 0f)
            {
                return NonpositiveScalar("size.x", Size.x);
            }
            if (Size.y <= 0f)
            {
                return NonpositiveScalar("size.y", Size.y);
            }
            if (Size.z <= 0f)
            {
                return NonpositiveScalar("size.z", Size.z);
            }
            return null;
        case JalletixZoneShape.Sphere:
            // A sphere's size and a box's radius only need to be encodable.
            if (!(Radius > 0f))
            {
                return NonpositiveScalar("radius", Radius);
            }
            return null;
        // Any other value, e.g. a cast 7, is reported with its byte number.
        default:
            return (
                "volume.shape",
                $"Volume Shape is unsupported: {(byte)Shape}.");
        }
    }

    /// <summary>
    /// Invariant culture and R formatting show the float exactly and the same everywhere, e.g.
    /// 1E+30.
    /// </summary>
    static (string, string) InvalidScalar(
        string Property,
        float Value)
        => (
            $"volume.{Property}",
            FormattableString.Invariant(
                $"Volume {Property} must be finite and within the synchronized range; received {Value:R}."));

    static (string, string) NonpositiveScalar(
        string Property,
        float Value)
        => (
            $"volume.{Property}",
            FormattableString.Invariant(
                $"Volume {Property} must be greater than zero; received {Value:R}."));

    /// <summary>
    /// Weights lie in 0 to 100 inclusive and must survive the four-decimal round trip: 12.5 passes,
    /// while 12.34567 becomes 12.3457 and fails.
    /// </summary>
    internal static bool IsVariationWeight(float Value)
    {
        return Value >= 0f
            && Value <= 100f
            && CanEncodeExactly(Value);
    }

    // Compact unambiguous lowercase 128-bit entry key.
    internal static bool IsVariationEntryId(string Value)
    {
        // Exactly 32 characters, each 0-9 or a-f; uppercase hex or a 36-character hyphenated form
        // returns false.
        if (Value == null || Value.Length != 32)
        {
            return false;
        }
        foreach (char Character in Value)
        {
            if (Character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    // Native Progression, native profile contents, and a fixed custom list
    // are disjoint.
    internal static bool ValidLuggageContents(
        JalletixLuggageContentsMode Mode,
        int CustomItemCount,
        string NativeContentsId)
        => Mode switch
        {
            JalletixLuggageContentsMode.NativeProgression =>
                CustomItemCount == 0 && NativeContentsId.Length == 0,
            JalletixLuggageContentsMode.NativeLuggage =>
                CustomItemCount == 0 && NativeContentsId.Length != 0,
            JalletixLuggageContentsMode.CustomItems =>
                CustomItemCount != 0 && NativeContentsId.Length == 0,
            _ => false
        };
}
