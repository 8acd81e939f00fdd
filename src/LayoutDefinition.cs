/*
 * Immutable named layout. The constructor requires a valid, non-default ID, a trimmed display
 * name, a whitespace-free revision and a non-empty list of valid segment tokens, and stores a
 * read-only copy of that list.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    public sealed class LayoutDefinition
    {
        public LayoutDefinition(
            LayoutId id,
            string displayName,
            string contentRevision,
            IReadOnlyList<string> segmentTokens)
        {
            // IsValid rejects an uninitialized LayoutId, whose value is null, and IsDefault
            // rejects the reserved "default" ID.
            if (!id.IsValid || id.IsDefault)
            {
                throw new ArgumentException(
                    "A named layout requires a non-default valid layout ID.",
                    nameof(id));
            }

            Id = id;
            DisplayName = LayoutContract.DisplayName(displayName, nameof(displayName));
            ContentRevision = LayoutContract.Revision(
                contentRevision,
                nameof(contentRevision));
            SegmentTokens = LayoutContract.Tokens(segmentTokens, nameof(segmentTokens));
        }

        public LayoutId Id { get; }
        public string DisplayName { get; }
        public string ContentRevision { get; }
        public IReadOnlyList<string> SegmentTokens { get; }
    }
}
