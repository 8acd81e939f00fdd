/*
 * A serializable segment identifier wrapping a validated, lowercase, slash-qualified string, with
 * the built-in segments as static instances. QualifiedId.TryParse holds the validation rules, and
 * both the constructor and TryParse go through it. Equality, ordering and hashing all use ordinal
 * comparison of Value, which maps a null backing string to empty.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// A default instance holds null. Its Value is empty, IsEmpty is true, and IsValid is false.
/// </summary>
[Serializable]
public struct SegmentId : IComparable<SegmentId>, IEquatable<SegmentId>
{
    [SerializeField]
    private string? value;

    /// <summary>
    /// Throws instead of returning false, unlike TryParse, so invalid input cannot produce an
    /// instance this way.
    /// </summary>
    public SegmentId(string value)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (!QualifiedId.TryParse(value, out _))
        {
            throw new ArgumentException("A segment ID must be a canonical lowercase qualified ID.", nameof(value));
        }

        this.value = value;
    }

    public static SegmentId Beach { get; } = new("peak/segment/beach");

    public static SegmentId Tropics { get; } = new("peak/segment/tropics");

    public static SegmentId Roots { get; } = new("peak/segment/roots");

    public static SegmentId Alpine { get; } = new("peak/segment/alpine");

    public static SegmentId Mesa { get; } = new("peak/segment/mesa");

    public static SegmentId Caldera { get; } = new("peak/segment/caldera");

    public static SegmentId Gloom { get; } = new("peak/segment/gloom");

    public static SegmentId Volcano { get; } = new("peak/segment/volcano");

    public static SegmentId Citadel { get; } = new("peak/segment/citadel");

    public static SegmentId Peak { get; } = new("peak/segment/peak");

    public static SegmentId Nadir { get; } = new("peak/segment/nadir");

    public string Value => value ?? string.Empty;

    public bool IsEmpty => string.IsNullOrEmpty(value);

    public bool IsValid => QualifiedId.TryParse(value, out _);

    /// <summary>
    /// Compares against the eleven built-in identifiers above.
    /// </summary>
    internal static bool IsNative(SegmentId id)
    {
        return id == Beach ||
               id == Tropics ||
               id == Roots ||
               id == Alpine ||
               id == Mesa ||
               id == Caldera ||
               id == Gloom ||
               id == Volcano ||
               id == Citadel ||
               id == Peak ||
               id == Nadir;
    }

    public static bool TryParse(string? value, out SegmentId id)
    {
        if (!QualifiedId.TryParse(value, out QualifiedId parsed))
        {
            id = default;
            return false;
        }

        // The object initializer skips the constructor's checks, which is fine because parsed has
        // already passed them.
        id = new SegmentId { value = parsed.Value };
        return true;
    }

    public int CompareTo(SegmentId other)
    {
        return StringComparer.Ordinal.Compare(Value, other.Value);
    }

    /// <summary>
    /// A null backing value and an empty one compare equal, because both go through Value.
    /// </summary>
    public bool Equals(SegmentId other)
    {
        return string.Equals(Value, other.Value, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is SegmentId other && Equals(other);
    }

    /// <summary>
    /// Hashes the same Value that Equals compares, so equal IDs share a hash.
    /// </summary>
    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(Value);
    }

    public override string ToString()
    {
        return Value;
    }

    public static bool operator ==(SegmentId left, SegmentId right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(SegmentId left, SegmentId right)
    {
        return !left.Equals(right);
    }
}

internal readonly struct QualifiedId
{
    /// <summary>
    /// Counted in UTF-16 code units, so a surrogate pair uses two.
    /// </summary>
    private const int MaximumLength = 128;

    private QualifiedId(string Value)
    {
        this.Value = Value;
    }

    internal string Value { get; }

    internal static bool TryParse(string? Candidate, out QualifiedId Id)
    {
        Id = default;
        // The candidate must already equal its invariant lowercase form. For example,
        // "Peak/segment" fails.
        if (string.IsNullOrEmpty(Candidate) ||
            Candidate!.Length > MaximumLength ||
            !string.Equals(Candidate, Candidate.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return false;
        }

        // The first '/' may be neither the first character nor the last. For example, "peak", "/x"
        // and "a/" all fail. Empty parts, backslashes and '>' are also rejected.
        int separator = Candidate.IndexOf('/');
        if (separator <= 0 ||
            separator == Candidate.Length - 1 ||
            Candidate.IndexOf("//", StringComparison.Ordinal) >= 0 ||
            Candidate.IndexOf('\\') >= 0 ||
            Candidate.IndexOf('>') >= 0)
        {
            return false;
        }

        for (int index = 0; index < Candidate.Length; index++)
        {
            char value = Candidate[index];
            if (char.IsControl(value) || char.IsWhiteSpace(value))
            {
                return false;
            }

            // A high surrogate must be followed by a low surrogate, and the index skips past that
            // pair. A lone low surrogate is rejected.
            if (char.IsHighSurrogate(value))
            {
                if (++index >= Candidate.Length || !char.IsLowSurrogate(Candidate[index]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(value))
            {
                return false;
            }
        }

        Id = new QualifiedId(Candidate);
        return true;
    }
}
