/*
 * Keeps the item-spawner bindings for each map slot index that has a registered biome contract,
 * and undoes them when a slot is released or everything is cleared. Bind rebuilds all state from
 * an array of slots. RefreshSlot re-resolves one slot, reusing bindings whose spawner is unchanged
 * and restoring the rest. Resolve gathers stable spawners from the contract and generated ones
 * found under the segment's terrain and campfire roots, sorts them by order key, and on failure
 * restores only the bindings it created. Cleanup failures are collected: one is rethrown alone,
 * and several are wrapped in an AggregateException.
 */
using System;
using System.Collections.Generic;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal static class ItemSpawnerRuntime
{
    /// <summary>
    /// Both maps use the slot index as key and are filled together by Bind; RefreshSlot ignores
    /// indexes that are missing from Slots.
    /// </summary>
    private static readonly Dictionary<int, ItemSpawnerBinding[]> BindingsBySlot = new();
    private static readonly Dictionary<int, MapSlot> Slots = new();

    internal static void Bind(MapSlot[] Slots)
    {
        // Earlier bindings are restored first, so calling Bind again replaces the whole state.
        Clear();
        try
        {
            foreach (MapSlot Slot in Slots)
                if (!Slot.Released && Slot.CustomResolved is not null
                    && BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract contract))
                {
                    // A repeated slot index makes Add throw, which runs the rollback below.
                    ItemSpawnerRuntime.Slots.Add(Slot.Index, Slot);
                    BindingsBySlot.Add(Slot.Index, Resolve(Slot, contract, Array.Empty<ItemSpawnerBinding>()));
                }
        }
        catch (Exception bindFailure)
        {
            // Clear restores every binding made before the failure; if Clear also throws, both
            // exceptions are reported together, otherwise the original is rethrown.
            try
            {
                Clear();
            }
            catch (Exception cleanupFailure)
            {
                throw new AggregateException("Item-spawner binding and rollback both failed.", bindFailure, cleanupFailure);
            }

            throw;
        }
    }

    internal static void RefreshSlot(int index)
    {
        if (!Slots.TryGetValue(index, out MapSlot Slot)) return;
        // A slot released since the last bind has its bindings restored and its entries dropped.
        if (Slot.Released)
        {
            Release(index);
            return;
        }

        if (!BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract contract))
            throw new InvalidOperationException($"Slot {index} lost its registered item-spawner contract.");

        ItemSpawnerBinding[] previous = BindingsBySlot.TryGetValue(index, out ItemSpawnerBinding[] bindings)
            ? bindings
            : Array.Empty<ItemSpawnerBinding>();
        // Resolve runs before anything is removed, so if it throws the slot keeps its previous
        // bindings, and Resolve has already undone the ones it created.
        ItemSpawnerBinding[] replacement = Resolve(Slot, contract, previous);
        BindingsBySlot.Remove(index);
        List<Exception>? restoreFailures = null;
        foreach (ItemSpawnerBinding binding in previous)
            CleanupOperations.Capture(ref restoreFailures, () => binding.RestoreUnless(replacement));
        // On cleanup failure, replacement bindings whose spawner is not in previous are restored
        // as well. The slot then has no BindingsBySlot entry while it stays in Slots.
        if (restoreFailures != null)
        {
            int cleanupFailures = restoreFailures.Count;
            foreach (ItemSpawnerBinding binding in replacement)
                try
                {
                    binding.RestoreUnless(previous);
                }
                catch (Exception failure)
                {
                    restoreFailures.Add(failure);
                }

            if (restoreFailures.Count == 1)
                ExceptionPropagation.Throw(restoreFailures[0]);
            // For example, two cleanup failures and no rollback failure leave the count equal to
            // cleanupFailures, so the shorter message is chosen.
            throw new AggregateException(cleanupFailures == restoreFailures.Count
                ? "Item-spawner refresh cleanup failed."
                : "Item-spawner refresh cleanup and rollback failed.", restoreFailures);
        }

        BindingsBySlot.Add(index, replacement);
    }

    internal static void Clear()
    {
        // Each slot's bindings are queued in reverse of their sorted order. The maps are emptied
        // before any restore, so they end up empty even if restores throw.
        List<ItemSpawnerBinding> restoreOrder = new();
        foreach (ItemSpawnerBinding[] bindings in BindingsBySlot.Values)
            for (int index = bindings.Length - 1; index >= 0; --index)
                restoreOrder.Add(bindings[index]);
        BindingsBySlot.Clear();
        Slots.Clear();

        List<Exception>? failures = null;
        foreach (ItemSpawnerBinding binding in restoreOrder)
            CleanupOperations.Capture(ref failures, binding.Restore);

        if (failures != null && failures.Count == 1)
            ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1)
            throw new AggregateException("Item-spawner cleanup failed.", failures);
    }

    private static void Release(int index)
    {
        Slots.Remove(index);
        if (!BindingsBySlot.TryGetValue(index, out ItemSpawnerBinding[] bindings)) return;
        BindingsBySlot.Remove(index);

        List<Exception>? failures = null;
        // Bindings are restored newest first: with three bindings, indexes 2, 1 and 0 are restored
        // in that order.
        for (int binding = bindings.Length - 1; binding >= 0; --binding)
            CleanupOperations.Capture(ref failures, bindings[binding].Restore);

        if (failures != null && failures.Count == 1)
            ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1)
            throw new AggregateException("Item-spawner release failed.", failures);
    }

    private static ItemSpawnerBinding[] Resolve(MapSlot Slot,
        BiomeAuthoringContract contract,
        IReadOnlyList<ItemSpawnerBinding> previous)
    {
        List<ResolvedItemSpawner> resolved = new();
        HashSet<JalletixItemSpawnerAuthoring> seen = new();
        foreach (ItemSpawnerContract source in contract.ItemSpawners)
        {
            // Generated contracts are matched later, against the components found under the
            // segment roots.
            if (source.Generated) continue;
            ResolvedItemSpawner result = source.ResolveStable(Slot.CustomResolved.Root.Value, contract.Id);
            // The seen set is keyed by authoring component, so two contracts that resolve to the
            // same component are refused.
            if (!seen.Add(result.Authoring))
                throw new InvalidOperationException($"Biome '{contract.Id}' resolved one stable item spawner more than once.");
            resolved.Add(result);
        }

        // Generated spawners are looked for only once the terrain or the campfire is ready.
        if (Slot.TerrainReady) CollectGenerated(Slot.Segment.segmentParent, Slot, contract, resolved, seen);
        if (Slot.CampfireReady) CollectGenerated(Slot.Segment.segmentCampfire, Slot, contract, resolved, seen);
        // An ordinal comparison makes the order independent of the current culture.
        resolved.Sort((left, right) => StringComparer.Ordinal.Compare(left.OrderKey, right.OrderKey));

        ItemSpawnerBinding[] bindings = new ItemSpawnerBinding[resolved.Count];
        int index = 0;
        List<ItemSpawnerBinding> created = new();
        try
        {
            for (; index < bindings.Length; ++index)
            {
                // A previous binding is reused when it targets the same spawner object; Validate
                // throws if its item, tracker or prefab has changed.
                ItemSpawnerBinding? match = null;
                foreach (ItemSpawnerBinding binding in previous)
                    if (binding.Matches(resolved[index]))
                    {
                        match = binding;
                        break;
                    }

                if (match != null)
                {
                    match.Validate(resolved[index]);
                    bindings[index] = match;
                }
                else
                {
                    bindings[index] = new ItemSpawnerBinding(resolved[index]);
                    // Recorded before Bind, so that a binding whose Bind throws partway is still
                    // restored by the rollback.
                    created.Add(bindings[index]);
                    bindings[index].Bind();
                }
            }

            return bindings;
        }
        catch (Exception bindFailure)
        {
            // Only bindings created in this call are restored, newest first; reused ones stay with
            // the previous set. For example, if three new bindings are made and the third one's
            // Bind throws, created holds three and all three are restored.
            List<Exception>? rollbackFailures = null;
            for (int rollback = created.Count - 1; rollback >= 0; --rollback)
                try
                {
                    created[rollback].Restore();
                }
                catch (Exception failure)
                {
                    (rollbackFailures ??= new List<Exception>()).Add(failure);
                }

            if (rollbackFailures != null)
            {
                // The original failure is placed ahead of the rollback failures.
                rollbackFailures.Insert(0, bindFailure);
                throw new AggregateException("Item-spawner resolution and rollback both failed.", rollbackFailures);
            }

            throw;
        }
    }

    private static void CollectGenerated(GameObject? featureRoot, MapSlot Slot, BiomeAuthoringContract contract,
        List<ResolvedItemSpawner> resolved, HashSet<JalletixItemSpawnerAuthoring> seen)
    {
        if (!featureRoot) return;
        foreach (JalletixItemSpawnerAuthoring authoring in featureRoot.GetComponentsInChildren<JalletixItemSpawnerAuthoring>(true))
        {
            // Skips destroyed components and those already resolved, whether stable or found under
            // an earlier root.
            if (!authoring || seen.Contains(authoring)) continue;
            ResolvedItemSpawner generated = default;
            bool matched = false;
            // Each component must match exactly one generated contract; matching none or more than
            // one throws.
            foreach (ItemSpawnerContract source in contract.ItemSpawners)
                if (source.Generated && source.TryResolveGenerated(authoring, contract.Id, out ResolvedItemSpawner result))
                {
                    if (matched)
                        throw new InvalidOperationException($"Biome '{contract.Id}' generated item spawner matches more than one sealed source contract.");
                    generated = result;
                    matched = true;
                }

            if (!matched) throw new InvalidOperationException($"Biome '{contract.Id}' generated an unsealed item spawner '{authoring.name}'.");
            seen.Add(authoring);
            // The prefix names the root, then adds the component's key under it and a trailing
            // slash: a key 'a' under the campfire root gives '1/a/'.
            string phase = ReferenceEquals(featureRoot, Slot.Segment.segmentParent) ? "0/" : "1/";
            resolved.Add(generated.WithOrderPrefix(phase + FinalForceAuthoringContract.Key(featureRoot.transform, authoring) + "/"));
        }
    }
}
