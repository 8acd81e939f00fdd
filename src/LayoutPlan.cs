/*
 * Enforces where the structural Peak attachment may sit in a segment list, and whether a Nadir
 * needs a Peak bridge. AttachTerminalPeak mutates the list, inserting at most one Peak at the end
 * or just before a terminal Nadir, then runs Validate. Validate walks the list, checking the Peak
 * count and position, the ordinary-segment limit and each adjacent transition.
 * ResolveNadirScoutsHonor maps logical positions to honor requirements and demands a bridge
 * wherever one is needed, using the coverage rule in RequiresScoutsHonor.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    internal static class LayoutPlan
    {
        internal static void AttachTerminalPeak(
            List<LayoutSegmentSource> Segments,
            PeakAttachmentSource PeakPrototype,
            bool ForceAttachment,
            bool GemlessNadir,
            bool ValidNadir,
            string Description)
        {
            if (Segments == null)
            {
                throw new ArgumentNullException(nameof(Segments));
            }

            if (PeakPrototype == null)
            {
                throw new ArgumentNullException(nameof(PeakPrototype));
            }

            if (Description == null)
            {
                throw new ArgumentNullException(nameof(Description));
            }

            // An empty list is left untouched and not validated; Validate would reject it for
            // having no ordinary segments.
            if (Segments.Count == 0)
            {
                return;
            }

            LayoutSegmentSource last = Segments[Segments.Count - 1];
            // A list that already ends in Peak is an error, not a no-op.
            if (last is PeakAttachmentSource)
            {
                throw new InvalidOperationException(
                    Description + " already ends with a structural attachment.");
            }

            if (last is NadirLayoutSegmentSource)
            {
                // Nadir intentionally ends the run. Peak may appear before it,
                // but never after it, and there is no ordinary continuation to
                // preserve by adding a new structural segment here.
                LayoutSegmentSource? ordinary = Segments.Count >= 2
                    ? Segments[Segments.Count - 2]
                    : null;
                // A native ordinary segment before the Nadir supplies its own Peak; otherwise the
                // prototype is used.
                PeakAttachmentSource? owned =
                    (ordinary as NativeOrdinarySegmentSource)?.ContextualPeak;
                PeakAttachmentSource attachment = owned ?? PeakPrototype;
                // With no segment before the Nadir, or one that cannot take this Peak, a forced
                // attachment is an error. Otherwise the list is validated unchanged.
                if (ordinary == null || !CanAttachPeak(ordinary, attachment))
                {
                    if (ForceAttachment)
                    {
                        throw new InvalidOperationException(
                            Description + " cannot attach Peak before terminal Nadir.");
                    }

                    Validate(Segments, Description);
                    return;
                }

                // Without a segment-owned Peak, the prototype is inserted only when forced or when
                // the Nadir requires honor. For example, ValidNadir false makes honor required
                // whatever the coverage. A segment-owned Peak is always inserted here.
                if (owned == null &&
                    !RequiresScoutsHonor(
                        Segments,
                        Segments.Count - 1,
                        GemlessNadir,
                        ValidNadir) &&
                    !ForceAttachment)
                {
                    Validate(Segments, Description);
                    return;
                }

                // Inserting at Count - 1 puts Peak between the ordinary segment and the Nadir, the
                // only non-final place IsValidPeakPosition allows.
                Segments.Insert(Segments.Count - 1, attachment);
                Validate(Segments, Description);
                return;
            }

            // For a non-Nadir ending, a segment-owned Peak is appended, and a forced attachment
            // falls back to the prototype.
            PeakAttachmentSource? ownedPeak =
                (last as NativeOrdinarySegmentSource)?.ContextualPeak;
            if (ownedPeak == null && ForceAttachment)
            {
                ownedPeak = PeakPrototype;
            }

            if (ownedPeak != null)
            {
                // The check can fail when the last segment is not ordinary, or when it owns a
                // different Peak than the one chosen.
                if (!CanAttachPeak(last, ownedPeak))
                {
                    throw new InvalidOperationException(
                        Description + " cannot attach Peak after terminal segment '" +
                        last.Id + "'.");
                }

                Segments.Add(ownedPeak);
            }

            Validate(Segments, Description);
        }

        internal static bool[] ResolveNadirScoutsHonor(
            IReadOnlyList<LayoutSegmentSource> Segments,
            bool GemlessNadir,
            bool ValidNadir,
            string Description)
        {
            if (Segments == null)
            {
                throw new ArgumentNullException(nameof(Segments));
            }

            if (Description == null)
            {
                throw new ArgumentNullException(nameof(Description));
            }

            // Sizes the result by non-Peak entries only. Positions skip Peaks, so [A, Peak, Nadir]
            // yields two flags with the Nadir at position 1.
            int ordinary = 0;
            foreach (LayoutSegmentSource source in Segments)
            {
                if (source is not PeakAttachmentSource)
                {
                    ordinary += 1;
                }
            }

            bool[] resolved = new bool[ordinary];
            int position = 0;
            for (int index = 0; index < Segments.Count; index += 1)
            {
                if (Segments[index] is PeakAttachmentSource)
                {
                    continue;
                }

                if (Segments[index] is NadirLayoutSegmentSource &&
                    RequiresScoutsHonor(
                        Segments,
                        index,
                        GemlessNadir,
                        ValidNadir))
                {
                    // An honor-required Nadir needs its bridge immediately before it; otherwise
                    // the whole plan is rejected.
                    if (!HasImmediatePeakBridge(Segments, index))
                    {
                        // The message reports position + 1, so it counts logical positions from 1.
                        throw new InvalidOperationException(
                            $"{Description} places an honor-required Nadir at logical position {position + 1} without an immediate usable Peak bridge checkpoint.");
                    }

                    resolved[position] = true;
                }

                position += 1;
            }

            return resolved;
        }

        /// <summary>
        /// Owner must be ordinary and Peak must be a PeakAttachmentSource. A native owner that has
        /// its own ContextualPeak accepts only that same instance by reference, while any other
        /// ordinary owner accepts any Peak.
        /// </summary>
        internal static bool CanAttachPeak(
            LayoutSegmentSource Owner,
            LayoutSegmentSource Peak)
        {
            return Owner is OrdinaryLayoutSegmentSource &&
                Peak is PeakAttachmentSource peak &&
                (Owner is not NativeOrdinarySegmentSource native ||
                    native.ContextualPeak is not PeakAttachmentSource owned ||
                    ReferenceEquals(owned, peak));
        }

        /// <summary>
        /// Peak may be last, or second to last when a Nadir ends the list, and never at index 0.
        /// With four entries, index 3 is allowed, and index 2 only if index 3 is a Nadir.
        /// </summary>
        internal static bool IsValidPeakPosition(
            IReadOnlyList<LayoutSegmentSource> Segments,
            int Index)
        {
            return Index > 0 &&
                (Index == Segments.Count - 1 ||
                    (Index == Segments.Count - 2 &&
                        Segments[Segments.Count - 1] is NadirLayoutSegmentSource));
        }

        internal static void Validate(
            IReadOnlyList<LayoutSegmentSource> Segments,
            string Description)
        {
            if (Segments == null)
            {
                throw new ArgumentNullException(nameof(Segments));
            }

            if (Description == null)
            {
                throw new ArgumentNullException(nameof(Description));
            }

            int ordinary = 0;
            int peakIndex = -1;
            for (int index = 0; index < Segments.Count; index += 1)
            {
                LayoutSegmentSource segment = Segments[index];
                // Peak entries skip the ordinary count and LayoutTransition. Reading index - 1 is
                // safe because IsValidPeakPosition, evaluated first, requires Index > 0.
                if (segment is PeakAttachmentSource)
                {
                    if (peakIndex >= 0)
                    {
                        throw new InvalidOperationException(
                            $"{Description} places Peak more than once, at indexes {peakIndex} and {index}.");
                    }

                    peakIndex = index;
                    if (!IsValidPeakPosition(Segments, index) ||
                        !CanAttachPeak(Segments[index - 1], segment))
                    {
                        throw new InvalidOperationException(
                            $"{Description} places Peak at index {index}; Peak must follow an eligible ordinary segment.");
                    }

                    continue;
                }

                ordinary += 1;
                if (ordinary > NavigationRoles.MaximumOrdinarySegments)
                {
                    throw new InvalidOperationException(
                        $"{Description} contains more than {NavigationRoles.MaximumOrdinarySegments} ordinary segments.");
                }

                // The first segment has no predecessor to transition from.
                if (index == 0)
                {
                    continue;
                }

                try
                {
                    // Resolved against the entry just before it, so a Nadir following a Peak is
                    // checked against that Peak, while the ordinary-to-Peak pair is covered by
                    // CanAttachPeak instead.
                    LayoutTransition.Resolve(Segments[index - 1], segment);
                }
                catch (InvalidOperationException exception)
                {
                    // Wraps the failure with the indexes and keeps the inner message and
                    // exception.
                    throw new InvalidOperationException(
                        $"{Description} has an incompatible transition at indexes {index - 1} and {index}. {exception.Message}",
                        exception);
                }
            }

            if (ordinary == 0)
            {
                throw new InvalidOperationException(
                    Description + " contains no ordinary segments.");
            }
        }

        /// <summary>
        /// A bridge exists when an explicit Peak sits just before the Nadir and attaches to the
        /// segment before it, or when the segment just before the Nadir is native and its
        /// ContextualPeak has a BridgeRoot.
        /// </summary>
        private static bool HasImmediatePeakBridge(
            IReadOnlyList<LayoutSegmentSource> Segments,
            int NadirIndex)
        {
            if (NadirIndex <= 0)
            {
                return false;
            }

            LayoutSegmentSource owner = Segments[NadirIndex - 1];
            if (owner is PeakAttachmentSource)
            {
                return NadirIndex >= 2 && CanAttachPeak(Segments[NadirIndex - 2], owner);
            }

            return owner is NativeOrdinarySegmentSource native &&
                native.ContextualPeak is { BridgeRoot: { } };
        }

        /// <summary>
        /// Returns false for a Gemless run, an out-of-range index or a non-Nadir entry. Otherwise
        /// honor is required when the Nadir is not valid or the four coverage bits are all set.
        /// </summary>
        private static bool RequiresScoutsHonor(
            IReadOnlyList<LayoutSegmentSource> Segments,
            int NadirIndex,
            bool GemlessNadir,
            bool ValidNadir)
        {
            // Only a genuine native Gemless has no amulet gate. Every other
            // terminal is independently challenged by ordinary amulet locators.
            if (GemlessNadir ||
                NadirIndex <= 0 ||
                NadirIndex >= Segments.Count ||
                Segments[NadirIndex] is not NadirLayoutSegmentSource)
            {
                return false;
            }

            // ORs the coverage bits of every entry before the Nadir, Peak entries included. For
            // example, 0b0011 and 0b1100 combine to 0b1111, which requires honor.
            int coverage = 0;
            for (int index = 0; index < NadirIndex; index += 1)
            {
                coverage |= Segments[index].AmuletOpportunityCoverage;
            }

            return !ValidNadir || coverage == 0b1111;
        }
    }
}
