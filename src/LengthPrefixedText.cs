/*
 * Writes a string as its decimal length, a colon and the raw text, so "abc" becomes "3:abc", and
 * reads such fields back in sequence from an offset.
 */
using System;
using System.Globalization;
using System.Text;

namespace JALLETIX.Library;

internal static class LengthPrefixedText
{
    internal static void Append(StringBuilder Result, string Value)
    {
        Result.Append(Value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(Value);
    }

    internal static bool TryRead(string Data, ref int Offset, out string Value, int MaximumLength
        = int.MaxValue)
    {
        Value = string.Empty;
        int separator = Data.IndexOf(':', Offset);
        // Fails on a missing colon, an empty length, a sign or whitespace in the length
        // (NumberStyles.None), a length above MaximumLength, or text running past the end; on
        // failure Offset is untouched and Value is empty.
        if (separator <= Offset || !int.TryParse(Data.AsSpan(Offset, separator - Offset), NumberStyles.None,
            CultureInfo.InvariantCulture, out int length) || length < 0 || length > MaximumLength ||
            length > Data.Length - separator - 1) { return false; }
        // Example: "3:abc5:hello" from offset 0 finds the colon at 1, reads "abc" and leaves
        // Offset at 5, ready for the next field.
        Offset = separator + 1;
        Value = Data.Substring(Offset, length);
        Offset += length;
        return true;
    }
}
