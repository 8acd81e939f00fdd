/*
 * Value type holding either "default" or a canonical qualified ID, compared ordinally. The public
 * constructor and TryParse validate their input. default(LayoutId) holds null, reads as an empty
 * Value, and reports IsEmpty true and IsValid false. Equality, hashing and ordering all use Value,
 * so they agree with each other.
 */
using System;

namespace JALLETIX.Library
{
    [Serializable]
    public readonly struct LayoutId :
        IEquatable<LayoutId>,
        IComparable<LayoutId>
    {
        private const string DefaultValue = "default";


        /// <summary>
        /// Null only in an uninitialized instance; Value turns it into an empty string.
        /// </summary>
        private readonly string? value;

        public LayoutId(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (!IsCanonical(value))
            {
                throw new ArgumentException(
                    "A layout ID must be 'default' or a canonical lowercase qualified ID.",
                    nameof(value));
            }

            this.value = value;
        }

        /// <summary>
        /// Skips canonical checks because it is called only with a QualifiedId that TryParse has
        /// already produced.
        /// </summary>
        private LayoutId(QualifiedId Id)
        {
            value = Id.Value;
        }
        public string Value => value ?? string.Empty;
        public bool IsDefault => string.Equals(Value, DefaultValue, StringComparison.Ordinal);
        public bool IsEmpty => string.IsNullOrEmpty(value);
        /// <summary>
        /// Re-checks the stored value, so an uninitialized instance reports false.
        /// </summary>
        public bool IsValid => IsCanonical(value);

        public static LayoutId Default { get; } = new(DefaultValue);

        /// <summary>
        /// "default" returns the shared Default instance. Anything else must parse as a
        /// QualifiedId, and on failure id is the uninitialized LayoutId.
        /// </summary>
        public static bool TryParse(string value, out LayoutId id)
        {
            if (string.Equals(value, DefaultValue, StringComparison.Ordinal))
            {
                id = Default;
                return true;
            }

            if (!QualifiedId.TryParse(value, out QualifiedId qualified))
            {
                id = default;
                return false;
            }

            id = new LayoutId(qualified);
            return true;
        }

        public int CompareTo(LayoutId other)
        {
            return StringComparer.Ordinal.Compare(Value, other.Value);
        }

        /// <summary>
        /// Uninitialized instances compare equal to one another because both read as an empty
        /// Value.
        /// </summary>
        public bool Equals(LayoutId other)
        {
            return string.Equals(Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            return obj is LayoutId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Value);
        }

        public override string ToString()
        {
            return Value;
        }

        public static bool operator ==(LayoutId left, LayoutId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(LayoutId left, LayoutId right)
        {
            return !left.Equals(right);
        }

        private static bool IsCanonical(string? Candidate)
        {
            return string.Equals(Candidate, DefaultValue, StringComparison.Ordinal) ||
                QualifiedId.TryParse(Candidate, out _);
        }
    }
}
