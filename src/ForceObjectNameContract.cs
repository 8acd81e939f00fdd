/*
 * Validates a name against the rule text in Requirement, checking length, whitespace, control
 * characters and surrogate pairing in one pass.
 */
namespace JALLETIX.Library;

using System;

static class ForceObjectNameContract
{
    internal const string Requirement =
        @"must be 1 to 256 UTF-16 code units, contain a non-whitespace character, contain no control characters, and use only well-formed surrogate pairs";

    internal static bool IsValid(string Value)
    {
        if (Value == null || Value.Length is < 1 or > 256
            || string.IsNullOrWhiteSpace(Value))
        {
            return false;
        }
        for (int Index = 0; Index < Value.Length; Index++)
        {
            char Character = Value[Index];
            if (char.IsControl(Character))
            {
                return false;
            }
            if (char.IsHighSurrogate(Character))
            {
                if (++Index >= Value.Length || !char.IsLowSurrogate(Value[Index]))
                {
                    return false;
                }
                continue;
            }
            // A low surrogate reaching this point had no high half before it.
            if (char.IsLowSurrogate(Character))
            {
                return false;
            }
        }
        return true;
    }
}
