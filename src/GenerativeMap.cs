/*
 * Builds a seeded, connector-compatible ordering of biome segments. CreateSequence collects one
 * entry per metadata biome from the catalog's selectable sources and skips peak attachments.
 * Built-in biomes are included with no metadata, while custom biomes stay only when a seeded roll
 * passes their spawn chance. Each included biome becomes a Candidate with a solver token and a
 * seed-derived rank, and the candidates are sorted by ID. Search then backtracks depth-first to
 * place every candidate exactly once, so that each neighbouring pair can transition and some chain
 * of inner segment candidates stays compatible. At each step, options are tried by preference
 * scores, then rank, then ID.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    internal static class GenerativeMap
    {
        /// <summary>
        /// Cap on candidate placements tried across the whole search. Every option examined in
        /// Arrange counts as one step, and passing the cap aborts with its own error instead of
        /// searching exhaustively.
        /// </summary>
        private const int MaximumSearchSteps = 4_194_304;

        /// <summary>
        /// Included biomes are capped at the same count as the ordinary segments a layout may hold.
        /// </summary>
        private static int MaximumOrdinaryCandidates => NavigationRoles.MaximumOrdinarySegments;

        internal static BiomeMetadataLayoutSolver.Sequence CreateSequence(
            LayoutSegmentCatalog Catalog,
            BiomeLayoutConfigSnapshot configurations,
            int seed)
        {
            if (Catalog == null)
            {
                throw new ArgumentNullException(nameof(Catalog));
            }

            if (configurations == null)
            {
                throw new ArgumentNullException(nameof(configurations));
            }

            // Keyed by biome, so several sources for one biome collapse into a single candidate. A
            // null value marks a biome with no custom metadata, which later scores zero in every
            // preference comparison.
            Dictionary<BiomeId, BiomeLayoutConfigValues> included =
                new Dictionary<BiomeId, BiomeLayoutConfigValues>();
            foreach (LayoutSegmentSource source in Catalog.SelectableValues)
            {
                // Peak attachments, and sources that report no metadata biome, never become
                // candidates.
                if (source is PeakAttachmentSource ||
                    !source.TryGetMetadataBiome(out BiomeId identifier))
                {
                    continue;
                }

                // Built-in sources are included with no roll. The ContainsKey check keeps an
                // earlier custom entry's metadata from being overwritten with null.
                if (source is not CustomLayoutSegmentSource)
                {
                    if (!included.ContainsKey(identifier))
                    {
                        included.Add(identifier, null);
                    }

                    continue;
                }

                // A custom source must have a configuration. A missing one is an error rather than
                // an exclusion.
                if (!configurations.TryGet(identifier, out BiomeLayoutConfigValues metadata))
                {
                    throw new InvalidOperationException(
                        $"Custom biome '{identifier}' has no effective configuration.");
                }

                // The indexer replaces any earlier entry, so an included custom biome overrides a
                // null built-in entry with the same ID. A custom biome that fails its roll is left
                // out unless another source added it.
                if (Includes(metadata, seed))
                {
                    included[identifier] = metadata;
                }
            }

            // Checked after filtering, so custom biomes that failed their roll do not count toward
            // the limit.
            if (included.Count > MaximumOrdinaryCandidates)
            {
                throw new InvalidOperationException(
                    $"Generative Map contains {included.Count} included ordinary candidates; the maximum is {MaximumOrdinaryCandidates}.");
            }

            List<Candidate> candidates = new List<Candidate>(included.Count);
            foreach (KeyValuePair<BiomeId, BiomeLayoutConfigValues> entry in included)
            {
                // The rank below uses the "order" domain, so it is a separate hash from the
                // "include" roll for the same seed and biome.
                BiomeMetadataLayoutSolver.Token token =
                    BiomeMetadataLayoutSolver.CreateOwnedBiomeToken(
                        Catalog,
                        entry.Key,
                        $"Generative Map candidate '{entry.Key}'");
                candidates.Add(new Candidate(
                    entry.Key,
                    token,
                    entry.Value,
                    Entropy(seed, entry.Key, "order")));
            }

            // Sorting by ordinal ID fixes candidate indexes, so the transition table and the
            // search order do not depend on dictionary enumeration order.
            candidates.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Id.Value, right.Id.Value));
            List<BiomeMetadataLayoutSolver.Token> tokens =
                new Search(candidates).Arrange();
            return new BiomeMetadataLayoutSolver.Sequence(
                tokens,
                "Generative Map layout");
        }

        /// <summary>
        /// SpawnChance is a percentage. At 0 or below the biome is never included, at 100 or above
        /// it always is, and anything between uses a seeded roll.
        /// </summary>
        internal static bool Includes(BiomeLayoutConfigValues metadata, int seed)
        {
            if (metadata.SpawnChance <= 0)
            {
                return false;
            }

            if (metadata.SpawnChance >= 100)
            {
                return true;
            }

            uint roll = Entropy(seed, metadata.Id, "include");
            // Scales the 32-bit roll to 0..99 by multiplying as a 64-bit value and keeping the
            // high 32 bits. For example, a roll of 0x80000000 gives 50, which is included only
            // when SpawnChance is above 50.
            return (int)((roll * 100UL) >> 32) < metadata.SpawnChance;
        }

        /// <summary>
        /// FNV-1a style 32-bit hash. It starts from the offset basis, mixes in the seed's four
        /// bytes from low to high, then appends a fixed prefix, the domain and the ID through
        /// LayoutEntropy.Append, so different domains give different values for the same seed and
        /// biome.
        /// </summary>
        private static uint Entropy(
            int seed,
            BiomeId id,
            string domain)
        {
            // unchecked lets the multiplications wrap modulo 2^32 instead of throwing in a checked
            // build.
            unchecked
            {
                uint hash = 2166136261;
                hash = (hash ^ (byte)seed) * 16777619;
                hash = (hash ^ (byte)(seed >> 8)) * 16777619;
                hash = (hash ^ (byte)(seed >> 16)) * 16777619;
                hash = (hash ^ (byte)(seed >> 24)) * 16777619;
                hash = LayoutEntropy.Append(hash, "JALLETIX/generative/v1/");
                hash = LayoutEntropy.Append(hash, domain);
                return LayoutEntropy.Append(hash, id.Value);
            }
        }

        /// <summary>
        /// Immutable pairing of a biome with its solver token, its optional metadata (null for
        /// built-in biomes) and the seeded rank used as the third sort key.
        /// </summary>
        private sealed class Candidate
        {
            internal Candidate(
                BiomeId id,
                BiomeMetadataLayoutSolver.Token token,
                BiomeLayoutConfigValues metadata,
                uint rank)
            {
                Id = id;
                Token = token;
                Metadata = metadata;
                Rank = rank;
            }

            internal BiomeId Id { get; }
            internal BiomeMetadataLayoutSolver.Token Token { get; }
            internal BiomeLayoutConfigValues Metadata { get; }
            internal uint Rank { get; }
        }

        /// <summary>
        /// Depth-first backtracking over candidate indexes. remaining marks unplaced candidates and
        /// tokens holds the current path in order. options[depth] and viable[depth] are per-depth
        /// scratch rows reused across siblings, so the recursion allocates nothing after
        /// construction. State is not reset, so one instance serves one Arrange call.
        /// </summary>
        private sealed class Search
        {
            private readonly IReadOnlyList<Candidate> candidates;
            /// <summary>
            /// transitions[a, b] caches whether a's token may be followed by b's token, computed
            /// once for every ordered pair, including a paired with itself.
            /// </summary>
            private readonly bool[,] transitions;
            private readonly bool[] remaining;
            private readonly int[][] options;
            /// <summary>
            /// viable[depth][i] records whether the i-th inner candidate of the token placed at
            /// that depth is reachable through a compatible chain from the first placed token.
            /// </summary>
            private readonly bool[][] viable;
            private readonly List<BiomeMetadataLayoutSolver.Token> tokens;
            /// <summary>
            /// steps counts option attempts across all depths. limitReached is set when steps
            /// passes the cap and makes every level return false.
            /// </summary>
            private int steps;
            private bool limitReached;

            internal Search(IReadOnlyList<Candidate> candidates)
            {
                this.candidates = candidates;
                remaining = new bool[candidates.Count];
                Array.Fill(remaining, true);
                transitions = new bool[candidates.Count, candidates.Count];
                options = new int[candidates.Count][];
                viable = new bool[candidates.Count][];
                tokens = new List<BiomeMetadataLayoutSolver.Token>(
                    candidates.Count);

                // Tracks the longest Candidates array so every viable row can hold any token's
                // inner candidates.
                int maximumCandidates = 0;
                for (int index = 0; index < candidates.Count; index += 1)
                {
                    if (candidates[index].Token.Candidates.Length >
                        maximumCandidates)
                    {
                        maximumCandidates =
                            candidates[index].Token.Candidates.Length;
                    }

                    options[index] = new int[candidates.Count];
                    for (int other = 0; other < candidates.Count; other += 1)
                    {
                        transitions[index, other] = candidates[index].Token
                            .CanTransitionTo(candidates[other].Token);
                    }
                }

                // One row per depth, because Advance at depth d reads the still-intact row d-1
                // written by its parent level.
                for (int depth = 0; depth < viable.Length; depth += 1)
                {
                    viable[depth] = new bool[maximumCandidates];
                }
            }

            /// <summary>
            /// Starts with no previous token (-1) at depth 0 and returns the internal tokens list
            /// itself. With zero candidates the recursive call succeeds at once and the list is
            /// empty. On failure the error tells a search-limit stop apart from no valid ordering.
            /// </summary>
            internal List<BiomeMetadataLayoutSolver.Token> Arrange()
            {
                if (Arrange(-1, 0))
                {
                    return tokens;
                }

                throw limitReached
                    ? new InvalidOperationException(
                        $"Generative Map exceeded the {MaximumSearchSteps} candidate-placement search limit.")
                    : new InvalidOperationException(
                        "Generative Map has no connector-compatible candidate ordering.");
            }

            /// <summary>
            /// Returns true once every candidate is placed, leaving tokens as the full path.
            /// Otherwise it gathers this depth's options, sorts them and tries each in turn.
            /// </summary>
            private bool Arrange(int previous, int depth)
            {
                if (depth == candidates.Count)
                {
                    return true;
                }

                // The options row is reused, so only the first optionCount entries are meaningful
                // and stale entries past them are ignored.
                int[] nextOptions = options[depth];
                int optionCount = 0;
                for (int index = 0; index < candidates.Count; index += 1)
                {
                    // At depth 0 previous is -1, so every remaining candidate qualifies. Deeper,
                    // only candidates the previous token can transition to qualify.
                    if (remaining[index] &&
                        (previous < 0 || transitions[previous, index]))
                    {
                        nextOptions[optionCount] = index;
                        optionCount += 1;
                    }
                }

                Sort(nextOptions, optionCount, previous);
                for (int optionIndex = 0; optionIndex < optionCount; optionIndex += 1)
                {
                    // Counted before Advance, so options rejected for reachability also use up
                    // steps.
                    if (++steps > MaximumSearchSteps)
                    {
                        limitReached = true;
                        return false;
                    }

                    int selected = nextOptions[optionIndex];
                    // Advance fills viable[depth] for this choice. If no inner candidate is
                    // reachable, the option is skipped without recursing.
                    if (!Advance(previous, selected, depth))
                    {
                        continue;
                    }

                    // Mark and push before recursing. The lines below undo both on failure,
                    // keeping remaining and tokens in step with the current path.
                    remaining[selected] = false;
                    tokens.Add(candidates[selected].Token);
                    if (Arrange(selected, depth + 1))
                    {
                        return true;
                    }

                    tokens.RemoveAt(tokens.Count - 1);
                    remaining[selected] = true;
                    // Once the cap is hit, remaining siblings are not tried, so the failure
                    // unwinds straight to Arrange().
                    if (limitReached)
                    {
                        return false;
                    }
                }

                return false;
            }

            /// <summary>
            /// Propagates reachability one token forward. For the first token, every inner
            /// candidate is reachable. Otherwise, inner candidate i is reachable when some
            /// reachable inner candidate of the previous token has a Source compatible with i's
            /// EntrySource. For example, if the previous token has A reachable and B not, a
            /// selected X counts only through Compatible(A.Source, X.EntrySource).
            /// </summary>
            private bool Advance(
                int previous,
                int selected,
                int depth)
            {
                bool[] reachable = viable[depth];
                // Cleared because the row is reused across siblings and after backtracking.
                // Entries past the selected token's length stay false.
                Array.Clear(reachable, 0, reachable.Length);
                BiomeMetadataLayoutSolver.Candidate[] selectedCandidates =
                    candidates[selected].Token.Candidates;

                if (previous < 0)
                {
                    for (int index = 0; index < selectedCandidates.Length; index += 1)
                    {
                        reachable[index] = true;
                    }

                    return true;
                }

                BiomeMetadataLayoutSolver.Candidate[] previousCandidates =
                    candidates[previous].Token.Candidates;
                // Row depth-1 still holds the previous token's result, because that row is
                // rewritten only when a different token is tried at the previous depth.
                bool[] previousReachable = viable[depth - 1];
                bool any = false;
                for (int index = 0; index < selectedCandidates.Length; index += 1)
                {
                    for (int earlier = 0; earlier < previousCandidates.Length; earlier += 1)
                    {
                        if (previousReachable[earlier] &&
                            BiomeMetadataLayoutSolver.Compatible(
                                previousCandidates[earlier].Source,
                                selectedCandidates[index].EntrySource))
                        {
                            reachable[index] = true;
                            any = true;
                            // One compatible predecessor is enough, so scanning stops for this
                            // inner candidate.
                            break;
                        }
                    }
                }

                return any;
            }

            /// <summary>
            /// In-place insertion sort of the first count entries using Compare. It allocates
            /// nothing, and because IDs are unique, Compare gives a total order.
            /// </summary>
            private void Sort(
                int[] values,
                int count,
                int previous)
            {
                for (int index = 1; index < count; index += 1)
                {
                    int selected = values[index];
                    int target = index;
                    while (target > 0 && Compare(selected, values[target - 1], previous) < 0)
                    {
                        values[target] = values[target - 1];
                        target -= 1;
                    }

                    values[target] = selected;
                }
            }

            /// <summary>
            /// A negative result means left is tried first. Right and left are swapped in the score
            /// comparisons so that higher scores come first. For example, left adjacency 2 and
            /// right adjacency 1 give 1.CompareTo(2) = -1, so left leads. Ties fall to the favor
            /// score, then the lower rank, then ordinal ID.
            /// </summary>
            private int Compare(int left, int right, int previous)
            {
                int order = AdjacencyScore(previous, right)
                    .CompareTo(AdjacencyScore(previous, left));
                if (order != 0)
                {
                    return order;
                }

                order = FavoriteScore(previous, right).CompareTo(FavoriteScore(previous, left));
                if (order != 0)
                {
                    return order;
                }

                order = candidates[left].Rank.CompareTo(candidates[right].Rank);
                return order != 0
                    ? order
                    : StringComparer.Ordinal.Compare(
                        candidates[left].Id.Value,
                        candidates[right].Id.Value);
            }

            /// <summary>
            /// Scores 0 to 2: one point if the previous candidate prefers to come before this one,
            /// and one if this one prefers to come after the previous. Null metadata adds nothing
            /// through ?. and == true. At depth 0 every score is zero, so rank decides the first
            /// choice.
            /// </summary>
            private int AdjacencyScore(int previous, int candidate)
            {
                if (previous < 0)
                {
                    return 0;
                }

                return (candidates[previous].Metadata?.PrefersBefore(candidates[candidate].Id) == true
                    ? 1
                    : 0) +
                    (candidates[candidate].Metadata?.PrefersAfter(candidates[previous].Id) == true
                        ? 1
                        : 0);
            }

            /// <summary>
            /// The same 0 to 2 scheme using Favors in both directions. It is consulted only when
            /// adjacency scores tie.
            /// </summary>
            private int FavoriteScore(int previous, int candidate)
            {
                if (previous < 0)
                {
                    return 0;
                }

                return (candidates[previous].Metadata?.Favors(candidates[candidate].Id) == true
                    ? 1
                    : 0) +
                    (candidates[candidate].Metadata?.Favors(candidates[previous].Id) == true
                        ? 1
                        : 0);
            }
        }
    }
}
