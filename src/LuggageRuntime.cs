/*
 * Manages luggage spawners in the game's map segments for biomes from the authoring data: it
 * selects or hides authored luggage, hides native luggage that a selected entry replaces, tracks
 * luggage generated later, and replaces item selection with weighted catalogs. Bind builds all
 * per-slot state from the resolved biomes, and RefreshSlot is called again for a slot whenever its
 * release or readiness changes. Every change to a GameObject's active flag or to
 * Luggage.ALL_LUGGAGE is recorded first, so Clear can put it back. The Harmony prefix on
 * Spawner.GetObjectsToSpawn reads the shared ItemCatalogs dictionary, and also picks height-based
 * pools for luggage that lies inside a run slot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class LuggageRuntime
    {
        /// <summary>
        /// Item catalogs that replace native item selection for a given Luggage, filled from statue
        /// chests and from selected luggage with custom items, and read by TrySelectItems.
        /// </summary>
        private static readonly Dictionary<Luggage, ResolvedLuggageItem[]> ItemCatalogs = new Dictionary<Luggage, ResolvedLuggageItem[]>();
        /// <summary>
        /// Authored luggage states per slot index. Each array has at least one entry, because Bind
        /// only adds an array when the biome resolved some luggage.
        /// </summary>
        private static readonly Dictionary<int, LuggageState[]> StatesBySlot = new Dictionary<int, LuggageState[]>();
        /// <summary>
        /// Biomes whose contract can generate luggage at runtime, keyed by slot index, together
        /// with the growing list of states created for that generated luggage.
        /// </summary>
        private static readonly Dictionary<int, RuntimeBiomeAuthoring> GeneratedBiomesBySlot = new Dictionary<int, RuntimeBiomeAuthoring>();
        private static readonly Dictionary<int, List<LuggageState>> GeneratedStatesBySlot = new Dictionary<int, List<LuggageState>>();
        /// <summary>
        /// One owner per feature occurrence, holding the native luggage that was hidden because a
        /// selected authored entry replaces it.
        /// </summary>
        private static readonly Dictionary<FeatureOccurrence, NativeReplacementOwner> NativeReplacementOwners = new Dictionary<FeatureOccurrence, NativeReplacementOwner>();
        /// <summary>
        /// Slots of the bound run, used to decide which slot owns a native luggage found during a
        /// sweep. Empty when nothing is bound.
        /// </summary>
        private static MapSlot[] RunSlots = Array.Empty<MapSlot>();

        internal static void Bind(
            IReadOnlyDictionary<int, RuntimeBiomeAuthoring> Biomes,
            MapSlot[] Slots)
        {
            // Bind always starts from a clean registry, restoring whatever an earlier Bind changed
            // before anything new is recorded.
            Clear();

            // When no biome has authored luggage, a statue, or generated luggage, binding stops
            // here. RunSlots then stays empty and Slots is not checked for null.
            bool Present = false;
            foreach (RuntimeBiomeAuthoring Biome in Biomes.Values)
                Present |= Biome.Resolved.Luggage.Length != 0
                    || Biome.Resolved.Statue.HasValue
                    || Biome.Contract.HasGeneratedLuggage;
            if (!Present)
                return;

            RunSlots = Slots ?? throw new ArgumentNullException(nameof(Slots));
            try
            {
                foreach (RuntimeBiomeAuthoring Biome in Biomes.Values)
                {
                    // A statue chest gets a catalog with one entry per statue item, each with
                    // weight 1. A duplicate chest throws from Dictionary.Add, and the catch below
                    // then rolls everything back.
                    if (Biome.Resolved.Statue.HasValue)
                    {
                        ResolvedStatue Statue = Biome.Resolved.Statue.Value;
                        ResolvedLuggageItem[] Items = new ResolvedLuggageItem[Statue.Items.Length];
                        for (int I = 0; I < Items.Length; I++)
                        {
                            // Unity's overloaded bool treats a destroyed object as false, so a
                            // catalog item that no longer exists stops binding.
                            if (!Statue.Items[I])
                                throw new InvalidOperationException("Biome '" + Biome.Id + "' custom statue lost a sealed PEAK ItemDatabase entry.");
                            Items[I] = new ResolvedLuggageItem(Statue.Items[I], 1);
                        }
                        ItemCatalogs.Add(Statue.Chest, Items);
                    }

                    if (Biome.Resolved.Luggage.Length != 0)
                    {
                        Dictionary<JalletixLuggageAuthoring, LuggageState> BySource = new Dictionary<JalletixLuggageAuthoring, LuggageState>();
                        // All states for the biome are built first, before any Configure runs, so
                        // each constructor snapshots the untouched active flag, list count and
                        // spawn fields. BySource maps each authoring component to its state so
                        // replacement targets can be found, and a duplicate authoring throws.
                        LuggageState[] States = new LuggageState[Biome.Resolved.Luggage.Length];
                        for (int I = 0; I < States.Length; I++)
                        {
                            LuggageState State = new LuggageState(Biome, Biome.Resolved.Luggage[I]);
                            States[I] = State;
                            BySource.Add(State.Resolved.Authoring, State);
                        }

                        StatesBySlot.Add(Biome.Slot.Index, States);
                        // Configure has to run for every state before replacements are applied,
                        // because only then is Selected known. For example, if entry B replaces A
                        // and B was selected by its chance, A is disabled even if A was selected
                        // too.
                        foreach (LuggageState State in States)
                            State.Configure();
                        foreach (LuggageState State in States)
                        {
                            if (!State.Selected || State.Resolved.ReplacesAuthored is null)
                                continue;
                            if (!BySource.TryGetValue(State.Resolved.ReplacesAuthored, out LuggageState Replaced))
                                throw new InvalidOperationException("Biome '" + Biome.Id + "' lost a sealed authored luggage replacement target.");
                            Replaced.Disable();
                        }
                    }

                    if (Biome.Contract.HasGeneratedLuggage)
                    {
                        GeneratedBiomesBySlot.Add(Biome.Slot.Index, Biome);
                        GeneratedStatesBySlot.Add(Biome.Slot.Index, new List<LuggageState>());
                    }

                    // Applies native replacements and generated-luggage tracking for this slot
                    // straight away, using the state that was just registered.
                    RefreshSlot(Biome.Slot.Index);
                }
            }
            catch (Exception ExceptionValue)
            {
                // On any failure, everything recorded so far is restored and the original
                // exception is rethrown. If the rollback fails as well, both exceptions are
                // wrapped together.
                try
                {
                    Clear();
                }
                catch (Exception CleanupException)
                {
                    throw new AggregateException(
                        "Luggage binding and rollback both failed.",
                        ExceptionValue,
                        CleanupException);
                }
                throw;
            }
        }

        /// <summary>
        /// Brings one slot in line with its current lifecycle. A released slot gets back the native
        /// luggage it hid. A live slot hides every native luggage that matches a selected
        /// replacement fingerprint and that this slot owns. After that, generated luggage for the
        /// slot is reconciled.
        /// </summary>
        internal static void RefreshSlot(int Index)
        {
            LuggageState[]? States;

            // States is assigned by TryGetValue below before this local function can be called,
            // which is why the null-forgiving operator is used here.
            bool MatchesRequested(Luggage Candidate)
            {
                foreach (LuggageState State in States!)
                {
                    if (!State.Selected)
                        continue;
                    NativeLuggageFingerprint? Requested = State.Resolved.NativeReplacementFingerprint;
                    if (Requested != null && NativeLuggageCatalog.Matches(Candidate, Requested))
                        return true;
                }
                return false;
            }

            if (StatesBySlot.TryGetValue(Index, out States))
            {
                // Every state in one array belongs to the same biome, so the first entry gives the
                // slot.
                MapSlot Slot = States[0].Biome.Slot;
                if (Slot.Released)
                {
                    RestoreNativeReplacements(Slot);
                }
                else
                {
                    // The sweep over every luggage under the slot roots runs only when at least
                    // one selected state asks for a native replacement.
                    bool NeedsNativeSweep = false;
                    foreach (LuggageState State in States)
                    {
                        if (State.Selected && State.Resolved.NativeReplacementFingerprint != null)
                        {
                            NeedsNativeSweep = true;
                            break;
                        }
                    }

                    if (NeedsNativeSweep)
                    {
                        foreach (Luggage Item in EnumerateLuggage(Slot))
                        {
                            // A native luggage is skipped when it is destroyed, when the catalog
                            // reports authoring on it, when no selected fingerprint matches it, or
                            // when its deepest owning slot is a different slot. Running the sweep
                            // again for the same luggage has no effect, because Disable ignores
                            // luggage it already recorded.
                            if (!Item || NativeLuggageCatalog.HasAuthoring(Item)
                                || !MatchesRequested(Item)
                                || !TryResolveOwningSlot(Item, RunSlots, out MapSlot? Owner)
                                || !ReferenceEquals(Owner, Slot))
                                continue;
                            NativeReplacementOwnerFor(Slot.Occurrence).Disable(Slot, Item);
                        }
                    }
                }
            }

            // Slots without generated luggage end here. Both dictionaries are filled together in
            // Bind, so either both lookups succeed or neither does.
            if (!GeneratedBiomesBySlot.TryGetValue(Index, out RuntimeBiomeAuthoring? Biome)
                || !GeneratedStatesBySlot.TryGetValue(Index, out List<LuggageState>? Generated))
                return;

            RefreshGenerated(Biome, Generated);
        }

        /// <summary>
        /// Remembers, for one feature occurrence, each native luggage it hid and which slot hid it,
        /// so the hidden luggage can be brought back one slot at a time or all at once.
        /// </summary>
        private sealed class NativeReplacementOwner
        {
            private readonly FeatureOccurrence Occurrence;
            private readonly List<DisabledNativeState> States = new List<DisabledNativeState>();
            private readonly Dictionary<int, DisabledNativeState> StatesByInstanceId = new Dictionary<int, DisabledNativeState>();

            internal NativeReplacementOwner(FeatureOccurrence Occurrence) { this.Occurrence = Occurrence; }
            internal bool Empty => States.Count == 0;

            /// <summary>
            /// Records the luggage's current active flag and how many times it appears in
            /// ALL_LUGGAGE, then removes it from the list and deactivates it. A second call for the
            /// same luggage from the same slot does nothing, so the first snapshot is kept. The
            /// same instance id from a different slot throws.
            /// </summary>
            internal void Disable(MapSlot Slot, Luggage Luggage)
            {
                if (!ReferenceEquals(Slot.Occurrence, Occurrence))
                    throw new InvalidOperationException("Native luggage replacement received a foreign occurrence slot.");
                int InstanceId = Luggage.GetInstanceID();
                if (StatesByInstanceId.TryGetValue(InstanceId, out DisabledNativeState? Existing))
                {
                    if (!ReferenceEquals(Existing.Luggage, Luggage) || Existing.SlotIndex != Slot.Index)
                        throw new InvalidOperationException("Native luggage replacement has conflicting slot ownership.");
                    return;
                }

                GameObject Root = Luggage.gameObject;
                DisabledNativeState State = new DisabledNativeState(
                    InstanceId, Slot.Index, Root, Root.activeSelf, Luggage, ListCount(Luggage));
                States.Add(State);
                StatesByInstanceId.Add(InstanceId, State);
                SetListCount(Luggage, 0);
                Root.SetActive(false);
            }

            internal void RestoreSlot(int SlotIndex)
            {
                Restore(State => State.SlotIndex == SlotIndex);
            }

            internal void Restore() { Restore(State => true); }

            /// <summary>
            /// Walks the list backwards so RemoveAt does not shift entries still to be visited, and
            /// so luggage is restored in the reverse order it was hidden. An entry whose restore
            /// throws stays recorded, and the other entries are still tried. One failure is
            /// rethrown on its own, several are wrapped in an AggregateException.
            /// </summary>
            private void Restore(Func<DisabledNativeState, bool> Selected)
            {
                List<Exception>? CleanupExceptions = null;
                for (int I = States.Count - 1; I >= 0; I--)
                {
                    DisabledNativeState State = States[I];
                    if (!Selected(State))
                        continue;
                    try
                    {
                        State.Restore();
                        States.RemoveAt(I);
                        StatesByInstanceId.Remove(State.InstanceId);
                    }
                    catch (Exception CleanupException)
                    {
                        (CleanupExceptions ?? (CleanupExceptions = new List<Exception>())).Add(CleanupException);
                    }
                }

                if (CleanupExceptions != null && CleanupExceptions.Count == 1)
                    ExceptionPropagation.Throw(CleanupExceptions[0]);
                if (CleanupExceptions != null && CleanupExceptions.Count > 1)
                    throw new AggregateException("Native luggage replacement restoration failed.", CleanupExceptions);
            }
        }

        /// <summary>
        /// Snapshot of one hidden native luggage: its root's previous active flag and how many
        /// times it appeared in ALL_LUGGAGE.
        /// </summary>
        private sealed class DisabledNativeState
        {
            internal DisabledNativeState(
                int InstanceId,
                int SlotIndex,
                GameObject Root,
                bool Active,
                Luggage Luggage,
                int ListCount)
            {
                this.InstanceId = InstanceId;
                this.SlotIndex = SlotIndex;
                this.Root = Root;
                this.Active = Active;
                this.Luggage = Luggage;
                this.ListCount = ListCount;
            }

            internal int InstanceId { get; }
            internal int SlotIndex { get; }
            internal GameObject? Root { get; }
            internal bool Active { get; }
            internal Luggage? Luggage { get; }
            internal int ListCount { get; }

            internal void Restore()
            {
                // If the root has been destroyed there is nothing to restore. Otherwise the active
                // flag is restored, and the list count too if the Luggage component still exists.
                if (!Root)
                    return;
                Root!.SetActive(Active);
                if (Luggage)
                    SetListCount(Luggage!, ListCount);
            }
        }

        /// <summary>
        /// Runtime state for one resolved luggage entry. It snapshots the root's active flag, the
        /// list count and the spawn fields when it is constructed, so Restore can return the
        /// luggage to that snapshot whatever Configure or Disable changed later.
        /// </summary>
        private sealed class LuggageState
        {
            private readonly bool InitialActive;
            private readonly int InitialListCount;
            private readonly ContentState InitialContents;
            private ResolvedLuggageItem[]? ItemCatalog;
            /// <summary>
            /// Set once this state has changed the luggage's ALL_LUGGAGE count. Restore resets the
            /// count only when this is set.
            /// </summary>
            private bool ListManaged;

            internal LuggageState(RuntimeBiomeAuthoring Biome, ResolvedLuggage Resolved)
            {
                this.Biome = Biome;
                this.Resolved = Resolved;
                InitialActive = Resolved.Root.activeSelf;
                InitialListCount = ListCount(Resolved.Luggage);
                InitialContents = new ContentState(Resolved.Luggage);
            }

            internal RuntimeBiomeAuthoring Biome { get; }
            internal ResolvedLuggage Resolved { get; }
            internal bool Selected { get; private set; }

            internal void Configure()
            {
                // Generated luggage is always selected. Authored luggage is selected by a
                // deterministic roll against SpawnChance.
                Selected = Resolved.Generated || Select(Resolved.SpawnChance);
                if (!Selected)
                {
                    // Unselected luggage is taken out of ALL_LUGGAGE and deactivated.
                    if (ListCount(Resolved.Luggage) != 0)
                    {
                        SetListCount(Resolved.Luggage, 0);
                        ListManaged = true;
                    }
                    Resolved.Root.SetActive(false);
                    return;
                }

                // Selected luggage gets its content overrides. A non-empty custom item list
                // becomes this luggage's catalog after every item is checked to still exist.
                Resolved.Contents?.ApplyTo(Resolved.Luggage);
                if (Resolved.CustomItems.Length != 0)
                {
                    foreach (ResolvedLuggageItem Item in Resolved.CustomItems)
                    {
                        if (!Item.Item)
                            throw new InvalidOperationException("Biome '" + Biome.Id + "' luggage '" + Resolved.Authoring.Id + "' lost a sealed PEAK ItemDatabase entry.");
                    }
                    ItemCatalog = Resolved.CustomItems;
                    Resume();
                }
                // The count is compared around activation. If activating the root changed how
                // often this luggage appears in ALL_LUGGAGE, the count is marked as managed, so
                // Restore puts back the count from before Configure.
                int Before = ListCount(Resolved.Luggage);
                Resolved.Root.SetActive(true);
                ListManaged |= ListCount(Resolved.Luggage) != Before;
            }

            internal void Disable()
            {
                // Disabling drops the catalog entry, clears the luggage from ALL_LUGGAGE and
                // deactivates the root if it still exists.
                Suspend();
                if (ListCount(Resolved.Luggage) != 0)
                {
                    SetListCount(Resolved.Luggage, 0);
                    ListManaged = true;
                }
                if (Resolved.Root)
                    Resolved.Root.SetActive(false);
            }

            /// <summary>
            /// Each step runs through CleanupOperations.Capture, so one failure does not stop the
            /// rest. Steps are skipped for components that have been destroyed. The list count is
            /// reset only when this state changed it.
            /// </summary>
            internal void Restore()
            {
                List<Exception>? CleanupExceptions = null;
                CleanupOperations.Capture(ref CleanupExceptions, Suspend);
                if (Resolved.Luggage)
                    CleanupOperations.Capture(ref CleanupExceptions, () => InitialContents.Restore(Resolved.Luggage));
                if (Resolved.Root)
                    CleanupOperations.Capture(ref CleanupExceptions, () => Resolved.Root.SetActive(InitialActive));
                if (ListManaged && Resolved.Luggage)
                    CleanupOperations.Capture(ref CleanupExceptions, () => SetListCount(Resolved.Luggage, InitialListCount));
                if (CleanupExceptions != null && CleanupExceptions.Count == 1)
                    ExceptionPropagation.Throw(CleanupExceptions[0]);
                if (CleanupExceptions != null && CleanupExceptions.Count > 1)
                    throw new AggregateException("Luggage restoration failed.", CleanupExceptions);
            }

            /// <summary>
            /// Registers this state's catalog for its luggage. Doing it again with the same array
            /// changes nothing, but a different array already registered for the same luggage
            /// throws.
            /// </summary>
            internal void Resume()
            {
                if (ItemCatalog == null || !Resolved.Luggage)
                    return;
                if (ItemCatalogs.TryGetValue(Resolved.Luggage, out ResolvedLuggageItem[]? Existing))
                {
                    if (!ReferenceEquals(Existing, ItemCatalog))
                        throw new InvalidOperationException("Biome '" + Biome.Id + "' luggage '" + Resolved.Authoring.Id + "' has a conflicting item catalog.");
                    return;
                }
                ItemCatalogs.Add(Resolved.Luggage, ItemCatalog);
            }

            /// <summary>
            /// Removes whatever catalog is registered for this luggage, whichever state or statue
            /// registered it.
            /// </summary>
            internal void Suspend() => ItemCatalogs.Remove(Resolved.Luggage);

            /// <summary>
            /// Chance at or below 0 never selects and chance at or above 1 always selects.
            /// Otherwise a seed derived from the map seed, the slot index and a biome-and-luggage
            /// key is turned into a number in [0, 1). For example, seed -2147483648 read as uint is
            /// 2147483648, which divides to 0.5, so a chance of 0.6 selects. The same map gives the
            /// same result each time.
            /// </summary>
            private bool Select(float Chance)
            {
                if (Chance <= 0.0F)
                    return false;
                if (Chance >= 1.0F)
                    return true;
                int Seed = FeatureGeneration.FeatureSeed(
                    FeatureGeneration.MapSeed(), Biome.Slot.Index,
                    Biome.Id + ":luggage:" + Resolved.Authoring.Id);
                return (uint)Seed / 4294967296.0D < Chance;
            }
        }

        /// <summary>
        /// Copies the six spawn fields of a Luggage so they can be written back. Only the
        /// references are stored, so a list that is changed in place is not undone.
        /// </summary>
        private readonly struct ContentState
        {
            private readonly Spawner.SpawnMode SpawnMode;
            private readonly GameObject? SpawnedObjectPrefab;
            private readonly SpawnList? Spawns;
            private readonly SpawnPool SpawnPool;
            private readonly List<Spawner.HeightBasedSpawnListEntry>? HeightBasedSpawnPools;
            private readonly GameObject? FallbackSpawn;

            internal ContentState(Luggage Value)
            {
                SpawnMode = Value.spawnMode;
                SpawnedObjectPrefab = Value.spawnedObjectPrefab;
                Spawns = Value.spawns;
                SpawnPool = Value.spawnPool;
                HeightBasedSpawnPools = Value.heightBasedSpawnPools;
                FallbackSpawn = Value.fallbackSpawn;
            }

            internal void Restore(Luggage Value)
            {
                Value.spawnMode = SpawnMode;
                Value.spawnedObjectPrefab = SpawnedObjectPrefab;
                Value.spawns = Spawns;
                Value.spawnPool = SpawnPool;
                Value.heightBasedSpawnPools = HeightBasedSpawnPools;
                Value.fallbackSpawn = FallbackSpawn;
            }
        }

        /// <summary>
        /// Returns false when the luggage has no catalog, so the native selection runs. Otherwise
        /// it returns true with up to Count items. The list is empty when Count is zero or less,
        /// when the catalog is empty, or when no catalog item still exists and passes
        /// Item.IsValidToSpawn.
        /// </summary>
        internal static bool TrySelectItems(
            Luggage Luggage,
            int Count,
            bool CanRepeat,
            out List<GameObject>? Selected)
        {
            Selected = null;
            if (!ItemCatalogs.TryGetValue(Luggage, out ResolvedLuggageItem[]? Catalog))
                return false;

            Selected = new List<GameObject>(Math.Max(0, Count));
            if (Count <= 0 || Catalog.Length == 0)
                return true;

            List<int> Indices = new List<int>(Catalog.Length);
            int TotalWeight = 0;
            for (int I = 0; I < Catalog.Length; I++)
            {
                if (Catalog[I].Item && Catalog[I].Item!.TryGetComponent(out Item Spawnable) && Spawnable.IsValidToSpawn())
                {
                    Indices.Add(I);
                    // The weight total is computed in a checked context, so an overflow throws
                    // instead of wrapping to a negative total.
                    TotalWeight = checked(TotalWeight + Catalog[I].Weight);
                }
            }
            if (Indices.Count == 0)
                return true;

            // With repeats allowed, each pick is independent and weighted. Without repeats, items
            // are drawn from a shrinking pool that is refilled once it is empty. For example, with
            // weights A=3 and B=1 and Count 3: A is drawn from a total of 4, B from the remaining
            // 1, then the pool refills and the third item is drawn from 4 again.
            if (CanRepeat)
            {
                for (int Repeat = 0; Repeat < Count; Repeat++)
                    Selected.Add(Catalog[Indices[Pick(Indices, Catalog, TotalWeight)]].Item!);
                return true;
            }

            List<int> Pool = new List<int>(Indices);
            int PoolWeight = TotalWeight;
            while (Selected.Count < Count)
            {
                if (Pool.Count == 0)
                {
                    Pool.AddRange(Indices);
                    PoolWeight = TotalWeight;
                }
                int Index = Pick(Pool, Catalog, PoolWeight);
                int CatalogIndex = Pool[Index];
                Selected.Add(Catalog[CatalogIndex].Item!);
                PoolWeight -= Catalog[CatalogIndex].Weight;
                Pool.RemoveAt(Index);
            }
            return true;
        }

        /// <summary>
        /// Returns a position in Pool, not a catalog index. Range with int arguments returns a
        /// value from 0 up to but not including TotalWeight, and that value walks the cumulative
        /// weights. For example, with weights 3 and 1 and a value of 3, position 0 fails (3 &lt; 3
        /// is false), the value drops to 0, and position 1 is returned.
        /// </summary>
        private static int Pick(
            IReadOnlyList<int> Pool,
            IReadOnlyList<ResolvedLuggageItem> Catalog,
            int TotalWeight)
        {
            int Value = UnityEngine.Random.Range(0, TotalWeight);
            for (int I = 0; I < Pool.Count; I++)
            {
                int Weight = Catalog[Pool[I]].Weight;
                if (Value < Weight)
                    return I;
                Value -= Weight;
            }
            // Reached only when the random value is at least the sum of the pool's weights.
            throw new InvalidOperationException("Weighted luggage selection exceeded its sealed weight range.");
        }

        /// <summary>
        /// Exactly one entry has to match. An entry with a biome requirement matches only that
        /// biome. An entry without a requirement matches only the default biome type. A null entry
        /// throws, and so do zero matches or several matches.
        /// </summary>
        internal static Spawner.HeightBasedSpawnListEntry SelectHeightPool(
            IReadOnlyList<Spawner.HeightBasedSpawnListEntry> Pools,
            Biome.BiomeType NativeBiome)
        {
            Spawner.HeightBasedSpawnListEntry? Selected = null;
            for (int I = 0; I < Pools.Count; I++)
            {
                Spawner.HeightBasedSpawnListEntry Pool = Pools[I]
                    ?? throw new InvalidOperationException("A height-based luggage pool entry is null.");
                bool RequirementMatches = Pool.hasBiomeRequirement
                    ? Pool.biomeRequirement == NativeBiome
                    : NativeBiome == default(Biome.BiomeType);
                if (!RequirementMatches)
                    continue;
                if (Selected != null)
                    throw new InvalidOperationException("Height-based luggage has multiple spawn pools for biome '" + NativeBiome + "'.");
                Selected = Pool;
            }
            return Selected ?? throw new InvalidOperationException("Height-based luggage has no spawn pool for biome '" + NativeBiome + "'.");
        }

        /// <summary>
        /// The entries are taken out of the registry before anything is restored, so the registry
        /// ends up empty even if a restore throws. Native owners are restored first, then luggage
        /// states, with each slot's states in reverse creation order. Every restore is tried, and
        /// the failures are collected and rethrown at the end.
        /// </summary>
        internal static void Clear()
        {
            List<LuggageState> States = new List<LuggageState>();
            List<NativeReplacementOwner> NativeStates = new List<NativeReplacementOwner>(NativeReplacementOwners.Values);
            foreach (LuggageState[] SlotStates in StatesBySlot.Values)
            {
                for (int I = SlotStates.Length - 1; I >= 0; I--)
                    States.Add(SlotStates[I]);
            }
            foreach (List<LuggageState> SlotStates in GeneratedStatesBySlot.Values)
            {
                for (int I = SlotStates.Count - 1; I >= 0; I--)
                    States.Add(SlotStates[I]);
            }
            StatesBySlot.Clear();
            GeneratedBiomesBySlot.Clear();
            GeneratedStatesBySlot.Clear();
            NativeReplacementOwners.Clear();
            RunSlots = Array.Empty<MapSlot>();
            ItemCatalogs.Clear();
            List<Exception>? CleanupExceptions = null;
            foreach (NativeReplacementOwner NativeState in NativeStates)
                CleanupOperations.Capture(ref CleanupExceptions, NativeState.Restore);
            foreach (LuggageState State in States)
                CleanupOperations.Capture(ref CleanupExceptions, State.Restore);
            if (CleanupExceptions != null && CleanupExceptions.Count == 1)
                ExceptionPropagation.Throw(CleanupExceptions[0]);
            if (CleanupExceptions != null && CleanupExceptions.Count > 1)
                throw new AggregateException("Luggage cleanup failed.", CleanupExceptions);
        }

        /// <summary>
        /// The five transforms of one slot that can contain luggage: segment parent, campfire, the
        /// next wall, the previous wall and the peak attachment. A destroyed GameObject gives a
        /// null entry.
        /// </summary>
        private readonly struct SlotRootSet
        {
            private readonly Transform? SegmentParent;
            private readonly Transform? SegmentCampfire;
            private readonly Transform? WallNext;
            private readonly Transform? WallPrevious;
            private readonly Transform? PeakAttachment;

            internal SlotRootSet(MapSlot Slot)
            {
                SegmentParent = TransformOf(Slot.Segment._segmentParent);
                SegmentCampfire = TransformOf(Slot.Segment._segmentCampfire);
                WallNext = TransformOf(Slot.Segment.wallNext);
                WallPrevious = TransformOf(Slot.Segment.wallPrevious);
                PeakAttachment = Slot.PeakAttachment;
            }

            private static Transform? TransformOf(GameObject? Value) { return Value ? Value!.transform : null; }

            internal int Count => 5;

            internal Transform? this[int Index]
            {
                get
                {
                    return Index switch
                    {
                        0 => SegmentParent,
                        1 => SegmentCampfire,
                        2 => WallNext,
                        3 => WallPrevious,
                        4 => PeakAttachment,
                        _ => throw new ArgumentOutOfRangeException(nameof(Index)),
                    };
                }
            }
        }

        /// <summary>
        /// Brings back the native luggage this slot hid. The owner for the occurrence is dropped
        /// once it holds nothing more. If a restore throws, the owner is kept together with its
        /// unrestored entries.
        /// </summary>
        private static void RestoreNativeReplacements(MapSlot Slot)
        {
            if (!NativeReplacementOwners.TryGetValue(Slot.Occurrence, out NativeReplacementOwner? Owner))
                return;
            Owner.RestoreSlot(Slot.Index);
            if (Owner.Empty)
                NativeReplacementOwners.Remove(Slot.Occurrence);
        }

        /// <summary>
        /// Returns the owner for this occurrence, creating and registering it on first use.
        /// </summary>
        private static NativeReplacementOwner NativeReplacementOwnerFor(FeatureOccurrence Occurrence)
        {
            if (!NativeReplacementOwners.TryGetValue(Occurrence, out NativeReplacementOwner? Owner))
                NativeReplacementOwners.Add(Occurrence, Owner = new NativeReplacementOwner(Occurrence));
            return Owner;
        }

        /// <summary>
        /// Harmony prefix for Spawner.GetObjectsToSpawn, whose first two arguments are passed on as
        /// the item count and the repeat flag. When the prefix returns false, Harmony skips the
        /// original method and the caller receives __result.
        /// </summary>
        [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
        private static class ItemSelectionPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                Spawner __instance,
                int __0,
                bool __1,
                ref List<GameObject>? __result)
            {
                // Spawners that are not Luggage always run the original method.
                if (!(__instance is Luggage Item))
                    return true;
                // A registered catalog takes priority over every other way of choosing items.
                if (TrySelectItems(Item, __0, __1, out List<GameObject>? Selected))
                {
                    __result = Selected;
                    return false;
                }
                // Height-based luggage that lies inside a slot of the published run gets its pool
                // chosen by the slot's native biome compatibility, not by whatever the original
                // method would pick. All other luggage falls through to the original.
                if (__instance.spawnMode != Spawner.SpawnMode.HEIGHT_BASED
                    || !Map.TryGetPublishedRun(out MapRun Run)
                    || !TryResolveOwningSlot(Item, Run.Slots, out MapSlot? Slot))
                    return true;

                List<Spawner.HeightBasedSpawnListEntry> Pools = __instance.heightBasedSpawnPools
                    ?? throw new InvalidOperationException("Height-based luggage has no spawn-pool table.");
                NativeCompatibility Compatibility = LayoutSegmentBehavior.Resolve(Slot!.Source)
                    ?? throw new InvalidOperationException("Authored biome '" + Slot.Source.BiomeId
                        + "' contains unmanaged height-based luggage.");
                Spawner.HeightBasedSpawnListEntry Result = SelectHeightPool(Pools, Compatibility.Biome);
                __result = LootData.GetRandomItems(Result.spawnPool, __0, __1, __instance.fallbackSpawn);
                return false;
            }
        }

        /// <summary>
        /// Finds the slot whose roots contain the luggage most deeply, skipping released slots. For
        /// example, if slot A contains it through a root at depth 2 and slot B through a root at
        /// depth 4, B owns it. Two slots at the same best depth throw, with the slots numbered from
        /// 1 in the message.
        /// </summary>
        private static bool TryResolveOwningSlot(
            Luggage Luggage,
            IReadOnlyList<MapSlot> Slots,
            out MapSlot? Owner)
        {
            Owner = null;
            int OwnerDepth = -1;
            for (int I = 0; I < Slots.Count; I++)
            {
                MapSlot Candidate = Slots[I];
                if (Candidate.Released)
                    continue;
                int Depth = OwnershipDepth(Candidate, Luggage.transform);
                if (Depth < 0 || Depth < OwnerDepth)
                    continue;
                if (Depth == OwnerDepth)
                    throw new InvalidOperationException(
                        "Height-based luggage '" + Luggage.name + "' has equal-depth ownership in map slots "
                        + (Owner!.Index + 1) + " and " + (Candidate.Index + 1) + ".");
                Owner = Candidate;
                OwnerDepth = Depth;
            }
            return OwnerDepth >= 0;
        }

        /// <summary>
        /// Depth counts the root and every ancestor above it, so a root with two ancestors has
        /// depth 3. Any root that contains the transform gives at least 1, and a slot with no
        /// containing root gives -1.
        /// </summary>
        private static int OwnershipDepth(MapSlot Slot, Transform? Value)
        {
            int MaximumDepth = -1;
            SlotRootSet Roots = new SlotRootSet(Slot);
            for (int I = 0; I < Roots.Count; I++)
            {
                Transform? Root = Roots[I];
                if (!Root || !TransformOwnership.Contains(Root, Value))
                    continue;
                int Depth = 0;
                for (Transform? Current = Root; Current; Current = Current!.parent)
                    Depth++;
                if (Depth > MaximumDepth)
                    MaximumDepth = Depth;
            }
            return MaximumDepth;
        }

        /// <summary>
        /// Inactive luggage is included as well. Luggage under more than one root is listed once,
        /// deduplicated by instance id.
        /// </summary>
        private static Luggage[] EnumerateLuggage(MapSlot Slot)
        {
            List<Luggage> Result = new List<Luggage>();
            HashSet<int> InstanceIds = new HashSet<int>();
            SlotRootSet Roots = new SlotRootSet(Slot);
            for (int RootIndex = 0; RootIndex < Roots.Count; RootIndex++)
            {
                Transform? RootTransform = Roots[RootIndex];
                if (!RootTransform)
                    continue;
                foreach (Luggage Item in RootTransform!.GetComponentsInChildren<Luggage>(true))
                {
                    if (Item && InstanceIds.Add(Item.GetInstanceID()))
                        Result.Add(Item);
                }
            }
            return Result.ToArray();
        }

        /// <summary>
        /// Reconciles the slot's generated luggage with what is in the scene now. It collects live
        /// generated authoring components under the terrain and campfire roots once they are ready,
        /// restores and drops states whose authoring was destroyed, switches catalogs on or off
        /// depending on whether the authoring is still live, and creates states for new authoring.
        /// </summary>
        private static void RefreshGenerated(RuntimeBiomeAuthoring Biome, List<LuggageState> States)
        {
            HashSet<JalletixLuggageAuthoring> Seen = new HashSet<JalletixLuggageAuthoring>();
            List<JalletixLuggageAuthoring> Live = new List<JalletixLuggageAuthoring>();
            void Collect(GameObject? Root)
            {
                if (!Root)
                    return;
                foreach (JalletixLuggageAuthoring Authoring in Root!.GetComponentsInChildren<JalletixLuggageAuthoring>(true))
                {
                    if (Authoring && NativeCollision.IsGeneratedOutput(Root.transform, Authoring.transform) && Seen.Add(Authoring))
                        Live.Add(Authoring);
                }
            }
            // For a released slot nothing is collected, so every remaining generated state has its
            // catalog suspended below.
            if (!Biome.Slot.Released)
            {
                if (Biome.Slot.TerrainReady)
                    Collect(Biome.Slot.Segment.segmentParent);
                if (Biome.Slot.CampfireReady)
                    Collect(Biome.Slot.Segment.segmentCampfire);
            }

            List<Exception>? CleanupExceptions = null;
            // States are walked backwards so RemoveAt leaves the entries still to be visited where
            // they are. Each state is removed before its restore runs, so a failing restore does
            // not leave it in the list.
            for (int I = States.Count - 1; I >= 0; I--)
            {
                LuggageState State = States[I];
                if (State.Resolved.Authoring)
                    continue;
                States.RemoveAt(I);
                CleanupOperations.Capture(ref CleanupExceptions, State.Restore);
            }
            if (CleanupExceptions != null && CleanupExceptions.Count == 1)
                ExceptionPropagation.Throw(CleanupExceptions[0]);
            if (CleanupExceptions != null && CleanupExceptions.Count > 1)
                throw new AggregateException("Generated luggage cleanup failed.", CleanupExceptions);

            foreach (LuggageState State in States)
            {
                if (Seen.Contains(State.Resolved.Authoring))
                    State.Resume();
                else
                    State.Suspend();
            }

            // Comparing references keeps one state per authoring component. A new state is added
            // only after Configure succeeds. If Configure fails, the state's own snapshot is
            // restored and the exception is rethrown, wrapped together with any rollback failure.
            foreach (JalletixLuggageAuthoring Authoring in Live)
            {
                bool Exists = false;
                foreach (LuggageState State in States)
                {
                    if (ReferenceEquals(State.Resolved.Authoring, Authoring))
                    {
                        Exists = true;
                        break;
                    }
                }
                if (Exists)
                    continue;

                if (!Biome.Contract.TryResolveGeneratedLuggage(Authoring, out ResolvedLuggage Resolved))
                    throw new InvalidOperationException("Biome '" + Biome.Id + "' generated an unsealed luggage type '" + Authoring.Id + "'.");
                LuggageState Created = new LuggageState(Biome, Resolved);
                try
                {
                    Created.Configure();
                }
                catch (Exception ExceptionValue)
                {
                    try
                    {
                        Created.Restore();
                    }
                    catch (Exception CleanupException)
                    {
                        throw new AggregateException(
                            "Biome '" + Biome.Id + "' generated luggage binding and rollback both failed.",
                            ExceptionValue,
                            CleanupException);
                    }
                    throw;
                }
                States.Add(Created);
            }
        }

        /// <summary>
        /// ALL_LUGGAGE can hold the same luggage more than once, so occurrences are counted by
        /// reference.
        /// </summary>
        private static int ListCount(Luggage Luggage)
        {
            int Count = 0;
            foreach (Luggage Candidate in global::Luggage.ALL_LUGGAGE)
            {
                if (ReferenceEquals(Candidate, Luggage))
                    Count++;
            }
            return Count;
        }

        /// <summary>
        /// Removes every occurrence of the luggage, walking backwards so that indices stay valid,
        /// then appends Count copies at the end. The count is restored, but the luggage's place in
        /// the list can change.
        /// </summary>
        private static void SetListCount(Luggage Luggage, int Count)
        {
            for (int I = global::Luggage.ALL_LUGGAGE.Count - 1; I >= 0; I--)
            {
                if (ReferenceEquals(global::Luggage.ALL_LUGGAGE[I], Luggage))
                    global::Luggage.ALL_LUGGAGE.RemoveAt(I);
            }
            for (int I = 0; I < Count; I++)
                global::Luggage.ALL_LUGGAGE.Add(Luggage);
        }
    }
}
