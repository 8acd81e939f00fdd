/*
 * Immutable edit to a layout's token sequence: insert tokens before or after, or remove, the given
 * occurrence of an anchor token. Instances come only from the three factories, and the shared
 * private constructor validates the anchor, requires a non-negative occurrence and, for inserts, a
 * non-empty list of valid tokens.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    public sealed class LayoutEdit
    {
        private LayoutEdit(
            LayoutEditOperation operation,
            string anchor,
            int occurrence,
            IReadOnlyList<string> segmentTokens)
        {
            Operation = operation;
            Anchor = LayoutContract.SegmentToken(anchor, nameof(anchor));
            // Only the lower bound is checked here; whether that occurrence exists is not checked
            // in this constructor.
            if (occurrence < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(occurrence));
            }

            Occurrence = occurrence;
            // Remove ignores the tokens argument and stores an empty array, so SegmentTokens is
            // never null.
            SegmentTokens = operation == LayoutEditOperation.Remove
                ? Array.Empty<string>()
                : LayoutContract.Tokens(segmentTokens, nameof(segmentTokens));
        }

        public LayoutEditOperation Operation { get; }
        public string Anchor { get; }
        public int Occurrence { get; }
        public IReadOnlyList<string> SegmentTokens { get; }

        public static LayoutEdit InsertBefore(
            string anchor,
            int occurrence,
            IReadOnlyList<string> segmentTokens)
        {
            return new LayoutEdit(
                LayoutEditOperation.InsertBefore,
                anchor,
                occurrence,
                segmentTokens);
        }

        public static LayoutEdit InsertAfter(
            string anchor,
            int occurrence,
            IReadOnlyList<string> segmentTokens)
        {
            return new LayoutEdit(
                LayoutEditOperation.InsertAfter,
                anchor,
                occurrence,
                segmentTokens);
        }

        /// <summary>
        /// Passing null is fine because the constructor skips token validation for Remove.
        /// </summary>
        public static LayoutEdit Remove(string anchor, int occurrence)
        {
            return new LayoutEdit(
                LayoutEditOperation.Remove,
                anchor,
                occurrence,
                null);
        }
    }
}
