/*
 * Keeps item-spawner trackers and respawn anchors in step with a map whose slots are laid out and
 * generated at runtime. Spawners are gathered from a slot's roots or a generated target, and
 * PrepareSpawnTrackers gives each one a single SpawnedItemTracker. It rejects identifier
 * collisions, registers the tracker in the handler's _spawnTrackers list and replays any saved
 * spawn history held in Map.Ingress. For a pending map, RestoreSpawnTrackers rolls trackers back
 * to the recorded originals, while CommitSpawnTrackers destroys the originals that were deferred.
 * Harmony patches send MapHandler's spawner scans, scout statue, base-camp and campfire getters,
 * and the player-spawn RPCs through slot-aware lookups, and hold spawns back until the target slot
 * is ready.
 */
using HarmonyLib;
using Peak;
using Peak.Network.NetCode;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using PhotonMessageInfo = Photon.Pun.PhotonMessageInfo;

namespace JALLETIX.Library;

internal sealed class SpawnTrackerTransaction
{
    /// <summary>
    /// Gathers the spawners a lazily generated slot owns and tracks them as native, non-generated
    /// trackers, so each tracker must sit under the handler. The slot's segment parent, campfire,
    /// peak attachment and, for a native Caldera slot, the scout statue root are all scanned, and
    /// one shared Seen set stops a spawner reached from two roots from being listed twice. Does
    /// nothing when there is no map owner.
    /// </summary>
    internal static void AttachLazySpawnTrackers(int Index)
    {
        MapHandler Handler = Map.Owner;
        if (!Handler)
        {
            return;
        }
        // Destroyed trackers are neither this slot nor native terrain, so remove
        // them before comparing ownership.
        Handler._spawnTrackers?.RemoveAll(Tracker => !Tracker);
        List<Component> Spawners = new List<Component>();
        HashSet<int> Seen = new HashSet<int>();
        MapSlot Slot = Map.Slots[Index];
        FeatureOccurrence Occurrence = Slot.Occurrence;
        AddActiveSceneSpawners(Slot.Segment.segmentParent, Spawners, Seen);
        AddActiveSceneSpawners(Slot.Segment.segmentCampfire, Spawners, Seen);
        Transform PeakAttachment = Slot.PeakAttachment;
        AddActiveSceneSpawners(PeakAttachment ? PeakAttachment.gameObject : null, Spawners, Seen);
        if (Slot.CustomResolved == null && Slot.NativeRole == Segment.Caldera)
        {
            RespawnChest ScoutStatue = SpawnTrackerTransaction.ScoutStatue(Slot);
            AddActiveSceneSpawners(ScoutStatue ? ScoutStatue.gameObject : null, Spawners, Seen);
        }
        // Supplemental roots belong to the whole occurrence, so only the slot whose index matches
        // the occurrence's batch index scans them, and they are tracked once per occurrence.
        if (Slot.Index == Occurrence.BatchIndex)
        {
            foreach (Transform Supplemental in Occurrence.SupplementalRoots)
            {
                AddActiveSceneSpawners(Supplemental.gameObject, Spawners, Seen);
            }
        }
        if (Spawners.Count != 0)
        {
            PrepareSpawnTrackers(Handler, Spawners, false);
        }
    }

    /// <summary>
    /// Adds each live spawner under Root, including inactive ones, that the hooked generation says
    /// Root owns. Seen is keyed by GameObject instance ID, so two spawner components on one object
    /// produce a single entry, and that object gets only one tracker.
    /// </summary>
    private static void AddActiveSceneSpawners(GameObject Root, List<Component> Spawners, HashSet<int> Seen)
    {
        if (!Root)
        {
            return;
        }
        foreach (ISpawner Spawner in Root.GetComponentsInChildren<ISpawner>(true))
        {
            Component SpawnerComponent = (Component)Spawner;
            if (SpawnerComponent &&
                Map.CurrentRun.HookedGeneration.OwnedByOuter(Root.transform, SpawnerComponent.transform) &&
                Seen.Add(SpawnerComponent.gameObject.GetInstanceID()))
            {
                Spawners.Add(SpawnerComponent);
            }
        }
    }

    /// <summary>
    /// Tracks one generated spawner and returns its tracker's SpawnerId. The spawner's transform is
    /// passed because trackers are found and added on the GameObject, so any component of it is
    /// enough. Throws if the object is destroyed or if no map run is published.
    /// </summary>
    internal static Hash128 PrepareGeneratedSpawnTracker(GameObject Spawner)
    {
        if (!Spawner)
        {
            throw new ArgumentNullException(nameof(Spawner));
        }
        return PrepareSpawnTrackers(GeneratedTrackerOwner(), new Component[] { Spawner.transform }, true).SpawnerId;
    }

    /// <summary>
    /// An empty list returns at once, so the published-run check in GeneratedTrackerOwner does not
    /// run and cannot throw.
    /// </summary>
    internal static void PrepareGeneratedSpawnTrackers(List<Component> Spawners)
    {
        if (Spawners.Count == 0)
        {
            return;
        }
        PrepareSpawnTrackers(GeneratedTrackerOwner(), Spawners, true);
    }

    /// <summary>
    /// Generated trackers are only valid against a live owner whose layout has been published. Any
    /// other state is treated as a caller error and raises an exception.
    /// </summary>
    private static MapHandler GeneratedTrackerOwner()
    {
        MapHandler Handler = Map.Owner;
        if (!Handler || !Map.HasPublishedLayout)
        {
            throw new InvalidOperationException("Generated item spawners require a published map run.");
        }
        return Handler;
    }

    /// <summary>
    /// Unregisters one tracker by instance ID and leaves the component alive. Other entries,
    /// including destroyed ones, stay in the list.
    /// </summary>
    internal static void RemoveSpawnTracker(SpawnedItemTracker tracker)
    {
        if (!tracker || !Map.Owner)
        {
            return;
        }
        List<SpawnedItemTracker> trackers = Map.Owner._spawnTrackers;
        if (trackers == null)
        {
            return;
        }
        int trackerId = tracker.GetInstanceID();
        trackers.RemoveAll(Candidate => Candidate && Candidate.GetInstanceID() == trackerId);
    }

    /// <summary>
    /// Unregisters every tracker under root and prunes destroyed entries in the same pass. The
    /// components themselves are not destroyed.
    /// </summary>
    internal static void RemoveSpawnTrackers(Transform root)
    {
        if (!root || !Map.Owner)
        {
            return;
        }
        Map.Owner._spawnTrackers?.RemoveAll(Tracker =>
            !Tracker || TransformOwnership.Contains(root, Tracker.transform));
    }

