/*
 * Validates the strings used by layout types: qualified IDs, revisions, display names and segment
 * tokens. Each check returns its input unchanged or throws an argument exception naming the
 * caller's parameter, so constructors can validate and assign in one expression. ValidateText
 * holds the shared length, trim, control, whitespace and UTF-16 rules. Segment tokens add
 * separator and reserved-name rules, and Tokens applies the token rule to every element of a
 * copied list.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    internal static class LayoutContract
    {
        private const int MaximumTextLength = 128;

        internal static string QualifiedId(string value, string parameter)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameter);
            }

            // LayoutId.TryParse accepts "default", but that reserved value is rejected here, so
            // only real qualified IDs pass.
            if (!LayoutId.TryParse(value, out LayoutId parsed) || parsed.IsDefault)
            {
                throw new ArgumentException(
                    "A stable ID must be a canonical lowercase qualified ID.",
                    parameter);
            }

            return value;
        }

        internal static string Revision(string value, string parameter)
        {
            // Revisions reject all whitespace, including inner spaces. No trim check is needed
            // because no whitespace can appear at all.
            ValidateText(value, parameter, false, false);
            return value;
        }

        internal static string DisplayName(string value, string parameter)
        {
            ValidateText(value, parameter, true, true);
            return value;
        }

        internal static string SegmentToken(string value, string parameter)
        {
            ValidateText(value, parameter, true, true);
            // '>' separates entries in encoded layout strings, so a token containing it would
            // split into several entries.
            if (value.IndexOf('>') >= 0)
            {
                throw new ArgumentException(
                    "A segment token cannot contain the layout separator '>'.",
                    parameter);
            }

            if (IsPeakToken(value))
            {
                throw new ArgumentException(
                    "Peak is a structural ending, not a layout segment token.",
                    parameter);
            }

            if (IsCalderaToken(value))
            {
                throw new ArgumentException(
                    "Caldera cannot be selected on its own. Use Volcano.",
                    parameter);
            }

            if (IsGloomToken(value))
            {
                throw new ArgumentException(
                    "Gloom cannot be selected on its own. Use Citadel.",
                    parameter);
            }

            return value;
        }

        /// <summary>
        /// Matches, ignoring case, the bare name, the segment ID's value or the native biome ID's
        /// value. The Caldera and Gloom checks below use the same three forms.
        /// </summary>
        internal static bool IsPeakToken(string value)
        {
            return value.Equals("Peak", StringComparison.OrdinalIgnoreCase) ||
                value.Equals(SegmentId.Peak.Value, StringComparison.OrdinalIgnoreCase) ||
                value.Equals(NativeBiomeIds.Peak.Value, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsCalderaToken(string value)
        {
            return value.Equals("Caldera", StringComparison.OrdinalIgnoreCase) ||
                value.Equals(SegmentId.Caldera.Value, StringComparison.OrdinalIgnoreCase) ||
                value.Equals(NativeBiomeIds.Caldera.Value, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsGloomToken(string value)
        {
            return value.Equals("Gloom", StringComparison.OrdinalIgnoreCase) ||
                value.Equals(SegmentId.Gloom.Value, StringComparison.OrdinalIgnoreCase) ||
                value.Equals(NativeBiomeIds.Gloom.Value, StringComparison.OrdinalIgnoreCase);
        }

        internal static IReadOnlyList<string> Tokens(
            IReadOnlyList<string> values,
            string parameter)
        {
            if (values == null)
            {
                throw new ArgumentNullException(parameter);
            }

            if (values.Count == 0)
            {
                throw new ArgumentException(
                    "A segment-token sequence cannot be empty.",
                    parameter);
            }

            // Validates in order, so the first bad token throws. Storing a new array wrapped
            // read-only means later changes to the caller's list do not reach the stored tokens.
            string[] copied = new string[values.Count];
            for (int index = 0; index < copied.Length; index += 1)
            {
                copied[index] = SegmentToken(values[index], parameter);
            }

            return Array.AsReadOnly(copied);
        }

        private static void ValidateText(
            string value,
            string parameter,
            bool allowWhitespace,
            bool requireTrimmed)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameter);
            }

            // Length is counted in UTF-16 code units, so a surrogate pair counts as two toward the
            // limit.
            if (value.Length == 0 || value.Length > MaximumTextLength)
            {
                throw new ArgumentException(
                    $"The value must contain 1 to {MaximumTextLength} characters.",
                    parameter);
            }

            // Comparing with Trim() catches leading or trailing whitespace in one call.
            if (requireTrimmed &&
                !string.Equals(value, value.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The value cannot have leading or trailing whitespace.",
                    parameter);
            }

            for (int index = 0; index < value.Length; index += 1)
            {
                char character = value[index];
                if (char.IsControl(character) ||
                    (!allowWhitespace && char.IsWhiteSpace(character)))
                {
                    throw new ArgumentException(
                        "The value contains an unsupported control or whitespace character.",
                        parameter);
                }

                if (char.IsHighSurrogate(character))
                {
                    index += 1;
                    if (index >= value.Length || !char.IsLowSurrogate(value[index]))
                    {
                        throw new ArgumentException(
                            "The value contains malformed UTF-16.",
                            parameter);
                    }
                }
                else if (char.IsLowSurrogate(character))
                {
                    throw new ArgumentException(
                        "The value contains malformed UTF-16.",
                        parameter);
                }
            }
        }
    }
}
