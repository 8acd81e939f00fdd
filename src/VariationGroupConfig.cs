using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace JALLETIX.Library;

/// <summary>
/// The settings of one custom biome variation group, in the section "Variations.&lt;group id&gt;":
/// Selected (Random, Pattern or one entry's title), Pattern (entry titles separated by &gt;) and
/// one "Weight - &lt;title&gt;" per entry. Each weight's description is the entry marker that
/// ConfigDocument reads back, so a weight always stays tied to its entry id.
/// </summary>
internal sealed class VariationGroupConfig
{
    private const string RandomText = "Random";
    private const string PatternText = "Pattern";
    private const string WeightPrefix = "Weight - ";
    private const string EntryMarker = "JALLETIX variation entry: ";
    private readonly ConfigEntry<string> Selected;
    private readonly ConfigEntry<string> Pattern;
    private readonly ConfigEntry<float>[] Weights;
    private readonly string[] EntryIds;
    private readonly string[] Titles;

    /// <summary>
    /// Expected holds the file's variation settings as ConfigDocument.VariationSettings reads
    /// them. A setting missing from it, or a weight whose marker names another entry, makes the
    /// file need a save; such a weight starts from its default.
    /// </summary>
    internal VariationGroupConfig(ConfigFile File, VariationContract Group, IReadOnlyDictionary<string, string> Expected)
    {
        if (File == null) throw new ArgumentNullException(nameof(File));
        if (Group == null) throw new ArgumentNullException(nameof(Group));
        Id = Group.Id;
        string Section = "Variations." + Id;
        EntryIds = new string[Group.EntryCount];
        Titles = new string[Group.EntryCount];
        // Titles are the entry roots' names; a repeated name gets a numbered suffix so that every
        // weight key stays distinct.
        var UsedTitles = new HashSet<string>(StringComparer.Ordinal) { RandomText, PatternText };
        for (int Index = 0; Index < Titles.Length; Index++)
        {
            EntryIds[Index] = Group.EntryId(Index);
            string Title = Group.EntryTitle(Index).Trim();
            if (Title.Length == 0) Title = EntryIds[Index];
            string Candidate = Title;
            for (int Suffix = 2; !UsedTitles.Add(Candidate); Suffix++)
                Candidate = Title + " (" + Suffix.ToString(CultureInfo.InvariantCulture) + ")";
            Titles[Index] = Candidate;
        }

        var Choices = new string[Titles.Length + 2];
        Choices[0] = RandomText;
        Array.Copy(Titles, 0, Choices, 1, Titles.Length);
        Choices[^1] = PatternText;
        Selected = File.Bind(Section, "Selected", RandomText, new ConfigDescription(
            "Selects this variation's entry. Random uses the weights below; Pattern follows the pattern.",
            new AcceptableValueList<string>(Choices)));
        Pattern = File.Bind(Section, "Pattern", string.Empty,
            "Entry names separated by >, used while Selected reads Pattern. Each later appearance of the biome takes the next entry, and the list repeats.");
        RequiresSave = !Expected.ContainsKey(Section + "\nSelected") || !Expected.ContainsKey(Section + "\nPattern");

        Weights = new ConfigEntry<float>[Titles.Length];
        for (int Index = 0; Index < Weights.Length; Index++)
        {
            string Key = WeightPrefix + Titles[Index];
            Weights[Index] = File.Bind(Section, Key, Group.DefaultWeight(Index), new ConfigDescription(
                EntryMarker + EntryIds[Index], new AcceptableValueRange<float>(0f, 100f)));
            bool Stored = Expected.ContainsKey(Section + "\n" + Key);
            bool SameEntry = Expected.TryGetValue(Section + "\nEntry ID - " + Titles[Index], out string StoredId) &&
                string.Equals(StoredId, EntryIds[Index], StringComparison.Ordinal);
            if (Stored && SameEntry) continue;
            RequiresSave = true;
            // A weight stored under another entry's marker belongs to that entry. A weight kept
            // under the older "Weight.<entry id>" key is carried over.
            if (Stored) Weights[Index].Value = Group.DefaultWeight(Index);
            if (Expected.TryGetValue(Section + "\nWeight." + EntryIds[Index], out string Legacy) &&
                float.TryParse(Legacy, NumberStyles.Float, CultureInfo.InvariantCulture, out float LegacyWeight))
                Weights[Index].Value = LegacyWeight;
        }
    }

    internal string Id { get; }
    internal bool RequiresSave { get; }
    internal int EntryCount => EntryIds.Length;
    internal string EntryId(int Index) => EntryIds[Index];

    /// <summary>
    /// The current values of every group of the biome, in the configuration's group order.
    /// </summary>
    internal static VariationGroupValues[] Capture(CustomBiomeConfig Configuration)
    {
        var Groups = Configuration.Variations;
        var Values = new VariationGroupValues[Groups.Count];
        for (int Index = 0; Index < Values.Length; Index++) Values[Index] = Groups[Index].Capture();
        return Values;
    }

    private VariationGroupValues Capture()
    {
        var WeightValues = new float[Weights.Length];
        for (int Index = 0; Index < WeightValues.Length; Index++)
        {
            float Value = Weights[Index].Value;
            WeightValues[Index] = float.IsFinite(Value) && Value > 0f ? Value : 0f;
        }
        // An unknown selection or pattern entry falls back to the weights.
        var Sequence = new List<string>();
        string Choice = Selected.Value;
        if (Choice == PatternText)
        {
            foreach (string Piece in (Pattern.Value ?? string.Empty).Split('>'))
            {
                int Entry = Array.IndexOf(Titles, Piece.Trim());
                if (Entry >= 0) Sequence.Add(EntryIds[Entry]);
            }
        }
        else if (Choice != RandomText)
        {
            int Entry = Array.IndexOf(Titles, Choice);
            if (Entry >= 0) Sequence.Add(EntryIds[Entry]);
        }
        return new VariationGroupValues(Id, (string[])EntryIds.Clone(), WeightValues, Sequence.ToArray());
    }
}