    /// <summary>
    /// Core of tracker preparation; returns the tracker made for the last spawner, or null for an
    /// empty list. In generated mode every spawner must be a live object in the handler's scene and
    /// under the handler, and duplicate trackers on one object throw. In native mode, extra
    /// trackers on one object are destroyed and the first is kept. ScopedId replaces the identifier
    /// computed by Init, which lets a caller namespace it.
    /// </summary>
    private static SpawnedItemTracker PrepareSpawnTrackers(
        MapHandler Handler,
        IReadOnlyList<Component> Spawners,
        bool Generated = false,
        Func<SpawnedItemTracker, Hash128> ScopedId = null)
    {
        // GameObject IDs of the incoming spawners. Existing trackers on those same objects are
        // left out of the collision buckets below, so preparing a spawner again never collides
        // with its own earlier tracker.
        HashSet<int> SpawnerIds = new HashSet<int>();
        foreach (Component Spawner in Spawners)
        {
            if (Generated)
            {
                if (!Spawner || Spawner.gameObject.scene != Handler.gameObject.scene || !TransformOwnership.Contains(Handler.transform, Spawner.transform))
                {
                    throw new InvalidOperationException("A generated item spawner is outside the published map run.");
                }
            }
            SpawnerIds.Add(Spawner.gameObject.GetInstanceID());
        }

        // Every current tracker under the handler, inactive ones included, is bucketed by
        // SpawnerId. A newly prepared tracker whose identifier lands in a bucket holding a
        // different object is a collision.
        SpawnedItemTracker[] ExistingTrackers = Handler.GetComponentsInChildren<SpawnedItemTracker>(true);
        Dictionary<Hash128, List<SpawnedItemTracker>> ExistingBySpawner = new Dictionary<Hash128, List<SpawnedItemTracker>>(ExistingTrackers.Length);
        foreach (SpawnedItemTracker ExistingTracker in ExistingTrackers)
        {
            if (ExistingTracker && !SpawnerIds.Contains(ExistingTracker.gameObject.GetInstanceID()))
            {
                AddSpawnTrackerBucket(ExistingBySpawner, ExistingTracker);
            }
        }
        List<SpawnedItemTracker> OwnedTrackers = Handler._spawnTrackers;
        HashSet<int> OwnedTrackerIds = null;
        // Instance IDs of registered trackers, used so a tracker is appended to _spawnTrackers at
        // most once. When the handler has no list, nothing is registered at all.
        if (OwnedTrackers != null)
        {
            OwnedTrackerIds = new HashSet<int>(OwnedTrackers.Count);
            foreach (SpawnedItemTracker OwnedTracker in OwnedTrackers)
            {
                if (OwnedTracker)
                {
                    OwnedTrackerIds.Add(OwnedTracker.GetInstanceID());
                }
            }
        }
        Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> SavedHistories = SavedSpawnHistories(Handler);
        SpawnedItemTracker LastTracker = null;
        foreach (Component Spawner in Spawners)
        {
            SpawnedItemTracker[] GameObjectTrackers = Spawner.GetComponents<SpawnedItemTracker>();
            if (Generated && GameObjectTrackers.Length > 1)
            {
                throw new InvalidOperationException($"Generated item spawner '{Spawner.name}' has duplicate SpawnedItemTracker components.");
            }
            SpawnedItemTracker Tracker = GameObjectTrackers.Length == 0
                ? Spawner.gameObject.AddComponent<SpawnedItemTracker>()
                : GameObjectTrackers[0];
            // Native mode keeps index 0 and destroys the rest. Each extra is first removed from
            // the registered list and the ID set, so neither holds a reference to a destroyed
            // component.
            for (int Duplicate = 1; Duplicate < GameObjectTrackers.Length; Duplicate++)
            {
                SpawnedItemTracker DuplicateTracker = GameObjectTrackers[Duplicate];
                if (OwnedTrackers != null)
                {
                    int DuplicateId = DuplicateTracker.GetInstanceID();
                    OwnedTrackers.RemoveAll(Candidate => Candidate && Candidate.GetInstanceID() == DuplicateId);
                }
                OwnedTrackerIds?.Remove(DuplicateTracker.GetInstanceID());
                UnityEngine.Object.DestroyImmediate(DuplicateTracker);
            }
            // Init runs before the identifier is read. The collision check below relies on the
            // SpawnerId it produces, or on the scoped override.
            Tracker.Init();
            if (ScopedId != null)
            {
                Tracker.SpawnerId = ScopedId(Tracker);
            }
            if (!Generated)
            {
                RequireSpawnTrackerOwner(Handler, Tracker);
            }
            if (ExistingBySpawner.TryGetValue(Tracker.SpawnerId, out List<SpawnedItemTracker> Collisions))
            {
                // The same object is a duplicate observer, not a collision.
                foreach (SpawnedItemTracker Existing in Collisions)
                {
                    if (Existing && !NativeFixtures.SameObject(Existing.gameObject, Tracker.gameObject))
                    {
                        throw SpawnTrackerCollision(Handler, Tracker, Existing);
                    }
                }
            }
            // The new tracker joins the buckets, so a later spawner in the same batch that
            // produces the same identifier on a different object throws against it.
            AddSpawnTrackerBucket(ExistingBySpawner, Tracker);
            if (OwnedTrackers != null && OwnedTrackerIds.Add(Tracker.GetInstanceID()))
            {
                OwnedTrackers.Add(Tracker);
            }
            // Saved history is applied last, after the tracker's identifier is final, because
            // histories are looked up by SpawnerId.
            ApplySavedSpawnHistory(Tracker, SavedHistories);
            LastTracker = Tracker;
        }
        return LastTracker;
    }

    /// <summary>
    /// Tracks every spawner under a hooked prop target under identifiers scoped to this request,
    /// and returns a SHA-256 digest of the target's tracker set. Ids receives the tracker
    /// identifiers in ordinal order. Throws if two trackers under the root share an identifier.
    /// </summary>
    internal static byte[] AttachHookedSpawnTrackers(
        HookedPropTarget Target,
        int RequestIndex,
        int Revision,
        out string[] Ids)
    {
        List<Component> Spawners = new List<Component>();
        foreach (ISpawner Spawner in Target.Root.GetComponentsInChildren<ISpawner>(true))
        {
            Spawners.Add((Component)Spawner);
        }
        if (Spawners.Count != 0)
        {
            // The scoped identifier hashes a fixed label, the request index, the target's stable
            // key, the revision and the tracker's own local identifier. Identical spawners in two
            // requests or two revisions therefore get different identifiers.
            PrepareSpawnTrackers(GeneratedTrackerOwner(), Spawners, true, Tracker =>
            {
                Hash128 LocalId = Tracker.SpawnerId;
                // Keep the transaction, target, and revision anchors as independent
                // appended fields.
                Hash128 Transaction = Hash128.Compute("JALLETIX/HookedPropGenerationSpawnedItemTracker/v1");
                Transaction.Append(RequestIndex);
                Transaction.Append(Target.Contract.StableTargetKey);
                Transaction.Append(Revision);
                Transaction.Append(ref LocalId);
                return Transaction;
            });
        }
        List<(string Path, string Id)> Output = new List<(string, string)>();
        // All trackers under the root are listed here, including any that were present before this
        // call, and each is paired with a canonical structural path relative to the root.
        foreach (SpawnedItemTracker Tracker in Target.Root.GetComponentsInChildren<SpawnedItemTracker>(true))
        {
            Output.Add((
                DeterministicObjectIdentity.CanonicalRelativeComponentPath(
                    0,
                    DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(Tracker, Target.Root)),
                Tracker.SpawnerId.ToString()));
        }
        // Pairs are ordered by path with ordinal comparison, so the digest depends on structure
        // and not on traversal order or culture.
        Output.Sort((Left, Right) => StringComparer.Ordinal.Compare(Left.Path, Right.Path));
        Ids = new string[Output.Count];
        for (int Index = 0; Index < Output.Count; Index++)
        {
            Ids[Index] = Output[Index].Id;
        }
        // Ids is sorted separately by value, so duplicates sit next to each other. For example, b,
        // a, b becomes a, b, b, and the equal neighbours at positions 1 and 2 throw.
        Array.Sort(Ids, System.StringComparer.Ordinal);
        for (int Index = 1; Index < Ids.Length; Index++)
        {
            if (Ids[Index] == Ids[Index - 1])
            {
                throw new InvalidOperationException("Hooked generated trackers have duplicate identities.");
            }
        }

        using MemoryStream Identity = new MemoryStream();
        // BinaryWriter length-prefixes each string, so adjacent path and identifier fields cannot
        // run together. The UTF-8 encoder writes no byte-order mark and throws on invalid text.
        // leaveOpen keeps the stream usable after the writer is disposed.
        using (BinaryWriter Writer = new BinaryWriter(Identity, new UTF8Encoding(false, true), leaveOpen: true))
        {
            Writer.Write("JALLETIX/HookedPropGenerationSpawnedItemTrackerSet/v1");
            Writer.Write(Output.Count);
            foreach ((string Path, string Id) in Output)
            {
                Writer.Write(Path);
                Writer.Write(Id);
            }
        }
        using SHA256 Algorithm = SHA256.Create();
        // GetBuffer may return more capacity than was written, so only the first Length bytes are
        // hashed. checked turns a stream longer than int range into an overflow exception.
        return Algorithm.ComputeHash(Identity.GetBuffer(), 0, checked((int)Identity.Length));
    }

