using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JALLETIX.Library;

/// <summary>
/// The captured settings of one variation group for a run: each entry's weight, and the entry
/// sequence when the group is fixed to an entry or follows a pattern. With a sequence, the nth
/// occurrence of the biome gives weight 1 to the nth entry of the sequence (repeating) and 0 to the
/// others; without one, the entries keep their weights.
/// </summary>
internal sealed class VariationGroupValues
{
    private readonly string[] EntryIds;
    private readonly float[] Weights;
    private readonly string[] Sequence;

    internal VariationGroupValues(string Id, string[] EntryIds, float[] Weights, string[] Sequence)
    {
        this.Id = Id;
        this.EntryIds = EntryIds;
        this.Weights = Weights;
        this.Sequence = Sequence;
    }

    internal string Id { get; }

    internal float EffectiveWeight(string EntryId, int OccurrenceIndex)
    {
        int Index = Array.IndexOf(EntryIds, EntryId);
        if (Index < 0)
            throw new InvalidOperationException($"Variation group '{Id}' has no captured entry '{EntryId}'.");
        if (Sequence.Length == 0) return Weights[Index];
        if (OccurrenceIndex < 0) throw new ArgumentOutOfRangeException(nameof(OccurrenceIndex));
        return string.Equals(Sequence[OccurrenceIndex % Sequence.Length], EntryId, StringComparison.Ordinal) ? 1f : 0f;
    }

    /// <summary>
    /// Per group: its id, the entry count, each entry's id and weight, then the sequence length
    /// and its entry ids, all as length-prefixed text after the group count.
    /// </summary>
    internal static void Write(StringBuilder Result, IReadOnlyList<VariationGroupValues> Groups)
    {
        LengthPrefixedText.Append(Result, Groups.Count.ToString(CultureInfo.InvariantCulture));
        foreach (VariationGroupValues Group in Groups)
        {
            LengthPrefixedText.Append(Result, Group.Id);
            LengthPrefixedText.Append(Result, Group.EntryIds.Length.ToString(CultureInfo.InvariantCulture));
            for (int Index = 0; Index < Group.EntryIds.Length; Index++)
            {
                LengthPrefixedText.Append(Result, Group.EntryIds[Index]);
                LengthPrefixedText.Append(Result, Group.Weights[Index].ToString("R", CultureInfo.InvariantCulture));
            }
            LengthPrefixedText.Append(Result, Group.Sequence.Length.ToString(CultureInfo.InvariantCulture));
            foreach (string Entry in Group.Sequence) LengthPrefixedText.Append(Result, Entry);
        }
    }

    /// <summary>
    /// Reads what Write produced for exactly the expected groups and entries, in their order.
    /// Weights must be finite and not negative, and sequence entries must be entries of the group.
    /// </summary>
    internal static bool TryRead(string Data, ref int Offset, IReadOnlyList<VariationGroupConfig> Expected,
        out VariationGroupValues[] Groups)
    {
        Groups = Array.Empty<VariationGroupValues>();
        int Read = Offset;
        if (!TryReadCount(Data, ref Read, out int Count) || Count != Expected.Count) return false;
        var Values = new VariationGroupValues[Count];
        for (int GroupIndex = 0; GroupIndex < Count; GroupIndex++)
        {
            VariationGroupConfig Config = Expected[GroupIndex];
            if (!LengthPrefixedText.TryRead(Data, ref Read, out string Id) ||
                !string.Equals(Id, Config.Id, StringComparison.Ordinal) ||
                !TryReadCount(Data, ref Read, out int EntryCount) || EntryCount != Config.EntryCount) return false;
            var EntryIds = new string[EntryCount];
            var Weights = new float[EntryCount];
            for (int Index = 0; Index < EntryCount; Index++)
            {
                if (!LengthPrefixedText.TryRead(Data, ref Read, out EntryIds[Index]) ||
                    !string.Equals(EntryIds[Index], Config.EntryId(Index), StringComparison.Ordinal) ||
                    !LengthPrefixedText.TryRead(Data, ref Read, out string WeightText) ||
                    !float.TryParse(WeightText, NumberStyles.Float, CultureInfo.InvariantCulture, out Weights[Index]) ||
                    !float.IsFinite(Weights[Index]) || Weights[Index] < 0f) return false;
            }
            if (!TryReadCount(Data, ref Read, out int SequenceCount) || SequenceCount > Data.Length) return false;
            var Sequence = new string[SequenceCount];
            for (int Index = 0; Index < SequenceCount; Index++)
                if (!LengthPrefixedText.TryRead(Data, ref Read, out Sequence[Index]) ||
                    Array.IndexOf(EntryIds, Sequence[Index]) < 0) return false;
            Values[GroupIndex] = new VariationGroupValues(Id, EntryIds, Weights, Sequence);
        }
        Offset = Read;
        Groups = Values;
        return true;
    }

    private static bool TryReadCount(string Data, ref int Offset, out int Count)
    {
        Count = 0;
        return LengthPrefixedText.TryRead(Data, ref Offset, out string Text) &&
            int.TryParse(Text, NumberStyles.None, CultureInfo.InvariantCulture, out Count);
    }
}
