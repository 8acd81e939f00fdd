using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JALLETIX.Library;

/// <summary>
/// A native biome's variation choice for one run: Random leaves the game's own choice in place;
/// otherwise the nth occurrence of the biome (counting from 0) takes choice n, and the list
/// repeats. Serialized is "Random" or the choices as length-prefixed text after their count.
/// </summary>
internal sealed class VariationSequence
{
    internal const string PatternDescription =
        "Variation choices separated by >, used while the variation reads Pattern. Each later appearance of the biome takes the next choice, and the list repeats. Leave empty to use Random.";
    private const string RandomText = "Random";
    private const string PatternText = "Pattern";
    private static readonly VariationSequence Random = new(Array.Empty<string>());
    private readonly string[] Choices;

    private VariationSequence(string[] Choices)
    {
        this.Choices = Choices;
        if (Choices.Length == 0)
        {
            Serialized = RandomText;
            return;
        }
        var Result = new StringBuilder();
        LengthPrefixedText.Append(Result, Choices.Length.ToString(CultureInfo.InvariantCulture));
        foreach (string Choice in Choices) LengthPrefixedText.Append(Result, Choice);
        Serialized = Result.ToString();
    }

    internal bool IsRandom => Choices.Length == 0;
    internal string Serialized { get; }

    /// <summary>
    /// Only for a sequence that is not random.
    /// </summary>
    internal string At(int OccurrenceIndex)
    {
        if (IsRandom) throw new InvalidOperationException("A random native variation has no fixed choice.");
        if (OccurrenceIndex < 0) throw new ArgumentOutOfRangeException(nameof(OccurrenceIndex));
        return Choices[OccurrenceIndex % Choices.Length];
    }

    /// <summary>
    /// From a biome's two settings: "Random" is random, "Pattern" follows the pattern text (random
    /// when it names nothing), and any other value is that one choice.
    /// </summary>
    internal static VariationSequence FromSettings(string Choice, string Pattern)
    {
        if (string.IsNullOrEmpty(Choice) || Choice == RandomText) return Random;
        if (Choice != PatternText) return new VariationSequence([Choice]);
        var Choices = new List<string>();
        foreach (string Piece in (Pattern ?? string.Empty).Split('>'))
        {
            string Trimmed = Piece.Trim();
            if (Trimmed.Length != 0) Choices.Add(Trimmed);
        }
        return Choices.Count == 0 ? Random : new VariationSequence(Choices.ToArray());
    }

    /// <summary>
    /// Accepts only text that Serialized would produce.
    /// </summary>
    internal static bool TryParse(string Data, out VariationSequence Sequence)
    {
        Sequence = null;
        if (Data == null) return false;
        if (Data == RandomText)
        {
            Sequence = Random;
            return true;
        }
        int Read = 0;
        if (!LengthPrefixedText.TryRead(Data, ref Read, out string CountText) ||
            !int.TryParse(CountText, NumberStyles.None, CultureInfo.InvariantCulture, out int Count) ||
            Count < 1 || Count > Data.Length) return false;
        var Choices = new string[Count];
        for (int Index = 0; Index < Count; Index++)
            if (!LengthPrefixedText.TryRead(Data, ref Read, out Choices[Index]) || Choices[Index].Length == 0)
                return false;
        if (Read != Data.Length) return false;
        var Parsed = new VariationSequence(Choices);
        if (!string.Equals(Parsed.Serialized, Data, StringComparison.Ordinal)) return false;
        Sequence = Parsed;
        return true;
    }
}
