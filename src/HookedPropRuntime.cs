/*
 * Keeps a registry of hooked props for each bound map slot and publishes it as read-only
 * snapshots: a flat list and a map grouped by hook name. Bind, RefreshSlot, NotifyDestroyed and
 * Clear all run through Mutate, which requires the thread recorded by Initialize. After
 * recomputing the per-slot arrays, ReplacePublished diffs the old and new snapshots by instance
 * ID, publishes the new one, and raises Removing, then Added. Mutations requested from inside an
 * event handler are queued and run once the current mutation finishes. Get and HookedProps read
 * the published collections through volatile reads without a lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using UnityEngine;

namespace JALLETIX.Library;

internal static class HookedPropRuntime
{
    /// <summary>
    /// Sorted by slot index, so Snapshot lists props slot by slot in ascending index order.
    /// </summary>
    private static readonly SortedDictionary<int, JALLETIXHookedProp[]> PropsBySlot = new();
    /// <summary>
    /// Slots kept by the last Bind, so RefreshSlot can rediscover one slot without the full array.
    /// </summary>
    private static readonly Dictionary<int, (MapSlot Slot, BiomeAuthoringContract Contract)> Slots = new();
    private static readonly IReadOnlyList<JALLETIXHookedProp> Empty = Array.AsReadOnly(Array.Empty<JALLETIXHookedProp>());
    private static IReadOnlyList<JALLETIXHookedProp> hookedProps = Empty;
    private static IReadOnlyDictionary<string, IReadOnlyList<JALLETIXHookedProp>> propsByHook = new ReadOnlyDictionary<string, IReadOnlyList<JALLETIXHookedProp>>(new Dictionary<string, IReadOnlyList<JALLETIXHookedProp>>(StringComparer.Ordinal));
    /// <summary>
    /// Mutations requested while handlers run; stays null until the first such request.
    /// </summary>
    private static Queue<Action>? pending;
    private static bool notifying;
    /// <summary>
    /// Set by Initialize; RequireMainThread compares the current managed thread ID against it.
    /// </summary>
    private static int mainThreadId;
    internal static event Action<JALLETIXHookedProp>? Added;
    internal static event Action<JALLETIXHookedProp>? Removing;

    internal static IReadOnlyList<JALLETIXHookedProp> HookedProps => Volatile.Read(ref hookedProps);
    internal static void Initialize() => mainThreadId = Environment.CurrentManagedThreadId;

    internal static IReadOnlyList<JALLETIXHookedProp> Get(string hook)
    {
        ValidateHook(hook, nameof(hook));
        // Unknown hooks return the shared empty list rather than null.
        return Volatile.Read(ref propsByHook).TryGetValue(hook, out var values) ? values : Empty;
    }

    internal static void Bind(MapSlot[] Slots)
    {
        // Keeps only slots that are not released, have a custom resolution and have a catalog
        // contract for their source ID. A duplicate slot index makes catalog.Add throw.
        Mutate(() =>
        {
            var catalog = new Dictionary<int, (MapSlot Slot, BiomeAuthoringContract Contract)>();
            var next = new SortedDictionary<int, JALLETIXHookedProp[]>();
            foreach (var slot in Slots)
            {
                if (!slot.Released && slot.CustomResolved != null && BiomeAuthoringCatalog.TryGet(slot.Source.Id, out var contract))
                {
                    catalog.Add(slot.Index, (slot, contract));
                }
            }
            // All discovery runs before the shared maps are cleared, so an exception from Discover
            // leaves the previous registry and published snapshot untouched.
            foreach (var entry in catalog) next.Add(entry.Key, Discover(entry.Value.Slot, entry.Value.Contract));

            // Taken before clearing, so ReplacePublished can compare old membership against new.
            var previous = Snapshot();
            HookedPropRuntime.Slots.Clear();
            PropsBySlot.Clear();
            foreach (var entry in catalog) HookedPropRuntime.Slots.Add(entry.Key, entry.Value);
            foreach (var entry in next) PropsBySlot.Add(entry.Key, entry.Value);
            ReplacePublished(previous);
        });
    }

    internal static void RefreshSlot(int index)
    {
        Mutate(() =>
        {
            // Indexes not kept by the last Bind are ignored. A released slot is dropped; any other
            // slot is rediscovered from scratch.
            if (!Slots.TryGetValue(index, out var entry)) return;
            var previous = Snapshot();
            if (entry.Slot.Released)
            {
                Slots.Remove(index);
                PropsBySlot.Remove(index);
            }
            else
            {
                PropsBySlot[index] = Discover(entry.Slot, entry.Contract);
            }
            ReplacePublished(previous);
        });
    }

    internal static void NotifyDestroyed(JALLETIXHookedProp value)
    {
        // Only a null reference is skipped here; a non-null reference still goes through the
        // search.
        if (value is null) return;
        Mutate(() =>
        {
            var found = false;
            var foundIndex = -1;
            JALLETIXHookedProp[]? foundReplacement = null;
            // The search stops at the first slot holding the prop, and only that slot changes.
            foreach (var entry in PropsBySlot)
            {
                var values = entry.Value;
                var removeIndex = IndexOf(values, value);
                if (removeIndex < 0) continue;
                // Copies around the removed entry. For a four-prop array with removeIndex 1, the
                // first copy takes element 0 and the second moves elements 2 and 3 into positions
                // 1 and 2.
                var replacement = new JALLETIXHookedProp[values.Length - 1];
                if (removeIndex != 0) Array.Copy(values, 0, replacement, 0, removeIndex);
                if (removeIndex != replacement.Length) Array.Copy(values, removeIndex + 1, replacement, removeIndex, replacement.Length - removeIndex);
                foundIndex = entry.Key;
                foundReplacement = replacement;
                found = true;
                break;
            }
            // A prop found in no slot changes nothing, so no events fire.
            if (!found) return;
            var previous = Snapshot();
            PropsBySlot[foundIndex] = foundReplacement!;
            ReplacePublished(previous);
        });
    }

    internal static void Clear() => Mutate(ClearCore);
    internal static void RequireMainThread(string Operation)
    {
        if (Environment.CurrentManagedThreadId != mainThreadId)
            throw new InvalidOperationException(Operation + " can run only on Unity's main thread.");
    }

    internal static void ValidateHook(string value, string parameter)
    {
        if (value == null) throw new ArgumentNullException(parameter);
        if (JalletixAuthoringValueContract.HookFailure(value) is { } reason) throw new ArgumentException(reason, parameter);
    }

    /// <summary>
    /// Collects stable props from the contract first, then generated props under the terrain and
    /// campfire roots. Returns them ordered by feature, then by contract order, then by generated
    /// key.
    /// </summary>
    private static JALLETIXHookedProp[] Discover(MapSlot Slot, BiomeAuthoringContract Contract)
    {
        var result = new List<(int, int, string, JALLETIXHookedProp)>();
        var seenIds = new HashSet<int>();
        for (var order = 0; order < Contract.HookedProps.Count; order++)
        {
            var contract = Contract.HookedProps[order];
            // Generated contracts are matched later, in DiscoverFeature.
            if (contract.Generated) continue;
            var marker = contract.ResolveStable(Slot.CustomResolved!.Root.Value, Contract.Id);
            AddUnique(Slot, contract, order, marker);
        }
        // In the sort key, terrain is feature 0 and campfire is feature 1.
        if (Slot.TerrainReady) DiscoverFeature(Slot.Segment.segmentParent, 0);
        if (Slot.CampfireReady) DiscoverFeature(Slot.Segment.segmentCampfire, 1);
        result.Sort((left, right) =>
        {
            var comparison = left.Item1.CompareTo(right.Item1);
            // Stable entries all carry an empty key, so the ordinal key only separates generated
            // props matched to the same contract.
            return comparison != 0 ? comparison : left.Item2 == right.Item2 ? StringComparer.Ordinal.Compare(left.Item3, right.Item3) : left.Item2.CompareTo(right.Item2);
        });
        var values = new JALLETIXHookedProp[result.Count];
        for (var index = 0; index < values.Length; index++) values[index] = result[index].Item4;
        return values;

        void AddUnique(MapSlot Slot, HookedPropContract contract, int order, JALLETIXHookedProp value)
        {
            var featureRoot = Slot.CustomResolved!.Root.Value;
            // A stable marker is taken even while inactive, so DiscoverFeature never claims it as generated.
            if (seenIds.Add(value.GetInstanceID()) && ActiveForOccurrence(featureRoot, value.transform))
                result.Add((Feature(Slot, value.transform), order, string.Empty, value));
        }
        void DiscoverFeature(GameObject featureRoot, int feature)
        {
            if (!featureRoot) return;
            var root = featureRoot.transform;
            // Inactive children are included, so every generated prop must still match a contract
            // even if it is then skipped as inactive.
            foreach (var value in root.GetComponentsInChildren<JALLETIXHookedProp>(true))
            {
                if (!value || seenIds.Contains(value.GetInstanceID())) continue;
                var match = -1;
                Transform? matchedSource = null;
                for (var index = 0; index < Contract.HookedProps.Count; index++)
                {
                    var contract = Contract.HookedProps[index];
                    if (!contract.Generated || !contract.TryResolveGenerated(value, Contract.Id, out var source)) continue;
                    // A generated prop must match exactly one generated contract; zero or several
                    // matches throw and abort the whole mutation.
                    if (match >= 0) throw new InvalidOperationException($"Biome '{Contract.Id}' generated hooked prop matches more than one sealed source contract.");
                    match = index;
                    matchedSource = source;
                }
                if (match < 0) throw new InvalidOperationException($"Biome '{Contract.Id}' generated an unsealed hooked prop '{value.name}'.");
                // Activity is tested against the matched source transform rather than the feature
                // root.
                if (ActiveForOccurrence(matchedSource!, value.transform) && seenIds.Add(value.GetInstanceID()))
                    result.Add((feature, match, FinalForceAuthoringContract.Key(root, value), value));
            }
        }
    }

    /// <summary>
    /// A prop counts as active when either check passes.
    /// </summary>
    private static bool ActiveForOccurrence(Transform featureRoot, Transform value)
        => FinalForceAuthoringContract.ActiveBelow(value, featureRoot, featureRoot) || NativePrefabContracts.HasPropSpawnerAncestor(featureRoot, value);

    /// <summary>
    /// Feature 0 when the prop lies under a live terrain root; otherwise 1, including when that
    /// root is missing.
    /// </summary>
    private static int Feature(MapSlot Slot, Transform Value)
        => Slot.Segment.segmentParent && TransformOwnership.Contains(Slot.Segment.segmentParent.transform, Value) ? 0 : 1;

    /// <summary>
    /// Flattens PropsBySlot in ascending slot order. With slots 2 and 5 holding 3 and 1 props, the
    /// result has 4 entries, slot 2's first.
    /// </summary>
    private static JALLETIXHookedProp[] Snapshot()
    {
        var count = 0;
        foreach (var entry in PropsBySlot) count += entry.Value.Length;
        var values = new JALLETIXHookedProp[count];
        var offset = 0;
        foreach (var entry in PropsBySlot)
        {
            for (var index = 0; index < entry.Value.Length; index++) values[offset++] = entry.Value[index];
        }
        return values;
    }

    /// <summary>
    /// Membership is compared by instance ID, so a prop present in both snapshots raises no event
    /// even if its slot or position changed.
    /// </summary>
    private static void ReplacePublished(JALLETIXHookedProp[] previous)
    {
        var next = Snapshot();
        var previousIds = new HashSet<int>();
        foreach (var value in previous) previousIds.Add(value.GetInstanceID());
        var nextIds = new HashSet<int>();
        foreach (var value in next) nextIds.Add(value.GetInstanceID());
        var removed = new List<JALLETIXHookedProp>();
        foreach (var value in previous) if (!nextIds.Contains(value.GetInstanceID())) removed.Add(value);
        var added = new List<JALLETIXHookedProp>();
        foreach (var value in next) if (!previousIds.Contains(value.GetInstanceID())) added.Add(value);
        // Publishing before raising events lets handlers read the new state. Removing fires for
        // every removed prop before any Added.
        Publish(next);
        foreach (var value in removed) Invoke(Removing, value);
        foreach (var value in added) Invoke(Added, value);
    }

    private static void Publish(JALLETIXHookedProp[] values)
    {
        // Each collection is fully built before its volatile write, so a reader on another thread
        // sees a whole collection, never a half-built one.
        var all = Array.AsReadOnly(values);
        var grouped = new Dictionary<string, List<JALLETIXHookedProp>>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // Within each hook's list, props keep their snapshot order.
            if (!grouped.TryGetValue(value.Hook, out var list)) grouped.Add(value.Hook, list = new List<JALLETIXHookedProp>());
            list.Add(value);
        }
        var byHook = new Dictionary<string, IReadOnlyList<JALLETIXHookedProp>>(grouped.Count, StringComparer.Ordinal);
        foreach (var entry in grouped) byHook.Add(entry.Key, Array.AsReadOnly(entry.Value.ToArray()));
        Volatile.Write(ref hookedProps, all);
        Volatile.Write(ref propsByHook, new ReadOnlyDictionary<string, IReadOnlyList<JALLETIXHookedProp>>(byHook));
    }

    /// <summary>
    /// Empties both maps, so every published prop then gets a Removing event.
    /// </summary>
    private static void ClearCore()
    {
        var previous = Snapshot();
        PropsBySlot.Clear();
        Slots.Clear();
        ReplacePublished(previous);
    }
    private static void Mutate(Action Mutation)
    {
        RequireMainThread("Hooked prop membership mutation");
        // A mutation requested by an event handler is deferred, so the maps never change in the
        // middle of a notification loop.
        if (notifying)
        {
            (pending ??= new Queue<Action>()).Enqueue(Mutation);
            return;
        }
        try
        {
            // Queued mutations run in order after the current one; any that they queue join the
            // same loop.
            Mutation();
            while (pending is { Count: > 0 }) pending.Dequeue()();
        }
        catch
        {
            // On failure the queue is discarded, so deferred mutations do not run, and the
            // exception reaches the caller.
            pending = null;
            throw;
        }
    }
    private static void Invoke(Action<JALLETIXHookedProp>? Handlers, JALLETIXHookedProp Value)
    {
        if (Handlers == null) return;
        // The flag is reset in finally, so a throwing handler does not leave later mutations being
        // queued.
        notifying = true;
        try { Handlers(Value); }
        finally { notifying = false; }
    }

    /// <summary>
    /// Matches by instance ID rather than by reference or Unity's equality operator.
    /// </summary>
    private static int IndexOf(JALLETIXHookedProp[] values, JALLETIXHookedProp target)
    {
        var id = target.GetInstanceID();
        for (var index = 0; index < values.Length; index++)
        {
            if (values[index].GetInstanceID() == id) return index;
        }
        return -1;
    }
}
