/*
 * Builds a sealed, read-only index of PEAK's native Luggage components by walking the MapHandler
 * segment prefabs breadth-first, following PropSpawner prop lists into further prefabs, and filing
 * each Luggage under its prefab name, object name and display name. Each Luggage becomes one
 * NativeLuggageCandidate, which snapshots a behavior contract (NativeLuggageSelection, compared by
 * fingerprint) and a content contract (NativeLuggageContents, with a byte-level fingerprint), or
 * records why either cannot be captured. Name lookups are allowed only after the catalog is
 * sealed, and a catalog must be sealed before Publish makes it the Runtime instance.
 * NativeLuggageContents.ApplyTo later writes a captured content contract back onto a target
 * Luggage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Immutable runtime-prefab-to-native-Luggage bridge.
/// </summary>
internal sealed class NativeLuggageCatalog
{
    /// <summary>
    /// The catalog last handed to Publish; null until then or after Clear, in which case Runtime
    /// falls back to the shared Empty catalog.
    /// </summary>
    private static NativeLuggageCatalog Published;

    internal bool IsSealed => Sealed;

    /// <summary>
    /// Never returns null: without a published catalog, callers get Empty, which is sealed but
    /// holds no tokens, so every lookup on it throws a 'cannot resolve' error.
    /// </summary>
    internal static NativeLuggageCatalog Runtime => Published ?? Empty;

    /// <summary>
    /// Passing null is accepted and behaves like Clear; an unsealed catalog is rejected so a
    /// half-built index can never become the Runtime instance.
    /// </summary>
    internal static void Publish(NativeLuggageCatalog Catalog)
    {
        if (Catalog != null && !Catalog.IsSealed)
            throw new InvalidOperationException("The native luggage catalog must be sealed before publication.");
        Published = Catalog;
    }

    internal static void Clear() => Published = null;

    /// <summary>
    /// Breadth-first walk: the segment and variant-segment arrays seed the queue, each dequeued
    /// prefab contributes its Luggage components, and its PropSpawner props are queued in turn, so
    /// luggage nested several prop levels deep is still found. The result is sealed before it is
    /// returned; publishing it is left to the caller.
    /// </summary>
    internal static NativeLuggageCatalog CreateCanonicalCatalog(MapHandler Handler)
    {
        // The implicit bool check on a Unity object treats a destroyed MapHandler as missing, not
        // only a null reference.
        if (!Handler)
            throw new InvalidOperationException("PEAK's canonical MapHandler luggage catalog is unavailable.");
        if (Handler.segments == null || Handler.variantSegments == null)
            throw new InvalidOperationException("PEAK's canonical MapHandler segment catalog is unavailable.");

        var catalog = new NativeLuggageCatalog();
        var pending = new Queue<GameObject>();
        // Instance IDs of every GameObject already queued; a prefab reached from several segments
        // or props is scanned once, and a prop list that leads back to an earlier prefab cannot
        // loop forever.
        var seen = new HashSet<int>();

        void Enqueue(GameObject value)
        {
            // Null or destroyed references are dropped here, so unset segment fields and prop
            // entries do not fail the walk.
            if (value && seen.Add(value.GetInstanceID()))
                pending.Enqueue(value);
        }

        // Only the four object fields of each segment are followed; null arrays and null segments
        // are skipped here, whereas null arrays on the handler itself were rejected above.
        void Scan(MapHandler.MapSegment[] segments)
        {
            if (segments == null)
                return;
            foreach (var segment in segments)
            {
                if (segment == null)
                    continue;
                Enqueue(segment._segmentParent);
                Enqueue(segment._segmentCampfire);
                Enqueue(segment.wallNext);
                Enqueue(segment.wallPrevious);
            }
        }

        Scan(Handler.segments);
        Scan(Handler.variantSegments);
        while (pending.Count > 0)
        {
            var prefab = pending.Dequeue();
            // The true argument includes inactive children, so luggage disabled inside a prefab is
            // still indexed.
            foreach (var luggage in prefab.GetComponentsInChildren<Luggage>(true))
            {
                // Luggage under a JalletixLuggageAuthoring, on itself or any ancestor, is left out so
                // authored containers are never treated as native sources.
                if (luggage && !HasAuthoring(luggage))
                    catalog.Add(prefab, luggage);
            }
            foreach (var spawner in prefab.GetComponentsInChildren<PropSpawner>(true))
            {
                if (!spawner)
                    continue;
                // Props come from NativePrefabContracts.EffectiveProps rather than a field read
                // directly; a null result means the spawner adds nothing to the walk.
                var props = NativePrefabContracts.EffectiveProps(spawner);
                if (props == null)
                    continue;
                foreach (var spawnPrefab in props)
                    Enqueue(spawnPrefab);
            }
        }

        // Sealing also drops the source-ID map, which is only needed while Add is merging repeated
        // sources.
        catalog.Seal();
        return catalog;
    }

    internal static NativeLuggageCatalog Empty { get; } = CreateEmpty();
    /// <summary>
    /// Set once by Seal and never reset; Add requires it false, the lookups require it true.
    /// </summary>
    private bool Sealed;
    /// <summary>
    /// Normalized name to every distinct candidate that carries that name. Ordinal comparison makes
    /// tokens case-sensitive, so 'Crate' and 'crate' are separate keys.
    /// </summary>
    private readonly Dictionary<string, List<NativeLuggageCandidate>> Tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Build-time only: lets one Luggage reached through several prefabs map to a single candidate.
    /// Emptied by Seal.
    /// </summary>
    private readonly Dictionary<int, NativeLuggageCandidate> CandidatesBySourceId = new();
    /// <summary>
    /// All candidates in the order the walk first found them; ResolveContents returns the contents
    /// of the first eligible entry in this order.
    /// </summary>
    private readonly List<NativeLuggageCandidate> Candidates = new();

    /// <summary>
    /// Checks the Luggage's own object and then its ancestors, inactive ones included.
    /// </summary>
    internal static bool HasAuthoring(Luggage Value) =>
        Value.GetComponent<JalletixLuggageAuthoring>() || Value.GetComponentInParent<JalletixLuggageAuthoring>(true);

    /// <summary>
    /// Applies the same gates as the candidate constructor: a Luggage subclass or one with
    /// spawnUpTowardsTarget never matches, and a selection that fails to capture counts as no match
    /// instead of throwing.
    /// </summary>
    internal static bool Matches(Luggage Candidate, NativeLuggageFingerprint Expected)
    {
        if (Candidate.GetType() != typeof(Luggage) || Candidate.spawnUpTowardsTarget)
            return false;
        return NativeLuggageSelection.TryCapture(Candidate, out var selection, out _) &&
            NativeLuggageFingerprint.Create(selection).Equals(Expected);
    }

    /// <summary>
    /// Strict lookup for copying a whole native Luggage: the token must name exactly one candidate,
    /// that candidate must be fully supported, and no other candidate may share its behavior
    /// fingerprint. For example, two prefabs with the same name but different Luggage sources give
    /// a list of two and fail with 'distinct sources'.
    /// </summary>
    internal NativeLuggageCandidate Resolve(string Token, string Context)
    {
        if (!Sealed)
            throw new InvalidOperationException("The native luggage catalog is not sealed.");
        // Normalizing first lets a runtime instance name such as 'Crate (Clone)' find the entry
        // stored under 'Crate'.
        Token = Normalize(Token);
        if (!Tokens.TryGetValue(Token, out var candidates) || candidates.Count == 0)
            throw new InvalidOperationException($"{Context} cannot resolve canonical PEAK luggage ID '{Token}'.");
        if (candidates.Count != 1)
            throw new InvalidOperationException($"{Context} resolved canonical PEAK luggage ID '{Token}' to distinct sources.");
        var candidate = candidates[0];
        // A supported candidate always has a non-null Fingerprint, because the constructor sets
        // UnsupportedReason on every path that skips it, so the comparison below has a value to
        // match.
        if (candidate.UnsupportedReason is string reason)
            throw new NotSupportedException($"{Context} is unsupported: {reason}");
        // Linear scan over every candidate, skipping itself by reference; an equal fingerprint
        // anywhere else means the token does not identify one behavior uniquely. Candidates
        // without a fingerprint are ignored.
        foreach (var other in Candidates)
        {
            if (!ReferenceEquals(other, candidate) && other.Fingerprint != null &&
                other.Fingerprint.Equals(candidate.Fingerprint))
            {
                throw new InvalidOperationException(
                    $"{Context} has a fingerprint shared by distinct canonical PEAK luggage sources.");
            }
        }
        return candidate;
    }

    /// <summary>
    /// Looser than Resolve: several candidates may share the token as long as every one yields
    /// byte-identical contents. Only the content contract is checked, so a candidate Resolve
    /// rejects for spawnUpTowardsTarget can still resolve here.
    /// </summary>
    internal NativeLuggageContents ResolveContents(string Token, string Context)
    {
        if (!Sealed)
            throw new InvalidOperationException("The native luggage catalog is not sealed.");
        Token = Normalize(Token);
        if (!Tokens.TryGetValue(Token, out var candidates) || candidates.Count == 0)
            throw new InvalidOperationException($"{Context} cannot resolve canonical PEAK luggage ID '{Token}'.");
        return ResolveContents(candidates, Context, Progression: false);
    }

    /// <summary>
    /// Not keyed by name: considers every candidate flagged as ProgressionSource, which must all
    /// agree on one contents fingerprint; with none flagged it throws 'cannot resolve'.
    /// </summary>
    internal NativeLuggageContents ResolveProgression(string Context)
    {
        if (!Sealed)
            throw new InvalidOperationException("The native luggage catalog is not sealed.");
        return ResolveContents(Candidates, Context, Progression: true);
    }

    /// <summary>
    /// Shared agreement check. The first eligible candidate's contents become the result and each
    /// later one must match its fingerprint; one eligible candidate without contents fails the
    /// whole call with NotSupportedException even if the rest agree. For example, A and B both with
    /// contents X return A's X; adding C with contents Y throws 'distinct'.
    /// </summary>
    private static NativeLuggageContents ResolveContents(
        IReadOnlyList<NativeLuggageCandidate> Candidates,
        string Context,
        bool Progression)
    {
        NativeLuggageContents resolved = null;
        foreach (var candidate in Candidates)
        {
            if (Progression && !candidate.ProgressionSource)
                continue;
            var contents = candidate.Contents;
            if (contents == null)
                throw new NotSupportedException($"{Context} is unsupported: {candidate.ContentsUnsupportedReason}.");
            if (resolved == null)
                resolved = contents;
            else if (!resolved.Fingerprint.Equals(contents.Fingerprint))
                throw new InvalidOperationException($"{Context} resolves to distinct native luggage contents.");
        }
        // resolved stays null only when no candidate was eligible, which cannot happen for a token
        // lookup because its list was checked to be non-empty and every entry is eligible.
        return resolved ?? throw new InvalidOperationException($"{Context} cannot resolve native luggage contents.");
    }

    /// <summary>
    /// Merges by the Luggage's instance ID: a source found again through another prefab reuses its
    /// candidate, while the name of each prefab it was found under is added as a token.
    /// </summary>
    private void Add(GameObject Prefab, Luggage Source)
    {
        if (Sealed)
            throw new InvalidOperationException("The native luggage catalog is sealed.");
        var sourceId = Source.GetInstanceID();
        if (!CandidatesBySourceId.TryGetValue(sourceId, out var candidate))
        {
            // The candidate constructor captures both contracts at once, so every failure reason
            // is recorded while building rather than at lookup.
            candidate = new NativeLuggageCandidate(Source);
            CandidatesBySourceId.Add(sourceId, candidate);
            Candidates.Add(candidate);
        }
        AddToken(Prefab.name, candidate);
        AddToken(Source.gameObject.name, candidate);
        // displayName may be null; Normalize turns it into an empty string, which AddToken skips.
        AddToken(Source.displayName, candidate);
    }

    /// <summary>
    /// Empty tokens are never indexed, and a candidate appears at most once per token, so a list
    /// longer than one always means distinct sources.
    /// </summary>
    private void AddToken(string Token, NativeLuggageCandidate Candidate)
    {
        Token = Normalize(Token);
        if (Token.Length == 0)
            return;
        if (!Tokens.TryGetValue(Token, out var candidates))
            Tokens.Add(Token, candidates = new List<NativeLuggageCandidate>());
        if (!candidates.Contains(Candidate))
            candidates.Add(Candidate);
    }

    private void Seal()
    {
        Sealed = true;
        // Clearing the map leaves Candidates and Tokens intact, so lookups keep working after
        // sealing.
        CandidatesBySourceId.Clear();
    }

    /// <summary>
    /// Strips one trailing '(Clone)' plus any whitespace before it, and maps null to an empty
    /// string. 'Crate (Clone)' and 'Crate(Clone)' both become 'Crate', a bare '(Clone)' becomes
    /// empty, and only one suffix goes, so 'Crate (Clone)(Clone)' becomes 'Crate (Clone)'.
    /// </summary>
    private static string Normalize(string Value)
    {
        Value ??= "";
        return Value.EndsWith("(Clone)", StringComparison.Ordinal)
            ? Value[..^"(Clone)".Length].TrimEnd()
            : Value;
    }

    /// <summary>
    /// Builds the shared placeholder used by Runtime; sealing it with no candidates makes every
    /// lookup fail with a resolve error rather than a sealing error.
    /// </summary>
    private static NativeLuggageCatalog CreateEmpty()
    {
        var result = new NativeLuggageCatalog();
        result.Seal();
        return result;
    }
}

/// <summary>One concrete canonical PEAK Luggage instance plus its selection/behavior contract.</summary>
internal sealed class NativeLuggageCandidate
{
    /// <summary>
    /// Contents and the full behavior contract are captured independently: a subtype gets reasons
    /// for both, while an exact Luggage may have Contents yet still be unsupported because of
    /// spawnUpTowardsTarget or a failed selection capture. Fingerprint is set only when
    /// UnsupportedReason is not.
    /// </summary>
    internal NativeLuggageCandidate(Luggage Source)
    {
        var type = Source.GetType();
        var exactType = type == typeof(Luggage);
        // Marks luggage that picks contents by height; a null or empty pool list keeps it out of
        // ResolveProgression.
        ProgressionSource = exactType && Source.spawnMode == Spawner.SpawnMode.FromListByHeight &&
            Source.heightBasedSpawnPools is { Count: > 0 };
        if (exactType)
        {
            if (NativeLuggageContents.TryCreate(Source, out var contents, out var reason))
                Contents = contents;
            else
                ContentsUnsupportedReason = reason;
        }
        else
        {
            ContentsUnsupportedReason = $"native subtype '{type.FullName}' has no contents contract";
        }
        if (!exactType)
        {
            UnsupportedReason = $"native subtype '{type.FullName}' has no complete copy contract";
            return;
        }
        if (Source.spawnUpTowardsTarget)
        {
            UnsupportedReason = "spawnUpTowardsTarget cannot be remapped into an authored luggage root";
            return;
        }
        if (!NativeLuggageSelection.TryCapture(Source, out var selection, out var failure))
        {
            UnsupportedReason = failure;
            return;
        }
        Fingerprint = NativeLuggageFingerprint.Create(selection);
    }

    internal NativeLuggageFingerprint Fingerprint { get; }
    internal string UnsupportedReason { get; }
    internal NativeLuggageContents Contents { get; }
    internal string ContentsUnsupportedReason { get; }
    internal bool ProgressionSource { get; }
}

/// <summary>Managed behavior contract captured from a native Luggage.</summary>
internal sealed class NativeLuggageSelection
{
    /// <summary>
    /// Null when the source had no height list, empty when it had an empty one; HasHeights tells
    /// the two apart.
    /// </summary>
    private readonly NativeHeightSelection[] Heights;

    /// <summary>
    /// Copies the scalar settings straight from the source; object references arrive already
    /// captured by TryCapture.
    /// </summary>
    private NativeLuggageSelection(
        Luggage Source,
        NativePrefabSelection SpawnedObjectPrefab,
        NativeSpawnList Spawns,
        NativeHeightSelection[] Heights,
        NativePrefabSelection FallbackSpawn)
    {
        DisplayName = Source.displayName ?? "";
        TimeToOpen = Source.timeToOpen;
        PlayersInRoomRequirement = Source.playersInRoomRequirement;
        BelowAscentRequirement = Source.belowAscentRequirement;
        NormalRunsOnly = Source.normalRunsOnly;
        SpawnMode = Source.spawnMode;
        BaseSpawnChance = Source.baseSpawnChance;
        this.SpawnedObjectPrefab = SpawnedObjectPrefab;
        this.Spawns = Spawns;
        SpawnPool = Source.spawnPool;
        CanRepeatSpawns = Source.canRepeatSpawns;
        SpawnTransformIsSpawnerTransform = Source.spawnTransformIsSpawnerTransform;
        SpawnAwayFromUpTarget = Source.spawnAwayFromUpTarget;
        CenterItemsVisually = Source.centerItemsVisually;
        SpawnOnStart = Source.spawnOnStart;
        IsKinematic = Source.isKinematic;
        this.Heights = Heights;
        this.FallbackSpawn = FallbackSpawn;
    }

    internal string DisplayName { get; }
    internal float TimeToOpen { get; }
    internal int PlayersInRoomRequirement { get; }
    internal int BelowAscentRequirement { get; }
    internal bool NormalRunsOnly { get; }
    internal Spawner.SpawnMode SpawnMode { get; }
    internal float BaseSpawnChance { get; }
    internal NativePrefabSelection SpawnedObjectPrefab { get; }
    internal NativeSpawnList Spawns { get; }
    internal SpawnPool SpawnPool { get; }
    internal bool CanRepeatSpawns { get; }
    internal bool SpawnTransformIsSpawnerTransform { get; }
    internal bool SpawnAwayFromUpTarget { get; }
    internal bool CenterItemsVisually { get; }
    internal bool SpawnOnStart { get; }
    internal bool IsKinematic { get; }
    internal bool HasHeights => Heights != null;
    internal int HeightCount => Heights?.Length ?? 0;
    internal NativePrefabSelection FallbackSpawn { get; }
    internal NativeHeightSelection HeightAt(int Index) => Heights[Index];

    /// <summary>
    /// Captures spawnedObjectPrefab, then fallbackSpawn, then the spawns list, then heights; the
    /// first failure stops with Selection null and that step's Reason. Unlike
    /// NativeLuggageContents.TryCreate, all of these are captured whatever the spawn mode, and an
    /// empty height list is accepted.
    /// </summary>
    internal static bool TryCapture(Luggage Source, out NativeLuggageSelection Selection, out string Reason)
    {
        Selection = null;
        if (!NativePrefabSelection.TryCapture(
                Source.spawnedObjectPrefab, "spawnedObjectPrefab", out var spawned, out Reason) ||
            !NativePrefabSelection.TryCapture(
                Source.fallbackSpawn, "fallbackSpawn", out var fallback, out Reason))
        {
            return false;
        }
        NativeSpawnList spawns = null;
        // A missing or destroyed SpawnList leaves Spawns null rather than failing.
        if (Source.spawns && !NativeSpawnList.TryCapture(Source.spawns, out spawns, out Reason))
            return false;
        NativeHeightSelection[] heights = null;
        if (Source.heightBasedSpawnPools is { } pools)
        {
            // Zero pools give a shared empty array, so HasHeights is still true for an empty list.
            heights = pools.Count == 0 ? Array.Empty<NativeHeightSelection>() : new NativeHeightSelection[pools.Count];
            for (var index = 0; index < heights.Length; index++)
            {
                var entry = pools[index];
                if (entry == null)
                {
                    Reason = "heightBasedSpawnPools contains a null entry";
                    return false;
                }
                heights[index] = new NativeHeightSelection(entry);
            }
        }
        Selection = new NativeLuggageSelection(Source, spawned, spawns, heights, fallback);
        Reason = "";
        return true;
    }

    /// <summary>
    /// Neutral native-shape identity for a staged bare-native Luggage source,
    /// using JalletixStagedLuggageShapeContract's neutral shape check.
    /// </summary>
    internal static bool MatchesStagedSpawner(Luggage Value, bool CanRepeatSpawns, int SpawnSpotCount) =>
        JalletixStagedLuggageShapeContract.MatchesNeutral(Value, CanRepeatSpawns) &&
        Value.spawnPointMode == Spawner.SpawnPointMode.RandomTransformInList &&
        Value.spawnSpots is { } spots && spots.Count == SpawnSpotCount &&
        Value.weightedSpawnSpots is { Count: 0 };
}

/// <summary>Immutable copy of one height-based SpawnPool eligibility route.</summary>
internal readonly struct NativeHeightSelection
{
    /// <summary>
    /// Copies each field of a height entry by value; Create builds a fresh entry from them, so the
    /// route can be written to another Luggage without sharing the original entry object.
    /// </summary>
    internal NativeHeightSelection(Spawner.HeightBasedSpawnListEntry Source)
    {
        SpawnPool = Source.spawnPool;
        MinimumHeight = Source.minimumHeight;
        MinimumZ = Source.minimumZ;
        HasBiomeRequirement = Source.hasBiomeRequirement;
        BiomeRequirement = Source.biomeRequirement;
    }

    internal SpawnPool SpawnPool { get; }
    internal float MinimumHeight { get; }
    internal float MinimumZ { get; }
    internal bool HasBiomeRequirement { get; }
    internal Biome.BiomeType BiomeRequirement { get; }

    internal Spawner.HeightBasedSpawnListEntry Create() => new()
    {
        spawnPool = SpawnPool,
        minimumHeight = MinimumHeight,
        minimumZ = MinimumZ,
        hasBiomeRequirement = HasBiomeRequirement,
        biomeRequirement = BiomeRequirement
    };
}

/// <summary>Immutable copy of a native Spawner child selection list.</summary>
internal sealed class NativeSpawnList
{
    /// <summary>
    /// Null when the source SpawnList had no items list; the slot of each null item entry is left
    /// null.
    /// </summary>
    private readonly NativeSpawnEntry[] Entries;

    private NativeSpawnList(string Name, NativeSpawnEntry[] Entries)
    {
        this.Name = Name;
        this.Entries = Entries;
    }

    internal string Name { get; }
    internal bool HasEntries => Entries != null;
    internal int EntryCount => Entries?.Length ?? 0;
    internal NativeSpawnEntry EntryAt(int Index) => Entries[Index];

    /// <summary>
    /// Fails only when an item's prefab cannot be captured, such as a reference to a scene object;
    /// null entries are skipped, not rejected. The list name always comes from the SpawnList's
    /// GameObject.
    /// </summary>
    internal static bool TryCapture(SpawnList Source, out NativeSpawnList Result, out string Reason)
    {
        if (Source.items is not { } items)
        {
            Result = new NativeSpawnList(Source.gameObject.name, null);
            Reason = "";
            return true;
        }
        var entries = items.Count == 0 ? Array.Empty<NativeSpawnEntry>() : new NativeSpawnEntry[items.Count];
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = items[index];
            if (entry == null)
                continue;
            if (!NativePrefabSelection.TryCapture(entry.prefab, "spawns item prefab", out var prefab, out Reason))
            {
                Result = null;
                return false;
            }
            entries[index] = new NativeSpawnEntry(prefab, entry.weight, entry.percentageOdds);
        }
        Result = new NativeSpawnList(Source.gameObject.name, entries);
        Reason = "";
        return true;
    }
}

/// <summary>One weighted native SpawnList route with its copied prefab.</summary>
internal sealed class NativeSpawnEntry
{
    internal NativeSpawnEntry(NativePrefabSelection Prefab, int Weight, float PercentageOdds)
    {
        this.Prefab = Prefab;
        this.Weight = Weight;
        this.PercentageOdds = PercentageOdds;
    }

    internal NativePrefabSelection Prefab { get; }
    internal int Weight { get; }
    internal float PercentageOdds { get; }
}

/// <summary>Immutable copy of a possibly-null native asset behavior reference.</summary>
internal sealed class NativePrefabSelection
{
    /// <summary>
    /// Shared result for an absent reference: not present, no name, no items.
    /// </summary>
    private static readonly NativePrefabSelection Missing = new(false, "", Array.Empty<NativeItemSelection>());
    private readonly NativeItemSelection[] Items;

    private NativePrefabSelection(bool Present, string Name, NativeItemSelection[] Items)
    {
        this.Present = Present;
        this.Name = Name;
        this.Items = Items;
    }

    internal bool Present { get; }
    internal string Name { get; }
    internal int ItemCount => Items.Length;
    internal NativeItemSelection ItemAt(int Index) => Items[Index];

    /// <summary>
    /// Selection starts as Missing and stays so on failure. A null or destroyed source succeeds as
    /// Missing; a GameObject in a valid scene fails, so only references without a valid scene, such
    /// as prefab assets, are captured. Every Item in the hierarchy, inactive ones included, is
    /// recorded in GetComponentsInChildren order.
    /// </summary>
    internal static bool TryCapture(
        GameObject Source,
        string Field,
        out NativePrefabSelection Selection,
        out string Reason)
    {
        Selection = Missing;
        if (!Source)
        {
            Reason = "";
            return true;
        }
        if (Source.scene.IsValid())
        {
            Reason = $"{Field} references scene GameObject '{Source.name}'";
            return false;
        }
        var components = Source.GetComponentsInChildren<Item>(true);
        var items = components.Length == 0 ? Array.Empty<NativeItemSelection>() : new NativeItemSelection[components.Length];
        for (var index = 0; index < items.Length; index++)
            items[index] = new NativeItemSelection(components[index]);
        Selection = new NativePrefabSelection(true, Source.name, items);
        Reason = "";
        return true;
    }
}

/// <summary>Immutable descriptive snapshot of one selectable Item component.</summary>
internal readonly struct NativeItemSelection
{
    /// <summary>
    /// A null or destroyed Item gives an empty name and type and ushort.MaxValue as its ID instead
    /// of throwing.
    /// </summary>
    internal NativeItemSelection(Item Source)
    {
        if (!Source)
        {
            Name = "";
            ItemId = ushort.MaxValue;
            TypeName = "";
            return;
        }
        var type = Source.GetType();
        Name = Source.gameObject.name;
        ItemId = Source.itemID;
        // FullName can be null for some types, so the short Name is used then.
        TypeName = type.FullName ?? type.Name;
    }

    internal string Name { get; }
    internal ushort ItemId { get; }
    internal string TypeName { get; }
}

/// <summary>Stable canonical identity of a native luggage-content contract.</summary>
internal sealed class NativeLuggageContentsFingerprint : IEquatable<NativeLuggageContentsFingerprint>
{
    /// <summary>
    /// Written first into every fingerprint, so the identity of the byte encoding is part of what
    /// equality compares.
    /// </summary>
    private const string Protocol = "jalletix/native-luggage-contents/v1";
    private readonly byte[] Data;
    /// <summary>
    /// Computed once from Data by the constructor, so GetHashCode and the quick check in Equals
    /// cost nothing per call.
    /// </summary>
    private readonly int Hash;

    /// <summary>
    /// Each byte is XORed into the running value, which is then multiplied, with unchecked letting
    /// the product wrap in 32 bits. Equal byte arrays always give equal hashes, which keeps
    /// GetHashCode consistent with Equals.
    /// </summary>
    private NativeLuggageContentsFingerprint(byte[] Data)
    {
        this.Data = Data;
        unchecked
        {
            var value = (int)2166136261;
            foreach (var next in Data)
                value = (value ^ next) * 16777619;
            Hash = value;
        }
    }

    /// <summary>
    /// Serializes only the fields the variant uses: 0 writes the spawned prefab, 1 the pool and
    /// fallback, 2 the height count, each height entry and then the fallback. Unused fields
    /// therefore never affect equality, and any other variant throws.
    /// </summary>
    internal static NativeLuggageContentsFingerprint Create(NativeLuggageContents Contents)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream alive when the writer is disposed; the inner using block
        // flushes the writer before ToArray reads the bytes.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(Protocol);
            // The variant byte precedes the payload, so contents of different variants always
            // differ at this byte and never compare equal.
            writer.Write(Contents.Variant);
            switch (Contents.Variant)
            {
                case 0:
                    Contents.SpawnedObjectPrefab.Write(writer);
                    break;
                case 1:
                    writer.Write((int)Contents.SpawnPool);
                    Contents.FallbackSpawn.Write(writer);
                    break;
                case 2:
                    writer.Write(Contents.HeightCount);
                    for (var index = 0; index < Contents.HeightCount; index++)
                    {
                        var height = Contents.HeightAt(index);
                        writer.Write((int)height.SpawnPool);
                        // Floats are written in their raw 4-byte form, so heights compare exactly,
                        // bit for bit.
                        writer.Write(height.MinimumHeight);
                        writer.Write(height.MinimumZ);
                        writer.Write(height.HasBiomeRequirement);
                        writer.Write((int)height.BiomeRequirement);
                    }
                    Contents.FallbackSpawn.Write(writer);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Native luggage contents variant {Contents.Variant} is outside the sealed model.");
            }
        }
        return new NativeLuggageContentsFingerprint(stream.ToArray());
    }

    /// <summary>
    /// Length-prefixed, so a reader of the manifest can tell where the fingerprint bytes end.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Data.Length);
        Writer.Write(Data);
    }

    /// <summary>
    /// Rejects cheaply on hash or length before comparing bytes one by one.
    /// </summary>
    public bool Equals(NativeLuggageContentsFingerprint Other)
    {
        if (Other == null || Hash != Other.Hash || Data.Length != Other.Data.Length)
            return false;
        for (var index = 0; index < Data.Length; index++)
        {
            if (Data[index] != Other.Data[index])
                return false;
        }
        return true;
    }

    public override bool Equals(object Value) => Value is NativeLuggageContentsFingerprint other && Equals(other);

    public override int GetHashCode() => Hash;
}

/// <summary>
/// Exact native Luggage content-selection contract. Variant numbers mirror the
/// native Spawner.SpawnMode order.
/// </summary>
internal sealed class NativeLuggageContents
{
    private readonly NativeHeightSelection[] Heights;

    /// <summary>
    /// Fingerprint is computed last, after every field it reads has been assigned; moving that line
    /// earlier would hash unset values.
    /// </summary>
    private NativeLuggageContents(
        byte Variant,
        NativeLuggageContentsPrefab SpawnedObjectPrefab,
        SpawnPool SpawnPool,
        NativeHeightSelection[] Heights,
        NativeLuggageContentsPrefab FallbackSpawn)
    {
        this.Variant = Variant;
        this.SpawnedObjectPrefab = SpawnedObjectPrefab;
        this.SpawnPool = SpawnPool;
        this.Heights = Heights;
        this.FallbackSpawn = FallbackSpawn;
        Fingerprint = NativeLuggageContentsFingerprint.Create(this);
    }

    internal byte Variant { get; }
    internal NativeLuggageContentsPrefab SpawnedObjectPrefab { get; }
    internal SpawnPool SpawnPool { get; }
    internal int HeightCount => Heights.Length;
    internal bool HeightBased => Variant == 2;
    internal NativeLuggageContentsPrefab FallbackSpawn { get; }
    internal NativeLuggageContentsFingerprint Fingerprint { get; }
    internal NativeHeightSelection HeightAt(int Index) => Heights[Index];

    /// <summary>
    /// Captures only what the source's spawn mode uses and fills the rest with Missing, default or
    /// an empty array, so two sources that differ only in unused fields produce equal contents.
    /// Guidebook mode and unknown modes fail with a reason.
    /// </summary>
    internal static bool TryCreate(Luggage Source, out NativeLuggageContents Contents, out string Reason)
    {
        Contents = null;
        switch (Source.spawnMode)
        {
            case Spawner.SpawnMode.SpawnedObjectPrefab:
                if (!NativeLuggageContentsPrefab.TryCreate(
                        Source.spawnedObjectPrefab,
                        "spawnedObjectPrefab",
                        out var objectPrefab,
                        out Reason))
                {
                    return false;
                }
                Contents = new NativeLuggageContents(
                    0,
                    objectPrefab,
                    default(SpawnPool),
                    Array.Empty<NativeHeightSelection>(),
                    NativeLuggageContentsPrefab.Missing);
                return true;
            case Spawner.SpawnMode.FromPool:
                if (!NativeLuggageContentsPrefab.TryCreate(Source.fallbackSpawn, "fallbackSpawn", out var poolFallback, out Reason))
                    return false;
                Contents = new NativeLuggageContents(
                    1,
                    NativeLuggageContentsPrefab.Missing,
                    Source.spawnPool,
                    Array.Empty<NativeHeightSelection>(),
                    poolFallback);
                return true;
            case Spawner.SpawnMode.FromListByHeight:
                // Stricter than NativeLuggageSelection: a null or empty height list is an error
                // here, whereas the selection capture accepts it.
                if (Source.heightBasedSpawnPools is not { Count: > 0 } pools)
                {
                    Reason = "heightBasedSpawnPools is null or empty";
                    return false;
                }
                var heights = new NativeHeightSelection[pools.Count];
                for (var index = 0; index < heights.Length; index++)
                {
                    var entry = pools[index];
                    if (entry == null)
                    {
                        Reason = "heightBasedSpawnPools contains a null entry";
                        return false;
                    }
                    heights[index] = new NativeHeightSelection(entry);
                }
                // The fallback is captured after the heights, so a null height entry is reported
                // before any fallback problem.
                if (!NativeLuggageContentsPrefab.TryCreate(
                        Source.fallbackSpawn,
                        "fallbackSpawn",
                        out var heightFallback,
                        out Reason))
                {
                    return false;
                }
                Contents = new NativeLuggageContents(
                    2,
                    NativeLuggageContentsPrefab.Missing,
                    default(SpawnPool),
                    heights,
                    heightFallback);
                return true;
            case Spawner.SpawnMode.FromGuidebook:
                Reason = "Guidebook content selection is unsupported";
                return false;
            default:
                Reason = $"spawn mode {(int)Source.spawnMode} is outside the supported content model";
                return false;
        }
    }

    /// <summary>
    /// Every content field is reset first so nothing from the target's earlier mode survives,
    /// including any spawns list, which no variant restores; then only the variant's own fields are
    /// set. Asset references are assigned as they are, so the target points at the same prefab
    /// assets, while the height list holds new entries. A Missing prefab writes null.
    /// </summary>
    internal void ApplyTo(Luggage Target)
    {
        Target.spawnMode = Spawner.SpawnMode.SpawnedObjectPrefab;
        Target.spawnedObjectPrefab = null;
        Target.spawns = null;
        Target.spawnPool = default(SpawnPool);
        Target.heightBasedSpawnPools = new List<Spawner.HeightBasedSpawnListEntry>();
        Target.fallbackSpawn = null;
        switch (Variant)
        {
            case 0:
                Target.spawnedObjectPrefab = SpawnedObjectPrefab.Asset;
                break;
            case 1:
                Target.spawnMode = Spawner.SpawnMode.FromPool;
                Target.spawnPool = SpawnPool;
                Target.fallbackSpawn = FallbackSpawn.Asset;
                break;
            case 2:
                Target.spawnMode = Spawner.SpawnMode.FromListByHeight;
                foreach (var height in Heights)
                    Target.heightBasedSpawnPools.Add(height.Create());
                Target.fallbackSpawn = FallbackSpawn.Asset;
                break;
            default:
                throw new InvalidOperationException(
                    $"Native luggage contents variant {Variant} is outside the sealed model.");
        }
    }
}

/// <summary>Immutable snapshot of one possibly-null native asset reference.</summary>
internal sealed class NativeLuggageContentsPrefab
{
    /// <summary>
    /// Shared absent value with no asset; Write emits only its false Present flag.
    /// </summary>
    internal static NativeLuggageContentsPrefab Missing { get; } =
        new(null, false, "", Array.Empty<NativeLuggageContentsItem>());

    private readonly NativeLuggageContentsItem[] Items;

    private NativeLuggageContentsPrefab(
        GameObject Asset,
        bool Present,
        string Name,
        NativeLuggageContentsItem[] Items)
    {
        this.Asset = Asset;
        this.Present = Present;
        this.Name = Name;
        this.Items = Items;
    }

    internal GameObject Asset { get; }
    private bool Present { get; }
    private string Name { get; }

    /// <summary>
    /// Fails with Result null, unlike NativePrefabSelection, which keeps Missing. A scene object, a
    /// destroyed Item in the hierarchy, or two Items that Equals treats as the same identity each
    /// cause failure.
    /// </summary>
    internal static bool TryCreate(
        GameObject Source,
        string Field,
        out NativeLuggageContentsPrefab Result,
        out string Reason)
    {
        // The explicit null check together with Unity's bool conversion covers both null
        // references and destroyed objects.
        if (Source == null || !Source)
        {
            Result = Missing;
            Reason = "";
            return true;
        }
        if (Source.scene.IsValid())
        {
            Result = null;
            Reason = $"{Field} references scene GameObject '{Source.name}'";
            return false;
        }
        var components = Source.GetComponentsInChildren<Item>(true);
        var items = new NativeLuggageContentsItem[components.Length];
        for (var index = 0; index < items.Length; index++)
        {
            if (!components[index])
            {
                Result = null;
                Reason = $"{Field} contains a destroyed Item component";
                return false;
            }
            items[index] = new NativeLuggageContentsItem(components[index]);
        }
        // Sorting fixes the item order the fingerprint writes and places entries the comparer
        // orders together side by side, so the loop below only compares neighbours. For example,
        // items A, B, A become A, A, B, and the second A fails at index 1.
        Array.Sort(items, NativeLuggageContentsItem.Compare);
        for (var index = 1; index < items.Length; index++)
        {
            if (items[index - 1].Equals(items[index]))
            {
                Result = null;
                Reason = $"{Field} contains duplicate Item identity '{items[index].Name}'";
                return false;
            }
        }
        Result = new NativeLuggageContentsPrefab(Source, true, Source.name ?? "", items);
        Reason = "";
        return true;
    }

    /// <summary>
    /// Writes Present, then for a present prefab its name, item count and each item; this is the
    /// per-prefab layout the contents fingerprint hashes.
    /// </summary>
    internal void Write(BinaryWriter Writer)
    {
        Writer.Write(Present);
        if (!Present)
            return;
        Writer.Write(Name);
        Writer.Write(Items.Length);
        foreach (var item in Items)
            item.Write(Writer);
    }
}
