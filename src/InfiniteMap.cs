/*
 * Expands a resolved layout for the Infinite run mode by splicing a weighted, seeded chain of
 * repeatable segments into the token list. Apply parses the repeatable names and weights into
 * choices and trims the existing layout to the target size. It then picks an insertion point
 * before any final nadir token and asks CreateChain for exactly enough tokens to reach the target.
 * CreateChain first computes, back to front, which choices can still reach the end of the chain.
 * It then samples front to back through Select using a xorshift generator seeded from the choices,
 * the run seed and the scale. The same inputs therefore always give the same layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace JALLETIX.Library;

internal static class InfiniteMap
{
    /// <summary>
    /// Returns Layout unchanged when the mode is not Infinite, or when no valid choices exist and
    /// RemoveOld is off. Otherwise it returns a new Sequence built from a working copy.
    /// </summary>
    internal static BiomeMetadataLayoutSolver.Sequence Apply(
        LayoutSegmentCatalog Catalog,
        BiomeMetadataLayoutSolver.Sequence Layout,
        ResolvedRunConfiguration Configuration)
    {
        if (Catalog is null)
        {
            throw new ArgumentNullException(nameof(Catalog));
        }

        if (Layout is null)
        {
            throw new ArgumentNullException(nameof(Layout));
        }

        if (Configuration is null)
        {
            throw new ArgumentNullException(nameof(Configuration));
        }

        if (Configuration.Mode != MapLayoutMode.Infinite)
        {
            return Layout;
        }

        RunLayoutConfiguration run = Configuration.Layout;
        List<Choice> choices = CreateChoices(Catalog, run.Repeatable, run.Chances);
        if (choices.Count == 0)
        {
            Plugin.JALLETIXLog.LogWarning("InfiniteMap: Repeatable had no valid registered segments; no repeatable segments were inserted.");
            // With RemoveOld on and nothing to insert, the result would be an empty layout, so
            // this throws instead of returning one.
            if (run.RemoveOld)
            {
                throw new InvalidOperationException("InfiniteMap cannot remove the configured layout without a valid repeatable segment.");
            }

            return Layout;
        }

        // Clamps Scale into [1, MaximumOrdinarySegments]. For example, a Scale of 0 becomes 1, and
        // a Scale above the maximum becomes the maximum.
        int target = Math.Max(1, Math.Min(run.Scale, NavigationRoles.MaximumOrdinarySegments));
        // RemoveOld starts from an empty list. Otherwise the existing tokens are copied, so the
        // caller's Layout.Tokens list is not modified.
        List<BiomeMetadataLayoutSolver.Token> working = run.RemoveOld
            ? new List<BiomeMetadataLayoutSolver.Token>(target)
            : [.. Layout.Tokens];
        // Trimming first guarantees working.Count <= target, so length below is never negative.
        Trim(working, target);
        int splice = InsertionIndex(working, run.BeginIndex);
        // For example, target 8 with 5 kept tokens means 3 generated tokens. A layout already at
        // the target gets nothing inserted.
        int length = target - working.Count;
        if (length > 0)
        {
            // The tokens on both sides of the splice are passed so the chain can connect to what
            // comes before and after it. Null marks a missing neighbour at either end.
            List<BiomeMetadataLayoutSolver.Token> generated = CreateChain(
                choices,
                length,
                splice > 0 ? working[splice - 1] : null,
                splice < working.Count ? working[splice] : null,
                new FastRandom(CreateSeed(choices, run.Seed, run.Scale)));
            working.InsertRange(splice, generated);
        }

        return new BiomeMetadataLayoutSolver.Sequence(working, Layout.Description + " after InfiniteMap expansion");
    }

    /// <summary>
    /// viable[p, c] is true when choice c placed at position p can be extended by compatible
    /// choices to the last position and, if a successor exists, connect to it. Filling it backward
    /// lets the forward pass never reach a dead end.
    /// </summary>
    private static List<BiomeMetadataLayoutSolver.Token> CreateChain(
        List<Choice> choices,
        int length,
        BiomeMetadataLayoutSolver.Token? predecessor,
        BiomeMetadataLayoutSolver.Token? successor,
        FastRandom random)
    {
        int count = choices.Count;
        bool[,] compatible = new bool[count, count];
        bool[,] viable = new bool[length, count];
        for (int source = 0; source < count; source++)
        {
            // The last position only needs a valid transition into the successor, or nothing when
            // the chain ends the layout.
            viable[length - 1, source] = successor is null || choices[source].Token.CanTransitionTo(successor);
            for (int destination = 0; destination < count; destination++)
            {
                compatible[source, destination] = choices[source].Token.CanTransitionTo(choices[destination].Token);
            }
        }

        // A source is viable at a position if any compatible destination is viable one step later.
        // The first match is enough, hence the break.
        for (int position = length - 2; position >= 0; position--)
        {
            for (int source = 0; source < count; source++)
            {
                for (int destination = 0; destination < count; destination++)
                {
                    if (compatible[source, destination] && viable[position + 1, destination])
                    {
                        viable[position, source] = true;
                        break;
                    }
                }
            }
        }

        // initial marks which choices may follow the predecessor. A chain can start only if one of
        // them is also viable at position 0.
        bool[] initial = new bool[count];
        bool anyInitial = false;
        for (int choice = 0; choice < count; choice++)
        {
            initial[choice] = predecessor is null || predecessor.CanTransitionTo(choices[choice].Token);
            anyInitial |= initial[choice] && viable[0, choice];
        }

        if (!anyInitial)
        {
            throw new InvalidOperationException("InfiniteMap could not build a compatible repeatable chain at the configured insertion point.");
        }

        List<BiomeMetadataLayoutSolver.Token> result = new List<BiomeMetadataLayoutSolver.Token>(length);
        // After each pick, initial becomes the row of choices that can follow it. The pick was
        // viable, so at least one of those is viable at the next position, and Select always has a
        // candidate there.
        for (int position = 0; position < length; position++)
        {
            int selected = Select(choices, viable, initial, position, random);
            result.Add(choices[selected].Token);
            for (int destination = 0; destination < count; destination++)
            {
                initial[destination] = compatible[selected, destination];
            }
        }

        return result;
    }

    /// <summary>
    /// A requested index of -1 means the end of the ordinary tokens, just before a terminal nadir.
    /// Other values are clamped to [0, safeEnd]. For example, with five tokens ending in a nadir,
    /// 10 gives 4 and -5 gives 0.
    /// </summary>
    private static int InsertionIndex(IReadOnlyList<BiomeMetadataLayoutSolver.Token> layout, int requested)
    {
        int nadir = TerminalGroupStart(layout);
        int safeEnd = nadir < 0 ? layout.Count : nadir;
        if (requested == -1)
        {
            return safeEnd;
        }

        requested = Math.Max(0, requested);
        return Math.Min(requested, safeEnd);
    }

    /// <summary>
    /// Weights are divided by the largest weight. For example, "a&gt;b" with chances "2&gt;1" gives
    /// 1.0 and 0.5. A count mismatch, an unparseable or negative value, or all zeros falls back to
    /// a weight of 1.0 each.
    /// </summary>
    private static List<Choice> CreateChoices(
        LayoutSegmentCatalog Catalog,
        string repeatable,
        string chances)
    {
        if (repeatable.Length == 0)
        {
            return [];
        }

        string[] choiceTokens = SplitChoices(repeatable);
        string[] chanceTokens = SplitChoices(chances);
        double[] weights = new double[choiceTokens.Length];
        // An empty chances string still splits into one empty entry, so it only counts as weighted
        // when there is exactly one choice, and then fails to parse.
        bool weighted = choiceTokens.Length == chanceTokens.Length;
        double maximumWeight = 0.0;
        for (int index = 0; weighted && index < chanceTokens.Length; index++)
        {
            weighted = double.TryParse(chanceTokens[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out weights[index]) &&
                weights[index] >= 0.0 &&
                !double.IsInfinity(weights[index]);
            if (!weighted)
            {
                break;
            }

            maximumWeight = Math.Max(maximumWeight, weights[index]);
        }

        weighted &= maximumWeight > 0.0;
        if (!weighted)
        {
            Plugin.JALLETIXLog.LogWarning("InfiniteMap: Chances must contain one finite non-negative weight per repeatable segment, with at least one positive value; equal weights were used.");
        }

        List<Choice> result = new List<Choice>(choiceTokens.Length);
        Dictionary<string, int> indexes = new Dictionary<string, int>(choiceTokens.Length, StringComparer.Ordinal);
        for (int index = 0; index < choiceTokens.Length; index++)
        {
            BiomeMetadataLayoutSolver.Token token = BiomeMetadataLayoutSolver.CreateStrictToken(
                Catalog,
                choiceTokens[index],
                $"InfiniteMap repeatable token {index}");
            double weight = weighted ? weights[index] / maximumWeight : 1.0;
            // Names that resolve to the same StableKey merge into one choice with summed weight.
            // For example, "a>a" with equal weights becomes a single choice of weight 2.0.
            if (indexes.TryGetValue(token.StableKey, out int existing))
            {
                result[existing].Weight += weight;
            }
            else
            {
                indexes.Add(token.StableKey, result.Count);
                result.Add(new Choice(token, weight));
            }
        }

        // Walks backward so RemoveAt does not shift entries not yet checked. Choices whose weight
        // stayed at zero can never be picked.
        for (int index = result.Count - 1; index >= 0; index--)
        {
            if (result[index].Weight <= 0.0)
            {
                result.RemoveAt(index);
            }
        }

        return result;
    }

    /// <summary>
    /// Entries are not trimmed here. Only the chance entries are trimmed, before parsing.
    /// </summary>
    private static string[] SplitChoices(string Value)
    {
        return Value.Split('>');
    }

    /// <summary>
    /// A terminal nadir is kept as the last token while the ordinary tokens before it are cut. For
    /// example, 10 tokens ending in a nadir with target 4 keep the first 3 plus the nadir.
    /// </summary>
    private static void Trim(List<BiomeMetadataLayoutSolver.Token> layout, int target)
    {
        if (layout.Count <= target)
        {
            return;
        }

        int nadir = TerminalGroupStart(layout);
        if (nadir >= 0)
        {
            BiomeMetadataLayoutSolver.Token final = layout[nadir];
            layout.RemoveAt(nadir);
            // With target 1 this limit is 0, which leaves only the nadir. TrimPrefix also clamps a
            // negative limit to 0.
            TrimPrefix(layout, target - 1);
            layout.Add(final);
            return;
        }

        TrimPrefix(layout, target);
    }

    private static void TrimPrefix(List<BiomeMetadataLayoutSolver.Token> layout, int ordinaryLimit)
    {
        ordinaryLimit = Math.Max(0, ordinaryLimit);
        if (layout.Count > ordinaryLimit)
        {
            layout.RemoveRange(ordinaryLimit, layout.Count - ordinaryLimit);
        }
    }

    /// <summary>
    /// Only the last token is checked. The result is its index when it is a nadir, and -1 for an
    /// empty layout or any other final token.
    /// </summary>
    private static int TerminalGroupStart(IReadOnlyList<BiomeMetadataLayoutSolver.Token> layout)
    {
        if (layout.Count == 0)
        {
            return -1;
        }

        return layout[layout.Count - 1].IsNadir
            ? layout.Count - 1
            : -1;
    }

    /// <summary>
    /// Picks a choice by cumulative weight among those allowed here, meaning those compatible with
    /// the previous pick and viable at this position.
    /// </summary>
    private static int Select(List<Choice> choices, bool[,] viable, bool[] compatible, int position, FastRandom random)
    {
        double total = 0.0;
        for (int choice = 0; choice < choices.Count; choice++)
        {
            if (compatible[choice] && viable[position, choice])
            {
                total += choices[choice].Weight;
            }
        }

        // For example, weights 1.0 and 0.5 give a total of 1.5. A value of 1.2 leaves 0.2 after
        // the first choice, then -0.3 after the second, so the second choice is returned.
        double value = random.NextDouble() * total;
        // fallback holds the last allowed choice. It is returned if rounding leaves value at or
        // above zero after every subtraction.
        int fallback = -1;
        for (int choice = 0; choice < choices.Count; choice++)
        {
            if (!compatible[choice] || !viable[position, choice])
            {
                continue;
            }

            fallback = choice;
            value -= choices[choice].Weight;
            if (value < 0.0)
            {
                return choice;
            }
        }

        if (fallback < 0)
        {
            throw new InvalidOperationException("InfiniteMap could not continue a compatible repeatable chain.");
        }

        return fallback;
    }

    private static uint CreateSeed(IEnumerable<Choice> Choices, int Seed, int Scale)
    {
        // Uses the FNV-1a offset basis and, below, the FNV prime, so the seed depends on the run
        // seed, every choice's key and weight in order, and the scale.
        uint seed = unchecked((uint)-2128831035 ^ unchecked((uint)Seed));
        foreach (Choice choice in Choices)
        {
            seed = LayoutEntropy.Append(seed, choice.Token.StableKey);
            // Round-trip formatting under the invariant culture keeps the seed the same on
            // machines with different locale settings.
            seed = LayoutEntropy.Append(seed, choice.Weight.ToString("R", CultureInfo.InvariantCulture));
        }

        seed = unchecked((seed ^ unchecked((uint)Scale)) * 16777619u);
        // A xorshift state of zero would stay zero forever, so zero is replaced with a fixed
        // nonzero value.
        return seed == 0 ? 0x9E3779B9u : seed;
    }

    /// <summary>
    /// Weight is settable so CreateChoices can add duplicate entries into one choice.
    /// </summary>
    private sealed class Choice
    {
        internal Choice(BiomeMetadataLayoutSolver.Token token, double weight)
        {
            Token = token;
            Weight = weight;
        }

        internal BiomeMetadataLayoutSolver.Token Token { get; }

        internal double Weight { get; set; }
    }

    private sealed class FastRandom
    {
        private uint state;

        internal FastRandom(uint seed)
        {
            state = seed;
        }

        internal double NextDouble()
        {
            unchecked
            {
                uint value = state;
                // Xorshift with shifts 13, 17 and 5. A nonzero state never becomes zero.
                value ^= value << 13;
                value ^= value >> 17;
                value ^= value << 5;
                state = value;
                // Keeps the top 24 bits and scales them by 2^-24, giving values in [0, 1). The
                // largest output is 16777215/16777216.
                return (value >> 8) * (1.0 / 16777216.0);
            }
        }
    }
}
