/*
 * Turns ordered lists of layout tokens into a concrete run of layout segment sources. Tokens come
 * from strict name, ID or biome text, '>'-separated configuration strings, locked sources or owned
 * biomes. Each token holds one or more candidates, and a candidate is a short ordered list of
 * sources whose first entry must connect to the previous candidate's last entry. Resolve wraps
 * each token in a Position, Solve runs a dynamic program across them, backtracks the winning path
 * and hands the flattened sources to LayoutPlan.Validate. Candidate gathering reads the current
 * run configuration, so one must be resolved before biome or locked tokens are built.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    internal static class BiomeMetadataLayoutSolver
    {
        /// <summary>
        /// GatherCandidates throws, rather than truncating, when another matching owner would go
        /// past this cap.
        /// </summary>
        private const int MaximumCandidatesPerToken = 128;
        /// <summary>
        /// Caps the total number of states across all positions in one Solve call, counted in its
        /// shared States list.
        /// </summary>
        private const int MaximumStates = 32768;
        /// <summary>
        /// Counted once per pair of predecessor state and current candidate that passes the
        /// connector check; 4194304 equals 128 × 32768.
        /// </summary>
        private const long MaximumTransitions = 4194304L;
        /// <summary>
        /// Token-count limit for a Sequence; it reads the same bound that Solve uses as its slot
        /// limit, so only a sequence of one-slot candidates can reach it in full.
        /// </summary>
        private static int MaximumOrdinaryTokens
        {
            get { return NavigationRoles.MaximumOrdinarySegments; }
        }

        /// <summary>
        /// Each token's index is appended to the description, so an error names its position, for
        /// example "Route token 2".
        /// </summary>
        internal static Sequence CreateStrictSequence(
            LayoutSegmentCatalog Catalog, IReadOnlyList<string> Tokens, string Description)
        {
            if (Catalog == null) { throw new ArgumentNullException("Catalog"); }
            if (Tokens == null) { throw new ArgumentNullException("Tokens"); }
            if (Description == null) { throw new ArgumentNullException("Description"); }
            var Result = new List<Token>(Tokens.Count);
            for (int Index = 0; Index < Tokens.Count; Index++)
            {
                Result.Add(CreateStrictToken(Catalog, Tokens[Index],
                    string.Format("{0} token {1}", Description, Index)));
            }
            // Tokens are all parsed before Sequence checks the count, so an unknown token is
            // reported before an over-long or empty list.
            return new Sequence(Result, Description);
        }

        internal static Sequence CreateConfiguredSequence(
            LayoutSegmentCatalog Catalog, string Value, string Description)
        {
            if (Catalog == null) { throw new ArgumentNullException("Catalog"); }
            if (Value == null) { throw new ArgumentNullException("Value"); }
            if (Description == null) { throw new ArgumentNullException("Description"); }

            // StringSplitOptions.None keeps empty pieces, so "a>>b" gives three tokens with an
            // empty middle one, and an empty Value gives one empty token; each piece is trimmed
            // later in TryParseToken.
            string[] Raw = Value.Split(new char[] { '>' }, StringSplitOptions.None);
            var Result = new List<Token>(Raw.Length);
            for (int Index = 0; Index < Raw.Length; Index++)
            {
                Result.Add(CreateStrictToken(Catalog, Raw[Index],
                    string.Format("{0} token {1}", Description, Index)));
            }
            return new Sequence(Result, Description);
        }

        internal static Sequence CreateLockedSequence(
            LayoutSegmentCatalog Catalog, IReadOnlyList<LayoutSegmentSource> Sources, string Description)
        {
            if (Catalog == null) { throw new ArgumentNullException("Catalog"); }
            if (Sources == null) { throw new ArgumentNullException("Sources"); }
            if (Description == null) { throw new ArgumentNullException("Description"); }
            var Result = new List<Token>(Sources.Count);
            for (int Index = 0; Index < Sources.Count; Index++)
            {
                // Locked tokens skip name and biome lookup: each source becomes a single-candidate
                // token with no requested biome.
                Result.Add(CreateLockedToken(Catalog, Sources[Index]));
            }
            return new Sequence(Result, Description);
        }

        internal static Token CreateStrictToken(
            LayoutSegmentCatalog Catalog, string Value, string Description)
        {
            Token Result;
            // Unlike TryParseToken, a false result here becomes an exception, so callers get
            // either a token or an error.
            if (TryParseToken(Catalog, Value, Description, out Result))
            {
                return Result;
            }
            throw new InvalidOperationException(Description + " references unknown segment token '" + Value + "'.");
        }

        internal static Token CreateLockedToken(
            LayoutSegmentCatalog Catalog, LayoutSegmentSource Source)
        {
            if (Catalog == null) { throw new ArgumentNullException("Catalog"); }
            if (Source == null) { throw new ArgumentNullException("Source"); }
            // Attachments are rejected before the group check, so they never reach
            // CreateLockedCandidate.
            if (Source is PeakAttachmentSource)
            {
                throw new ArgumentException(
                    "A structural attachment cannot be used as a layout token.", "Source");
            }
            // A source that is an internal member of a catalog group must be requested through its
            // group owner instead.
            RejectGroupPrefix(Catalog, Source);
            // A null requested biome makes StableKey fall back to the candidate's stable segment
            // ID.
            return new Token(new[] { CreateLockedCandidate(Catalog, Source) }, null);
        }

        internal static Token CreateOwnedBiomeToken(
            LayoutSegmentCatalog Catalog, BiomeId biome, string description)
        {
            if (Catalog == null) { throw new ArgumentNullException("Catalog"); }
            if (!biome.IsValid) { throw new ArgumentException("A valid biome ID is required.", "biome"); }
            if (description == null) { throw new ArgumentNullException("description"); }
            RejectGroupPrefix(Catalog, biome);
            // These two native biomes exist only as composite internals; the message points to the
            // peak alias to use instead.
            if (biome == NativeBiomeIds.Caldera || biome == NativeBiomeIds.Gloom)
            {
                throw new InvalidOperationException(string.Format(
                    "{0} uses internal composite biome '{1}'; use 'peak/{2}'.", description, biome,
                    biome == NativeBiomeIds.Caldera ? "volcano" : "citadel"));
            }
            // Passing false leaves out sources that only overwrite the biome, so only base owners
            // qualify; a list emptied by this or by generative filtering hits the check below.
            Candidate[] Candidates = GatherCandidates(Catalog, biome, description, false);
            if (Candidates.Length == 0)
            {
                throw new InvalidOperationException(string.Format(
                    "{0} has no registered owner for biome '{1}'.", description, biome));
            }
            return new Token(Candidates, biome);
        }

        internal static List<LayoutSegmentSource> Resolve(Sequence SequenceValue)
        {
            // Positions are built fresh on each call because Solve appends state indices into
            // them; reusing them would mix lists from earlier runs.
            if (SequenceValue == null) { throw new ArgumentNullException("SequenceValue"); }
            var Positions = new Position[SequenceValue.Tokens.Count];
            for (int Index = 0; Index < SequenceValue.Tokens.Count; Index++)
            {
                Positions[Index] = new Position(SequenceValue.Tokens[Index].Candidates);
            }
            // Solve picks the path, then LayoutPlan.Validate checks the flattened result as a
            // whole before it is returned.
            List<LayoutSegmentSource> Resolved = Solve(Positions, SequenceValue.Description);
            LayoutPlan.Validate(Resolved, SequenceValue.Description);
            return Resolved;
        }

        /// <summary>
        /// Returns false only when the trimmed value matches no segment name, no stable ID and no
        /// biome with at least one candidate; malformed, ambiguous or attachment tokens throw
        /// instead.
        /// </summary>
        internal static bool TryParseToken(
            LayoutSegmentCatalog Catalog, string Value, string Description, out Token Token)
        {
            if (Catalog == null) { throw new ArgumentNullException("Catalog"); }
            if (Value == null) { throw new ArgumentNullException("Value"); }
            if (Description == null) { throw new ArgumentNullException("Description"); }

            // Trimming lets configuration such as "a > b" resolve the same as "a>b".
            string Token0 = Value.Trim();
            // Validation errors are rethrown as InvalidOperationException that carries the token
            // description and keeps the original as the inner exception.
            try { LayoutContract.SegmentToken(Token0, "Value"); }
            catch (ArgumentException Problem)
            {
                throw new InvalidOperationException(Description +
                    " is not a valid layout segment token. " + Problem.Message, Problem);
            }
            LayoutSegmentSource ByName;
            LayoutSegmentSource ById;
            bool IsName = Catalog.TryGetName(Token0, out ByName);
            bool IsId = Catalog.TryGetStableId(Token0, out ById);
            // A value that matches both a name and an ID is accepted only when both lookups return
            // the same source object.
            if (IsName && IsId && !ReferenceEquals(ByName, ById))
            {
                throw new InvalidOperationException(Description +
                    " is ambiguous because '" + Token0 + "' matches segment name '" + ByName.Id +
                    "' and segment ID '" + ById.StableId + "'.");
            }
            if (IsName || IsId)
            {
                LayoutSegmentSource Source = IsName ? ByName : ById;
                if (Source is PeakAttachmentSource)
                {
                    throw new InvalidOperationException(Description + " uses structural attachment '" +
                        Token0 + "' as a layout segment.");
                }
                Token = CreateLockedToken(Catalog, Source);
                return true;
            }

            BiomeId Biome;
            // Biome parsing runs only after name and ID lookup both miss, so text that names a
            // segment is always taken as a locked segment even if it also parses as a biome.
            if (BiomeId.TryParse(Token0, out Biome))
            {
                RejectGroupPrefix(Catalog, Biome);
            // Overwrites are included here, unlike in CreateOwnedBiomeToken, so segments that
            // overwrite the biome compete with its base owners.
            Candidate[] Candidates = GatherCandidates(Catalog, Biome, Description);
                if (Candidates.Length != 0)
                {
                    Token = new Token(Candidates, Biome);
                    return true;
                }
            }
            Token = null;
            return false;
        }

        /// <summary>
        /// Builds the segments that can stand in for a biome token, sorted by stable segment ID and
        /// then by exit source Id so candidate indices, and thus the solver's tie-breaks, do not
        /// depend on catalog order.
        /// </summary>
        private static Candidate[] GatherCandidates(
            LayoutSegmentCatalog Catalog, BiomeId target, string description, bool includeOverwrites = true)
        {
            // Both generative filtering and metadata lookup below depend on the current run
            // configuration, fetched once per call.
            ResolvedRunConfiguration Run = RunConfigurationResolution.RequireCurrent();
            var Result = new List<Candidate>();
            foreach (LayoutSegmentSource Source in Catalog.SelectableValues)
            {
                BiomeId BaseBiome;
                // Attachments and sources without a metadata biome can never own a biome token.
                if (Source is PeakAttachmentSource || !Source.TryGetMetadataBiome(out BaseBiome))
                {
                    continue;
                }
                bool IsBaseOwner = BaseBiome == target;
                var Custom = Source as CustomLayoutSegmentSource;
                // Only custom sources carry metadata; Metadata throws when a custom source has no
                // effective configuration, so a null here always means a non-custom source.
                BiomeLayoutConfigValues Metadata = Custom == null ? null : BiomeMetadataLayoutSolver.Metadata(Custom, Run.Biomes);
                // In generative mode a custom source not included for this seed is dropped
                // entirely, even when it is the base owner; sources without metadata are not
                // filtered here.
                if (Run.Mode == MapLayoutMode.Generative && Metadata != null
                    && !GenerativeMap.Includes(Metadata, Run.Layout.Seed))
                {
                    continue;
                }
                // A source that is both base owner and overwrite owner is recorded as a base
                // candidate, because the candidate's overwrite flag is !IsBaseOwner.
                bool IsOverwriteOwner = includeOverwrites && Metadata != null
                                        && Metadata.OverwritesBiome(target);
                if (!IsBaseOwner && !IsOverwriteOwner) { continue; }
                // Checked before adding, so exactly 128 matches pass and the 129th throws.
                if (Result.Count >= MaximumCandidatesPerToken)
                {
                    throw new InvalidOperationException(string.Format(
                        "{0} matches more than {1} metadata layout candidates.",
                        description, MaximumCandidatesPerToken));
                }
                Result.Add(new Candidate(CandidateSources(Catalog, Source), Metadata, !IsBaseOwner,
                    Source.StableId));
            }
            Result.Sort(CandidateComparer.Instance);
            return Result.ToArray();
        }

        /// <summary>
        /// Locked candidates are never counted as overwrites, whatever their metadata says.
        /// </summary>
        private static Candidate CreateLockedCandidate(
            LayoutSegmentCatalog Catalog, LayoutSegmentSource Source)
        {
            BiomeLayoutConfigSnapshot Biomes = RunConfigurationResolution.RequireCurrent().Biomes;
            var Custom = Source as CustomLayoutSegmentSource;
            BiomeLayoutConfigValues Metadata = Custom == null ? null : BiomeMetadataLayoutSolver.Metadata(Custom, Biomes);
            return new Candidate(CandidateSources(Catalog, Source), Metadata, false,
                Source.StableId);
        }

        /// <summary>
        /// Expands one catalog source into the ordered sources it actually occupies; the
        /// candidate's slot cost is the length of this array.
        /// </summary>
        private static LayoutSegmentSource[] CandidateSources(
            LayoutSegmentCatalog Catalog, LayoutSegmentSource Source)
        {
            IReadOnlyList<LayoutSegmentSource> Group;
            if (Catalog.TryGetGroupSources(Source, out Group))
            {
                // Group members are copied into a new array in the catalog's group order, so the
                // first member is the entry and the last the exit.
                var Result = new LayoutSegmentSource[Group.Count];
                for (int Index = 0; Index < Result.Length; Index++) { Result[Index] = Group[Index]; }
                return Result;
            }
            var Native = Source as NativeOrdinarySegmentSource;
            if (Native == null) { return new[] { Source }; }
            // Caldera is valid only as the prefix half of the kiln composite, never on its own.
            if (Native.NativeRole == Segment.Caldera)
            {
                throw new InvalidOperationException("Native segment '" + Native.Id + "' is an internal composite prefix and cannot be selected independently.");
            }
            if (Native.NativeRole != Segment.TheKiln) { return new[] { Source }; }
            // TheKiln expands to [prefix, kiln], costing two slots; its internal joint is checked
            // once here because Solve only checks joints between candidates.
            NativeOrdinarySegmentSource Prefix = Catalog.Native.CompositePrefix(Native);
            if (!Compatible(Prefix, Native))
            {
                throw new InvalidOperationException("PEAK's native " + Prefix.Id + "/" + Native.Id +
                    " composite has an incompatible internal transition.");
            }
            return new LayoutSegmentSource[] { Prefix, Native };
        }

        /// <summary>
        /// A State is a partial path ending at one candidate of one position; all states live in
        /// one list and link back through Previous. For each current candidate, every compatible
        /// predecessor state is extended and the best state per total slot count is kept. A
        /// slot-sorted sweep then drops states no better than a cheaper one already kept, and the
        /// best final state is backtracked.
        /// </summary>
        private static List<LayoutSegmentSource> Solve(
            IReadOnlyList<Position> positions, string description)
        {
            // The limit applies to summed SlotCost, not to token count, so two-slot composites
            // reduce how many tokens fit.
            int SlotLimit = NavigationRoles.MaximumOrdinarySegments;
            var States = new List<State>();
            long Transitions = 0L;
            Position First = positions[0];
            // First-position states have no predecessor (Previous -1) and zero preference scores,
            // and an overwrite candidate starts its path with one substitution.
            for (int Index = 0; Index < First.Candidates.Length; Index++)
            {
                Candidate Candidate = First.Candidates[Index];
                // A first candidate that alone exceeds the slot limit gets no state, so later
                // tokens can never extend it.
                if (Candidate.SlotCost > SlotLimit) { continue; }
                First.States[Index].Add(States.Count);
                States.Add(new State(
                    Candidate.IsOverwrite ? 1 : 0, 0, 0, -1, Index, Candidate.SlotCost));
            }
            // Ranks must exist before the next position compares paths through Better.
            AssignRanks(First, States);
            for (int Token = 1; Token < positions.Count; Token++)
            {
                Position Previous = positions[Token - 1];
                Position Current = positions[Token];
                for (int ICandidate = 0; ICandidate < Current.Candidates.Length; ICandidate++)
                {
                    Candidate Candidate = Current.Candidates[ICandidate];
                    // Keyed by total slots used so far: paths with different slot totals are kept
                    // apart, since a cheaper path may be the only one that still fits later
                    // tokens.
                    var Best = new Dictionary<int, State>();
                    for (int IPrevious = 0; IPrevious < Previous.Candidates.Length; IPrevious++)
                    {
                        // Connectivity runs from the previous candidate's exit source to this
                        // candidate's entry source; incompatible pairs create no transitions.
                        if (!Compatible(Previous.Candidates[IPrevious].Source, Candidate.EntrySource))
                        {
                            continue;
                        }
                        int BeforeAfter, Favorites;
                        // Adjacency scores depend only on the two candidates, so they are computed
                        // once per pair and added to every predecessor state.
                        ScoreAdjacency(Previous.Candidates[IPrevious], Candidate, out BeforeAfter, out Favorites);
                        foreach (int PreviousState in Previous.States[IPrevious])
                        {
                            // Counted before the slot check, so transitions later discarded for
                            // exceeding the slot limit still use up the budget.
                            if (++Transitions > MaximumTransitions)
                            {
                                throw new InvalidOperationException(string.Format(
                                    "{0} exceeds the {1} metadata layout transition limit at token {2}.",
                                    description, MaximumTransitions, Token));
                            }
                            State OldState = States[PreviousState];
                            int Slots = OldState.Slots + Candidate.SlotCost;
                            if (Slots > SlotLimit)
                            {
                                continue;
                            }
                            var NewState = new State(
                                OldState.OverwriteSubstitutions + (Candidate.IsOverwrite ? 1 : 0),
                                OldState.BeforeAfterScore + BeforeAfter,
                                OldState.FavoriteScore + Favorites,
                                PreviousState, ICandidate, Slots);
                            State Existing;
                            // The new state has no rank yet, so ties are broken by its
                            // predecessor's rank and index; for example, equal scores from
                            // predecessors ranked 3 and 1 keep the rank-1 path.
                            if (!Best.TryGetValue(Slots, out Existing) ||
                                Better(NewState.OverwriteSubstitutions, NewState.BeforeAfterScore,
                                       NewState.FavoriteScore, OldState.Rank, PreviousState,
                                       Existing.OverwriteSubstitutions, Existing.BeforeAfterScore,
                                       Existing.FavoriteScore, States[Existing.Previous].Rank,
                                       Existing.Previous))
                            {
                                Best[Slots] = NewState;
                            }
                        }
                    }
                    // Ascending sweep: if a 3-slot state with one overwrite is kept, a 5-slot
                    // state survives only when Better ranks its path higher, such as with two
                    // overwrites; an equal-score costlier path survives only through the rank and
                    // index tie-break.
                    var SlotsSorted = new List<int>(Best.Keys);
                    SlotsSorted.Sort();
                    State? Kept = null;
                    foreach (int Slots in SlotsSorted)
                    {
                        State Candidate0 = Best[Slots];
                        if (Kept.HasValue && !BetterPath(Candidate0, Kept.Value, States)) { continue; }
                        // Checked before each append, so States.Count never goes past
                        // MaximumStates.
                        if (States.Count >= MaximumStates)
                        {
                            throw new InvalidOperationException(string.Format(
                                "{0} exceeds the {1} capacity-aware metadata layout state limit at token {2}.",
                                description, MaximumStates, Token));
                        }
                        // The index is recorded before Add, so it equals the new element's
                        // position in States.
                        Current.States[ICandidate].Add(States.Count);
                        States.Add(Candidate0);
                        Kept = Candidate0;
                    }
                }
                // Ranks are assigned only after every candidate at this position has its states,
                // because ranking compares all of them together.
                AssignRanks(Current, States);
            }
            Position Last = positions[positions.Count - 1];
            int FinalState = -1;
            // These sentinels make the first real state win, since its overwrite count is never
            // below zero and so always beats int.MinValue.
            int FinalOverwrites = int.MinValue, FinalBeforeAfter = int.MinValue,
                FinalFavorites = int.MinValue, FinalRank = int.MaxValue;
            for (int IFinal = 0; IFinal < Last.Candidates.Length; IFinal++)
            {
                foreach (int State0 in Last.States[IFinal])
                {
                    State Candidate = States[State0];
                    // The final choice uses each state's own rank and index, unlike the per-slot
                    // pruning above, which uses predecessor ranks.
                    if (Better(Candidate.OverwriteSubstitutions, Candidate.BeforeAfterScore,
                               Candidate.FavoriteScore, Candidate.Rank, State0,
                               FinalOverwrites, FinalBeforeAfter, FinalFavorites, FinalRank, FinalState))
                    {
                        FinalState = State0;
                        FinalOverwrites = Candidate.OverwriteSubstitutions;
                        FinalBeforeAfter = Candidate.BeforeAfterScore;
                        FinalFavorites = Candidate.FavoriteScore;
                        FinalRank = Candidate.Rank;
                    }
                }
            }
            // No state at the last position means every path broke on connectors or on the slot
            // limit.
            if (FinalState < 0)
            {
                throw new InvalidOperationException(string.Format(
                    "{0} has no connector-compatible metadata layout within {1} internal navigation slots.",
                    description, SlotLimit));
            }
            var Selected = new Candidate[positions.Count];
            // Backtracking follows Previous links from the winner; at the first position Previous
            // is -1, and the loop ends before that value is used.
            for (int Token = positions.Count - 1; Token >= 0; Token--)
            {
                State Candidate = States[FinalState];
                Selected[Token] = positions[Token].Candidates[Candidate.CandidateIndex];
                FinalState = States[FinalState].Previous;
            }
            var Resolved = new List<LayoutSegmentSource>();
            // Each candidate adds all its sources in order, so a kiln composite adds two entries.
            foreach (Candidate Candidate in Selected) { Resolved.AddRange(Candidate.Sources); }
            return Resolved;
        }

        /// <summary>
        /// Only whether a transition exists matters; the resolved transition itself is discarded.
        /// </summary>
        internal static bool Compatible(LayoutSegmentSource Previous, LayoutSegmentSource Next)
        {
            LayoutTransition Transition;
            return LayoutTransition.TryResolve(Previous, Next, out Transition);
        }

        /// <summary>
        /// Both scores range from 0 to 2, one point for each side whose metadata names the other
        /// side's base biome, read from each candidate's exit source. Non-custom candidates have
        /// null metadata and add nothing from their side. For example, if the previous side prefers
        /// coming before the next side's biome and the next side favors the previous side's biome,
        /// BeforeAfter is 1 and Favorites is 1.
        /// </summary>
        private static void ScoreAdjacency(
            Candidate Previous, Candidate Next, out int BeforeAfter, out int Favorites)
        {
            BiomeId PreviousBaseBiome;
            bool KnownPrevious = Previous.Source.TryGetMetadataBiome(out PreviousBaseBiome);
            BiomeId NextBaseBiome;
            bool KnownNext = Next.Source.TryGetMetadataBiome(out NextBaseBiome);
            BeforeAfter = 0;
            if (KnownNext && Previous.Metadata != null &&
                Previous.Metadata.PrefersBefore(NextBaseBiome))
            {
                BeforeAfter++;
            }
            if (KnownPrevious && Next.Metadata != null &&
                Next.Metadata.PrefersAfter(PreviousBaseBiome))
            {
                BeforeAfter++;
            }
            Favorites = 0;
            if (KnownNext && Previous.Metadata != null && Previous.Metadata.Favors(NextBaseBiome))
            {
                Favorites++;
            }
            if (KnownPrevious && Next.Metadata != null && Next.Metadata.Favors(PreviousBaseBiome))
            {
                Favorites++;
            }
        }

        /// <summary>
        /// Compares in this order: more overwrite substitutions, then higher before/after score,
        /// then higher favorite score, then lower rank, then lower state index. Fully identical
        /// keys return false, so an existing entry is kept.
        /// </summary>
        private static bool Better(
            int overwrites, int beforeAfter, int favorites, int rank, int stateIndex,
            int otherOverwrites, int otherBeforeAfter, int otherFavorites, int otherRank, int otherStateIndex)
        {
            return overwrites > otherOverwrites ||
                   overwrites == otherOverwrites && (beforeAfter > otherBeforeAfter ||
                   beforeAfter == otherBeforeAfter && (favorites > otherFavorites ||
                   favorites == otherFavorites && (rank < otherRank ||
                   rank == otherRank && stateIndex < otherStateIndex)));
        }

        /// <summary>
        /// Compares two states of the same candidate by their predecessors' rank and index, since
        /// states still being pruned have no rank of their own.
        /// </summary>
        private static bool BetterPath(State state, State other, IReadOnlyList<State> states)
        {
            return Better(state.OverwriteSubstitutions, state.BeforeAfterScore, state.FavoriteScore,
                states[state.Previous].Rank, state.Previous,
                other.OverwriteSubstitutions, other.BeforeAfterScore, other.FavoriteScore,
                states[other.Previous].Rank, other.Previous);
        }

        /// <summary>
        /// Gives each state at a position a dense rank, sorted by predecessor rank, then stable
        /// segment ID, then state index; states that share predecessor rank and segment ID share a
        /// rank. For example, keys (0,"a"), (0,"a"), (0,"b"), (1,"a") get ranks 0, 0, 1, 2.
        /// First-position states use predecessor rank -1, so they rank by segment ID alone.
        /// </summary>
        private static void AssignRanks(Position position, List<State> states)
        {
            var Keys = new List<RankKey>();
            for (int ICandidate = 0; ICandidate < position.Candidates.Length; ICandidate++)
            {
                foreach (int StateIndex in position.States[ICandidate])
                {
                    State current = states[StateIndex];
                    int PreviousRank = current.Previous >= 0 ? states[current.Previous].Rank : -1;
                    Keys.Add(new RankKey(StateIndex, PreviousRank,
                        position.Candidates[current.CandidateIndex].StableSegmentId));
                }
            }
            Keys.Sort(RankKeyComparer.Instance);
            // LastPrevious starts at int.MinValue, which no predecessor rank (always -1 or more)
            // equals, so the first key always opens rank 0.
            int NextRank = -1, LastPrevious = int.MinValue;
            string LastSegment = null;
            foreach (RankKey Key in Keys)
            {
                if (Key.PreviousRank != LastPrevious ||
                    !string.Equals(Key.StableSegmentId, LastSegment, StringComparison.Ordinal))
                {
                    NextRank++; LastPrevious = Key.PreviousRank; LastSegment = Key.StableSegmentId;
                }
                // State is a struct, so the list indexer returns a copy; the copy is changed and
                // written back.
                State state = states[Key.StateIndex]; state.Rank = NextRank; states[Key.StateIndex] = state;
            }
        }

        /// <summary>
        /// Holds one token's candidates and, for each candidate index, the indices in Solve's
        /// States list of the partial paths ending there.
        /// </summary>
        private sealed class Position
        {
            internal Position(Candidate[] candidates)
            {
                Candidates = candidates;
                States = new List<int>[candidates.Length];
                for (int Index = 0; Index < States.Length; Index++) { States[Index] = new List<int>(); }
            }
            internal Candidate[] Candidates { get; private set; }
            internal List<int>[] States { get; private set; }
        }

        /// <summary>
        /// Throws when the source is a non-owner member of a catalog group; both it and its owner
        /// are read as custom segments to name their biomes in the message.
        /// </summary>
        private static void RejectGroupPrefix(LayoutSegmentCatalog Catalog, LayoutSegmentSource Source)
        {
            LayoutSegmentSource Owner;
            if (!Catalog.TryGetGroupOwner(Source, out Owner)) { return; }
            throw InternalGroupMember(((CustomLayoutSegmentSource)Source).MetadataBiome,
                ((CustomLayoutSegmentSource)Owner).MetadataBiome);
        }

        /// <summary>
        /// Biome-ID form of the same check, used for biome tokens before candidates are gathered.
        /// </summary>
        private static void RejectGroupPrefix(LayoutSegmentCatalog Catalog, BiomeId Prefix)
        {
            LayoutSegmentSource Owner;
            if (!Catalog.TryGetGroupOwner(Prefix, out Owner)) { return; }
            throw InternalGroupMember(Prefix, ((CustomLayoutSegmentSource)Owner).MetadataBiome);
        }

        private static InvalidOperationException InternalGroupMember(BiomeId Prefix, BiomeId Owner)
        {
            return new InvalidOperationException(string.Format(
                "Biome '{0}' is an internal member of group '{1}'; use '{2}'.", Prefix, Owner, Owner));
        }

        /// <summary>
        /// Does nothing unless the catalog has groups. Then every custom source must have effective
        /// metadata, none may aim a relationship at a group member, and group members must also be
        /// neutral.
        /// </summary>
        internal static void ValidateGroupConfiguration(
            LayoutSegmentCatalog Catalog, BiomeLayoutConfigSnapshot Biomes)
        {
            if (!Catalog.HasGroups) { return; }
            foreach (LayoutSegmentSource Source in Catalog.AllValues)
            {
                var Custom = Source as CustomLayoutSegmentSource;
                if (Custom == null) { continue; }
                BiomeLayoutConfigValues Metadata = BiomeMetadataLayoutSolver.Metadata(Custom, Biomes);
                LayoutSegmentSource Owner;
                if (Catalog.TryGetGroupOwner(Source, out Owner))
                {
                    ValidateNeutralPrefix(Metadata, Custom.MetadataBiome);
                }
                ValidateRelationships(Catalog, Metadata);
            }
        }

        /// <summary>
        /// Throws rather than returning null, so candidates built from custom sources always carry
        /// metadata.
        /// </summary>
        private static BiomeLayoutConfigValues Metadata(
            CustomLayoutSegmentSource Source, BiomeLayoutConfigSnapshot Biomes)
        {
            BiomeLayoutConfigValues Result;
            if (!Biomes.TryGet(Source.MetadataBiome, out Result))
            {
                throw new InvalidOperationException("Custom segment '" + Source.Id +
                                                    "' has no effective biome configuration.");
            }
            return Result;
        }

        /// <summary>
        /// The local function applies the same check to all four relationship lists; the first
        /// target that is a group member throws and names the owner to use.
        /// </summary>
        private static void ValidateRelationships(
            LayoutSegmentCatalog Catalog, BiomeLayoutConfigValues Metadata)
        {
            Validate(Metadata.Favorites, "Favorites"); Validate(Metadata.Overwrites, "Overwrites");
            Validate(Metadata.Before, "Before"); Validate(Metadata.After, "After");
            void Validate(IReadOnlyList<BiomeId> Values, string Name)
            {
                foreach (BiomeId Target in Values)
                {
                    LayoutSegmentSource Owner;
                    if (Catalog.TryGetGroupOwner(Target, out Owner))
                    {
                        throw new InvalidOperationException(string.Format(
                            "Biome '{0}' {1} targets internal group member '{2}'; ",
                            Metadata.Id, Name, Target) + string.Format("use '{0}'.",
                            ((CustomLayoutSegmentSource)Owner).MetadataBiome));
                    }
                }
            }
        }

        /// <summary>
        /// A group member passes only when SpawnChance is exactly 100 and its Favorites,
        /// Overwrites, Before and After lists are all empty; anything else throws.
        /// </summary>
        private static void ValidateNeutralPrefix(
            BiomeLayoutConfigValues Metadata, BiomeId Prefix)
        {
            if (Metadata.SpawnChance == 100 && Metadata.Favorites.Length == 0 &&
                Metadata.Overwrites.Length == 0 && Metadata.Before.Length == 0 &&
                Metadata.After.Length == 0)
            {
                return;
            }
            throw new InvalidOperationException(string.Format(
                "Biome group prefix '{0}' requires SpawnChance 100 and no effective layout relationships.",
                Prefix));
        }

        /// <summary>
        /// Validated, read-only token list that Resolve consumes through Tokens and Description.
        /// </summary>
        internal sealed class Sequence
        {
            internal Sequence(IReadOnlyList<Token> Tokens, string Description)
            {
                if (Tokens == null) { throw new ArgumentNullException("Tokens"); }
                if (Description == null) { throw new ArgumentNullException("Description"); }
                // Length is checked before nulls, so an over-long list with a null entry reports
                // the length error.
                if (Tokens.Count > MaximumOrdinaryTokens)
                {
                    throw new InvalidOperationException(string.Format(
                        "{0} contains more than {1} ordinary segments.", Description,
                        MaximumOrdinaryTokens));
                }
                if (Tokens.Count == 0)
                {
                    throw new InvalidOperationException(Description + " contains no ordinary segments.");
                }
                // Tokens are copied into a read-only array, so later changes to the caller's list
                // do not affect the sequence.
                var Copy = new Token[Tokens.Count];
                for (int Index = 0; Index < Copy.Length; Index++)
                {
                    Copy[Index] = Tokens[Index] ?? throw new ArgumentException(
                        string.Format("{0} contains a missing token at index {1}.",
                            Description, Index), "Tokens");
                }
                this.Tokens = Array.AsReadOnly(Copy);
                this.Description = Description;
            }
            internal IReadOnlyList<Token> Tokens { get; private set; }
            internal string Description { get; private set; }
        }

        /// <summary>
        /// The candidates array is stored as given; requestedBiome is set only for biome-based
        /// tokens and drives StableKey.
        /// </summary>
        internal sealed class Token
        {
            private readonly Candidate[] candidates;
            private readonly BiomeId? requestedBiome;
            internal Token(Candidate[] candidates, BiomeId? requestedBiome)
            {
                this.candidates = candidates;
                this.requestedBiome = requestedBiome;
            }
            internal Candidate[] Candidates { get { return candidates; } }
            /// <summary>
            /// True when every candidate is a nadir segment; an empty candidate array also gives
            /// true.
            /// </summary>
            internal bool IsNadir
            {
                get
                {
                    foreach (Candidate candidate in candidates)
                    {
                        if (!(candidate.Source is NadirLayoutSegmentSource))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            /// <summary>
            /// Biome tokens key by the requested biome, so the key is the same whichever owner
            /// Solve later picks; other tokens key by their first candidate's stable ID.
            /// </summary>
            internal string StableKey
            {
                get
                {
                    return requestedBiome.HasValue
                        ? "biome/" + requestedBiome.Value.Value
                        : "segment/" + candidates[0].StableSegmentId;
                }
            }
            /// <summary>
            /// Uses Solve's connector rule, exit of one candidate to entry of the next, but only
            /// asks whether any pair connects, ignoring slots and scores.
            /// </summary>
            internal bool CanTransitionTo(Token next)
            {
                foreach (Candidate previous in candidates)
                {
                    foreach (Candidate following in next.candidates)
                    {
                        if (Compatible(previous.Source, following.EntrySource))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            /// <summary>
            /// Matches when any candidate's exit source is the same object as any of the anchor's,
            /// so a biome token matches a locked token for one of its owners.
            /// </summary>
            internal bool MatchesAnchor(Token anchor)
            {
                foreach (Candidate candidate in candidates)
                {
                    foreach (Candidate otherCandidate in anchor.candidates)
                    {
                        if (ReferenceEquals(candidate.Source, otherCandidate.Source))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// One selectable choice for a token: Sources lists what it occupies in order, entry first
        /// and exit last, and its length is the slot cost.
        /// </summary>
        internal readonly struct Candidate
        {
            internal Candidate(
                LayoutSegmentSource[] Sources,
                BiomeLayoutConfigValues Metadata, bool IsOverwrite, string StableSegmentId)
            {
                this.Sources = Sources; this.Metadata = Metadata;
                this.IsOverwrite = IsOverwrite; this.StableSegmentId = StableSegmentId;
            }
            internal LayoutSegmentSource[] Sources { get; }
            internal LayoutSegmentSource Source { get { return Sources[Sources.Length - 1]; } }
            internal LayoutSegmentSource EntrySource { get { return Sources[0]; } }
            /// <summary>
            /// For example, a kiln composite costs 2 and a single segment costs 1.
            /// </summary>
            internal int SlotCost { get { return Sources.Length; } }
            internal BiomeLayoutConfigValues Metadata { get; }
            /// <summary>
            /// True only for candidates that match a biome token through metadata overwrites alone.
            /// </summary>
            internal bool IsOverwrite { get; }
            internal string StableSegmentId { get; }
        }

        /// <summary>
        /// A partial path through the positions; Previous indexes the predecessor in Solve's States
        /// list and is -1 at the first position.
        /// </summary>
        private struct State
        {
            /// <summary>
            /// Number of overwrite candidates on the path; a higher count wins in Better.
            /// </summary>
            internal int OverwriteSubstitutions;
            internal int BeforeAfterScore;
            internal int FavoriteScore;
            internal int Previous;
            internal int CandidateIndex;
            /// <summary>
            /// Total slots used from the first position through this one, never above the slot
            /// limit.
            /// </summary>
            internal int Slots;
            /// <summary>
            /// Left at 0 by the constructor and set later by AssignRanks.
            /// </summary>
            internal int Rank;

            internal State(
                int overwriteSubstitutions, int beforeAfterScore, int favoriteScore,
                int previous, int candidateIndex, int slots)
            {
                OverwriteSubstitutions = overwriteSubstitutions;
                BeforeAfterScore = beforeAfterScore;
                FavoriteScore = favoriteScore;
                Previous = previous;
                CandidateIndex = candidateIndex;
                Slots = slots;
                Rank = 0;
            }
        }

        /// <summary>
        /// Sort key for AssignRanks, pairing a state index with its predecessor rank and segment
        /// ID.
        /// </summary>
        private readonly struct RankKey
        {
            internal RankKey(int stateIndex, int previousRank, string stableSegmentId)
            {
                StateIndex = stateIndex;
                PreviousRank = previousRank;
                StableSegmentId = stableSegmentId;
            }
            internal int StateIndex { get; }
            internal int PreviousRank { get; }
            internal string StableSegmentId { get; }
        }

        /// <summary>
        /// Ordinal comparison keeps candidate order independent of culture, which keeps candidate
        /// indices and tie-breaks reproducible.
        /// </summary>
        private sealed class CandidateComparer : IComparer<Candidate>
        {
            internal static readonly CandidateComparer Instance = new CandidateComparer();
            public int Compare(Candidate left, Candidate right)
            {
                int Result = StringComparer.Ordinal.Compare(left.StableSegmentId, right.StableSegmentId);
                return Result == 0 ? StringComparer.Ordinal.Compare(left.Source.Id, right.Source.Id) : Result;
            }
        }

        /// <summary>
        /// The state index is the final key, so the order is fully determined even though List.Sort
        /// is not stable.
        /// </summary>
        private sealed class RankKeyComparer : IComparer<RankKey>
        {
            internal static readonly RankKeyComparer Instance = new RankKeyComparer();
            public int Compare(RankKey left, RankKey right)
            {
                int Result = left.PreviousRank.CompareTo(right.PreviousRank);
                if (Result != 0) { return Result; }
                Result = StringComparer.Ordinal.Compare(left.StableSegmentId, right.StableSegmentId);
                return Result == 0 ? left.StateIndex.CompareTo(right.StateIndex) : Result;
            }
        }
    }
}