    private static void RequireSpawnTrackerOwner(MapHandler handler, SpawnedItemTracker tracker)
    {
        if (!TransformOwnership.Contains(handler.transform, tracker.transform))
        {
            throw new InvalidOperationException("A generated SpawnedItemTracker is outside its feature root.");
        }
    }

    /// <summary>
    /// Adds the tracker to the list for its SpawnerId and creates that list on first use, so one
    /// identifier can hold several trackers until the collision check inspects them.
    /// </summary>
    private static void AddSpawnTrackerBucket(
        Dictionary<Hash128, List<SpawnedItemTracker>> buckets,
        SpawnedItemTracker tracker)
    {
        Hash128 SpawnerId = tracker.SpawnerId;
        if (!buckets.TryGetValue(SpawnerId, out List<SpawnedItemTracker> Bucket))
        {
            Bucket = new List<SpawnedItemTracker>();
            buckets.Add(SpawnerId, Bucket);
        }
        Bucket.Add(tracker);
    }

    /// <summary>
    /// Builds, but does not throw, the collision exception. Both trackers are named by their paths
    /// relative to the handler, which makes the clashing objects easy to find.
    /// </summary>
    private static InvalidOperationException SpawnTrackerCollision(
        MapHandler handler,
        SpawnedItemTracker tracker,
        SpawnedItemTracker candidate)
    {
        string TrackerPath =
            DeterministicObjectIdentity.RelativeComponentPath(tracker, handler.transform);
        string CandidatePath =
            DeterministicObjectIdentity.RelativeComponentPath(candidate, handler.transform);
        return new InvalidOperationException(
            $"Generated SpawnedItemTracker '{TrackerPath}' collides with '{CandidatePath}' " +
            $"at path-and-world-matrix ID {tracker.SpawnerId}.");
    }

    private static Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> SavedSpawnHistories(
        MapHandler Handler)
    {
        // Only the handler that populated the saved records may consume them.
        MapRunIngress Ingress = Map.Ingress;
        if (!Ingress.SpawnHistoryOwner ||
            Ingress.SpawnHistoryOwner.GetInstanceID() != Handler.GetInstanceID())
        {
            return null;
        }
        return Ingress.SavedSpawnHistories;
    }

    /// <summary>
    /// Saved records are applied only to a tracker with no history of its own, so a live history is
    /// never overwritten. A null dictionary, meaning the histories belong to another handler, is a
    /// no-op.
    /// </summary>
    private static void ApplySavedSpawnHistory(
        SpawnedItemTracker Tracker,
        Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> SavedHistories)
    {
        if (!Tracker.HasSpawnHistory &&
            SavedHistories != null &&
            SavedHistories.TryGetValue(Tracker.SpawnerId, out List<SpawnedItemTracker.SpawnRecord> SavedHistory))
        {
            Tracker.PopulateHistory(SavedHistory);
        }
    }

    /// <summary>
    /// Reconciles the singleton handler's tracker list and replays saved histories onto the entries
    /// that survive. Only one entry per GameObject in the handler's scene is kept. Other entries
    /// are removed from the list; any that are live and owned by the handler are destroyed, or
    /// their destruction is deferred when they are originals of a committed pending map.
    /// </summary>
    internal static void ApplySavedSpawnHistories()
    {
        MapHandler Handler = Singleton<MapHandler>.Instance;
        if (!Handler)
        {
            return;
        }
        List<SpawnedItemTracker> Trackers = Handler._spawnTrackers;
        if (Trackers == null)
        {
            return;
        }

        PreparedMap Prepared = Map.Pending;
        Scene Scene = Handler.gameObject.scene;
        HashSet<int> DistinctTrackerObjects = new HashSet<int>();
        HashSet<int> KeepIds = new HashSet<int>();
        // Walking back to front keeps the last entry for each GameObject. For example, with [A on
        // X, B on X, A], index 2 keeps A; index 1 removes B and destroys or defers it; index 0
        // removes the duplicate A, but A is in KeepIds and survives.
        for (int Index = Trackers.Count - 1; Index >= 0; Index--)
        {
            SpawnedItemTracker Tracker = Trackers[Index];
            if (Tracker && Tracker.gameObject.scene == Scene &&
                DistinctTrackerObjects.Add(Tracker.gameObject.GetInstanceID()))
            {
                KeepIds.Add(Tracker.GetInstanceID());
                continue;
            }
            Trackers.RemoveAt(Index);
            bool Kept = Tracker && KeepIds.Contains(Tracker.GetInstanceID());
            if (!Tracker || Kept || !OwnsSpawnTracker(Handler, Tracker))
            {
                continue;
            }
            // The Exists check stops the same tracker being queued twice when this method runs
            // again before the commit.
            if (Prepared is { Committed: true } &&
                Prepared.OriginalTrackerIds != null &&
                Prepared.OriginalTrackerIds.Contains(Tracker.GetInstanceID()))
            {
                // Original trackers of a committed map are destroyed later by
                // CommitSpawnTrackers.
                int TrackerId = Tracker.GetInstanceID();
                if (!Prepared.DeferredTrackerDestruction.Exists(
                        Candidate => Candidate && Candidate.GetInstanceID() == TrackerId))
                {
                    Prepared.DeferredTrackerDestruction.Add(Tracker);
                }
                continue;
            }
            UnityEngine.Object.DestroyImmediate(Tracker);
        }

        Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> SavedHistories =
            SavedSpawnHistories(Handler);
        foreach (SpawnedItemTracker Tracker in Trackers)
        {
            ApplySavedSpawnHistory(Tracker, SavedHistories);
        }
    }

    /// <summary>
    /// A tracker counts as the handler's only when it is live, in the handler's scene and under the
    /// handler's transform.
    /// </summary>
    private static bool OwnsSpawnTracker(MapHandler handler, SpawnedItemTracker tracker)
    {
        return tracker &&
            tracker.gameObject.scene == handler.gameObject.scene &&
            TransformOwnership.Contains(handler.transform, tracker.transform);
    }

