/*
 * Checks '>'-separated choice strings against a character limit and a limit on non-empty entries.
 * RequireValid applies the check to three fields and raises one shared error if any of them fails.
 */
using System;

namespace JALLETIX.Library
{
    internal static class LayoutChoiceEncoding
    {
        internal const int MaximumFieldLength = 32_767;
        internal const int MaximumCount = 255;

        internal static bool IsValid(string Value)
        {
            if (Value.Length > MaximumFieldLength)
            {
                return false;
            }

            int count = 0;
            int start = 0;
            // The loop runs to Value.Length inclusive so the final entry, which has no trailing
            // '>', is counted. Empty entries between separators are not counted; for example,
            // "a>>b>" counts 2.
            for (int index = 0; index <= Value.Length; index += 1)
            {
                if (index != Value.Length && Value[index] != '>')
                {
                    continue;
                }

                if (index > start && ++count > MaximumCount)
                {
                    return false;
                }

                start = index + 1;
            }

            return true;
        }

        internal static void RequireValid(
            string Order,
            string Repeatable,
            string Chances)
        {
            if (IsValid(Order) && IsValid(Repeatable) && IsValid(Chances))
            {
                return;
            }

            throw new InvalidOperationException(
                $"LayoutOrder, InfiniteMap: Repeatable, and InfiniteMap: Chances must each contain at most {MaximumCount} non-empty entries and {MaximumFieldLength} characters.");
        }
    }
}
