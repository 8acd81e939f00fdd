/*
 * Immutable set of edits aimed at one layout. It requires a non-default qualified ID and a
 * whitespace-free revision. The target may be any valid LayoutId, including "default", unlike
 * LayoutDefinition's own ID. The edits must form a non-empty list with no nulls, stored as a
 * read-only copy.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    public sealed class LayoutModification
    {
        public LayoutModification(
            string id,
            string contentRevision,
            LayoutId targetLayoutId,
            IReadOnlyList<LayoutEdit> edits)
        {
            Id = LayoutContract.QualifiedId(id, nameof(id));
            ContentRevision = LayoutContract.Revision(
                contentRevision,
                nameof(contentRevision));
            // Only an uninitialized target fails here; the reserved "default" layout is an
            // accepted target.
            if (!targetLayoutId.IsValid)
            {
                throw new ArgumentException(
                    "A layout modification requires a valid target layout ID.",
                    nameof(targetLayoutId));
            }

            TargetLayoutId = targetLayoutId;
            if (edits == null)
            {
                throw new ArgumentNullException(nameof(edits));
            }

            if (edits.Count == 0)
            {
                throw new ArgumentException(
                    "A layout modification must contain an edit.",
                    nameof(edits));
            }

            // The copy is checked element by element, so the first null edit throws, and later
            // changes to the caller's list do not affect Edits.
            LayoutEdit[] copied = new LayoutEdit[edits.Count];
            for (int index = 0; index < copied.Length; index++)
            {
                copied[index] = edits[index] ?? throw new ArgumentException(
                    "A layout modification cannot contain a null edit.",
                    nameof(edits));
            }

            Edits = Array.AsReadOnly(copied);
        }

        public string Id { get; }
        public string ContentRevision { get; }
        public LayoutId TargetLayoutId { get; }
        public IReadOnlyList<LayoutEdit> Edits { get; }
    }
}
