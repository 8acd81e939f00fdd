/*
 * Keeps a static, phased catalog that maps force-spawn names and native content names to item or
 * prop resolutions while a scene seal is open. It also tracks the native spawner components bound
 * during a map run. BeginEmptySeal or BeginContentSeal first clears all earlier state.
 * BeginContentSeal captures the item database and can scan prop sources, which opens
 * ResolveContent, ResolveFoodPool, SealBatch and ProjectContent. CompleteSeal then prunes
 * resolutions that no sealed or retained contract still references. Resolve caches each result it
 * builds in ContentResolutions, and NativeSpawnerInstances binds spawner contracts to live
 * components for stable occurrences and for generated prefab instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

/// <summary>
/// All state is static and shared across callers; Phase decides which operations may run, and Clear
/// returns everything to Inactive.
/// </summary>
internal static class NativeSpawnCatalog
{
    /// <summary>
    /// Inactive after Clear; BuildingEmpty for a seal without content, which CompleteSeal closes
    /// without pruning; BuildingContent while the captured item catalog and prop candidates exist;
    /// Sealed after CompleteSeal.
    /// </summary>
    private enum SealPhase { Inactive, BuildingEmpty, BuildingContent, Sealed }

    /// <summary>
    /// One distinct prop prefab found under native sources, holding the ordinally smallest
    /// spawner-site key seen for it and the sorted instance IDs of every scanned root that contains
    /// its transform.
    /// </summary>
    private sealed class PropCandidate
    {
        internal PropCandidate(GameObject Candidate, string StableKey, int[] NativeSourceInstanceIds) { this.Candidate = Candidate; this.StableKey = StableKey; this.NativeSourceInstanceIds = NativeSourceInstanceIds; }
        internal GameObject Candidate { get; }
        internal readonly int[] NativeSourceInstanceIds;
        internal string StableKey { get; private set; }
        /// <summary>
        /// CreateProps calls this when the same prefab turns up at another site whose key sorts
        /// lower, so the stored key is the minimum over all sites whatever the scan order.
        /// </summary>
        internal void ReplaceSite(string StableKey) { this.StableKey = StableKey; }
    }
    /// <summary>
    /// Force names resolved by SealBatch, shared across batches; a name resolved once is reused by
    /// later batches until CompleteSeal drops names no sealed contract lists, or Clear empties the
    /// map.
    /// </summary>
    private static readonly Dictionary<string, NativeSpawnResolution> ForcedResolutions = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache of every resolution Resolve builds, keyed by the kind actually found (Items when
    /// exactly one item matched, otherwise Props) and the exact name.
    /// </summary>
    private static readonly Dictionary<(JalletixContentKind Kind, string Name), NativeSpawnResolution> ContentResolutions = [];
    /// <summary>
    /// Contracts whose SealExternal succeeded, kept without duplicates; Clear and UnsealBatch call
    /// ClearExternal on them.
    /// </summary>
    private static readonly List<FinalForceAuthoringContract> SealedContracts = [];
    /// <summary>
    /// Spawner contracts registered through RetainContent; their selection entries keep matching
    /// ContentResolutions entries alive when CompleteSeal prunes.
    /// </summary>
    private static readonly HashSet<NativeSpawnerContract> ContentContracts = [];
    /// <summary>
    /// SHA-256 fingerprints per spawn pool, computed at most once per open content seal.
    /// </summary>
    private static readonly Dictionary<SpawnPool, byte[]> FoodPools = [];
    /// <summary>
    /// ItemCatalog and PropCandidates are non-null only while Phase is BuildingContent.
    /// </summary>
    private static ItemDatabaseCatalog ItemCatalog;
    private static Dictionary<string, List<PropCandidate>> PropCandidates;
    private static SealPhase Phase;
    /// <summary>
    /// Returns the cached resolution for this exact kind and name when present; otherwise Resolve
    /// searches only that kind, so an Items request ignores props and a Props request ignores
    /// items.
    /// </summary>
    internal static NativeSpawnResolution ResolveContent(string Name, JalletixContentKind Kind)
    {
        if (Phase != SealPhase.BuildingContent) throw new InvalidOperationException("Native content can only resolve during the open scene seal.");
        return ContentResolutions.TryGetValue((Kind, Name), out NativeSpawnResolution Resolution) ? Resolution : Resolve(Name, ItemCatalog, PropCandidates, Kind);
    }

    /// <summary>
    /// The hash covers the pool ID, the entry count and, for each item ID in ascending order, its
    /// weight and that item's resolution fingerprint, so equal weights enumerated in a different
    /// order hash identically.
    /// </summary>
    internal static byte[] ResolveFoodPool(SpawnPool Pool)
    {
        if (Phase != SealPhase.BuildingContent) throw new InvalidOperationException("Native food pools require an open scene seal.");
        if (FoodPools.TryGetValue(Pool, out byte[] Fingerprint)) return Fingerprint;

        LootData.PopulateLootData();
        // A pool that is missing and a pool with no weights both throw.
        if (!LootData.AllSpawnWeightData.TryGetValue(Pool, out Dictionary<ushort, int> Weights) || Weights.Count == 0)
            throw new InvalidOperationException($"Native food pool '{Pool}' is empty.");

        List<KeyValuePair<ushort, int>> Ordered = new(Weights);
        // Sorting by item ID makes the byte stream independent of the dictionary's enumeration
        // order.
        Ordered.Sort((KeyValuePair<ushort, int> Left, KeyValuePair<ushort, int> Right) => Left.Key.CompareTo(Right.Key));
        using MemoryStream Stream = new();
        // leaveOpen is true, so disposing the writer flushes it without closing the stream that is
        // hashed afterwards.
        using (BinaryWriter Writer = new(Stream, System.Text.Encoding.UTF8, true))
        {
            Writer.Write((int)Pool); Writer.Write(Ordered.Count);
            foreach (KeyValuePair<ushort, int> Weight in Ordered)
            {
                Writer.Write(Weight.Key); Writer.Write(Weight.Value);
                // ResolveId throws if an ID in the pool is absent from the captured catalog or no
                // longer matches the live database, which aborts the whole pool and caches
                // nothing.
                ItemCatalog.ResolveId(Weight.Key).WriteFingerprint(Writer);
            }
        }
        using System.Security.Cryptography.SHA256 Hash = System.Security.Cryptography.SHA256.Create();
        // GetBuffer can be longer than the written data, so only Stream.Length bytes are hashed;
        // checked makes an oversized length throw instead of wrapping.
        FoodPools.Add(Pool, Fingerprint = Hash.ComputeHash(Stream.GetBuffer(), 0, checked((int)Stream.Length)));
        return Fingerprint;
    }

    /// <summary>
    /// Registration is set-based: retaining twice keeps one entry, and releasing a contract that
    /// was never registered does nothing.
    /// </summary>
    internal static void RetainContent(NativeSpawnerContract Contract) => ContentContracts.Add(Contract);
    internal static void ReleaseContent(NativeSpawnerContract Contract) => ContentContracts.Remove(Contract);

    /// <summary>
    /// Either kind of seal starts by discarding all earlier resolutions, captures and sealed
    /// contracts through Clear.
    /// </summary>
    internal static void BeginEmptySeal() { Clear(); Phase = SealPhase.BuildingEmpty; }
    /// <summary>
    /// A null Sources throws before any state changes. If capturing the database or scanning props
    /// throws, state is cleared again, so the catalog is left Inactive rather than half-open.
    /// </summary>
    internal static ItemDatabaseCatalog BeginContentSeal(
        IReadOnlyDictionary<string, LayoutSegmentSource> Sources,
        bool ScanNativeProps)
    {
        if (Sources == null) throw new ArgumentNullException(nameof(Sources));
        Clear();
        try
        {
            ItemDatabaseCatalog Items = ItemDatabaseCatalog.Capture();
            ItemCatalog = Items;
            // With ScanNativeProps false the prop map is empty, so every name can resolve only to
            // an item.
            PropCandidates = ScanNativeProps ? CreateProps(Sources) : new(StringComparer.Ordinal);
            Phase = SealPhase.BuildingContent;
            return Items;
        }
        catch { Clear(); throw; }
    }

    /// <summary>
    /// Groups each force name with the descriptions of every contract that uses it, so a failed
    /// classification names all of them. It then resolves the new names and seals each contract
    /// against the shared map. Names already resolved in an earlier batch are skipped.
    /// </summary>
    internal static void SealBatch(IReadOnlyList<FinalForceAuthoringContract> contracts)
    {
        if (contracts == null) throw new ArgumentNullException(nameof(contracts));
        if (Phase != SealPhase.BuildingContent)
            throw new InvalidOperationException("The live content force-spawn seal is not open.");

        ItemDatabaseCatalog Items = ItemCatalog;
        Dictionary<string, List<PropCandidate>> Props = PropCandidates;
        Dictionary<string, List<string>> Sites = new(StringComparer.Ordinal);
        foreach (FinalForceAuthoringContract Contract in contracts)
            foreach (string ForceName in Contract.ForceNames)
            {
                if (!Sites.TryGetValue(ForceName, out List<string> Values)) Sites.Add(ForceName, Values = []);
                Values.Add(Contract.DescribeForceName(ForceName));
            }
        List<string> Names = [.. Sites.Keys];
        // Ordinal order makes it deterministic which name fails first and in what order
        // resolutions enter the caches.
        Names.Sort(StringComparer.Ordinal);
        foreach (string Name in Names)
        {
            if (ForcedResolutions.ContainsKey(Name)) continue;
            // Resolve is called without a kind, so a name can become an item or a prop; its error
            // is rewrapped with every describing contract joined by semicolons.
            try { ForcedResolutions.Add(Name, Resolve(Name, Items, Props)); }
            catch (InvalidOperationException Exception) { throw new InvalidOperationException(string.Join("; ", Sites[Name]) + " failed live classification. " + Exception.Message, Exception); }
        }

        // SealedCount counts the contracts sealed so far, so the catch undoes exactly those.
        int SealedCount = 0;
        try
        {
            // Contracts are recorded in SealedContracts only after all of them sealed; on failure
            // the sealed ones are cleared and none are recorded, while resolutions added above
            // stay in ForcedResolutions.
            for (; SealedCount < contracts.Count; SealedCount++)
                contracts[SealedCount].SealExternal(ForcedResolutions);
            for (int Position = 0; Position < contracts.Count; Position++)
                if (!SealedContracts.Contains(contracts[Position])) SealedContracts.Add(contracts[Position]);
        }
        catch
        {
            for (int Position = 0; Position < SealedCount; Position++) contracts[Position].ClearExternal();
            throw;
        }
    }

    /// <summary>
    /// Prunes the caches to what is still referenced and releases the captured catalog. A forced
    /// name survives only if a sealed contract lists it. A content resolution survives only if a
    /// surviving forced resolution or a retained spawner contract's entry has the same kind and
    /// name.
    /// </summary>
    internal static void CompleteSeal()
    {
        // An empty seal has nothing to prune.
        if (Phase == SealPhase.BuildingEmpty) { Phase = SealPhase.Sealed; return; }
        if (Phase != SealPhase.BuildingContent) throw new InvalidOperationException("The live force-spawn seal is not open.");
        HashSet<string> RetainedForcedNames = new(StringComparer.Ordinal);
        foreach (FinalForceAuthoringContract Contract in SealedContracts)
            foreach (string Name in Contract.ForceNames) RetainedForcedNames.Add(Name);
        List<string> StaleForcedNames = [];
        foreach (string Name in ForcedResolutions.Keys)
            if (!RetainedForcedNames.Contains(Name)) StaleForcedNames.Add(Name);
        foreach (string Name in StaleForcedNames) ForcedResolutions.Remove(Name);
        HashSet<(JalletixContentKind, string)> RetainedContentNames = [];
        foreach (NativeSpawnResolution Resolution in ForcedResolutions.Values)
            RetainedContentNames.Add((Resolution is NativePropSpawnResolution ? JalletixContentKind.Props : JalletixContentKind.Items, Resolution.Name));
        foreach (NativeSpawnerContract Contract in ContentContracts)
            foreach (JalletixNativeSpawnEntry Entry in Contract.Selection.Entries)
                RetainedContentNames.Add((Contract.Selection.Kind == JalletixNativeSpawnerKind.Props ? JalletixContentKind.Props : JalletixContentKind.Items, Entry.Name));
        List<(JalletixContentKind, string)> StaleContentNames = [];
        foreach (var Name in ContentResolutions.Keys) if (!RetainedContentNames.Contains(Name)) StaleContentNames.Add(Name);
        foreach (var Name in StaleContentNames) ContentResolutions.Remove(Name);
        // With ItemCatalog and PropCandidates dropped, ResolveContent, ResolveFoodPool and
        // ProjectContent throw until a new content seal begins; the kept resolutions remain
        // usable.
        ItemCatalog = null; PropCandidates = null; FoodPools.Clear(); Phase = SealPhase.Sealed;
    }
    /// <summary>
    /// Appends one Item entry per catalog item, then one ForceName entry per distinct name among
    /// items and props. Each ForceName entry carries either a fingerprint or the classification
    /// error, and an error does not stop the loop.
    /// </summary>
    internal static void ProjectContent(List<NativeContentEntry> Entries)
    {
        if (Phase != SealPhase.BuildingContent) throw new InvalidOperationException("Native content export requires the open force-spawn capture.");
        HashSet<string> Names = new(StringComparer.Ordinal);
        ItemCatalog.ProjectItems(Entries, Names);
        foreach (string Name in PropCandidates.Keys) Names.Add(Name);
        foreach (string Name in Names)
        {
            PropCandidates.TryGetValue(Name, out List<PropCandidate> Props);
            // CandidateCount is the number of prop candidates, or 1 when the name matches only
            // items; a name shared by two prop prefabs gets 2.
            NativeContentEntry Entry = new() { Kind = NativeContentPickKind.ForceName, Id = Name, Name = Name, CandidateCount = Props?.Count ?? 1, ImageAbsence = "Thumbnails are unavailable for this content." };
            Entries.Add(Entry);
            NativeSpawnResolution Resolution;
            // Resolving here caches any new resolution in ContentResolutions as a side effect.
            try { Resolution = ForcedResolutions.TryGetValue(Name, out NativeSpawnResolution Retained) ? Retained : Resolve(Name, ItemCatalog, PropCandidates); }
            catch (InvalidOperationException Exception) { Entry.SelectionFailure = Exception.Message; continue; }
            Entry.Fingerprint = ManifestEncoding.CreateRevision(Resolution.WriteFingerprint);
        }
    }
    /// <summary>
    /// Works in any phase and leaves ForcedResolutions untouched; a contract not in SealedContracts
    /// is still cleared.
    /// </summary>
    internal static void UnsealBatch(IReadOnlyList<FinalForceAuthoringContract> contracts)
    {
        if (contracts == null) throw new ArgumentNullException(nameof(contracts));
        foreach (FinalForceAuthoringContract Contract in contracts)
        {
            Contract.ClearExternal();
            SealedContracts.Remove(Contract);
        }
    }

    /// <summary>
    /// Contracts are cleared while their lists are still filled, and only then are the lists and
    /// caches emptied. Content contracts stay registered in ContentContracts. The loop over them
    /// runs on a copy, so the set can change while they are cleared.
    /// </summary>
    internal static void Clear()
    {
        ForceSpawnTarget.ClearCaptures();
        foreach (FinalForceAuthoringContract Contract in SealedContracts) Contract.ClearExternal();
        SealedContracts.Clear();
        NativeSpawnerContract[] Retained = new NativeSpawnerContract[ContentContracts.Count];
        ContentContracts.CopyTo(Retained);
        foreach (NativeSpawnerContract Contract in Retained) Contract.ClearExternal();
        FoodPools.Clear();
        ItemCatalog = null; PropCandidates = null; ForcedResolutions.Clear(); ContentResolutions.Clear(); Phase = SealPhase.Inactive;
    }

    /// <summary>
    /// True when any cached prop resolution has a candidate that was found under the given source
    /// root, compared by instance ID; item resolutions never count. Unity's null check means a
    /// destroyed transform also throws.
    /// </summary>
    internal static bool RequiresNativeSource(Transform SourceRoot)
    {
        if (!SourceRoot) throw new ArgumentNullException(nameof(SourceRoot));
        int SourceInstanceId = SourceRoot.GetInstanceID();
        foreach (NativeSpawnResolution Resolution in ContentResolutions.Values)
            if (Resolution is NativePropSpawnResolution Props && Props.RequiresNativeSource(SourceInstanceId)) return true;
        return false;
    }

    /// <summary>
    /// Scans each non-custom source root once, even when several sources share it, and collects
    /// each distinct prefab referenced by a PropSpawner at or under that root. Returns the
    /// candidates grouped by exact prefab name, each group ordered by stable key.
    /// </summary>
    private static Dictionary<string, List<PropCandidate>> CreateProps(IReadOnlyDictionary<string, LayoutSegmentSource> Sources)
    {
        Dictionary<int, (Transform Root, string Prefix)> Roots = [];
        foreach (LayoutSegmentSource Source in Sources.Values)
        {
            if (Source is CustomLayoutSegmentSource) continue;
            Transform Root = Source.Container;
            if (!Root) throw new InvalidOperationException($"Native source '{Source.Id}' lost its catalog root.");
            int RootId = Root.GetInstanceID();
            string Prefix = Source.Id + ":";
            // When sources share a container, the ordinally smaller prefix wins, so sources 'B'
            // and 'A' on one root keep 'A:' whatever the dictionary order.
            if (!Roots.TryGetValue(RootId, out (Transform Root, string Prefix) Existing) || StringComparer.Ordinal.Compare(Prefix, Existing.Prefix) < 0)
                Roots[RootId] = (Root, Prefix);
        }

        Dictionary<int, PropCandidate> Candidates = [];
        foreach (KeyValuePair<int, (Transform Root, string Prefix)> Root in Roots)
        {
            Transform SourceRoot = Root.Value.Root;
            foreach (PropSpawner Spawner in SourceRoot.GetComponentsInChildren<PropSpawner>(true))
            {
                // Skips destroyed spawners and any spawner that is neither the root itself nor
                // under it.
                if (!Spawner || (Spawner.transform.GetInstanceID() != Root.Key && !Spawner.transform.IsChildOf(SourceRoot))) continue;
                // A null effective prop list is skipped; null entries inside the list are skipped
                // below.
                GameObject[] Props = NativePrefabContracts.EffectiveProps(Spawner);
                if (Props == null) continue;
                string SpawnerPath = DeterministicObjectIdentity.RelativeComponentPath(Spawner, SourceRoot);
                for (int Index = 0; Index < Props.Length; Index++)
                {
                    GameObject Candidate = Props[Index];
                    if (!Candidate) continue;
                    int CandidateId = Candidate.GetInstanceID();
                    // The key joins prefix, spawner path relative to the root and the index as
                    // eight hex digits; index 10 at path 'P' under prefix 'A:' gives
                    // 'A:P:0000000A'.
                    string StableKey = $"{Root.Value.Prefix}{SpawnerPath}:{Index:X8}";
                    // Candidates are deduplicated by prefab instance ID, so a prefab listed by
                    // several spawners or roots appears once.
                    if (!Candidates.TryGetValue(CandidateId, out PropCandidate Stored))
                    {
                        // Records every scanned root that is, or contains, the prefab's own
                        // transform, sorted by instance ID.
                        List<int> ContainingRoots = [];
                        foreach (KeyValuePair<int, (Transform Root, string Prefix)> Containing in Roots)
                            if (Candidate.transform.GetInstanceID() == Containing.Key || Candidate.transform.IsChildOf(Containing.Value.Root))
                                ContainingRoots.Add(Containing.Key);
                        ContainingRoots.Sort();
                        Candidates.Add(CandidateId, new(Candidate, StableKey, ContainingRoots.ToArray()));
                    }
                    else if (StringComparer.Ordinal.Compare(StableKey, Stored.StableKey) < 0)
                        Stored.ReplaceSite(StableKey);
                }
            }
        }

        List<PropCandidate> Ordered = new(Candidates.Values);
        // Sorting by stable key before grouping fixes each name's list order, which becomes the
        // order of the prop family and its fingerprint.
        Ordered.Sort((PropCandidate Left, PropCandidate Right) => StringComparer.Ordinal.Compare(Left.StableKey, Right.StableKey));
        Dictionary<string, List<PropCandidate>> Exact = new(StringComparer.Ordinal);
        foreach (PropCandidate Candidate in Ordered)
        {
            string Name = Candidate.Candidate.name;
            if (!Exact.TryGetValue(Name, out List<PropCandidate> Values))
                Exact.Add(Name, Values = []);
            Values.Add(Candidate);
        }
        return Exact;
    }
    /// <summary>
    /// With Kind null both items and props are searched; with a kind, only that source. More than
    /// one item match throws, and no match throws with a kind-specific message. One item match
    /// yields an item resolution; otherwise every prop candidate is validated and bundled. The
    /// result is cached in ContentResolutions.
    /// </summary>
    private static NativeSpawnResolution Resolve(string Name, ItemDatabaseCatalog Items, IReadOnlyDictionary<string, List<PropCandidate>> Props, JalletixContentKind? Kind = null)
    {
        ItemDatabaseCatalog.Entry[] Items_List = null;
        List<PropCandidate> Props_List = null;
        if (Kind != JalletixContentKind.Props)
            Items.TryGet(Name, out Items_List);
        if (Kind != JalletixContentKind.Items)
            Props.TryGetValue(Name, out Props_List);
        int ItemCount = Items_List != null ? Items_List.Length : 0;
        int PropCount = Props_List?.Count ?? 0;
        if (ItemCount > 1)
            throw new InvalidOperationException("Native item name '" + Name + "' matches multiple ItemDatabase entries: " + string.Join(", ", Array.ConvertAll(Items_List, Value => Value.Key.ToString(CultureInfo.InvariantCulture))) + ".");
        // One item plus props is accepted only when every prop is that item's own game object; for
        // example, name 'X' matching item 5 and item 5's prefab resolves as item 5, while any
        // other object named 'X' throws.
        if (ItemCount != 0 && PropCount != 0)
            foreach (PropCandidate Prop in Props_List)
                if (Prop.Candidate != Items_List[0].Item.gameObject)
                    throw new InvalidOperationException($"Forced object name '{Name}' matches item {Items_List[0].Key} " +
                        "and distinct native props [" + string.Join(", ", Props_List.ConvertAll(Value => Value.StableKey)) + "].");
        if (ItemCount == 0 && PropCount == 0)
        {
            string Message = Kind is JalletixContentKind.Items
                ? "Native item '" + Name + "' was not found in PEAK's ItemDatabase."
                : Kind is JalletixContentKind.Props
                    ? "Native prop '" + Name + "' was not found in PEAK's prop sources."
                    : Kind == null
                        ? "Forced object '" + Name + "' was not found among loaded items or native props."
                        : throw new InvalidOperationException("Native content kind is undefined.");
            throw new InvalidOperationException(Message);
        }
        (JalletixContentKind Kind, string Name) Key = (ItemCount == 1 ? JalletixContentKind.Items : JalletixContentKind.Props, Name);
        // Only kind-less lookups reuse a cached entry here; ResolveContent checks the cache before
        // calling, and ContentResolutions.Add throws on a duplicate key.
        if (Kind == null && ContentResolutions.TryGetValue(Key, out NativeSpawnResolution Retained))
            return Retained;
        NativeSpawnResolution Resolution;
        if (ItemCount == 1)
        {
            ItemDatabaseCatalog.Entry Entry = Items_List[0];
            Resolution = new NativeItemSpawnResolution(Name, Entry.Key, Entry.Item);
        }
        else
        {
            NativePropSpawnResolution.PropEntry[] Entries = new NativePropSpawnResolution.PropEntry[PropCount];
            for (int Position = 0; Position < Entries.Length; Position++)
            {
                PropCandidate Prop = Props_List[Position];
                // A candidate failing validation aborts the whole resolution, and nothing is
                // cached.
                ValidateCandidate(Prop.Candidate, Name, Prop.StableKey);
                Entries[Position] = new(Prop.Candidate, Prop.StableKey, Prop.NativeSourceInstanceIds);
            }
            Resolution = new NativePropSpawnResolution(Name, Entries);
        }
        ContentResolutions.Add(Key, Resolution);
        return Resolution;
    }

    /// <summary>
    /// Rejects a candidate that was destroyed or renamed. Across its whole hierarchy, including
    /// inactive children, it also rejects a node with more than one SpawnedItemTracker, a missing
    /// script or a reserved map-role component. A PhotonView whose ViewID is already nonzero is
    /// rejected too.
    /// </summary>
    internal static void ValidateCandidate(GameObject candidate, string name, string key)
    {
        if (!candidate || !string.Equals(candidate.name, name, StringComparison.Ordinal))
            throw new InvalidOperationException("Native force candidate '" + key + "' lost exact name '" + name + "'.");
        foreach (Transform Node in candidate.GetComponentsInChildren<Transform>(true))
        {
            if (Node.GetComponents<Peak.SpawnedItemTracker>().Length > 1)
                throw new InvalidOperationException("Native force candidate '" + key + "' contains duplicate SpawnedItemTracker components on '" + Node.name + "'.");
            // A component slot that fails Unity's null check is reported as a missing script.
            foreach (Component Attached in Node.GetComponents<Component>())
                if (!Attached) throw new InvalidOperationException("Native force candidate '" + key + "' contains a missing script at '" + Node.name + "'.");
            if (Node.GetComponent<global::Campfire>() || Node.GetComponent<RespawnChest>() || Node.GetComponent<SegmentPort>() ||
                Node.GetComponent<CustomSegmentRuntime>() || Node.GetComponent<JalletixBiomePrefabAnchors>() || Node.GetComponent<JALLETIXFinalGeneration>() ||
                Node.GetComponent<JALLETIXForceSpawner>())
                throw new InvalidOperationException("Native force candidate '" + key + "' contains a component reserved for an occurrence-owned map role.");
        }
        foreach (PhotonView ViewValue in candidate.GetComponentsInChildren<PhotonView>(true))
            if (ViewValue && ViewValue.ViewID != 0) throw new InvalidOperationException("Native force candidate '" + key + "' contains an assigned PhotonView.");
    }
}

/// <summary>
/// Per-run registry mapping each bound native component to its contract. Stable spawners are bound
/// in Bind; generated ones are recorded per source prefab and bound when EnrollGenerated reports an
/// instance of that prefab.
/// </summary>
internal sealed class NativeSpawnerInstances(MapRun Run)
{
    private readonly MapRun Run = Run;
    private readonly Dictionary<Component, NativeSpawnerContract> Entries = [];
    /// <summary>
    /// Generated contracts waiting for instances, keyed by the owner's source root prefab, each
    /// paired with the biome of the contract that listed it.
    /// </summary>
    private readonly Dictionary<GameObject, List<(NativeSpawnerContract Contract, BiomeId Biome)>> Candidates = [];

    /// <summary>
    /// Visits each custom occurrence once even when several slots share it, and each generated hook
    /// once across the run. Non-generated contracts are resolved against the occurrence root and
    /// bound immediately; generated ones only wait in Candidates.
    /// </summary>
    internal void Bind()
    {
        List<Component> Spawners = [];
        HashSet<FeatureOccurrence> Occurrences = [];
        HashSet<JalletixNativeSpawnerAuthoring> GeneratedHooks = [];
        foreach (MapSlot Slot in Run.Slots)
        {
            ResolvedSegment Custom = Slot.CustomResolved;
            if (Custom == null || !Occurrences.Add(Slot.Occurrence)) continue;
            if (!BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract Contract))
                throw new InvalidOperationException("Custom occurrence lost its native spawner contract.");
            foreach (NativeSpawnerContract Entry in Contract.NativeSpawnerContracts)
            {
                if (Entry.Generated)
                {
                    if (!GeneratedHooks.Add(Entry.Source)) continue;
                    if (!Candidates.TryGetValue(Entry.Owner.SourceRoot, out List<(NativeSpawnerContract Contract, BiomeId Biome)> Values))
                        Candidates.Add(Entry.Owner.SourceRoot, Values = []);
                    Values.Add((Entry, Contract.Id));
                    continue;
                }
                Bind(Entry, Entry.ResolveStable(Custom.Root.Value, Contract.Id), Spawners);
            }
        }
        // Spawn trackers are prepared for all collected Spawner components in one call after
        // binding.
        SpawnTrackerTransaction.PrepareGeneratedSpawnTrackers(Spawners);
    }

    /// <summary>
    /// Ignores prefabs without generated contracts. An already bound component is skipped, so
    /// enrolling the same instance again binds nothing new.
    /// </summary>
    internal void EnrollGenerated(GameObject Prefab, GameObject Instance)
    {
        if (!Candidates.TryGetValue(Prefab, out List<(NativeSpawnerContract Contract, BiomeId Biome)> Values)) return;
        List<Component> Spawners = [];
        foreach ((NativeSpawnerContract Entry, BiomeId Biome) in Values)
        {
            Component Native = Entry.ResolveGenerated(Instance.transform, Biome);
            if (!Entries.ContainsKey(Native)) Bind(Entry, Native, Spawners);
        }
        SpawnTrackerTransaction.PrepareGeneratedSpawnTrackers(Spawners);
    }

    /// <summary>
    /// Entries.Add throws on a component that is already bound before the contract is touched; only
    /// Spawner components are queued for tracker preparation.
    /// </summary>
    private void Bind(NativeSpawnerContract Contract, Component Native, List<Component> Spawners)
    {
        Entries.Add(Native, Contract);
        Contract.Bind(Native);
        if (Native is Spawner) Spawners.Add(Native);
    }

    /// <summary>
    /// Unbinds entries whose component lies within Root, and also every entry whose component was
    /// destroyed, wherever it was. Removals are collected and applied after the loop, because a
    /// dictionary cannot change while it is enumerated.
    /// </summary>
    internal void Retire(GameObject Root, bool GeneratedOnly = false)
    {
        List<Component> Removed = null;
        foreach (KeyValuePair<Component, NativeSpawnerContract> Entry in Entries)
        {
            if (GeneratedOnly && !Entry.Value.Generated) continue;
            if (Entry.Key && !TransformOwnership.Contains(Root.transform, Entry.Key.transform)) continue;
            Entry.Value.Unbind(Entry.Key);
            (Removed ?? (Removed = [])).Add(Entry.Key);
        }
        if (Removed != null) foreach (Component Key in Removed) Entries.Remove(Key);
    }

    /// <summary>
    /// Tries every unbind even when some fail and empties both maps. It then rethrows a single
    /// failure through ExceptionPropagation or wraps several in an AggregateException.
    /// </summary>
    internal void Clear()
    {
        List<Exception> Exceptions = null;
        foreach (KeyValuePair<Component, NativeSpawnerContract> Entry in Entries)
            CleanupOperations.Capture(ref Exceptions, () => Entry.Value.Unbind(Entry.Key));
        Entries.Clear();
        Candidates.Clear();
        if (Exceptions != null && Exceptions.Count == 1) ExceptionPropagation.Throw(Exceptions[0]);
        if (Exceptions != null && Exceptions.Count > 1) throw new AggregateException("Native spawner cleanup failed.", Exceptions);
    }
}
