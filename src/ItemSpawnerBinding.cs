/*
 * Binds one item prefab to a spawner and later undoes it. The constructor accepts only a spawner
 * with no prefab yet and snapshots four tracker fields. Bind sets the prefab and prepares the
 * spawner's tracker. Matches and Validate let a refresh reuse a binding whose spawner is
 * unchanged. Restore removes the tracker, writes the snapshot back and clears the prefab.
 */
using System;
using System.Collections.Generic;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class ItemSpawnerBinding
{
    private readonly Spawner spawner;
    private readonly SpawnedItemTracker tracker;
    private readonly GameObject item;
    /// <summary>
    /// Captured before Bind runs, so Restore can write back the tracker state from before binding;
    /// the lists are held by reference, not copied.
    /// </summary>
    private readonly List<SpawnedItemTracker.SpawnRecord> initialSavedHistory;
    private readonly List<PhotonView> initialSpawnedItems;
    private readonly Hash128 initialSpawnerId;
    private readonly bool initialHasSpawnHistory;

    internal ItemSpawnerBinding(ResolvedItemSpawner resolved)
    {
        spawner = resolved.Spawner; tracker = resolved.Tracker; item = resolved.Item;
        // A spawner that already has a prefab is refused, so it cannot be bound twice.
        if (!spawner || !resolved.Tracker || !item || spawner.spawnedObjectPrefab)
            throw new InvalidOperationException("An item spawner was not in its sealed unbound state.");
        initialSavedHistory = tracker._historyFromSave;
        initialSpawnedItems = tracker._spawnedItems;
        initialSpawnerId = tracker.SpawnerId;
        initialHasSpawnHistory = tracker.HasSpawnHistory;
    }

    internal void Bind()
    {
        // Checked again because the objects or the prefab can change between construction and this
        // call.
        if (!spawner || !tracker || !item || spawner.spawnedObjectPrefab)
            throw new InvalidOperationException("An item spawner was not in its sealed unbound state.");
        spawner.spawnedObjectPrefab = item;
        SpawnTrackerTransaction.PrepareGeneratedSpawnTracker(spawner.gameObject);
    }

    internal bool Matches(ResolvedItemSpawner resolved) => ReferenceEquals(spawner, resolved.Spawner);

    internal void Validate(ResolvedItemSpawner resolved)
    {
        if (!ReferenceEquals(spawner, resolved.Spawner) || item != resolved.Item || !ReferenceEquals(tracker, resolved.Tracker)
            || !spawner || !tracker || spawner.spawnedObjectPrefab != item)
            throw new InvalidOperationException("An existing item-spawner binding changed before refresh.");
    }

    /// <summary>
    /// Skipped when a replacement targets the same spawner, because restoring here would clear the
    /// prefab that the reused binding still relies on.
    /// </summary>
    internal void RestoreUnless(IReadOnlyList<ItemSpawnerBinding> replacements)
    {
        foreach (ItemSpawnerBinding replacement in replacements)
            if (ReferenceEquals(replacement.spawner, spawner)) return;
        Restore();
    }

    internal void Restore()
    {
        List<Exception>? failures = null;
        if (spawner)
        {
            GameObject? current = spawner.spawnedObjectPrefab;
            // A different prefab is reported as a failure, yet restoration continues and the final
            // step leaves that prefab in place.
            if (current is not null && !ReferenceEquals(current, item))
                (failures ??= new List<Exception>()).Add(
                    new InvalidOperationException("Item spawner '" + spawner.name + "' changed its live ItemDatabase binding."));
        }
        // Each step shares the failures list through CleanupOperations.Capture, and the list is
        // checked once all steps have run.
        CleanupOperations.Capture(ref failures, () =>
        {
            if (tracker) SpawnTrackerTransaction.RemoveSpawnTracker(tracker);
        });
        CleanupOperations.Capture(ref failures, () =>
        {
            if (tracker)
            {
                tracker._historyFromSave = initialSavedHistory;
                tracker._spawnedItems = initialSpawnedItems;
                tracker.SpawnerId = initialSpawnerId;
                tracker.HasSpawnHistory = initialHasSpawnHistory;
            }
        });
        CleanupOperations.Capture(ref failures, () =>
        {
            if (spawner && ReferenceEquals(spawner.spawnedObjectPrefab, item)) spawner.spawnedObjectPrefab = null;
        });
        // One failure is rethrown by itself; several are wrapped together.
        if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1) throw new AggregateException("Item-spawner restoration failed.", failures);
    }
}