    /// <summary>
    /// Destroys the original trackers whose destruction was deferred, except any that are
    /// registered in the handler's list again or no longer belong to the handler. Each failure is
    /// collected so the remaining trackers are still tried. The deferred list is always cleared,
    /// even when the handler is gone. All failures are then rethrown together as one
    /// AggregateException.
    /// </summary>
    internal static void CommitSpawnTrackers(PreparedMap Prepared)
    {
        List<Exception> Failures = new List<Exception>();
        try
        {
            if (!Prepared.Handler)
            {
                return;
            }
            MapHandler Handler = Prepared.Handler;
            HashSet<int> CanonicalInstanceIds = new HashSet<int>();
            List<SpawnedItemTracker> CanonicalTrackers = Handler._spawnTrackers;
            if (CanonicalTrackers != null)
            {
                foreach (SpawnedItemTracker Tracker in CanonicalTrackers)
                {
                    if (Tracker)
                    {
                        CanonicalInstanceIds.Add(Tracker.GetInstanceID());
                    }
                }
            }
            // Cleanup runs back to front over the deferred list and leaves it in place. The
            // finally block below empties it in one step.
            for (int Index = Prepared.DeferredTrackerDestruction.Count - 1; Index >= 0; Index--)
            {
                SpawnedItemTracker Tracker = Prepared.DeferredTrackerDestruction[Index];
                if (Tracker &&
                    !CanonicalInstanceIds.Contains(Tracker.GetInstanceID()) &&
                    OwnsSpawnTracker(Handler, Tracker))
                {
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(Tracker);
                    }
                    catch (Exception Cleanup)
                    {
                        Failures.Add(Cleanup);
                    }
                }
            }
        }
        catch (Exception Cleanup)
        {
            Failures.Add(Cleanup);
        }
        finally
        {
            Prepared.DeferredTrackerDestruction.Clear();
        }
        if (Failures.Count != 0)
        {
            throw new AggregateException(
                "Committed SpawnedItemTracker cleanup failed.", Failures);
        }
    }

    /// <summary>
    /// Rolls a pending map back: every tracker under the handler that was not among the recorded
    /// originals is destroyed, and the registered list is replaced with a copy of the original
    /// list, or null. The first failure is kept and rethrown only after the list restore and the
    /// deferred-list clear have run. Does nothing when no originals were recorded.
    /// </summary>
    internal static void RestoreSpawnTrackers(PreparedMap Prepared)
    {
        if (!Prepared.Handler || Prepared.OriginalTrackerIds == null)
        {
            return;
        }
        MapHandler Handler = Prepared.Handler;
        Exception FinalFailure = null;
        foreach (SpawnedItemTracker Tracker in
            Handler.GetComponentsInChildren<SpawnedItemTracker>(true))
        {
            if (!Prepared.OriginalTrackerIds.Contains(Tracker.GetInstanceID()))
            {
                // Destroy newly attached trackers; keep trying the remaining ones.
                try
                {
                    UnityEngine.Object.DestroyImmediate(Tracker);
                }
                catch (Exception Restore)
                {
                    if (FinalFailure == null)
                    {
                        FinalFailure = Restore;
                    }
                }
            }
        }
        try
        {
            Handler._spawnTrackers = Prepared.OriginalSpawnTrackers == null
                ? null
                : new List<SpawnedItemTracker>(Prepared.OriginalSpawnTrackers);
        }
        catch (Exception Restore)
        {
            if (FinalFailure == null)
            {
                FinalFailure = Restore;
            }
        }
        Prepared.DeferredTrackerDestruction.Clear();
        if (FinalFailure != null)
        {
            ExceptionPropagation.Throw(FinalFailure);
        }
    }

    /// <summary>
    /// Replaces the Peak-handler spawner append in segment transitions. With no published layout,
    /// spawners come from the Peak handler only when TheKiln is requested. With a layout, Peak and
    /// Void add nothing. Any other role needs a target slot or throws, and only a peak attachment
    /// lying outside that slot's segment parent contributes its active spawners.
    /// </summary>
    private static void AddTargetPeakSpawners(List<ISpawner> Spawners, Segment Requested)
    {
        if (!Map.HasPublishedLayout)
        {
            if (Requested == Segment.TheKiln)
            {
                Spawners.AddRange(Singleton<PeakHandler>.Instance.gameObject.GetComponentsInChildren<ISpawner>());
            }
            return;
        }
        if (Requested == Segment.Peak || Requested == Segment.Void)
        {
            return;
        }
        if (!NavigationRoles.TryTargetSlot(Requested, out int TargetSlot))
        {
            throw new InvalidOperationException(
                "Map segment target " + Requested + " has no published layout slot.");
        }
        Transform Attachment = Map.Slots[TargetSlot].PeakAttachment;
        if (Attachment && !TransformOwnership.Contains(
            Map.Slots[TargetSlot].Segment.segmentParent.transform,
            Attachment))
        {
            Spawners.AddRange(Attachment.GetComponentsInChildren<ISpawner>());
        }
    }

    /// <summary>
    /// Stands in for the segment-parent spawner scan in MapHandler.Update. The active spawners
    /// under the segment parent come first, followed by those of slot 0's peak attachment when that
    /// attachment lies outside the parent. Without a layout, slots or such an attachment, the
    /// native result is returned unchanged.
    /// </summary>
    private static ISpawner[] InitialSegmentSpawners(GameObject SegmentParent)
    {
        ISpawner[] Native = SegmentParent.GetComponentsInChildren<ISpawner>();
        if (!Map.HasPublishedLayout || Map.Slots.Length == 0)
        {
            return Native;
        }
        Transform CurrentAttachment = Map.Slots[0].PeakAttachment;
        if (!CurrentAttachment ||
            TransformOwnership.Contains(SegmentParent.transform, CurrentAttachment))
        {
            return Native;
        }
        // Append only attachment descendants that are not already under
        // SegmentParent.
        ISpawner[] Current = CurrentAttachment.GetComponentsInChildren<ISpawner>();
        if (Current.Length == 0)
        {
            return Native;
        }
        ISpawner[] Combined = new ISpawner[Native.Length + Current.Length];
        Array.Copy(Native, Combined, Native.Length);
        Array.Copy(Current, 0, Combined, Native.Length, Current.Length);
        return Combined;
    }

    /// <summary>
    /// Stands in for the global-parent spawner scan. With a layout, slot containers and external
    /// peak roots are pruned, so spawners that slots handle themselves are not picked up globally.
    /// GlobalParent is never added to the pruned set, which keeps the walk from removing its own
    /// root.
    /// </summary>
    private static ISpawner[] InitialGlobalSpawners(Transform GlobalParent)
    {
        // With no published layout, this preserves Unity's order and full
        // traversal.
        if (!Map.HasPublishedLayout || Map.Slots.Length == 0)
        {
            return GlobalParent.GetComponentsInChildren<ISpawner>();
        }
        HashSet<int> PrunedRoots = new HashSet<int>();
        foreach (MapSlot Slot in Map.Slots)
        {
            if (Slot.Container && Slot.Container != GlobalParent)
            {
                PrunedRoots.Add(Slot.Container.GetInstanceID());
            }
            Transform ExternalPeakRoot = Map.CurrentRun.Network.ViewBatches.ExternalPeakRoot(Slot);
            if (ExternalPeakRoot && ExternalPeakRoot != GlobalParent)
            {
                PrunedRoots.Add(ExternalPeakRoot.GetInstanceID());
            }
        }
        List<ISpawner> Spawners = new List<ISpawner>();
        List<ISpawner> Components = new List<ISpawner>();
        // Depth-first walk that stops at any inactive object or pruned root and skips that root's
        // whole subtree.
        void AddBranch(Transform Root)
        {
            if (!Root.gameObject.activeSelf || PrunedRoots.Contains(Root.GetInstanceID()))
            {
                return;
            }
            AddComponents(Root);
            for (int Index = 0; Index < Root.childCount; Index++)
            {
                AddBranch(Root.GetChild(Index));
            }
        }
        // Components is a reused buffer. It is cleared and refilled for each transform so each
        // node's spawners are copied once into the result.
        void AddComponents(Transform Root)
        {
            Components.Clear();
            Root.GetComponents(Components);
            Spawners.AddRange(Components);
        }

        // The root's own components are always included; its active children are
        // walked, skipping the pruned slot and attachment roots.
        AddComponents(GlobalParent);
        if (GlobalParent.gameObject.activeInHierarchy)
        {
            for (int Index = 0; Index < GlobalParent.childCount; Index++)
            {
                AddBranch(GlobalParent.GetChild(Index));
            }
        }
        return Spawners.ToArray();
    }

    /// <summary>
    /// Matches a call to any generic GameObject.GetComponentsInChildren whose single type argument
    /// is ISpawner, whatever overload it is.
    /// </summary>
    private static bool IsSpawnerComponentsCall(CodeInstruction Instruction)
    {
        return Instruction.operand is MethodInfo Method &&
            Method.DeclaringType == typeof(GameObject) &&
            Method.Name == nameof(GameObject.GetComponentsInChildren) &&
            Method.IsGenericMethod &&
            Method.GetGenericArguments() is { Length: 1 } Type &&
            Type[0] == typeof(ISpawner);
    }

    private static bool IsComponentSpawnerComponentsCall(CodeInstruction Instruction)
    {
        return Instruction.operand is MethodInfo Method &&
            Method.DeclaringType == typeof(Component) &&
            Method.Name == nameof(Component.GetComponentsInChildren) &&
            Method.IsGenericMethod &&
            Method.GetGenericArguments() is { Length: 1 } Type &&
            Type[0] == typeof(ISpawner);
    }

    /// <summary>
    /// Rewrites the instruction window in which GoToSegment compares the transition request with
    /// the constant 4 and appends the Peak handler's spawners. The whole window becomes a call to
    /// AddTargetPeakSpawners with the spawner list and the request. Returns false if the window is
    /// absent and throws if it occurs more than once.
    /// </summary>
    internal static bool ReplaceTargetPeakSpawnerAppend(List<CodeInstruction> Codes)
    {
        MapTransitionAdapter Adapter = MapTransitionAdapter.Instance;
        MethodInfo Replacement = ((Action<List<ISpawner>, Segment>)AddTargetPeakSpawners).Method;
        int Matches = -1;
        // The window spans nine instructions that end at Index. Index-4 loads the spawner list,
        // and Matches records the window's first instruction.
        for (int Index = 8; Index < Codes.Count; Index++)
        {
            if (Codes[Index - 7].LoadsField(Adapter.TransitionRequest) &&
                MapTransitionAdapter.LoadsInt(Codes[Index - 6], 4) &&
                MapTransitionAdapter.IsNotEqualBranch(Codes[Index - 5].opcode) &&
                Codes[Index - 3].Calls(Adapter.PeakHandlerSingletonGetter) &&
                Codes[Index - 2].Calls(Adapter.ComponentGameObjectGetter) &&
                IsSpawnerComponentsCall(Codes[Index - 1]) &&
                Codes[Index].Calls(Adapter.SpawnerAddRange))
            {
                if (Matches >= 0)
                {
                    throw new AmbiguousMatchException("MapHandler.GoToSegment's contextual Peak spawner append was ambiguous.");
                }
                Matches = Index - 8;
            }
        }
        if (Matches < 0)
        {
            return false;
        }

        CodeInstruction Stack = Codes[Matches + 0];
        CodeInstruction Request = Codes[Matches + 1];
        CodeInstruction SpawnerList = Codes[Matches + 4];
        // Jumps and exception blocks that targeted the window's first instruction move to the list
        // load, which becomes the new first instruction. Branches into this code keep landing at
        // its start.
        SpawnerList.labels.AddRange(Stack.labels);
        Stack.labels.Clear();
        SpawnerList.blocks.AddRange(Stack.blocks);
        Stack.blocks.Clear();

        Codes.RemoveRange(Matches, 9);
        // The new order pushes the list first, then the instructions that load the request value,
        // so the stack matches AddTargetPeakSpawners(List, Segment).
        Codes.InsertRange(Matches, new[]
        {
            SpawnerList,
            Stack,
            Request,
            new CodeInstruction(OpCodes.Call, Replacement)
        });
        return true;
    }

    /// <summary>
    /// Same rewrite for JumpToSegmentLogic, whose eight-instruction window starts with a load of
    /// argument 0 in place of the request field. That argument load becomes the Segment argument of
    /// the replacement call.
    /// </summary>
    internal static bool ReplaceJumpPeakSpawnerAppend(List<CodeInstruction> Codes)
    {
        MapTransitionAdapter Adapter = MapTransitionAdapter.Instance;
        MethodInfo Replacement = ((Action<List<ISpawner>, Segment>)AddTargetPeakSpawners).Method;
        int Matches = -1;
        for (int Index = 7; Index < Codes.Count; Index++)
        {
            if (Codes[Index - 7].opcode == OpCodes.Ldarg_0 &&
                MapTransitionAdapter.LoadsInt(Codes[Index - 6], 4) &&
                MapTransitionAdapter.IsNotEqualBranch(Codes[Index - 5].opcode) &&
                Codes[Index - 3].Calls(Adapter.PeakHandlerSingletonGetter) &&
                Codes[Index - 2].Calls(Adapter.ComponentGameObjectGetter) &&
                IsSpawnerComponentsCall(Codes[Index - 1]) &&
                Codes[Index].Calls(Adapter.SpawnerAddRange))
            {
                if (Matches >= 0)
                {
                    throw new AmbiguousMatchException("MapHandler.JumpToSegmentLogic's contextual Peak spawner append was ambiguous.");
                }
                Matches = Index - 7;
            }
        }
        if (Matches < 0)
        {
            return false;
        }

        CodeInstruction Stack = Codes[Matches + 0];
        CodeInstruction SpawnerList = Codes[Matches + 3];
        SpawnerList.labels.AddRange(Stack.labels);
        Stack.labels.Clear();
        SpawnerList.blocks.AddRange(Stack.blocks);
        Stack.blocks.Clear();

        Codes.RemoveRange(Matches, 8);
        Codes.InsertRange(Matches, new[]
        {
            SpawnerList,
            Stack,
            new CodeInstruction(OpCodes.Call, Replacement)
        });
        return true;
    }

    /// <summary>
    /// Finds the respawn chest for a slot. A custom slot prefers its campfire chest over its
    /// segment chest. A native Caldera slot searches its container and returns null if there is
    /// none. Other native slots search the campfire root. Inactive chests are included.
    /// </summary>
    private static RespawnChest ScoutStatue(MapSlot Slot)
    {
        if (Slot.CustomResolved != null)
        {
            return Slot.CustomResolved.CampfireRespawnChest ?? Slot.CustomResolved.SegmentRespawnChest;
        }
        if (Slot.NativeRole == Segment.Caldera && !Slot.Container)
        {
            return null;
        }
        GameObject CampfireRoot = Slot.NativeRole == Segment.Caldera
            ? Slot.Container.gameObject
            : Slot.Segment.segmentCampfire;
        if (!CampfireRoot)
        {
            return null;
        }
        return CampfireRoot.GetComponentInChildren<RespawnChest>(true);
    }

    /// <summary>
    /// Returns null for an index outside the slot array or a slot with no campfire root. Otherwise
    /// returns the first campfire under that root, active or not.
    /// </summary>
    internal static global::Campfire SlotCampfire(int Index)
    {
        if (Index < 0 || Index >= Map.Slots.Length)
        {
            return null;
        }
        GameObject Root = Map.Slots[Index].Segment.segmentCampfire;
        if (!Root)
        {
            return null;
        }
        return Root.GetComponentInChildren<global::Campfire>(true);
    }

    /// <summary>
    /// Finds the campfire that serves as the checkpoint for TargetSlot. A published run asks the
    /// peak campfire state, either live or rebuilt from RestoredPeakStates. Otherwise, or when that
    /// finds nothing, the search walks backward from the slot before the target to the nearest
    /// unreleased slot with a campfire root. A true result can still carry a null Campfire when
    /// that root holds no campfire component.
    /// </summary>
    internal static bool TryResolveBaseCheckpoint(
        int TargetSlot,
        IReadOnlyList<byte> RestoredPeakStates,
        out int CampfireSlot,
        out GameObject CheckpointRoot,
        out global::Campfire Campfire)
    {
        MapRun Run = Map.CurrentRun;
        if (Run?.HasPublishedLayout == true)
        {
            bool Found = RestoredPeakStates == null
                ? Run.Peak.Campfire.TryGetLitCheckpointForTarget(
                    TargetSlot,
                    out CampfireSlot,
                    out Transform Root,
                    out Campfire)
                : Run.Peak.Campfire.TryGetSavedLitCheckpointForTarget(
                    TargetSlot,
                    RestoredPeakStates,
                    out CampfireSlot,
                    out Root,
                    out Campfire);
            if (Found)
            {
                CheckpointRoot = Root.gameObject;
                return true;
            }
        }

        // For example, with TargetSlot 3 and five slots, the walk starts at slot 2. If slot 2 is
        // released and slot 1 has a campfire root, the result is slot 1. A TargetSlot of 0 starts
        // at -1 and fails at once.
        CampfireSlot = Math.Min(TargetSlot - 1, Map.Slots.Length - 1);
        while (CampfireSlot >= 0)
        {
            if (!Map.Slots[CampfireSlot].Released)
            {
                CheckpointRoot = Map.Slots[CampfireSlot].Segment.segmentCampfire;
                if (CheckpointRoot)
                {
                    Campfire = CheckpointRoot.GetComponentInChildren<global::Campfire>(true);
                    return true;
                }
            }
            CampfireSlot--;
        }
        CampfireSlot = -1;
        CheckpointRoot = null;
        Campfire = null;
        return false;
    }

    /// <summary>
    /// True when the peak state already assigns a checkpoint slot to the target but that slot is
    /// not completion-ready. Callers then return no checkpoint rather than falling back.
    /// </summary>
    private static bool PeakCheckpointProjectionPending(MapRun Run, int TargetSlot)
    {
        return Run.Peak.Campfire.TryGetCheckpointSlotForTarget(TargetSlot, out int CheckpointSlot) &&
            !Run.Peak.CompletionReady(CheckpointSlot);
    }

    /// <summary>
    /// Null means there is no usable checkpoint yet: the run is inactive, the peak checkpoint is
    /// still pending, or nothing was found.
    /// </summary>
    internal static int? BaseCheckpointSlot(int TargetSlot)
    {
        MapRun Run = Map.CurrentRun;
        if (Run?.Active != true || PeakCheckpointProjectionPending(Run, TargetSlot) ||
            !TryResolveBaseCheckpoint(
                TargetSlot,
                null,
                out int CampfireSlot,
                out _,
                out _))
        {
            return null;
        }
        return CampfireSlot;
    }

    internal static global::Campfire ResolveBaseCheckpoint(int TargetSlot)
    {
        MapRun Run = Map.CurrentRun;
        if (Run?.Active != true || PeakCheckpointProjectionPending(Run, TargetSlot) ||
            !TryResolveBaseCheckpoint(
                TargetSlot,
                null,
                out _,
                out GameObject CheckpointRoot,
                out global::Campfire Campfire))
        {
            return null;
        }
        // The resolver may report a root without a campfire component, so the root is searched
        // once more, with inactive objects included.
        return Campfire ? Campfire : CheckpointRoot.GetComponentInChildren<global::Campfire>(true);
    }

    /// <summary>
    /// Resolves the checkpoint for TargetSlot and makes it live before returning its campfire. Null
    /// means the run is inactive, the checkpoint is pending, or none exists.
    /// </summary>
    internal static global::Campfire ActivateBaseCheckpoint(int TargetSlot)
    {
        MapRun Run = Map.CurrentRun;
        if (Run?.Active != true || PeakCheckpointProjectionPending(Run, TargetSlot) ||
            !TryResolveBaseCheckpoint(
                TargetSlot,
                null,
                out int CampfireSlot,
                out GameObject CheckpointRoot,
                out global::Campfire Campfire))
        {
            return null;
        }

        MapSlot Slot = Run.Slots[CampfireSlot];
        GameObject NativeRoot = Slot.Segment.segmentCampfire;
        // When the peak campfire owns this lit slot and the checkpoint is a different object, the
        // slot's native campfire root is switched off.
        if (Run.Peak.CampfireLit(CampfireSlot) &&
            Run.Peak.Campfire.Owns(CampfireSlot) &&
            NativeRoot &&
            !ReferenceEquals(NativeRoot, CheckpointRoot) &&
            NativeRoot.activeSelf)
        {
            PlacementExecution.SetActiveAndValidate(NativeRoot, false);
        }

        // Activation goes from the outside in: the owning container, then the owning attachment,
        // then the checkpoint root. The root only becomes active in the hierarchy once every
        // ancestor is active.
        Transform Container = Slot.Occurrence.Container;
        if (Container && TransformOwnership.Contains(Container, CheckpointRoot.transform) &&
            !Container.gameObject.activeSelf)
        {
            PlacementExecution.SetActiveAndValidate(
                Container.gameObject,
                true);
        }

        Transform CustomAttachment = Slot.PeakAttachment;
        if (CustomAttachment && TransformOwnership.Contains(CustomAttachment, CheckpointRoot.transform) &&
            !CustomAttachment.gameObject.activeSelf)
        {
            // Activate only the attachment that owns this checkpoint.
            PlacementExecution.SetActiveAndValidate(
                CustomAttachment.gameObject,
                true);
        }
        if (!CheckpointRoot.activeSelf)
        {
            PlacementExecution.SetActiveAndValidate(
                CheckpointRoot,
                true);
        }
        // Pushes the transform and activation changes into the physics engine before the peak
        // state reconciles the activated checkpoint.
        UnityEngine.Physics.SyncTransforms();
        Run.Peak.Campfire.ReconcileActivatedCheckpoint(CampfireSlot);
        return !Campfire ? CheckpointRoot.GetComponentInChildren<global::Campfire>(true) : Campfire;
    }

    /// <summary>
    /// Picks the slot whose campfire acts as base camp. The index is clamped to the last slot, and
    /// zero or negative values are returned unchanged. While the previous segment still counts as
    /// base camp, the nearest earlier slot with a campfire wins. A current slot with no native
    /// campfire root uses its checkpoint slot. For example, at index 4 with slot 3 campfire-less
    /// and slot 2 holding one, the result is 2.
    /// </summary>
    internal static int BaseCampSlotIndex()
    {
        int Index = Math.Min(Map.Index, Map.Slots.Length - 1);
        if (Index <= 0)
        {
            return Index;
        }
        if (ProgressProjection.PreviousSegmentIsStillBaseCamp())
        {
            for (int Previous = Index - 1; Previous >= 0; Previous--)
            {
                if (SlotCampfire(Previous))
                {
                    return Previous;
                }
            }
        }
        else if (!Map.Slots[Index].Segment.segmentCampfire)
        {
            int? CheckpointSlot = BaseCheckpointSlot(Index);
            if (CheckpointSlot != null)
            {
                return CheckpointSlot.Value;
            }
        }
        return Index;
    }

    internal static Segment BaseCampSegment(RespawnChest NativeStatue)
    {
        if (!Map.HasPublishedLayout)
        {
            return NativeStatue.SegmentNumber;
        }
        return Map.Slots[BaseCampSlotIndex()].NavigationRole;
    }

    /// <summary>
    /// Maps a segment role to the slot whose readiness gates a spawn. Without a layout the enum
    /// value itself is used. Otherwise a role that decodes to an existing slot is used, or, for
    /// Void, the void controller slot, falling back to the last slot when the current segment is
    /// the controller. Any other case throws.
    /// </summary>
    internal static int SpawnReadinessIndex(Segment Role)
    {
        if (!Map.HasPublishedLayout)
        {
            return (int)Role;
        }
        if (NavigationRoles.TryDecode(Role, out int Slot) && Slot < Map.Slots.Length)
        {
            return Slot;
        }
        if (Role == Segment.Void)
        {
            if (NadirRuntime.TryGetVoidControllerSlot(out int Controller))
            {
                return Controller;
            }
            MapHandler Handler = Map.Owner;
            if (Handler && NadirRuntime.CurrentSegmentIsVoidController(Handler) &&
                Map.Slots.Length != 0)
            {
                return Map.Slots.Length - 1;
            }
        }
        throw new InvalidOperationException(
            "Spawn segment " + Role + " has no published layout slot.");
    }

    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.PopulateSpawnHistories))]
    private static class SpawnHistoryPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes and copies the dictionary and each record list, so later
        /// changes to the caller's collections do not reach the stored histories. The original runs
        /// only when the handler already has a tracker list. Otherwise it is skipped, and the
        /// copies are applied later as trackers are prepared.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> spawnRecords)
        {
            MapHandler Handler = Singleton<MapHandler>.Instance;
            if (!Handler)
            {
                return true;
            }
            // Copy the saved records so trackers can be populated when they start.
            Map.Ingress.SpawnHistoryOwner = Handler;
            Map.Ingress.SavedSpawnHistories =
                new Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>>(spawnRecords.Count);
            foreach (KeyValuePair<Hash128, List<SpawnedItemTracker.SpawnRecord>> Saved in spawnRecords)
            {
                Map.Ingress.SavedSpawnHistories.Add(
                    Saved.Key,
                    new List<SpawnedItemTracker.SpawnRecord>(Saved.Value));
            }
            return Handler._spawnTrackers != null;
        }
    }

    [HarmonyPatch(typeof(SpawnedItemTracker), nameof(SpawnedItemTracker.TrackSpawnedItems))]
    private static class HookedSpawnHistoryMaterializationPatch
    {
        /// <summary>
        /// After a tracker records its spawned items, the hooked generation is told the tracker has
        /// materialised. Nothing happens when there is no current run.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(SpawnedItemTracker __instance) =>
            Map.CurrentRun?.HookedGeneration.TrackerMaterialized(__instance);
    }

    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.Update))]
    private static class InitialPeakSpawnerPatch
    {
        /// <summary>
        /// Swaps both spawner scans in MapHandler.Update for the slot-aware versions above. The
        /// receiver already on the stack becomes the first argument of the static replacement, so
        /// no other instruction changes. The global scan is recognised by the globalParent field
        /// load just before it. A second match of either scan throws, and so does a missing one.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions)
        {
            List<CodeInstruction> Codes = new List<CodeInstruction>(Instructions);
            MethodInfo SegmentReplacement =
                ((Func<GameObject, ISpawner[]>)InitialSegmentSpawners).Method;
            MethodInfo GlobalReplacement =
                ((Func<Transform, ISpawner[]>)InitialGlobalSpawners).Method;
            FieldInfo GlobalParent = AccessTools.DeclaredField(
                typeof(MapHandler),
                "globalParent") ?? throw new MissingFieldException(
                    nameof(MapHandler), "globalParent");
            bool PatchedSegment = false;
            bool PatchedGlobal = false;
            for (int Index = 0; Index < Codes.Count; Index++)
            {
                if (IsSpawnerComponentsCall(Codes[Index]))
                {
                    if (PatchedSegment)
                    {
                        throw new AmbiguousMatchException(
                            "MapHandler.Update's initial segment spawner scan was ambiguous.");
                    }
                    Codes[Index].opcode = OpCodes.Call;
                    Codes[Index].operand = SegmentReplacement;
                    PatchedSegment = true;
                }
                else if (Index != 0 &&
                    Codes[Index - 1].LoadsField(GlobalParent) &&
                    IsComponentSpawnerComponentsCall(Codes[Index]))
                {
                    if (PatchedGlobal)
                    {
                        throw new AmbiguousMatchException(
                            "MapHandler.Update's global spawner scan was ambiguous.");
                    }
                    Codes[Index].opcode = OpCodes.Call;
                    Codes[Index].operand = GlobalReplacement;
                    PatchedGlobal = true;
                }
            }
            if (!PatchedSegment || !PatchedGlobal)
            {
                throw new MissingMethodException(
                    "MapHandler.Update's initial segment or global spawner scan was not found.");
            }
            return Codes;
        }
    }

    [HarmonyPatch(typeof(MapHandler), MethodType.Getter)]
    [HarmonyPatch(nameof(MapHandler.LastRevivedSegment))]
    private static class LastRevivedSegmentPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MapHandler __instance, ref int __result)
        {
            MapHandler Handler = Map.Owner;
            if (!Map.HasPublishedLayout || !Peak.VoidBiome.VoidBiomeActive ||
                !Handler || Handler.GetInstanceID() != __instance.GetInstanceID())
            {
                return;
            }
            int Current = __instance.currentSegment;
            if (Current < 0 || Current >= Map.Slots.Length)
            {
                return;
            }
            if (Map.Slots[Current].Source is NadirLayoutSegmentSource)
            {
                __result = (int)Map.Slots[Current].NavigationRole;
            }
        }
    }

    [HarmonyPatch(typeof(MapHandler), MethodType.Getter)]
    [HarmonyPatch(nameof(MapHandler.BaseCampHasRevived))]
    private static class BaseCampRevivedPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            if (!Map.HasPublishedLayout || !Map.Owner)
            {
                return true;
            }
            int ActiveIndex = SpawnReadinessIndex((Segment)Map.Owner.LastRevivedSegment);
            __result = ActiveIndex == BaseCampSlotIndex();
            return false;
        }
    }

    [HarmonyPatch(typeof(MapHandler), MethodType.Getter)]
    [HarmonyPatch(nameof(MapHandler.CurrentScoutStatue))]
    private static class CurrentScoutStatuePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref RespawnChest __result)
        {
            if (!Map.HasPublishedLayout || Map.Index < 0 || Map.Index >= Map.Slots.Length)
            {
                return true;
            }
            // A slot whose native role is TheKiln reports no current scout statue. Out-of-range
            // indices fall back to the original getter.
            __result = Map.Slots[Map.Index].NativeRole == Segment.TheKiln
                ? null
                : ScoutStatue(Map.Slots[Map.Index]);
            return false;
        }
    }

    [HarmonyPatch(typeof(MapHandler), MethodType.Getter)]
    [HarmonyPatch(nameof(MapHandler.PreviousScoutStatue))]
    private static class PreviousScoutStatuePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref RespawnChest __result)
        {
            if (!Map.HasPublishedLayout || Map.Index <= 0)
            {
                return true;
            }
            // The predecessor is clamped to the last slot, so an index past the end still resolves
            // to a real slot.
            int Predecessor = Math.Min(Map.Index - 1, Map.Slots.Length - 1);
            __result = ScoutStatue(Map.Slots[Predecessor]);
            return false;
        }
    }

    [HarmonyPatch(typeof(MapHandler), MethodType.Getter)]
    [HarmonyPatch(nameof(MapHandler.CurrentBaseCampSpawnPoint))]
    private static class BaseCampSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref Transform __result)
        {
            if (!Map.HasPublishedLayout)
            {
                return true;
            }
            MapHandler Handler = Map.Owner;
            if (Handler && NadirRuntime.CurrentSegmentIsNadir(Handler))
            {
                return true;
            }
            if (Map.Index == 0)
            {
                if (!Map.CurrentRun.Configuration.Environment.RelocateStart ||
                    !SpawnPoint.LocalSpawnPoint)
                {
                    return true;
                }
                __result = SpawnPoint.LocalSpawnPoint.transform;
                return false;
            }
            int Current = Math.Min(Map.Index, Map.Slots.Length - 1);
            if (Current > 0 && Map.Slots[Current].PeakAttachment &&
                Map.Slots[Current - 1].Released &&
                Map.Slots[Current].PeakRespawn)
            {
                __result = Map.Slots[Current].PeakRespawn;
                return false;
            }
            int ReviveSlot = SpawnTrackerTransaction.BaseCampSlotIndex();
            // When base camp is an earlier slot, the current slot's checkpoint is preferred, and
            // the base-camp slot's own campfire is the fallback.
            global::Campfire RespawnCampfire = ReviveSlot == Current
                ? SlotCampfire(Current)
                : ResolveBaseCheckpoint(Current) ?? SlotCampfire(ReviveSlot);
            __result = RespawnCampfire ? RespawnCampfire.transform : Map.Slots[Current].Segment.reconnectSpawnPos;
            return false;
        }
    }

    [HarmonyPatch(typeof(MapHandler), MethodType.Getter)]
    [HarmonyPatch(nameof(MapHandler.PreviousCampfire))]
    private static class PreviousCampfirePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref global::Campfire __result)
        {
            MapHandler Handler = Map.Owner;
            if (!Map.HasPublishedLayout || !Handler)
            {
                return true;
            }
            global::Campfire RetainedHostCampfire = Map.CurrentRun.Quicksave.RetainedRestoredHostCampfire;
            // ReferenceEquals tests for a real null reference, so a retained campfire whose Unity
            // object has been destroyed is still returned.
            if (!ReferenceEquals(RetainedHostCampfire, null))
            {
                __result = RetainedHostCampfire;
                return false;
            }
            if (NadirRuntime.CurrentSegmentIsNadir(Handler))
            {
                return true;
            }
            __result = ResolveBaseCheckpoint(Map.Index);
            return false;
        }
    }

    [HarmonyPatch]
    private static class MiniRunJumpPatch
    {
        /// <summary>
        /// The target is the compiler-generated MoveNext of the iterator, because the setting read
        /// lives inside the coroutine body. Each lookup throws if it is missing.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            MethodInfo Iterator = AccessTools.DeclaredMethod(
                typeof(RunManager),
                nameof(RunManager.JumpToMiniRunBiomeWhenReady)) ?? throw new MissingMethodException(
                    "RunManager.JumpToMiniRunBiomeWhenReady was not found.");
            return AccessTools.EnumeratorMoveNext(Iterator) ?? throw new MissingMethodException(
                "RunManager.JumpToMiniRunBiomeWhenReady iterator was not found.");
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // The call to RunSettings.GetValue is redirected to NavigationRoles.MiniRunStart,
            // which has the same parameters, so the stack is unchanged. Exactly one call must be
            // replaced, and any other count throws once the enumeration ends.
            MethodInfo GetValue = AccessTools.DeclaredMethod(
                typeof(RunSettings),
                nameof(RunSettings.GetValue),
                new[] { typeof(RunSettings.SETTINGTYPE), typeof(bool) });
            MethodInfo Replacement =
                ((Func<RunSettings.SETTINGTYPE, bool, int>)NavigationRoles.MiniRunStart).Method;
            int Patches = 0;
            foreach (CodeInstruction Instruction in instructions)
            {
                if (Instruction.Calls(GetValue))
                {
                    Instruction.operand = Replacement;
                    Patches++;
                }
                yield return Instruction;
            }
            if (Patches != 1)
            {
                throw new MissingMethodException(
                    "The mini-run start setting was not found.");
            }
        }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_MiniRunPlayerSpawn))]
    private static class MiniRunSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref Segment __0)
        {
            __0 = NavigationRoles.LogicalRole(__0);
            return LazySlotGenerator.SlotReady(SpawnReadinessIndex(__0));
        }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnHostCharacter))]
    private static class HostSpawnReadinessPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            MapRun Run = Map.CurrentRun;
            if (Run == null || !Run.Quicksave.TryGetRetainedRestoredHostSlots(
                out int ReviveSlot, out int TargetSlot))
            {
                return LazySlotGenerator.SlotReady(LazySlotGenerator.HostSpawnIndex());
            }
            if (!Run.Active || !Run.Peak.CompletionReady(ReviveSlot))
            {
                return false;
            }
            if (!LazySlotGenerator.SlotReady(ReviveSlot))
            {
                // A released prior campfire slot will never become ready again.
                if (Run.Active && Run.Slots[ReviveSlot].Released)
                {
                    Run.Quicksave.AbortRestoredHostCampfire(
                        "requires released prior campfire slot " + ReviveSlot + ".");
                }
                return false;
            }
            if (!Run.Quicksave.ResolveRestoredHostCampfire())
            {
                Run.Quicksave.AbortRestoredHostCampfire(
                    "requires a missing prior campfire at slot " + ReviveSlot + ".");
                return false;
            }
            return LazySlotGenerator.SlotReady(TargetSlot);
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            Character LocalCharacter = Character.localCharacter;
            if (!LocalCharacter || !PlayerHandler.TryGetCharacter(
                Session.SeatNumber,
                out Character NativeLocal) || !ReferenceEquals(
                    LocalCharacter,
                    NativeLocal))
            {
                return;
            }
            Map.CurrentRun?.Quicksave.MarkRestoredHostCampfireConsumed();
        }
    }

    [HarmonyPatch]
    private static class RemoteSpawnReadinessPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(
                typeof(CharacterSpawner),
                nameof(CharacterSpawner.RPC_ReconnectingPlayerSpawn)) ?? throw new MissingMethodException(
                    "CharacterSpawner.RPC_ReconnectingPlayerSpawn was not found.");
            yield return AccessTools.DeclaredMethod(
                typeof(CharacterSpawner),
                nameof(CharacterSpawner.RPC_NewPlayerSpawn)) ?? throw new MissingMethodException(
                    "CharacterSpawner.RPC_NewPlayerSpawn was not found.");
        }

        [HarmonyPrefix]
        private static bool Prefix(
            Segment __0,
            [HarmonyArgument("info")] ref PhotonMessageInfo Info,
            MethodBase __originalMethod)
        {
            Photon.Realtime.Player Sender = Info.Sender;
            bool Forwarded = __originalMethod.Name ==
            nameof(CharacterSpawner.RPC_ReconnectingPlayerSpawn)
                ? Sender.ActorNumber == Session.HostId
                : Sender.IsMasterClient;
            if (!Forwarded)
            {
                return true;
            }
            int ActiveIndex = SpawnReadinessIndex(__0);
            MapRun Run = Map.CurrentRun;
            if (Run?.Active == true && PeakCheckpointProjectionPending(Run, ActiveIndex))
            {
                return false;
            }
            if (!LazySlotGenerator.SlotReady(ActiveIndex))
            {
                return false;
            }
            if (ActiveIndex == 0 || ActivateBaseCheckpoint(ActiveIndex))
            {
                return true;
            }
            LazySlotGenerator.AbortLazyGeneration(
                ActiveIndex,
                "Remote spawn base checkpoint is unavailable",
                null);
            return false;
        }
    }
}
