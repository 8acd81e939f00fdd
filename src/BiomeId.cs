/*
 * Wraps a biome identity string in a value type that accepts only strings QualifiedId.TryParse
 * accepts and that contain no second '/'. Equality and hashing are ordinal. NativeBiomeIds defines
 * fixed native IDs through the same validating constructor.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    // Globally unique Core-biome identity. It is lowercase canonical
    // `<author>/<biome>` (the global catalogue) or `peak/<token>` (a native
    // PEAK biome).
    [Serializable]
    public struct BiomeId : IEquatable<BiomeId>
    {
        /// <summary>
        /// Null in a default instance; Value maps that to an empty string, so equality and hashing
        /// never see null.
        /// </summary>
        [SerializeField] string value;

        public BiomeId(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            if (!IsCanonical(value))
                throw new ArgumentException(
                    "A biome ID must be a canonical lowercase qualified ID.", "value");
            this.value = value;
        }

        /// <summary>The qualified wire ID; empty for a default instance.</summary>
        public string Value => value ?? string.Empty;
        public bool IsEmpty => string.IsNullOrEmpty(value);
        public bool IsValid => IsCanonical(value);

        /// <summary>
        /// Unlike the constructor, this returns false instead of throwing, and on failure id is the
        /// default (empty) instance.
        /// </summary>
        public static bool TryParse(string value, out BiomeId id)
        {
            if (!IsCanonical(value))
            {
                id = default;
                return false;
            }
            id = new BiomeId { value = value };
            return true;
        }

        /// <summary>
        /// Ordinal and case-sensitive, so any two default instances are equal to each other.
        /// </summary>
        public bool Equals(BiomeId other)
            => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object obj)
            => obj is BiomeId id && Equals(id);
        public override int GetHashCode()
            => StringComparer.Ordinal.GetHashCode(Value);
        public override string ToString() => Value;
        public static bool operator ==(BiomeId left, BiomeId right) => left.Equals(right);
        public static bool operator !=(BiomeId left, BiomeId right) => !left.Equals(right);

        /// <summary>
        /// Example: 'a/b/c' fails even when QualifiedId accepts it, because the search starting
        /// after the first '/' finds another one.
        /// </summary>
        static bool IsCanonical(string Candidate)
        {
            if (!QualifiedId.TryParse(Candidate, out _))
                return false;
            int Separator = Candidate.IndexOf('/');
            return Candidate.IndexOf('/', Separator + 1) < 0;
        }
    }

    // Native-biome IDs, defined once for the vanilla pipeline and the native-
    // biome hooks.
    internal static class NativeBiomeIds
    {
        /// <summary>
        /// Built through the validating constructor, so a malformed literal here would throw during
        /// this class's static initialisation.
        /// </summary>
        internal static BiomeId Peak { get; } = new BiomeId("peak/peak");
        internal static BiomeId Caldera { get; } = new BiomeId("peak/caldera");
        internal static BiomeId Gloom { get; } = new BiomeId("peak/gloom");
    }
}
