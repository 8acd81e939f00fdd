using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library
{
    // The game has a global Player too; here Player is always Photon's.
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Holds the per-run state for one MapRun: which batches are still pending, which views belong
    /// to which published batch, and how many property bytes each batch has reserved against the
    /// run's replay budget.
    /// </summary>
    internal sealed class ViewBatchSynchronization
    {
        private readonly MapRun Run;
        /// <summary>
        /// Created from the same run in the constructor; it tracks the RPC replay catalog published
        /// next to each view batch and decides when a batch's replay has caught up.
        /// </summary>
        private readonly GeneratedRpcReplaySynchronization RpcReplays;
        /// <summary>
        /// Keyed by batch index (0 for the initial full-map batch, otherwise the slot index of a
        /// lazy batch). An entry is added by SynchronizeViewBatch and removed by FinalizeViewBatch,
        /// by a committed retirement or by CancelPendingBatches. Assigning the same index again
        /// replaces the earlier pending object.
        /// </summary>
        private readonly Dictionary<int, PendingViewBatch> PendingViewBatches = new Dictionary<int, PendingViewBatch>();
        /// <summary>
        /// Maps every view registered through CommitLocalViewBatch to its batch index.
        /// GeneratedBatchOriginReady and TryRefreshRetainedMobState use it to route a view to its
        /// batch; Dictionary.Add there throws if a view is already mapped to any batch.
        /// </summary>
        private readonly Dictionary<PhotonView, int> PublishedViewBatches = new Dictionary<PhotonView, int>();
        /// <summary>
        /// Serialized byte size of the view envelope reserved for each batch index.
        /// ReserveViewProperty sums these so Run.ReplayBudget always receives the total across all
        /// indices, not only the newest batch.
        /// </summary>
        private readonly Dictionary<int, int> RetainedViewBytes = new Dictionary<int, int>();
        private readonly RoomPropertyPublication AmuletPublication = new RoomPropertyPublication();
        /// <summary>
        /// Upper bound on the characters of an inventory preview string built by
        /// CaptureInventoryEvidence; entries that would push the preview past it are left out and
        /// only counted.
        /// </summary>
        private const int InventoryPreviewCharacterBudget = 65536;
        /// <summary>
        /// Starts true, so FakeItemSyncPatch defers native FakeItem sync until
        /// ReplayDeferredFakeItemSync or ClearDeferredFakeItemSync clears it; ReleaseState also
        /// sets it false.
        /// </summary>
        internal bool FakeItemRemapPending { get; private set; } = true;
        /// <summary>
        /// True outside an initial generation; ResetForInitialBatch sets it false and the first
        /// FinalizeViewBatch for index 0 sets it back. While false, SynchronizeViewBatch rejects
        /// lazy batches and FakeItemSyncPatch defers native sync for a run with a published layout.
        /// </summary>
        internal bool InitialBatchReady { get; private set; } = true;

        internal ViewBatchSynchronization(MapRun Run)
        {
            // The run is required because every other member reads slots, network state and
            // budgets from it.
            this.Run = Run ?? throw new ArgumentNullException(nameof(Run));
            RpcReplays = new GeneratedRpcReplaySynchronization(Run);
        }
        /// <summary>
        /// One past the highest FakeItem index this instance has applied. ApplyFakeItemBatch and
        /// IncludeFakeItemHighWater only raise it; RestoreFakeItemHighWater, ResetForInitialBatch
        /// and ReleaseState set it directly.
        /// </summary>
        internal int FakeItemIdHighWater { get; private set; }
        /// <summary>
        /// Stays true while any view batch is pending, the replay catalog still awaits publication,
        /// or an amulet value is still waiting for its room echo.
        /// </summary>
        internal bool HasPendingBatches => PendingViewBatches.Count != 0 || RpcReplays.HasPendingPublication || AmuletPublicationValue != null;

        /// <summary>
        /// Must be called before generating content for Index, so that views which already had IDs
        /// can be told apart from the new ones later in FreezeLazyViews. The amulet sync and zombie
        /// binding run before roots are gathered so they act on the state the baseline describes.
        /// </summary>
        internal ViewBatchBaseline BeginLazyViewBatch(int Index, bool IncludeMap)
        {
            Run.RequirePublished();
            // Only the client that owns the current run may start a batch; the throw stops a stale
            // run from capturing state.
            if (!Run.Network.OwnsCurrentRun) throw new InvalidOperationException("A synchronized object batch has no owning map run.");
            SynchronizeAmuletConsumption();
            Run.NativeSpawns.BindZombieDeclarations();
            var roots = BatchRoots(Index, IncludeMap, out var rootIndices);
            // Roots are reserved for RPC deferral before the scan, so RPCs for views generated
            // under these roots can be held until the batch is registered.
            GeneratedRpcDeferral.ReserveRoots(Run, roots);
            var assignedViews = new HashSet<PhotonView>();
            // Inventory evidence is only captured in an online room; offline the baseline's
            // Evidence is null and FreezeLazyViews then also skips the final inventory.
            var evidence = CaptureViewBaseline(roots, rootIndices, assignedViews, PhotonNetwork.CurrentRoom is { IsOffline: false });
            var assignedFakeItems = new List<FakeItem>();
            var fakeItems = FakeItemManager.Instance;
            // Snapshot of the FakeItems already registered; FreezeLazyViews turns it into instance
            // IDs so only FakeItems added afterwards join a lazy batch. Destroyed entries are
            // skipped here.
            if (fakeItems && fakeItems.allFakeItems is { } registered)
            {
                foreach (var fakeItem in registered)
                    if (fakeItem) assignedFakeItems.Add(fakeItem);
            }
            return new ViewBatchBaseline(
                roots,
                rootIndices,
                assignedViews,
                evidence,
                assignedFakeItems.ToArray());
        }

        /// <summary>
        /// Variant for a hooked prop: the target's root is the only root and gets root index 0.
        /// Unlike BeginLazyViewBatch it does no ownership check, amulet sync or zombie binding, and
        /// it copies the FakeItem list as-is, destroyed entries included; ExistingFakeItemIds drops
        /// those later.
        /// </summary>
        internal ViewBatchBaseline BeginHookedViewBatch(HookedPropTarget Target)
        {
            Run.RequirePublished();
            var roots = new[] { Target.Root.gameObject };
            var rootIndices = new[] { 0 };
            GeneratedRpcDeferral.ReserveRoots(Run, roots);
            var assignedViews = new HashSet<PhotonView>();
            var evidence = CaptureViewBaseline(roots, rootIndices, assignedViews, PhotonNetwork.CurrentRoom is { IsOffline: false });
            var fakeItems = FakeItemManager.Instance?.allFakeItems;
            return new ViewBatchBaseline(roots, rootIndices, assignedViews, evidence, fakeItems == null ? Array.Empty<FakeItem>() : fakeItems.ToArray());
        }

        /// <summary>
        /// Walks every PhotonView under the roots, inactive ones included. Views that already have
        /// an ID are added to Assigned and later excluded from the batch. When inventory is
        /// captured, unassigned batch-origin views are also recorded as (root index, structural
        /// path), each component once by instance ID, to serve as a diagnostic baseline. Returns
        /// null when CaptureInventory is false.
        /// </summary>
        private ViewInventoryEvidence? CaptureViewBaseline(GameObject[] Roots, int[] RootIndices, HashSet<PhotonView> Assigned, bool CaptureInventory)
        {
            var provisional = CaptureInventory ? new List<ViewInventoryEntry>() : null;
            var seenInventoryRoots = CaptureInventory ? new HashSet<int>() : null;
            for (var rootIndex = 0; rootIndex < Roots.Length; rootIndex++)
            {
                var root = Roots[rootIndex];
                if (!root) continue;
                foreach (var view in root.GetComponentsInChildren<PhotonView>(true))
                {
                    // OwnedByOuter filters out views that belong to a nested generation owner
                    // rather than to this root, so such views are neither excluded as assigned nor
                    // counted.
                    if (!view || !Run.HookedGeneration.OwnedByOuter(root.transform, view.transform)) continue;
                    if (view.ViewID != 0) Assigned.Add(view);
                    else if (provisional != null && PhotonCloneIdentity.IsBatchOrigin(view)
                             && seenInventoryRoots.Add(view.GetInstanceID()))
                        provisional.Add(new ViewInventoryEntry(
                            RootIndices[rootIndex],
                            DeterministicObjectIdentity.RelativeComponentStructuralPath(view, root.transform)));
                }
            }
            // Offline case: no evidence, but Assigned has still been filled for the caller.
            if (provisional == null) return null;
            // Sorting by root index, then by ordinal path, makes the evidence independent of the
            // order GetComponentsInChildren returns.
            provisional.Sort(CompareInventoryEntries);
            var paths = new string[provisional.Count];
            for (var index = 0; index < paths.Length; index++)
                paths[index] = DeterministicObjectIdentity.CanonicalRelativeComponentPath(
                    provisional[index].RootIndex,
                    provisional[index].StructuralPath);
            // The hash uses the same "PhotonView" label and canonical path form as
            // FreezeLazyViews, so the baseline and final hashes can be compared directly in
            // failure messages.
            return CaptureInventoryEvidence(provisional, DeterministicObjectIdentity.HashPaths("PhotonView", paths));
        }

        /// <summary>
        /// Collects the roots of the occurrence that owns slot Index: each slot's segment parent,
        /// campfire and any peak attachment outside the slot container, then the supplemental
        /// roots. An occurrence can span several slots, and Add skips missing objects and objects
        /// already seen by instance ID, so the list order is the first-seen order. BatchRoots turns
        /// that order into root indices 0..n-1.
        /// </summary>
        private List<GameObject> LazyBatchRoots(int Index)
        {
            var result = new List<GameObject>();
            var seen = new HashSet<int>();
            void Add(GameObject Root)
            {
                if (Root && seen.Add(Root.GetInstanceID())) result.Add(Root);
            }
            var occurrence = Run.Slots[Index].Occurrence;
            foreach (var slot in occurrence.Slots)
            {
                Add(slot.Segment.segmentParent);
                Add(slot.Segment.segmentCampfire);
                var externalPeak = ExternalPeakRoot(slot);
                if (externalPeak) Add(externalPeak.gameObject);
            }
            foreach (var root in occurrence.SupplementalRoots) Add(root.gameObject);
            return result;
        }

        /// <summary>
        /// The end-cutscene peak handler of the rollback owner, falling back to the publication
        /// owner; null when neither owner or handler exists.
        /// </summary>
        private Transform RetainedEndCutscenePeakRoot
        {
            get
            {
                var rootOwner = Run.RollbackOwner ?? Run.PublicationOwner;
                return rootOwner?.EndCutscenePeakHandler?.transform;
            }
        }

        /// <summary>
        /// Index placed after both per-slot ranges used by BatchRoots. With 4 slots, containers use
        /// 0-3, external peaks 4-7 and this root 8; checked throws on overflow instead of wrapping.
        /// </summary>
        private int RetainedEndCutscenePeakRootIndex => checked(Run.Slots.Length * 2);

        /// <summary>
        /// Returns the roots of a batch and, through RootIndices, the number each root contributes
        /// to structural paths. Lazy batches number their roots by position; the full-map batch
        /// uses fixed numbers per slot so the same object gets the same index on every client
        /// regardless of which roots exist.
        /// </summary>
        private GameObject[] BatchRoots(int Index, bool IncludeMap, out int[] RootIndices)
        {
            if (!IncludeMap)
            {
                var occurrenceRoots = LazyBatchRoots(Index).ToArray();
                RootIndices = new int[occurrenceRoots.Length];
                for (var index = 0; index < RootIndices.Length; index++)
                    RootIndices[index] = index;
                return occurrenceRoots;
            }

            var result = new List<GameObject>();
            var indices = new List<int>();
            var seen = new HashSet<int>();
            // Deduplicates by instance ID: when an external peak or retained peak is the same
            // object as a root already added, it keeps the first index and is not added again.
            void Add(GameObject Root, int RootIndex)
            {
                if (Root && seen.Add(Root.GetInstanceID()))
                {
                    result.Add(Root);
                    indices.Add(RootIndex);
                }
            }
            for (var slotIndex = 0; slotIndex < Run.Slots.Length; slotIndex++)
            {
                Add(Run.Slots[slotIndex].Container.gameObject, slotIndex);
                var externalPeak = ExternalPeakRoot(Run.Slots[slotIndex]);
                if (externalPeak) Add(externalPeak.gameObject, Run.Slots.Length + slotIndex);
            }
            var retainedPeakRoot = RetainedEndCutscenePeakRoot;
            if (retainedPeakRoot) Add(retainedPeakRoot.gameObject, RetainedEndCutscenePeakRootIndex);
            RootIndices = indices.ToArray();
            return result.ToArray();
        }

        /// <summary>
        /// Call after generation, with the baseline taken before it. Collects the views and
        /// FakeItems that appeared since the baseline, in sorted order, and builds the hashes and
        /// network contract that peers compare against the master's envelope. IncludeMap selects
        /// the full-map mode in which the whole FakeItem registry is replaced instead of appended
        /// to.
        /// </summary>
        internal ViewBatch FreezeLazyViews(
            int Index,
            ViewBatchBaseline Baseline,
            bool IncludeMap = false,
            int? GenerationSeed = null,
            Transform NativeSourceRoot = null)
        {
            // Already sorted by root index and structural path, so position i in Views lines up
            // with position i of the ViewIDs in the envelope.
            var generated = CollectGeneratedViews(Baseline.Roots, Baseline.RootIndices, Baseline.AssignedViews);
            var views = new PhotonView[generated.Count];
            var viewPaths = new string[generated.Count];
            (PhotonView View, Transform Root, string Path)[] viewDescriptors = new (PhotonView, Transform, string)[generated.Count];
            // Final inventory is only kept when the baseline captured one, that is for batches
            // started in an online room.
            var viewInventory = Baseline.Evidence == null ? null : new ViewInventoryEntry[generated.Count];
            for (var index = 0; index < generated.Count; index++)
            {
                var candidate = generated[index];
                var path = DeterministicObjectIdentity.CanonicalRelativeComponentPath(candidate.Inventory.RootIndex, candidate.Inventory.StructuralPath);
                views[index] = candidate.View;
                viewPaths[index] = path;
                viewDescriptors[index] = (candidate.View, candidate.Root, path);
                if (viewInventory != null) viewInventory[index] = candidate.Inventory;
            }
            // The full-map batch takes every runtime FakeItem in the scene by global path; a lazy
            // batch only takes FakeItems under its roots whose instance IDs were not in the
            // baseline.
            var generatedFakeItems = IncludeMap ? CollectInitialFakeItems() : CollectGeneratedFakeItems(Baseline.Roots, Baseline.RootIndices, ExistingFakeItemIds(Baseline.AssignedFakeItems));
            var fakeItems = new FakeItem[generatedFakeItems.Count];
            var fakePaths = new string[generatedFakeItems.Count];
            for (var index = 0; index < generatedFakeItems.Count; index++)
            {
                fakeItems[index] = generatedFakeItems[index].FakeItem;
                fakePaths[index] = generatedFakeItems[index].Path;
            }
            // Both master and peers hash the same sorted canonical paths; TryReadViewBatch rejects
            // the envelope when this hash differs.
            var pathHash = DeterministicObjectIdentity.HashPaths("PhotonView", viewPaths);
            var finalInventory = viewInventory == null ? null : (ViewInventoryEvidence?)CaptureInventoryEvidence(viewInventory, pathHash);
            var contract = GeneratedNetworkContract.Create(Run.Slots, Index, IncludeMap, viewDescriptors, generatedFakeItems, Run.NativeSpawns, NativeSourceRoot);
            // The FakeItem hash label differs between full and append modes, so identical paths
            // still hash differently across the two modes. The seed defaults to
            // FeatureGeneration.MapSeed() when the caller does not pass one.
            return new ViewBatch(Baseline.Roots, views, pathHash, fakeItems,
                DeterministicObjectIdentity.HashPaths(IncludeMap ? "FakeItem/Full" : "FakeItem/Append", fakePaths), contract,
                Baseline.Evidence, finalInventory, GenerationSeed ?? FeatureGeneration.MapSeed(), IncludeMap);
        }

        /// <summary>
        /// Entry point after FreezeLazyViews. Offline it registers the batch completely before
        /// returning; online it applies a cached envelope if one already exists and otherwise, on
        /// the master only, publishes one. Throws when the batch is invalid or the Photon
        /// connection state contradicts the run.
        /// </summary>
        internal void SynchronizeViewBatch(int Index, ViewBatch Batch)
        {
            // A lazy batch for a nonzero index cannot be synchronized before the initial batch 0
            // has finalized after a reset.
            if (Index != 0 && !Batch.ReplaceFakeItems && !InitialBatchReady)
                throw new InvalidOperationException("A lazy-generated object batch cannot precede the complete map registry.");
            // A run with no initial generation cohort is treated as offline; it must not be in an
            // online room, and an online run must still be joined to one.
            var offline = Run.InitialGenerationCohort == null;
            if (offline)
            {
                if (PhotonNetwork.CurrentRoom is { IsOffline: false }) throw new InvalidOperationException("An offline map run cannot publish a local object batch in an online Photon room.");
            }
            else if (PhotonNetwork.CurrentRoom is not { IsOffline: false } || PhotonNetwork.NetworkClientState != ClientState.Joined)
                throw new InvalidOperationException("The online map run lost its Photon room before object batch publication.");
            var pending = new PendingViewBatch(Batch);
            // Registered as pending before any ID is assigned, so CancelPendingBatches and
            // retirement can see it if a later step throws.
            PendingViewBatches[Index] = pending;
            if (offline)
            {
                // Offline each unassigned view gets a local ID and the FakeItems are applied at
                // once; there is no envelope or replay registration, so the batch is committed and
                // finalized immediately.
                foreach (var view in Batch.Views)
                    if (view.ViewID == 0 && !PhotonNetwork.AllocateViewID(view)) throw new InvalidOperationException("A lazy-generated PhotonView could not receive a local ViewID.");
                var fakeIds = AllocateFakeItemIds(Batch, out var nextFakeId);
                if (!ApplyFakeItemBatch(Batch, fakeIds, nextFakeId)) throw new InvalidOperationException("A lazy-generated FakeItem batch could not be registered locally.");
                GeneratedRpcDeferral.HoldRegisteredBatch(Run, Index, Batch.Views);
                GeneratedRpcDeferral.InitializeLocalBatch(Run, Batch.Roots, Batch.Views);
                CommitLocalViewBatch(Index, pending, SynchronizeReplay: false);
                FinalizeViewBatch(Index, pending);
                return;
            }
            // Online, a peer whose generation finishes after the master's envelope arrived applies
            // it here; Absent means no matching envelope exists yet.
            var state = TryApplyViewBatch(Index);
            if (state == ViewBatchState.Invalid) throw new InvalidOperationException("The synchronized object batch is invalid.");
            // Non-masters, and a master that found an envelope, return and continue through
            // RoomPropertiesUpdated or Tick. Only a master with no envelope yet publishes.
            if (state != ViewBatchState.Absent || !PhotonNetwork.IsMasterClient) return;
            PublishViewBatch(Index, pending);
        }

        /// <summary>
        /// Any beehive in the batch makes PublishViewBatch pass true as the initialization flag to
        /// SnapshotBatch.
        /// </summary>
        private static bool HasBeehive(PhotonView[] Views)
        {
            foreach (var view in Views)
                if (view && view.TryGetComponent<Beehive>(out _)) return true;
            return false;
        }

        /// <summary>
        /// Instance IDs of FakeItems present before generation; destroyed entries are skipped, so
        /// only live FakeItems are excluded from the new batch.
        /// </summary>
        private HashSet<int> ExistingFakeItemIds(FakeItem[] Items)
        {
            var result = new HashSet<int>();
            foreach (var item in Items) if (item) result.Add(item.GetInstanceID());
            return result;
        }

        /// <summary>
        /// Master-only publication of the envelope for Index. Allocates room ViewIDs, runs master
        /// initialization, snapshots the RPC catalog and writes the envelope plus catalog and
        /// catalog revision in one SetCustomProperties call. On any failure the prepared catalog is
        /// cancelled and the provisional IDs are released before the exception propagates.
        /// </summary>
        private void PublishViewBatch(int Index, PendingViewBatch Pending)
        {
            var batch = Pending.Batch;
            // A publication whose echo has not arrived yet is not repeated; RoomPropertiesUpdated
            // clears the flag when the key comes back.
            if (Pending.PublicationPending) return;
            // Leftover provisional IDs from an earlier attempt are freed first, so the room
            // capacity check and allocation start from a clean state.
            if (Pending.ProvisionalViewIds.Count != 0) ReleaseProvisionalViewIds(Pending);
            var room = PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("The lazy-generation ViewID batch has no Photon room.");
            try
            {
                // Budget is reserved from an envelope whose every ID is at its maximum, before any
                // real ID is allocated; the replay catalog reserves its own maximum next.
                ReserveViewProperty(Index, MaximumViewValue(batch));
                RpcReplays.ReserveMaximumCatalog(Index, batch.PathHash, batch.Views);
                var viewIds = new int[batch.Views.Length];
                var fakeIds = AllocateFakeItemIds(batch, out var nextFakeId);
                var views = new HashSet<int>();
                // Every view must still exist, be unassigned and appear once; any violation throws
                // before a single room ID is taken.
                foreach (var view in batch.Views)
                {
                    if (!view) throw new InvalidOperationException("A lazy-generated PhotonView was destroyed before publication.");
                    if (view.ViewID != 0) throw new InvalidOperationException("A lazy-generated PhotonView was assigned before batch publication.");
                    if (!views.Add(view.GetInstanceID()))
                        throw new InvalidOperationException("A lazy-generated PhotonView appeared more than once in its object batch.");
                }
                // Counts free, non-retired IDs before allocating, so a batch that cannot fit
                // throws without allocating any IDs.
                if (!HasRoomViewCapacity(batch.Views.Length))
                    throw new InvalidOperationException("The Photon room ViewID space cannot fit this object batch.");
                var provisional = new HashSet<int>();
                for (var index = 0; index < batch.Views.Length; index++)
                {
                    var view = batch.Views[index];
                    // Each allocated positive ID is recorded as provisional before it is checked,
                    // so the catch block can roll it back even when the check on the next line
                    // fails.
                    var allocated = PhotonNetwork.AllocateRoomViewID(view);
                    var id = view.ViewID;
                    if (id > 0) Pending.ProvisionalViewIds.Add((view, id));
                    // The ID must be allocated, within 1..MAX_VIEW_IDS-1, new within this batch
                    // and registered in PUN's view list to this exact view.
                    if (!allocated || id <= 0 || id >= PhotonNetwork.MAX_VIEW_IDS || !provisional.Add(id) || !ReferenceEquals(PhotonNetwork.GetPhotonView(id), view))
                        throw new InvalidOperationException("A lazy-generated PhotonView could not receive a unique room ViewID.");
                    viewIds[index] = id;
                }
                // Replay for the batch is held under its index, master-side initialization runs,
                // and the catalog snapshot is taken after it, at catalog revision 0.
                GeneratedRpcDeferral.HoldRegisteredBatch(Run, Index, batch.Views);
                GeneratedRpcDeferral.RunMasterInitialization(Run, batch.Views);
                var initializationDebt = HasBeehive(batch.Views);
                var masterActor = PhotonNetwork.LocalPlayer.ActorNumber;
                var catalog = GeneratedRpcDeferral.SnapshotBatch(
                    Run,
                    batch.Roots,
                    batch.Views,
                    masterActor,
                    initializationDebt,
                    0);
                object[] value = new ViewBatchEnvelope(
                        Run.GenerationEpoch,
                        Run.LayoutRevision,
                        batch.Seed,
                        batch.PathHash,
                        viewIds,
                        catalog.ImmutableFingerprint,
                        batch.FakePathHash,
                        fakeIds,
                        batch.ReplaceFakeItems,
                        batch.NetworkContract.Hash,
                        nextFakeId)
                    .ToPropertyValue();
                // Exact size of the real envelope; the same 32767-byte bound is applied as to the
                // maximal envelope in ReserveViewProperty.
                if (GeneratedRpcDeferral.SerializePhotonValue(value).Length > 32767)
                    throw new InvalidOperationException("The synchronized object batch exceeds its Photon property budget.");
                var properties = new Hashtable
                {
                    [PropertyKey(Index)] = value,
                    [GeneratedRpcReplaySynchronization.CatalogKey(Index)] = RpcReplays.ReserveInitialCatalogValue(
                        Index,
                        batch.PathHash,
                        catalog),
                    [GeneratedRpcReplaySynchronization.CatalogRevisionKey(Index)] = 0
                };
                // Set before the call so that an echo handled during or after it clears the flag
                // again through RoomPropertiesUpdated.
                Pending.PublicationPending = true;
                var key = PropertyKey(Index);
                // When the key already holds a value, the call passes that value as expected
                // properties, so Photon applies the write only if no one changed the key in
                // between; otherwise the write is unconditional.
                var published = room.CustomProperties.ContainsKey(key)
                    ? room.SetCustomProperties(
                        properties,
                        new Hashtable { [key] = room.CustomProperties[key] })
                    : room.SetCustomProperties(properties);
                if (!published) throw new InvalidOperationException("The lazy-generation object batch could not be published.");
            }
            catch (Exception publicationFailure)
            {
                // Runs for every failure after the try began, including a false return from
                // SetCustomProperties.
                RpcReplays.CancelPreparedCatalog(Index);
                // If rollback also fails, both exceptions are wrapped together; otherwise the
                // original publication exception is rethrown unchanged.
                try { ReleaseProvisionalViewIds(Pending); }
                catch (Exception rollbackFailure)
                { throw new AggregateException("Object batch publication and allocation rollback both failed.", publicationFailure, rollbackFailure); }
                throw;
            }
        }

        /// <summary>
        /// Undoes the room IDs the master allocated for a batch that was not committed. Entries are
        /// walked newest first; an entry is removed only after the view is confirmed unregistered,
        /// and each failure is kept and combined while the remaining entries are still tried.
        /// Afterwards the replay hold on the batch's views is released and any collected failure is
        /// thrown.
        /// </summary>
        internal void ReleaseProvisionalViewIds(PendingViewBatch Pending)
        {
            Pending.PublicationPending = false;
            Exception rollbackFailure = null;
            for (var index = Pending.ProvisionalViewIds.Count - 1; index >= 0; index--)
            {
                (PhotonView View, int AllocatedId) = Pending.ProvisionalViewIds[index];
                try
                {
                    var current = PhotonNetwork.GetPhotonView(AllocatedId);
                    // A destroyed view must already be gone from PUN's view list; if something is
                    // still registered under its ID, the entry stays and a failure is recorded.
                    if (!View)
                    {
                        if (current != null) throw new InvalidOperationException($"Provisional PhotonView {AllocatedId} was destroyed without unregistering.");
                    }
                    else if (View.ViewID != 0 || current != null)
                    {
                        // A live view must still carry the allocated ID and be the registered
                        // owner; otherwise something changed it and the entry is not touched.
                        if (View.ViewID != AllocatedId || !ReferenceEquals(current, View))
                            throw new InvalidOperationException($"Provisional PhotonView {AllocatedId} changed before rollback.");
                        // Clearing ViewID is expected to unregister the view; the following check
                        // confirms both the view and PUN's list before the entry is dropped.
                        View.ViewID = 0;
                        if (View.ViewID != 0 || PhotonNetwork.GetPhotonView(AllocatedId) != null)
                            throw new InvalidOperationException($"Provisional PhotonView {AllocatedId} did not unregister during rollback.");
                    }
                    Pending.ProvisionalViewIds.RemoveAt(index);
                }
                catch (Exception failure)
                {
                    // The first failure is kept as-is; later ones are nested into
                    // AggregateException pairs, so no failure is lost.
                    rollbackFailure = rollbackFailure == null
                        ? failure
                        : new AggregateException("Multiple provisional PhotonView rollbacks failed.", rollbackFailure, failure);
                }
            }
            try { GeneratedRpcDeferral.ReleaseRegisteredBatch(Pending.Batch.Views); }
            catch (Exception failure)
            {
                rollbackFailure = rollbackFailure == null
                    ? failure
                    : new AggregateException("Provisional PhotonView and generated replay cleanup both failed.", rollbackFailure, failure);
            }
            // Thrown only after every entry and the replay release have been attempted.
            if (rollbackFailure != null) ExceptionPropagation.Throw(rollbackFailure);
        }

        /// <summary>
        /// Releases provisional IDs for every pending batch, continuing past failures and throwing
        /// their combination at the end.
        /// </summary>
        internal void ReleaseAllProvisionalViewIds()
        {
            Exception rollbackFailure = null;
            foreach (var pending in PendingViewBatches.Values)
            {
                try { ReleaseProvisionalViewIds(pending); }
                catch (Exception failure)
                {
                    rollbackFailure = rollbackFailure == null ? failure : new AggregateException("Multiple ViewID batch rollbacks failed.", rollbackFailure, failure);
                }
            }
            if (rollbackFailure != null) ExceptionPropagation.Throw(rollbackFailure);
        }

        /// <summary>
        /// Marks the batch's allocated IDs as owned: the provisional list is emptied so a later
        /// rollback cannot reset IDs that are now published.
        /// </summary>
        internal void CommitProvisionalViewIds(PendingViewBatch Pending)
        {
            Pending.PublicationPending = false;
            Pending.ProvisionalViewIds.Clear();
        }

        /// <summary>
        /// Scans IDs 1 to MAX_VIEW_IDS-1 and counts those with no registered view and not retired.
        /// For Required 3 it returns true at the third free ID; zero returns true at once. If the
        /// scan ends first the space is too full and it returns false.
        /// </summary>
        internal bool HasRoomViewCapacity(int Required)
        {
            var remaining = Required;
            if (remaining == 0) return true;
            var retired = Run.Retirement.RetiredViewIds;
            for (var id = 1; id < PhotonNetwork.MAX_VIEW_IDS; id++)
                if (PhotonNetwork.GetPhotonView(id) == null && !retired.Contains(id)
                    && --remaining == 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Gathers the batch's new views across all roots, skipping views already seen under an
        /// earlier root, then sorts them with the same comparer as the baseline inventory.
        /// </summary>
        private List<(PhotonView View, Transform Root, ViewInventoryEntry Inventory)> CollectGeneratedViews(
            GameObject[] Roots,
            int[] RootIndices,
            HashSet<PhotonView> AssignedBefore)
        {
            var result = new List<(PhotonView View, Transform Root, ViewInventoryEntry Inventory)>();
            var seen = new HashSet<int>();
            for (var index = 0; index < Roots.Length; index++)
                AddViews(Roots[index], RootIndices[index], AssignedBefore, result, seen);
            result.Sort((Left, Right) => CompareInventoryEntries(Left.Inventory, Right.Inventory));
            return result;
        }

        /// <summary>
        /// Adds a view only when it belongs to this root's own generation owner, is a batch-origin
        /// clone, was not assigned before generation and was not yet added.
        /// </summary>
        private void AddViews(
            GameObject Root,
            int RootIndex,
            HashSet<PhotonView> AssignedBefore,
            List<(PhotonView View, Transform Root, ViewInventoryEntry Inventory)> Result,
            HashSet<int> Seen)
        {
            if (!Root) return;
            foreach (var view in Root.GetComponentsInChildren<PhotonView>(true))
            {
                if (!view || !Run.HookedGeneration.OwnedByOuter(Root.transform, view.transform)
                    || !PhotonCloneIdentity.IsBatchOrigin(view) || AssignedBefore.Contains(view)
                    || !Seen.Add(view.GetInstanceID())) continue;
                Result.Add((view, Root.transform, new ViewInventoryEntry(
                    RootIndex,
                    DeterministicObjectIdentity.RelativeComponentStructuralPath(view, Root.transform))));
            }
        }

        /// <summary>
        /// Orders by root index first, then by ordinal string comparison of the path, so ordering
        /// does not depend on culture. For example (0,"b") sorts before (1,"a"), and (1,"a") before
        /// (1,"b").
        /// </summary>
        private static int CompareInventoryEntries(ViewInventoryEntry Left, ViewInventoryEntry Right)
        {
            var rootOrder = Left.RootIndex.CompareTo(Right.RootIndex);
            return rootOrder == 0
                ? string.CompareOrdinal(Left.StructuralPath, Right.StructuralPath)
                : rootOrder;
        }

        /// <summary>
        /// Builds a readable preview of entries as "(root,path)" joined by semicolons, stopping at
        /// the first entry that no longer fits in the character budget even if later entries are
        /// shorter. The first entry (2,"a/b") takes 0 separator + 1 + 3 bracket and comma
        /// characters + 3 path characters = 7. ShownCount records how many fit.
        /// </summary>
        private static ViewInventoryEvidence CaptureInventoryEvidence(
            IReadOnlyList<ViewInventoryEntry> Inventory,
            byte[] Hash)
        {
            var preview = new StringBuilder();
            var shownCount = 0;
            for (var index = 0; index < Inventory.Count; index++)
            {
                var entry = Inventory[index];
                var rootIndex = entry.RootIndex.ToString(CultureInfo.InvariantCulture);
                var remainingCharacters = InventoryPreviewCharacterBudget - preview.Length;
                var separatorCharacters = shownCount == 0 ? 0 : 1;
                var requiredCharacters = separatorCharacters + rootIndex.Length + 3;
                // The second comparison subtracts first, so even a path near int.MaxValue in
                // length cannot overflow the fit check.
                if (requiredCharacters > remainingCharacters
                    || entry.StructuralPath.Length > remainingCharacters - requiredCharacters)
                    break;
                if (shownCount != 0) preview.Append(';');
                preview.Append('(').Append(rootIndex).Append(',').Append(entry.StructuralPath).Append(')');
                shownCount++;
            }
            return new ViewInventoryEvidence(Inventory.Count, shownCount, preview.ToString(), Hash);
        }

        /// <summary>
        /// Extends a failure message with baseline and final inventories only when both exist;
        /// offline batches have none and keep the plain message.
        /// </summary>
        private static string AppendInventory(
            string Failure,
            string Peer,
            ViewInventoryEvidence? Baseline,
            ViewInventoryEvidence? Final)
        {
            if (Baseline is not { } baseline || Final is not { } final) return Failure;
            return Failure + ". " + Peer + " PhotonView inventory baseline " + FormatInventory(baseline)
                + "; final " + FormatInventory(final);
        }

        private static string AppendGeneratedNetworkContract(
            string Failure,
            string Peer,
            GeneratedNetworkContract Evidence)
            => Failure + ". " + Peer + " generated network contract " + FormatGeneratedNetworkContract(Evidence);

        /// <summary>
        /// Lists all shown entries; only when the preview was cut short does it add the shown count
        /// and the full hash as hex, so the omitted part can still be compared.
        /// </summary>
        private static string FormatInventory(ViewInventoryEvidence Evidence)
        {
            var formatted = new StringBuilder()
                .Append("total=").Append(Evidence.TotalCount)
                .Append(" entries=[").Append(Evidence.Preview).Append(']');
            return Evidence.ShownCount == Evidence.TotalCount ? formatted.ToString()
                : formatted.Append(" shown=").Append(Evidence.ShownCount)
                    .Append(" sha256=").Append(Hex(Evidence.Hash)).ToString();
        }

        /// <summary>
        /// Formats the contract's record count, total characters, preview and hash for the mismatch
        /// message built by AppendGeneratedNetworkContract.
        /// </summary>
        private static string FormatGeneratedNetworkContract(GeneratedNetworkContract Evidence)
            => new StringBuilder()
                .Append("records=").Append(Evidence.RecordCount)
                .Append(" characters=").Append(Evidence.TotalCharacters)
                .Append(" previewCharacters=").Append(Evidence.Preview.Length)
                .Append(" entries=[").Append(Evidence.Preview)
                .Append("] sha256=").Append(Hex(Evidence.Hash))
                .ToString();

        /// <summary>
        /// Lazy-batch FakeItems from all roots, each once, sorted by ordinal path. The path carries
        /// the root index, so items under different roots cannot collide.
        /// </summary>
        private List<(FakeItem FakeItem, string Path)> CollectGeneratedFakeItems(
            GameObject[] Roots,
            int[] RootIndices,
            HashSet<int> AssignedBefore)
        {
            var result = new List<(FakeItem FakeItem, string Path)>();
            var seen = new HashSet<int>();
            for (var index = 0; index < Roots.Length; index++)
                AddFakeItems(Roots[index], RootIndices[index], AssignedBefore, result, seen);
            result.Sort((Left, Right) => string.CompareOrdinal(Left.Path, Right.Path));
            return result;
        }

        /// <summary>
        /// Full-map FakeItems, found across the scene including inactive objects and keyed by
        /// global path. Sorting puts equal paths next to each other, so one pass finds any
        /// duplicate; a duplicate throws because two items would share one identity.
        /// </summary>
        private List<(FakeItem FakeItem, string Path)> CollectInitialFakeItems()
        {
            var result = new List<(FakeItem FakeItem, string Path)>();
            foreach (var fakeItem in NativeAmuletRecipe.FindRuntimeFakeItems(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!fakeItem) continue;
                result.Add((fakeItem, DeterministicObjectIdentity.GlobalComponentPath(fakeItem)));
            }
            result.Sort((Left, Right) => string.CompareOrdinal(Left.Path, Right.Path));
            for (var index = 1; index < result.Count; index++)
                if (result[index - 1].Path == result[index].Path)
                    throw new InvalidOperationException("The complete FakeItem registry contains a duplicate structural path.");
            return result;
        }

        /// <summary>
        /// Adds FakeItems under Root that belong to its generation owner, were not registered
        /// before generation and were not already added from another root.
        /// </summary>
        private void AddFakeItems(
            GameObject Root,
            int RootIndex,
            HashSet<int> AssignedBefore,
            List<(FakeItem FakeItem, string Path)> Result,
            HashSet<int> Seen)
        {
            if (!Root) return;
            foreach (var fakeItem in Root.GetComponentsInChildren<FakeItem>(true))
            {
                if (!fakeItem || !Run.HookedGeneration.OwnedByOuter(Root.transform, fakeItem.transform)
                    || AssignedBefore.Contains(
                        fakeItem.GetInstanceID())
                    || !Seen.Add(fakeItem.GetInstanceID())) continue;
                Result.Add((fakeItem, DeterministicObjectIdentity.RelativeComponentPath(fakeItem, Root.transform, RootIndex)));
            }
        }

        /// <summary>
        /// Returns the slot's peak attachment only when it exists and lies outside the slot
        /// container; an attachment inside the container is already covered by the container root.
        /// </summary>
        internal Transform ExternalPeakRoot(MapSlot Slot)
        {
            if (!Slot.PeakAttachment || (Slot.Container && TransformOwnership.Contains(Slot.Container, Slot.PeakAttachment))) return null;
            return Slot.PeakAttachment;
        }

        /// <summary>
        /// Full replacement numbers items from 0: three items give [0,1,2] with NextFakeId 3. An
        /// append batch continues from the current high water: with high water 10 and two items it
        /// gives [10,11] and NextFakeId 12. Reaching int.MaxValue throws instead of overflowing.
        /// </summary>
        internal int[] AllocateFakeItemIds(ViewBatch Batch, out int NextFakeId)
        {
            var count = Batch.FakeItems.Length;
            if (Batch.ReplaceFakeItems)
            {
                var complete = new int[count];
                for (var index = 0; index < complete.Length; index++) complete[index] = index;
                NextFakeId = count;
                return complete;
            }
            NextFakeId = FakeItemHighWater();
            var result = new int[count];
            for (var index = 0; index < result.Length; index++)
            {
                if (NextFakeId == int.MaxValue) throw new InvalidOperationException("The synchronized FakeItem index space is exhausted.");
                result[index] = NextFakeId++;
            }
            return result;
        }

        /// <summary>
        /// Builds an envelope of the batch's shape with every ViewID at MAX_VIEW_IDS-1, every
        /// FakeItem ID and the next ID at int.MaxValue and a 32-byte fingerprint array.
        /// PublishViewBatch reserves budget from it before any real ID is known.
        /// </summary>
        internal object[] MaximumViewValue(ViewBatch Batch)
        {
            var views = new int[Batch.Views.Length];
            Array.Fill(views, PhotonNetwork.MAX_VIEW_IDS - 1);
            var fakes = new int[Batch.FakeItems.Length];
            Array.Fill(fakes, int.MaxValue);
            return new ViewBatchEnvelope(
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    Batch.Seed,
                    Batch.PathHash,
                    views,
                    new byte[32],
                    Batch.FakePathHash,
                    fakes,
                    Batch.ReplaceFakeItems,
                    Batch.NetworkContract.Hash,
                    int.MaxValue)
                .ToPropertyValue();
        }

        /// <summary>
        /// Rejects a single envelope above 32767 serialized bytes, then reserves the total of this
        /// envelope plus every other index's retained size. With retained {0:500, 2:300} and a new
        /// 400 bytes for index 2, the total is 900, because index 2's old size is replaced rather
        /// than added. The retained size is updated only after Reserve returns.
        /// </summary>
        private void ReserveViewProperty(int Index, object[] Value)
        {
            var bytes = GeneratedRpcDeferral.SerializePhotonValue(Value).Length;
            if (bytes > 32767) throw new InvalidOperationException("The synchronized object batch exceeds its Photon property budget.");
            var total = bytes;
            foreach (var retained in RetainedViewBytes)
                if (retained.Key != Index) total = checked(total + retained.Value);
            Run.ReplayBudget.Reserve(this, total);
            RetainedViewBytes[Index] = bytes;
        }

        /// <summary>
        /// Finds the next free FakeItem index as the maximum of this instance's high water, one
        /// past each live native registry index, and NextFakeId of every cached envelope for the
        /// current epoch. Cached envelopes are validated on the way, and any bad one throws. The
        /// hooked generation may raise the result further.
        /// </summary>
        private int FakeItemHighWater()
        {
            var value = FakeItemIdHighWater;
            var manager = FakeItemManager.Instance;
            if (manager && manager.allFakeItems is { } items)
            {
                foreach (var item in items)
                {
                    if (!item) continue;
                    // int.MaxValue is rejected because index + 1 would overflow.
                    if (item.index < 0 || item.index == int.MaxValue)
                        throw new InvalidOperationException("The FakeItem registry contains an invalid index.");
                    value = Math.Max(value, item.index + 1);
                }
            }
            if (PhotonNetwork.CurrentRoom is not { } room) return value;
            for (var index = 0; index < Run.Slots.Length; index++)
            {
                var data = room.CustomProperties[PropertyKey(index)];
                // Envelopes from another generation epoch, and keys that are empty or not arrays,
                // are ignored rather than treated as errors.
                if (data is not object[] { Length: > 0 } array || array[0] is not string epoch || epoch != Run.GenerationEpoch) continue;
                if (!ViewBatchEnvelope.TryParse(data, Run.GenerationEpoch, Run.LayoutRevision, FeatureGeneration.MapSeed(), out var envelope, out _))
                    throw new InvalidOperationException("A cached lazy-generation object batch is invalid.");
                var viewIds = new HashSet<int>();
                foreach (var id in envelope.ViewIds)
                {
                    if (id <= 0 || id >= PhotonNetwork.MAX_VIEW_IDS || !viewIds.Add(id)) throw new InvalidOperationException("A cached lazy-generation PhotonView batch is invalid.");
                }
                var fakeIds = new HashSet<int>();
                foreach (var id in envelope.FakeIds)
                {
                    // Every cached FakeItem ID must be non-negative, unique and below the
                    // envelope's own NextFakeId.
                    if (id < 0 || id >= envelope.NextFakeId || !fakeIds.Add(id))
                        throw new InvalidOperationException("A cached lazy-generation FakeItem batch is invalid.");
                }
                // A replacing envelope is only valid at index 0, and its NextFakeId must equal its
                // item count, matching AllocateFakeItemIds' replacement numbering.
                if (envelope.ReplaceFakeItems && (index != 0 || envelope.NextFakeId != envelope.FakeIds.Length))
                    throw new InvalidOperationException("A cached complete FakeItem registry is invalid.");
                value = Math.Max(value, envelope.NextFakeId);
            }
            return Run.HookedGeneration.IncludeFakeItemHighWater(value);
        }

        /// <summary>
        /// Installs the batch's FakeItems into the native manager under Ids and returns false on
        /// inconsistent input. The first loop checks every item exists, every ID is in
        /// 0..NextFakeId-1 and unique, and no item appears twice. It runs before the registry is
        /// touched, so a false return from it leaves the manager unchanged.
        /// </summary>
        internal bool ApplyFakeItemBatch(ViewBatch Batch, int[] Ids, int NextFakeId)
        {
            if (Ids.Length != Batch.FakeItems.Length || NextFakeId < 0) return false;
            var identities = new Dictionary<int, int>(Batch.FakeItems.Length);
            var targetIds = new HashSet<int>();
            for (var index = 0; index < Batch.FakeItems.Length; index++)
            {
                var fakeItem = Batch.FakeItems[index];
                if (!fakeItem || Ids[index] < 0 || Ids[index] >= NextFakeId || !targetIds.Add(Ids[index]) || !identities.TryAdd(fakeItem.GetInstanceID(), Ids[index])) return false;
            }
            var manager = FakeItemManager.Instance;
            // Without a manager only an empty batch counts as applied.
            if (!manager)
                return Batch.FakeItems.Length == 0;
            manager.allFakeItems ??= new List<FakeItem>();
            // The ref binds to the manager's own data, so the hiddenItems assignments below change
            // the manager's state.
            ref var data = ref manager.fakeItemData;
            // Replacement mode rebuilds the whole registry with IDs equal to positions.
            // Consumption is carried across by instance: an item already picked up, or whose old
            // index was listed as hidden, stays picked up, inactive and hidden under its new
            // index.
            if (Batch.ReplaceFakeItems)
            {
                if (NextFakeId != Ids.Length) return false;
                var hiddenBeforeBatch = data.hiddenItems is { Count: > 0 }
                    ? new HashSet<int>(data.hiddenItems)
                    : null;
                var consumedBeforeReplay = new HashSet<int>();
                foreach (var fakeItem in manager.allFakeItems)
                    if (fakeItem && (fakeItem.pickedUp
                        || hiddenBeforeBatch?.Contains(fakeItem.index) == true))
                        consumedBeforeReplay.Add(fakeItem.GetInstanceID());
                var replacement = new List<FakeItem>(Batch.FakeItems.Length);
                var hidden = new List<int>();
                for (var index = 0; index < Batch.FakeItems.Length; index++)
                {
                    // Replacement requires Ids to be exactly 0,1,2,... in order; this is checked
                    // item by item while items are already being renumbered.
                    if (Ids[index] != index) return false;
                    var fakeItem = Batch.FakeItems[index];
                    fakeItem.index = index;
                    replacement.Add(fakeItem);
                    if (fakeItem.pickedUp || consumedBeforeReplay.Contains(
                        fakeItem.GetInstanceID()))
                    {
                        fakeItem.pickedUp = true;
                        fakeItem.gameObject.SetActive(false);
                        hidden.Add(index);
                    }
                }
                manager.allFakeItems = replacement;
                data.hiddenItems = hidden;
                FakeItemIdHighWater = NextFakeId;
                // The run's quicksave then applies recorded amulet consumption to the newly
                // registered items.
                Run.Quicksave.ApplyAmuletConsumption(Batch.FakeItems, Run.Slots);
                return true;
            }
            // Append-only later batches may reuse native instances after each older map releases them.
            var registry = new List<FakeItem>(manager.allFakeItems.Count);
            targetIds.Clear();
            foreach (var fakeItem in manager.allFakeItems)
            {
                if (!fakeItem) continue;
                if (identities.TryGetValue(fakeItem.GetInstanceID(), out var targetId))
                {
                    if (fakeItem.index != targetId) return false;
                    continue;
                }
                if (fakeItem.index < 0 || !targetIds.Add(fakeItem.index)) return false;
                registry.Add(fakeItem);
            }
            foreach (var id in Ids) if (!targetIds.Add(id)) return false;
            // The existing list is refilled in place rather than replaced.
            manager.allFakeItems.Clear();
            manager.allFakeItems.AddRange(registry);
            // An appended item whose new ID was already listed as hidden is deactivated and marked
            // picked up, so previously consumed items stay consumed under the same index.
            var hiddenItems = data.hiddenItems is { Count: > 0 } ? new HashSet<int>(data.hiddenItems) : null;
            for (var index = 0; index < Batch.FakeItems.Length; index++)
            {
                var fakeItem = Batch.FakeItems[index];
                fakeItem.index = Ids[index];
                manager.allFakeItems.Add(fakeItem);
                if (hiddenItems?.Contains(Ids[index]) == true)
                {
                    fakeItem.gameObject.SetActive(false);
                    fakeItem.pickedUp = true;
                }
            }
            // The registry stays ordered by index after appending; the high water only rises.
            manager.allFakeItems.Sort((Left, Right) => Left.index.CompareTo(Right.index));
            FakeItemIdHighWater = Math.Max(FakeItemIdHighWater, NextFakeId);
            Run.Quicksave.ApplyAmuletConsumption(Batch.FakeItems, Run.Slots);
            return true;
        }

        /// <summary>
        /// Parses the envelope against this run's epoch, layout revision and the batch seed, then
        /// compares counts, hashes and replacement mode with the local batch. On success it returns
        /// the master's IDs; on failure it returns a message and which evidence kind would explain
        /// it, which TryApplyViewBatch appends.
        /// </summary>
        private bool TryReadViewBatch(ViewBatch Batch, object[] Data, out int[] ViewIds, out int[] FakeIds, out int NextFakeId, out byte[] ReplaySeedFingerprint, out string Failure, out FailureEvidence Evidence)
        {
            ViewIds = Array.Empty<int>();
            FakeIds = Array.Empty<int>();
            NextFakeId = -1;
            ReplaySeedFingerprint = Array.Empty<byte>();
            Failure = string.Empty;
            Evidence = FailureEvidence.None;
            if (!ViewBatchEnvelope.TryParse(Data, Run.GenerationEpoch, Run.LayoutRevision, Batch.Seed, out var envelope, out var parseFailure)) {
                // View count and path hash failures point at the view inventory, a contract hash
                // failure at the network contract, and all other failures carry no extra evidence.
                Evidence = parseFailure == ViewBatchEnvelope.ParseFailure.ViewIds
                        || parseFailure == ViewBatchEnvelope.ParseFailure.ViewPathHash
                    ? FailureEvidence.ViewInventory
                    : parseFailure == ViewBatchEnvelope.ParseFailure.GeneratedNetworkContractHash
                    ? FailureEvidence.GeneratedNetworkContract
                    : FailureEvidence.None;
                // A parse failure without a matching field is treated as an internal error and
                // throws.
                Failure = parseFailure switch
                {
                    ViewBatchEnvelope.ParseFailure.Shape => $"Lazy-generation object batch shape differed: expected 12 fields, received {Data.Length}",
                    ViewBatchEnvelope.ParseFailure.GenerationEpoch => "Lazy-generation object batch generation epoch differed",
                    ViewBatchEnvelope.ParseFailure.Protocol => "Lazy-generation object batch protocol differed",
                    ViewBatchEnvelope.ParseFailure.LayoutRevision => "Lazy-generation object batch layout revision differed",
                    ViewBatchEnvelope.ParseFailure.Seed => "Lazy-generation object batch seed differed",
                    ViewBatchEnvelope.ParseFailure.ViewIds => "Lazy-generation PhotonView path count was malformed",
                    ViewBatchEnvelope.ParseFailure.ViewPathHash => "Lazy-generation PhotonView path hash differed",
                    ViewBatchEnvelope.ParseFailure.FakeIds => "Lazy-generation FakeItem path count was malformed",
                    ViewBatchEnvelope.ParseFailure.FakePathHash => "Lazy-generation FakeItem path hash was malformed",
                    ViewBatchEnvelope.ParseFailure.ReplaceFakeItems => "Lazy-generation FakeItem replacement mode was malformed",
                    ViewBatchEnvelope.ParseFailure.ReplayCatalogFingerprint => "Generated RPC replay seed fingerprint was malformed",
                    ViewBatchEnvelope.ParseFailure.GeneratedNetworkContractHash => "Generated network contract hash was malformed",
                    ViewBatchEnvelope.ParseFailure.NextFakeId => "Lazy-generation FakeItem next ID was malformed",
                    _ => throw new InvalidOperationException("ViewBatch parsing failed without a field failure.")
                };
                return false;
            }
            // The replay seed fingerprint is kept even if a later comparison fails, though callers
            // only use it after success.
            ReplaySeedFingerprint = envelope.ReplayCatalogFingerprint;
            if (envelope.ViewIds.Length != Batch.Views.Length) { Failure = $"Lazy-generation PhotonView path count differed: expected {Batch.Views.Length}, received {envelope.ViewIds.Length}"; Evidence = FailureEvidence.ViewInventory; return false; }
            if (!DeterministicObjectIdentity.SameHash(envelope.ViewPathHash, Batch.PathHash)) { Failure = "Lazy-generation PhotonView path hash differed"; Evidence = FailureEvidence.ViewInventory; return false; }
            // FakeItem mismatches carry no inventory evidence; the path hash message includes both
            // hashes in hex instead.
            if (envelope.FakeIds.Length != Batch.FakeItems.Length) { Failure = $"Lazy-generation FakeItem path count differed: expected {Batch.FakeItems.Length}, received {envelope.FakeIds.Length}"; return false; }
            if (!DeterministicObjectIdentity.SameHash(envelope.FakePathHash, Batch.FakePathHash)) { Failure = "Lazy-generation FakeItem path hash differed: master=" + Hex(envelope.FakePathHash) + ", local=" + Hex(Batch.FakePathHash); return false; }
            if (envelope.ReplaceFakeItems != Batch.ReplaceFakeItems) { Failure = $"Lazy-generation FakeItem replacement mode differed: expected {Batch.ReplaceFakeItems}, received {envelope.ReplaceFakeItems}"; return false; }
            if (!DeterministicObjectIdentity.SameHash(envelope.GeneratedNetworkContractHash, Batch.NetworkContract.Hash))
            {
                Failure = "Generated network contract hash differed: master=" + Hex(envelope.GeneratedNetworkContractHash)
                    + ", local=" + Hex(Batch.NetworkContract.Hash);
                Evidence = FailureEvidence.GeneratedNetworkContract;
                return false;
            }
            ViewIds = envelope.ViewIds;
            FakeIds = envelope.FakeIds;
            NextFakeId = envelope.NextFakeId;
            return true;
        }

        /// <summary>
        /// Registers a hooked batch from an envelope Value under a generation key. It applies the
        /// same validation as TryApplyViewBatch, but throws instead of aborting. All IDs are
        /// checked before any is assigned, replay is held under Key and the batch is marked
        /// registered without registering a replay catalog.
        /// </summary>
        internal void RegisterHookedBatch(
            GeneratedBatchKey Key,
            PendingViewBatch Pending,
            object[] Value)
        {
            var batch = Pending.Batch;
            if (!TryReadViewBatch(batch, Value, out var viewIds, out var fakeIds, out var nextFakeId,
                out _, out var failure, out _)) throw new InvalidOperationException(failure);
            var admitted = new HashSet<int>();
            for (var index = 0; index < batch.Views.Length; index++)
            {
                var view = batch.Views[index];
                var id = viewIds[index];
                var current = PhotonNetwork.GetPhotonView(id);
                // Each ID must be in range, unique in the batch, not retired, not registered to
                // another view, and must equal any ID the view already has.
                if (!view || id <= 0 || id >= PhotonNetwork.MAX_VIEW_IDS || !admitted.Add(id)
                    || Run.Retirement.RetiredViewIds.Contains(id)
                    || (current != null && !ReferenceEquals(current, view))
                    || view.ViewID != 0 && view.ViewID != id)
                    throw new InvalidOperationException("Hooked generation PhotonView ordering diverged.");
            }
            // Only unassigned views are set; views whose existing ID already matched were accepted
            // above.
            for (var index = 0; index < batch.Views.Length; index++)
                if (batch.Views[index].ViewID == 0) batch.Views[index].ViewID = viewIds[index];
            GeneratedRpcDeferral.HoldRegisteredBatch(Run, Key, batch.Views);
            if (!ApplyFakeItemBatch(batch, fakeIds, nextFakeId))
                throw new InvalidOperationException("Hooked generation FakeItem registration diverged.");
            CommitProvisionalViewIds(Pending);
            Pending.LocalRegistrationComplete = true;
        }

        /// <summary>
        /// Hex without dashes: bytes 0x0A, 0xFF become "0AFF".
        /// </summary>
        private static string Hex(byte[] Value) => BitConverter.ToString(Value).Replace("-", string.Empty);

        /// <summary>
        /// Tries to move the pending batch at Index forward. Absent means there is no pending
        /// batch, no room, or no usable envelope for this epoch; Waiting means IDs are registered
        /// but replay has not caught up; Applied means the batch finalized; Invalid means the batch
        /// was aborted. AdvanceReplay false stops after registration.
        /// </summary>
        internal ViewBatchState TryApplyViewBatch(int Index, bool AdvanceReplay = true)
        {
            if (!PendingViewBatches.TryGetValue(Index, out var pending)
                || PhotonNetwork.CurrentRoom is not { } room)
                return ViewBatchState.Absent;
            // Once registered, only replay progress remains; the envelope is not read again.
            if (pending.LocalRegistrationComplete)
            {
                if (AdvanceReplay && RpcReplays.AdvanceBatch(Index))
                {
                    FinalizeViewBatch(Index, pending);
                    return ViewBatchState.Applied;
                }
                return ViewBatchState.Waiting;
            }
            var batch = pending.Batch;
            // A missing key, an empty array or another epoch's envelope count as Absent, which
            // lets a master publish its own. A first element that is not a string goes on to
            // parsing and fails there.
            if (room.CustomProperties[PropertyKey(Index)] is not object[] data) return ViewBatchState.Absent;
            if (data.Length == 0) return ViewBatchState.Absent;
            if (data[0] is string epoch && epoch != Run.GenerationEpoch) return ViewBatchState.Absent;

            if (!TryReadViewBatch(batch, data, out var viewIds, out var fakeIds, out var nextFakeId, out var replaySeedFingerprint, out var failure, out var evidence)) {
                failure = evidence switch
                {
                    FailureEvidence.ViewInventory => AppendInventory(
                        failure,
                        "Local",
                        batch.BaselineEvidence,
                        batch.FinalEvidence),
                    FailureEvidence.GeneratedNetworkContract => AppendGeneratedNetworkContract(
                        failure,
                        "Local",
                        batch.NetworkContract),
                    _ => failure
                };
                // A malformed cached authority is protocol failure, not an optional cosmetic object.
                LazySlotGenerator.AbortLazyGeneration(Index, failure);
                return ViewBatchState.Invalid;
            }
            // Catalog capacity and the view property budget are reserved before any ID is
            // assigned.
            RpcReplays.RequirePublishedCatalogCapacity(Index, batch.PathHash, batch.Views);
            ReserveViewProperty(Index, data);
            // On the master, its own provisional IDs survive only if they match the envelope
            // exactly, same view and same ID at each position; otherwise they are released and the
            // envelope's IDs are applied instead.
            if (pending.ProvisionalViewIds.Count != 0)
            {
                var exactAllocation = pending.ProvisionalViewIds.Count == viewIds.Length;
                for (var index = 0; exactAllocation && index < viewIds.Length; index++)
                {
                    var provisional = pending.ProvisionalViewIds[index];
                    exactAllocation = ReferenceEquals(provisional.View, batch.Views[index])
                        && provisional.AllocatedId == viewIds[index];
                }
                if (!exactAllocation) ReleaseProvisionalViewIds(pending);
            }
            // Every ID is validated before any is assigned, so a divergent envelope aborts without
            // changing any view.
            var registration = new HashSet<int>();
            for (var index = 0; index < batch.Views.Length; index++)
            {
                var view = batch.Views[index];
                var id = viewIds[index];
                var currentOwner = id > 0 ? PhotonNetwork.GetPhotonView(id) : null;
                if (id <= 0 || id >= PhotonNetwork.MAX_VIEW_IDS || !registration.Add(id)
                    || !view || Run.Retirement.RetiredViewIds.Contains(id)
                    || (currentOwner != null && !ReferenceEquals(currentOwner, view))
                    || view.ViewID != 0 && view.ViewID != id)
                {
                    LazySlotGenerator.AbortLazyGeneration(Index, "Lazy-generation PhotonView ordering diverged");
                    return ViewBatchState.Invalid;
                }
            }
            for (var index = 0; index < batch.Views.Length; index++)
                if (batch.Views[index].ViewID == 0) batch.Views[index].ViewID = viewIds[index];
            // After assignment each ID must resolve to its view in PUN's list; this catches a
            // registration the setter did not make.
            for (var index = 0; index < batch.Views.Length; index++)
            {
                if (!ReferenceEquals(PhotonNetwork.GetPhotonView(viewIds[index]), batch.Views[index]))
                {
                    LazySlotGenerator.AbortLazyGeneration(Index, "Lazy-generation PhotonView registration diverged");
                    return ViewBatchState.Invalid;
                }
            }
            // Replay is held, FakeItems applied and the batch committed with the master's replay
            // seed fingerprint, before replay is advanced.
            GeneratedRpcDeferral.HoldRegisteredBatch(Run, Index, batch.Views);
            if (!ApplyFakeItemBatch(batch, fakeIds, nextFakeId))
            {
                LazySlotGenerator.AbortLazyGeneration(Index, "Lazy-generation FakeItem registration diverged");
                return ViewBatchState.Invalid;
            }
            CommitLocalViewBatch(Index, pending, SynchronizeReplay: true, replaySeedFingerprint);
            if (AdvanceReplay && RpcReplays.AdvanceBatch(Index))
            {
                FinalizeViewBatch(Index, pending);
                return ViewBatchState.Applied;
            }
            return ViewBatchState.Waiting;
        }

        /// <summary>
        /// Records that this client has registered the batch: index 0 stores its contract hash in
        /// the generation barrier, provisional IDs become owned, each view is mapped to the index
        /// and, online, the sealed RPC catalog is registered against the master's seed fingerprint.
        /// Running it twice for one batch throws.
        /// </summary>
        private void CommitLocalViewBatch(
            int Index,
            PendingViewBatch Pending,
            bool SynchronizeReplay,
            byte[] ReplaySeedFingerprint = null)
        {
            if (Pending.LocalRegistrationComplete)
                throw new InvalidOperationException("An object batch completed local registration more than once.");
            var batch = Pending.Batch;
            if (Index == 0)
                Run.Network.GenerationBarrier.RecordGeneratedNetworkContractHash(
                    batch.NetworkContract.Hash);
            CommitProvisionalViewIds(Pending);
            foreach (var view in batch.Views)
                if (view) PublishedViewBatches.Add(view, Index);
            if (SynchronizeReplay)
            {
                var finalCatalog = GeneratedRpcDeferral.SealBatch(
                    Run,
                    batch.Roots,
                    batch.Views);
                RpcReplays.RegisterBatch(
                    Index,
                    batch.PathHash,
                    batch.Views,
                    ReplaySeedFingerprint ?? throw new InvalidOperationException(
                        "A synchronized object batch has no authoritative replay seed."),
                    finalCatalog);
            }
            Pending.LocalRegistrationComplete = true;
        }

        /// <summary>
        /// Removes the batch, marks its slots ready, binds pending native spawn outputs, admits
        /// climbing fixtures and prop interactions, reconciles campfire outputs and replays
        /// deferred operations. Throws if the removed entry is not the pending object passed in.
        /// </summary>
        private void FinalizeViewBatch(int Index, PendingViewBatch Pending)
        {
            if (!PendingViewBatches.Remove(Index, out var removed) || !ReferenceEquals(removed, Pending))
                throw new InvalidOperationException("A completed object batch was not pending.");
            // Index 0 marks every slot of the initial generation; a lazy index marks every slot of
            // its occurrence. Other indices mark nothing.
            if (Index == 0) for (var slot = 0; slot < Run.InitialGenerationSlotCount; slot++) Run.Slots[slot].MarkViewBatchReady();
            else if (Index > 0 && Index < Run.Slots.Length)
                foreach (var slot in Run.Slots[Index].Occurrence.Slots) slot.MarkViewBatchReady();
            Run.NativeSpawns.BindPendingOutputs();
            if (Index == 0)
            {
                // Several initial slots can share one occurrence; the set admits and publishes
                // each occurrence once.
                var admittedComponents = new HashSet<FeatureOccurrence>();
                for (var slot = 0; slot < Run.InitialGenerationSlotCount; slot++)
                {
                    if (admittedComponents.Add(Run.Slots[slot].Occurrence))
                    {
                        Run.ClimbingFixtures.Admit(Run.Slots[slot].Occurrence);
                        Run.PropInteractions.Admit(Run.Slots[slot].Occurrence);
                        Run.Slots[slot].Occurrence.PublishActors();
                    }
                }
            }
            else if (Index > 0 && Index < Run.Slots.Length)
            {
                Run.ClimbingFixtures.Admit(Run.Slots[Index].Occurrence);
                Run.PropInteractions.Admit(Run.Slots[Index].Occurrence);
                // An occurrence ahead of the current slot goes inactive again after its lazy
                // generation; its actors publish when it is entered (their OnEnable resumes them).
                if (Run.Slots[Index].Occurrence.Slots[0].Index <= Map.Index) Run.Slots[Index].Occurrence.PublishActors();
            }
            // Campfire outputs are reconciled after every finalize, whatever the index.
            Run.Peak.Campfire.ReconcileCurrentOutputs();
            // The first finalize of batch 0 after a reset opens the registry; deferred native
            // FakeItem sync is replayed then, and a failed replay has already aborted generation,
            // so the method stops.
            if (Index == 0 && !InitialBatchReady)
            {
                InitialBatchReady = true;
                if (!ReplayDeferredFakeItemSync()) return;
                ReleasedSlotRetirement.TryApplyReleasedPrefix();
            }
            Run.Network.DeferredOperations.Replay();
            // The deferred jump for Index replays only once no other deferred operation is pending
            // and no transition lease is held.
            if (!Run.Network.DeferredOperations.HasPending && Run.Transitions.Lease.Current == MapTransitionCoordinator.TransitionLease.State.Idle) Run.Network.DeferredOperations.ReplayJump(Index);
        }

        /// <summary>
        /// Finds which pending slot batch, by cached envelope, contains ViewId. Released slots and
        /// slots whose features and view batch are both ready are skipped, as are keys that do not
        /// parse for this run. An ID found in two batches throws.
        /// </summary>
        internal bool TryFindPendingViewBatch(int ViewId, out int Index)
        {
            Index = -1;
            if (PhotonNetwork.CurrentRoom is not { } room) return false;
            for (var index = 0; index < Run.Slots.Length; index++)
            {
                if (Run.Slots[index].Released || Run.Slots[index].FeaturesReady && Run.Slots[index].ViewBatchReady) continue;
                if (!ViewBatchEnvelope.TryParse(
                    room.CustomProperties[PropertyKey(index)],
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    FeatureGeneration.MapSeed(),
                    out var envelope,
                    out _)) continue;
                foreach (var candidate in envelope.ViewIds)
                {
                    if (candidate != ViewId) continue;
                    if (Index >= 0) throw new InvalidOperationException($"Synchronized PhotonView {ViewId} belongs to multiple object batches.");
                    Index = index;
                    break;
                }
            }
            return Index >= 0;
        }

        /// <summary>
        /// Slot batches are searched first; otherwise the hooked generation is asked, which also
        /// sets Key.
        /// </summary>
        internal bool TryFindPendingBatch(int ViewId, out GeneratedBatchKey Key)
        {
            if (TryFindPendingViewBatch(ViewId, out var slotIndex))
            {
                Key = GeneratedBatchKey.Slot(slotIndex);
                return true;
            }
            return Run.HookedGeneration.TryFindPendingView(ViewId, out Key);
        }

        /// <summary>
        /// Drops deferred native FakeItem sync without replaying it and stops further deferral for
        /// remapping.
        /// </summary>
        internal void ClearDeferredFakeItemSync()
        {
            FakeItemRemapPending = false;
            Run.Ingress.ClearFakeItemSync();
        }

        /// <summary>
        /// Retirement runs in steps: capture the pending entry, which may be null, then either
        /// commit it, keeping its provisional IDs and removing the entry, or restore the dictionary
        /// to the captured state.
        /// </summary>
        internal PendingBatchRetirement CapturePendingBatchRetirement(int Index)
        {
            PendingViewBatches.TryGetValue(Index, out var pending);
            return new PendingBatchRetirement(Index, pending);
        }

        /// <summary>
        /// Commit refuses if a different pending object now occupies the index; otherwise the
        /// captured batch's IDs become owned and the index is removed.
        /// </summary>
        internal void CommitPendingBatchRetirement(PendingBatchRetirement Retirement)
        {
            if (Retirement.Pending is { } pending)
            {
                if (!PendingViewBatches.TryGetValue(Retirement.Index, out var current)
                    || !ReferenceEquals(current, pending))
                    throw new InvalidOperationException("A retiring object batch changed before its provisional ViewIDs were committed.");
                CommitProvisionalViewIds(pending);
            }
            PendingViewBatches.Remove(Retirement.Index);
        }

        /// <summary>
        /// Restore puts the captured entry back, or removes the index when nothing was pending at
        /// capture time.
        /// </summary>
        internal void RestorePendingBatchRetirement(PendingBatchRetirement Retirement)
        {
            if (Retirement.Pending is { } pending)
                PendingViewBatches[Retirement.Index] = pending;
            else PendingViewBatches.Remove(Retirement.Index);
        }

        /// <summary>
        /// The index is formatted with invariant culture as at least three digits, so 7 becomes 007
        /// and 1234 stays 1234.
        /// </summary>
        internal string PropertyKey(int Index) => "af.jalletix.library/state/view/" + Index.ToString("D3", CultureInfo.InvariantCulture);

        private static string AmuletPropertyKey => "af.jalletix.library/state/amulets";

        /// <summary>
        /// Non-null while a consumed-amulet value is waiting for its room echo; Tick retries
        /// publication until then.
        /// </summary>
        private object[] AmuletPublicationValue;
        /// <summary>
        /// The slot count for which amulet capacity was last checked; zero after ReleaseState
        /// forces a new check.
        /// </summary>
        private int AmuletCapacitySlots;

        /// <summary>
        /// Checks once per slot count that the largest possible amulet record still fits in 32767
        /// serialized bytes. The record has the same five fields that SynchronizeAmuletConsumption
        /// parses, filled with the maximum snapshot.
        /// </summary>
        private void ValidateAmuletCapacity()
        {
            if (AmuletCapacitySlots == Run.Slots.Length) return;
            var full = new object[] { 1, Run.GenerationEpoch, Run.LayoutRevision, Run.Configuration.Layout.Seed, Run.Quicksave.CaptureMaximumAmuletSnapshot() };
            if (GeneratedRpcDeferral.SerializePhotonValue(full).Length > 32767)
                throw new InvalidOperationException("The declared amulet sources exceed the room property capacity.");
            AmuletCapacitySlots = Run.Slots.Length;
        }

        /// <summary>
        /// Only the master of an online room publishes; elsewhere the call does nothing.
        /// </summary>
        internal void QueueAmuletConsumption()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (PhotonNetwork.OfflineMode || room == null || !PhotonNetwork.IsMasterClient) return;
            AmuletPublicationValue = new object[] { 1, Run.GenerationEpoch, Run.LayoutRevision, Run.Configuration.Layout.Seed, Run.Quicksave.CaptureConsumedAmuletSources() };
            PublishAmuletConsumption();
        }

        /// <summary>
        /// Publication is dropped when this client is no longer master or has left the room.
        /// AwaitEcho returning true means the room echoed the value. A failure reported by the
        /// publication throws; otherwise the value stays queued for Tick.
        /// </summary>
        private void PublishAmuletConsumption()
        {
            if (PhotonNetwork.CurrentRoom is not { } room || !PhotonNetwork.IsMasterClient)
            {
                AmuletPublicationValue = null;
                AmuletPublication.Reset();
                return;
            }
            if (AmuletPublication.AwaitEcho(
                room,
                AmuletPropertyKey,
                AmuletPublicationValue,
                "The consumed amulet source state could not be published."))
            {
                AmuletPublicationValue = null;
                return;
            }
            if (AmuletPublication.Failure is string failure)
                throw new InvalidOperationException(failure);
        }

        /// <summary>
        /// Reads the room's consumed-amulet record. A version 1 record for this epoch and revision
        /// is adopted, but only if its seed matches; records for another epoch or revision are
        /// ignored. Null and an empty array mean nothing recorded; any other shape throws.
        /// Afterwards the master republishes its own consumption state.
        /// </summary>
        private void SynchronizeAmuletConsumption()
        {
            if (Run.Slots.Length == 0) return;
            Run.Quicksave.BindAmuletSources(Run.Slots);
            ValidateAmuletCapacity();
            var room = PhotonNetwork.CurrentRoom;
            if (PhotonNetwork.OfflineMode || room == null) return;
            var value = room.CustomProperties[AmuletPropertyKey];
            if (value is object[] array && array.Length == 5 && array[0] is int version && version == 1
                && array[1] is string epoch && array[2] is int revision
                && array[3] is int seed && array[4] is string[] paths)
            {
                if (epoch == Run.GenerationEpoch && revision == Run.LayoutRevision)
                {
                    if (seed != Run.Configuration.Layout.Seed)
                        throw new InvalidOperationException("The consumed amulet source state has invalid run provenance.");
                    Run.Quicksave.AdoptConsumedAmuletSources(paths);
                }
            }
            else if (value is not null && (value is not object[] empty || empty.Length != 0))
                throw new InvalidOperationException("The consumed amulet source state has an unsupported room schema.");
            if (PhotonNetwork.IsMasterClient) QueueAmuletConsumption();
        }

        internal bool HasPendingBatch(int Index) => PendingViewBatches.ContainsKey(Index);

        /// <summary>
        /// Used by the Harmony prefixes: true lets native code run. A missing view or a view that
        /// is not a batch-origin clone passes, though when Simulating it must first pass native
        /// spawn admission. A batch-origin view waits for an ID and a published run, plus an active
        /// run with started native spawns when Simulating. It then waits until its slot batch
        /// leaves pending, or, if in no slot batch, until the hooked generation reports it ready.
        /// </summary>
        internal static bool GeneratedBatchOriginReady(PhotonView View, bool Simulating = false)
        {
            if (!View) return true;
            if (Simulating && !NativeSpawnAdmission.Ready(View)) return false;
            if (!PhotonCloneIdentity.IsBatchOrigin(View)) return true;
            if (View.ViewID <= 0 || !Map.TryGetPublishedRun(out var run)
                || Simulating && (!run.Active || !run.NativeSpawns.Started)) return false;
            var synchronization = run.Network.ViewBatches;
            return !synchronization.PublishedViewBatches.TryGetValue(View, out var index)
                ? run.HookedGeneration.OriginReady(View)
                : !synchronization.PendingViewBatches.ContainsKey(index);
        }

        /// <summary>
        /// Mob state refresh goes to the replay catalog of the view's slot batch, or to the hooked
        /// generation when the view is in none.
        /// </summary>
        internal bool TryRefreshRetainedMobState(PhotonView View, int SenderActor, int TargetActor, int State)
            => PublishedViewBatches.TryGetValue(View, out var index)
                ? RpcReplays.TryRefreshMobState(index, View.ViewID, SenderActor, TargetActor, State)
                : Run.HookedGeneration.TryRefreshMobState(View, SenderActor, TargetActor, State);

        /// <summary>
        /// Smallest pending index below Fallback. With pending {5, 2} and Fallback 4 it returns 2;
        /// with nothing pending it returns Fallback.
        /// </summary>
        internal int EarliestPendingIndex(int Fallback)
        {
            foreach (var index in PendingViewBatches.Keys)
                if (index < Fallback) Fallback = index;
            return Fallback;
        }

        /// <summary>
        /// Handles a room property change: native spawns, amulet state and replay state first, then
        /// every pending batch whose envelope changed or that is already registered. Keys are
        /// copied first because applying a batch can remove entries from the dictionary.
        /// </summary>
        internal void RoomPropertiesUpdated(Hashtable Changed)
        {
            Run.NativeSpawns.RoomPropertiesUpdated(Changed);
            if (Changed.ContainsKey(AmuletPropertyKey)) SynchronizeAmuletConsumption();
            RpcReplays.RoomPropertiesUpdated(Changed);
            var indices = new List<int>(PendingViewBatches.Keys);
            foreach (var index in indices)
            {
                if (!PendingViewBatches.TryGetValue(index, out var pending)) continue;
                var hasViewData = Changed.ContainsKey(PropertyKey(index));
                if (!hasViewData && !pending.LocalRegistrationComplete) continue;
                // An echoed envelope ends the wait, so a later Absent result allows a master to
                // publish again.
                if (hasViewData) pending.PublicationPending = false;
                var state = TryApplyViewBatch(index);
                // Applying can abort generation and end ownership of the run; the loop stops then.
                if (!Run.Network.OwnsCurrentRun) return;
                // The master republishes only a batch that is still pending and still has no
                // usable envelope, for example after another client's envelope was replaced by one
                // from a different epoch.
                if (state == ViewBatchState.Invalid || state != ViewBatchState.Absent || !PhotonNetwork.IsMasterClient || !PendingViewBatches.TryGetValue(index, out pending)) continue;
                try { PublishViewBatch(index, pending); }
                catch (Exception failure)
                {
                    // A failed republish aborts generation at that index, unless the run is
                    // already no longer owned, and ends handling of this change.
                    if (Run.Network.OwnsCurrentRun)
                        LazySlotGenerator.AbortLazyGeneration(index, "Lazy-generation ViewID recovery failed", failure);
                    return;
                }
            }
        }

        /// <summary>
        /// Called when master authority changes. Native spawns and amulet state recover first. Each
        /// unregistered pending batch is then applied from the room, or republished when this
        /// client is now master and no envelope exists. Replay recovers last. Returns false after
        /// aborting generation.
        /// </summary>
        internal bool RecoverAuthority()
        {
            try
            {
                Run.NativeSpawns.MasterClientChanged();
                SynchronizeAmuletConsumption();
                for (var index = 0; index < Run.Slots.Length; index++)
                {
                    if (!PendingViewBatches.TryGetValue(index, out var pending)
                        || pending.LocalRegistrationComplete) continue;
                    // Replay is not advanced here because replay state is recovered as a whole
                    // after this loop.
                    var state = TryApplyViewBatch(index, AdvanceReplay: false);
                    if (!Run.Network.OwnsCurrentRun || state == ViewBatchState.Invalid) return false;
                    if (state != ViewBatchState.Absent || !PhotonNetwork.IsMasterClient) continue;
                    // Any earlier in-flight publication is abandoned, so the new master publishes
                    // without waiting for an echo that may not come.
                    pending.PublicationPending = false;
                    PublishViewBatch(index, pending);
                }
            }
            catch (Exception failure)
            {
                if (Run.Network.OwnsCurrentRun)
                    LazySlotGenerator.AbortLazyGeneration(
                        EarliestPendingIndex(Map.Index),
                        "ViewID batch authority recovery failed",
                        failure);
                return false;
            }
            if (RpcReplays.RecoverAuthority(out var replayFailure)) return true;
            // Aborts at the earliest pending index, or the current map index when none is pending,
            // with the replay failure attached when there is one.
            var message = replayFailure?.Message ?? "Generated RPC state could not recover after master migration";
            if (replayFailure == null) LazySlotGenerator.AbortLazyGeneration(EarliestPendingIndex(Map.Index), message);
            else LazySlotGenerator.AbortLazyGeneration(EarliestPendingIndex(Map.Index), message, replayFailure);
            return false;
        }

        /// <summary>
        /// Per-frame pump: advances native spawn publications, retries amulet publication, ticks
        /// replay and tries each pending slot batch in index order. Returns false once this client
        /// no longer owns the run.
        /// </summary>
        internal bool Tick()
        {
            Run.NativeSpawns.AdvanceNetworkPublications();
            if (AmuletPublicationValue != null) PublishAmuletConsumption();
            RpcReplays.Tick();
            for (var index = 0; index < Run.Slots.Length; index++)
                if (PendingViewBatches.ContainsKey(index)) { TryApplyViewBatch(index); if (!Run.Network.OwnsCurrentRun) return false; }
            return true;
        }

        /// <summary>
        /// Prepares for a new initial batch: cancels all pending batches and replay state, returns
        /// the budget to zero and blocks lazy batches until batch 0 finalizes.
        /// </summary>
        internal void ResetForInitialBatch()
        {
            CancelPendingBatches();
            RpcReplays.Release();
            RetainedViewBytes.Clear();
            Run.ReplayBudget.Reserve(this, 0);
            FakeItemIdHighWater = 0;
            InitialBatchReady = false;
        }

        /// <summary>
        /// Only raises the high water; IDs below it are never handed out again by
        /// AllocateFakeItemIds in append mode.
        /// </summary>
        internal void IncludeFakeItemHighWater(int NextFakeId)
            => FakeItemIdHighWater = Math.Max(FakeItemIdHighWater, NextFakeId);

        internal void RestoreFakeItemHighWater(int Value) => FakeItemIdHighWater = Value;

        /// <summary>
        /// Cancels each pending batch's replay side: a registered batch cancels its replay, an
        /// unregistered one discards its prepared catalog and deferral. Then all provisional IDs
        /// are released. Failures are combined and thrown, and the dictionary is cleared only when
        /// every step succeeded.
        /// </summary>
        internal void CancelPendingBatches()
        {
            Exception rollbackFailure = null;
            foreach (var pending in PendingViewBatches)
            {
                try
                {
                    if (pending.Value.LocalRegistrationComplete)
                        RpcReplays.CancelBatch(pending.Key);
                    else
                    {
                        RpcReplays.CancelPreparedCatalog(pending.Key);
                        GeneratedRpcDeferral.DiscardBatch(
                            Run,
                            pending.Value.Batch.Roots,
                            pending.Value.Batch.Views);
                    }
                }
                catch (Exception failure)
                {
                    rollbackFailure = rollbackFailure == null ? failure : new AggregateException("Multiple generated RPC batches failed to cancel.", rollbackFailure, failure);
                }
            }
            try { ReleaseAllProvisionalViewIds(); }
            catch (Exception failure)
            {
                rollbackFailure = rollbackFailure == null ? failure : new AggregateException("Generated RPC and provisional ViewID cleanup both failed.", rollbackFailure, failure);
            }
            if (rollbackFailure != null) ExceptionPropagation.Throw(rollbackFailure);
            PendingViewBatches.Clear();
        }

        /// <summary>
        /// Unassigns every view of published batches. When PUN's list maps the ID to a different
        /// view, the view is detached locally so the other view's registration stays untouched. The
        /// mapping is cleared before any combined failure is thrown.
        /// </summary>
        internal void ReleasePublishedViewIds()
        {
            Exception rollbackFailure = null;
            foreach (var view in PublishedViewBatches.Keys)
            {
                if (view && view.ViewID != 0)
                {
                    try
                    {
                        var id = view.ViewID;
                        var current = PhotonNetwork.GetPhotonView(id);
                        if (current == null || ReferenceEquals(current, view)) view.ViewID = 0;
                        else PhotonCloneIdentity.DetachLocalView(view);
                    }
                    catch (Exception failure)
                    {
                        rollbackFailure = rollbackFailure == null ? failure : new AggregateException("Multiple published PhotonView releases failed.", rollbackFailure, failure);
                    }
                }
            }
            PublishedViewBatches.Clear();
            if (rollbackFailure != null) ExceptionPropagation.Throw(rollbackFailure);
        }

        /// <summary>
        /// Departure of a player only reaches replay and hooked generation while this client owns
        /// the run.
        /// </summary>
        internal void PlayerLeft(Player Player)
        {
            if (Run.Network.OwnsCurrentRun)
            {
                RpcReplays.PlayerLeft(Player.ActorNumber);
                Run.HookedGeneration.PlayerLeft(Player.ActorNumber);
            }
        }

        /// <summary>
        /// Releases replay state for a batch and drops its views from the published mapping. Views
        /// are collected first because the dictionary cannot change while it is enumerated.
        /// </summary>
        internal void RetireReplayBatch(int Index)
        {
            RpcReplays.RetireBatch(Index);
            GeneratedRpcDeferral.ReleaseReplayBatch(Index);
            List<PhotonView> removed = null;
            foreach (var published in PublishedViewBatches)
                if (published.Value == Index) (removed ??= new List<PhotonView>()).Add(published.Key);
            if (removed == null) return;
            foreach (var view in removed) PublishedViewBatches.Remove(view);
        }

        /// <summary>
        /// Full teardown: pending batches and replay state are cancelled, then the finally block
        /// resets every field to its idle value even when cancellation threw, and the combined
        /// failure is thrown last.
        /// </summary>
        internal void ReleaseState()
        {
            Exception rollbackFailure = null;
            try { CancelPendingBatches(); }
            catch (Exception failure) { rollbackFailure = failure; }
            try { RpcReplays.Release(); }
            catch (Exception failure) { rollbackFailure = rollbackFailure == null ? failure : new AggregateException("ViewBatch and generated RPC state cleanup both failed.", rollbackFailure, failure); }
            finally
            {
                RetainedViewBytes.Clear();
                Run.ReplayBudget.Reserve(this, 0);
                PublishedViewBatches.Clear();
                FakeItemRemapPending = false;
                // True is the idle value, so native FakeItem sync is not held back for initial
                // readiness once state is released.
                InitialBatchReady = true;
                FakeItemIdHighWater = 0;
                AmuletPublicationValue = null;
                AmuletPublication.Reset();
                AmuletCapacitySlots = 0;
            }
            if (rollbackFailure != null) ExceptionPropagation.Throw(rollbackFailure);
        }

        /// <summary>
        /// Replays native FakeItem sync deferred before any run existed; the deferral lives on the
        /// static Map.Ingress. The stored fields are cleared before replaying, and
        /// ReplayingFakeItemSync is set so FakeItemSyncPatch lets the replayed call through.
        /// </summary>
        internal static void ReplayPreflightFakeItemSync()
        {
            var data = Map.Ingress.DeferredFakeItemSync;
            if (data == null)
            {
                Map.Ingress.ClearFakeItemSync();
                return;
            }
            var manager = Map.Ingress.DeferredFakeItemOwner;
            var room = Map.Ingress.DeferredFakeItemRoom;
            Map.Ingress.DeferredFakeItemOwner = null;
            Map.Ingress.DeferredFakeItemSync = null;
            Map.Ingress.DeferredFakeItemRoom = null;
            // The manager and room must be the same objects as when the payload was deferred,
            // otherwise the payload is not applied and the method throws.
            if (!manager || !ReferenceEquals(manager, FakeItemManager.Instance))
                throw new InvalidOperationException("Deferred native FakeItem state lost its owning manager.");
            if (!ReferenceEquals(room, PhotonNetwork.CurrentRoom))
                throw new InvalidOperationException("Deferred native FakeItem state belongs to a different room.");
            Map.Ingress.ReplayingFakeItemSync = true;
            try { manager.RPC_SyncFakeItems(data); }
            finally { Map.Ingress.ReplayingFakeItemSync = false; }
        }

        /// <summary>
        /// Run-level counterpart called from FinalizeViewBatch. It ends remap deferral and, if a
        /// payload was deferred for the current room and its manager is still the active one,
        /// replays it. A room or manager mismatch, or a throw from the native sync, aborts
        /// generation at the current map index and returns false.
        /// </summary>
        internal bool ReplayDeferredFakeItemSync()
        {
            FakeItemRemapPending = false;
            var run = Run;
            var data = run.Ingress.DeferredFakeItemSync;
            if (data == null)
            {
                run.Ingress.DeferredFakeItemOwner = null;
                run.Ingress.DeferredFakeItemRoom = null;
                return true;
            }
            // A payload deferred in another room is discarded through ClearDeferredFakeItemSync
            // rather than applied.
            if (!ReferenceEquals(run.Ingress.DeferredFakeItemRoom, PhotonNetwork.CurrentRoom))
            {
                ClearDeferredFakeItemSync();
                LazySlotGenerator.AbortLazyGeneration(Map.Index, "Deferred FakeItem state belongs to a different room");
                return false;
            }
            run.Ingress.DeferredFakeItemSync = null;
            run.Ingress.DeferredFakeItemRoom = null;
            var manager = run.Ingress.DeferredFakeItemOwner;
            run.Ingress.DeferredFakeItemOwner = null;
            if (!manager || !ReferenceEquals(manager, FakeItemManager.Instance))
            {
                LazySlotGenerator.AbortLazyGeneration(Map.Index, "Deferred FakeItem state could not be applied");
                return false;
            }
            run.Ingress.ReplayingFakeItemSync = true;
            try
            {
                manager.RPC_SyncFakeItems(data);
                return true;
            }
            catch (Exception failure)
            {
                LazySlotGenerator.AbortLazyGeneration(Map.Index, "Deferred FakeItem state could not be applied", failure);
                return false;
            }
            finally { run.Ingress.ReplayingFakeItemSync = false; }
        }

        /// <summary>
        /// Intercepts native FakeItem sync; returning false skips the native method and keeps a
        /// copy of the payload for later replay.
        /// </summary>
        [HarmonyPatch(typeof(FakeItemManager), nameof(FakeItemManager.RPC_SyncFakeItems))]
        private static class FakeItemSyncPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(FakeItemManager __instance, byte[] data)
            {
                var run = Map.CurrentRun;
                if (run == null)
                {
                    // With no run, the call is deferred only on the island before the map handler
                    // is initialized, and only when it is not a replay and carries data.
                    if (Map.Ingress.ReplayingFakeItemSync || !GameHandler.IsOnIsland
                        || MapHandler.ExistsAndInitialized || data == null) return true;
                    Map.Ingress.DeferredFakeItemOwner = __instance;
                    Map.Ingress.DeferredFakeItemSync = (byte[])data.Clone();
                    Map.Ingress.DeferredFakeItemRoom = PhotonNetwork.CurrentRoom;
                    return false;
                }
                // A run being released, or a call on a manager other than the current instance,
                // passes through untouched.
                if (run.Releasing || run.Released
                    || !ReferenceEquals(__instance, FakeItemManager.Instance)) return true;
                var synchronization = run.Network.ViewBatches;
                // Passes through when it is a replay or off the island. Otherwise it also passes
                // once the map handler is initialized, remapping is done, the hooked registry is
                // stable, and either no layout is published or the initial batch is ready. Any
                // other case is deferred.
                if (run.Ingress.ReplayingFakeItemSync || !GameHandler.IsOnIsland
                    || MapHandler.ExistsAndInitialized && !synchronization.FakeItemRemapPending
                    && !run.HookedGeneration.FakeRegistryUnstable
                    && (!run.HasPublishedLayout || synchronization.InitialBatchReady)) return true;
                // A null payload at this point aborts generation instead of being deferred.
                if (data == null)
                {
                    LazySlotGenerator.AbortLazyGeneration(Map.Index, "PEAK sent malformed FakeItem state");
                    return false;
                }
                run.Ingress.DeferredFakeItemOwner = __instance;
                run.Ingress.DeferredFakeItemSync = (byte[])data.Clone();
                run.Ingress.DeferredFakeItemRoom = PhotonNetwork.CurrentRoom;
                return false;
            }
        }

        /// <summary>
        /// The prefixes below all return GeneratedBatchOriginReady for the component's view, so
        /// each native update or trigger is skipped while its generated batch is unfinished.
        /// </summary>
        [HarmonyPatch(typeof(ArrowShooter), nameof(ArrowShooter.FixedUpdate))]
        private static class ArrowShooterFixedUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ArrowShooter __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(SyncedAnimation), "Update")]
        private static class SyncedAnimationUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(SyncedAnimation __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(Looker), "Update")]
        private static class LookerUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Looker __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(WindChillZone), "Update")]
        private static class WindChillZoneUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(WindChillZone __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(WindChillZone), "FixedUpdate")]
        private static class WindChillZoneFixedUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(WindChillZone __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(LavaRising), nameof(LavaRising.Update))]
        private static class LavaRisingUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(LavaRising __instance)
                => GeneratedBatchOriginReady(__instance.photonView, Simulating: true);
        }

        [HarmonyPatch(typeof(EruptionSpawner), "Update")]
        private static class EruptionSpawnerUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(EruptionSpawner __instance)
            {
                // After the ready check, a spawner carrying the custom eruption runtime is driven
                // by that runtime and the native update is skipped.
                if (!GeneratedBatchOriginReady(__instance.photonView, Simulating: true)) return false;
                if (!__instance.TryGetComponent<JalletixEruptionZoneRuntime>(out var runtime)) return true;
                runtime.Tick(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(TornadoSpawner), "Update")]
        private static class TornadoSpawnerUpdatePatch
        {
            /// <summary>
            /// The tornado spawner checks native spawn admission on the spawner itself and then the
            /// readiness check without Simulating, so an active run and started native spawns are
            /// not required.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(TornadoSpawner __instance)
                => NativeSpawnAdmission.Ready(__instance)
                    && GeneratedBatchOriginReady(__instance.view);
        }

        [HarmonyPatch(typeof(Antlion), "Update")]
        private static class AntlionUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Antlion __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(Condor), nameof(Condor.FixedUpdate))]
        private static class CondorFixedUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Condor __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(BreakableBridge), nameof(BreakableBridge.Update))]
        private static class BreakableBridgeUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(BreakableBridge __instance)
                => GeneratedBatchOriginReady(__instance.photonView, Simulating: true);
        }

        [HarmonyPatch(typeof(PeakSequence), "Update")]
        private static class PeakSequenceUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(PeakSequence __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(ShittyPiton), "Update")]
        private static class ShittyPitonUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ShittyPiton __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(Dynamite), nameof(Dynamite.Update))]
        private static class DynamiteUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Dynamite __instance)
                => GeneratedBatchOriginReady(__instance.photonView, Simulating: true);
        }

        [HarmonyPatch(typeof(global::Campfire), "Update")]
        private static class CampfireUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(global::Campfire __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(Peak.ForceHeroTextTrigger), nameof(Peak.ForceHeroTextTrigger.Update))]
        private static class ForceHeroTextTriggerUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Peak.ForceHeroTextTrigger __instance)
                => GeneratedBatchOriginReady(__instance.photonView, Simulating: true);
        }

        [HarmonyPatch(typeof(TriggerEvent), nameof(TriggerEvent.OnTriggerEnter))]
        private static class TriggerEventEnterPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(TriggerEvent __instance)
                => GeneratedBatchOriginReady(__instance.view, Simulating: true);
        }

        [HarmonyPatch(typeof(SlipperyJellyfish), nameof(SlipperyJellyfish.OnTriggerEnter))]
        private static class SlipperyJellyfishEnterPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(SlipperyJellyfish __instance)
                => GeneratedBatchOriginReady(__instance.relay.view, Simulating: true);
        }

        [HarmonyPatch(typeof(Breakable), nameof(Breakable.OnCollisionEnter))]
        private static class BreakableCollisionPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Breakable __instance)
                => GeneratedBatchOriginReady(__instance.item.view, Simulating: true);
        }

        [HarmonyPatch(typeof(Item), nameof(Item.OnPlayerEnteredRoom))]
        private static class ItemPlayerEnteredPatch
        {
            /// <summary>
            /// Player-join handlers use the check without Simulating, so only the view's ID and
            /// batch state are required.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Item __instance)
                => GeneratedBatchOriginReady(__instance.view);
        }

        [HarmonyPatch(typeof(ShittyPiton), nameof(ShittyPiton.OnPlayerEnteredRoom))]
        private static class ShittyPitonPlayerEnteredPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ShittyPiton __instance)
                => GeneratedBatchOriginReady(__instance.view);
        }

        /// <summary>
        /// Result of TryApplyViewBatch; callers treat only Absent as permission for a master to
        /// publish.
        /// </summary>
        internal enum ViewBatchState
        {
            Absent,
            Waiting,
            Applied,
            Invalid
        }

        /// <summary>
        /// Pre-generation snapshot passed from a Begin method to FreezeLazyViews: roots and their
        /// indices, views that already had IDs, optional inventory evidence and FakeItems already
        /// registered.
        /// </summary>
        internal readonly struct ViewBatchBaseline
        {
            internal ViewBatchBaseline(
                GameObject[] Roots,
                int[] RootIndices,
                HashSet<PhotonView> AssignedViews,
                ViewInventoryEvidence? Evidence,
                FakeItem[] AssignedFakeItems)
            {
                this.Roots = Roots;
                this.RootIndices = RootIndices;
                this.AssignedViews = AssignedViews;
                this.Evidence = Evidence;
                this.AssignedFakeItems = AssignedFakeItems;
            }

            internal GameObject[] Roots { get; }
            internal int[] RootIndices { get; }
            internal HashSet<PhotonView> AssignedViews { get; }
            internal ViewInventoryEvidence? Evidence { get; }
            internal FakeItem[] AssignedFakeItems { get; }
        }

        /// <summary>
        /// One view's position: the index of its root and its structural path under that root;
        /// ordered by CompareInventoryEntries.
        /// </summary>
        internal readonly struct ViewInventoryEntry
        {
            internal ViewInventoryEntry(int RootIndex, string StructuralPath)
            {
                this.RootIndex = RootIndex;
                this.StructuralPath = StructuralPath;
            }

            internal int RootIndex { get; }
            internal string StructuralPath { get; }
        }

        /// <summary>
        /// Diagnostic summary of an inventory: total count, how many entries fit the preview, the
        /// preview text and the path hash.
        /// </summary>
        internal readonly struct ViewInventoryEvidence
        {
            internal ViewInventoryEvidence(
                int TotalCount,
                int ShownCount,
                string Preview,
                byte[] Hash)
            {
                this.TotalCount = TotalCount;
                this.ShownCount = ShownCount;
                this.Preview = Preview;
                this.Hash = Hash;
            }

            internal int TotalCount { get; }
            internal int ShownCount { get; }
            internal string Preview { get; }
            internal byte[] Hash { get; }
        }

        /// <summary>
        /// Frozen result of a generation pass: roots, new views in sorted order, FakeItems, their
        /// path hashes, the network contract, optional inventory evidence, seed and whether
        /// FakeItems replace the whole registry.
        /// </summary>
        internal sealed class ViewBatch
        {
            internal ViewBatch(GameObject[] Roots,
                PhotonView[] Views,
                byte[] PathHash,
                FakeItem[] FakeItems,
                byte[] FakePathHash,
                GeneratedNetworkContract NetworkContract,
                ViewInventoryEvidence? BaselineEvidence,
                ViewInventoryEvidence? FinalEvidence,
                int Seed,
                bool ReplaceFakeItems)
            {
                this.Roots = Roots;
                this.Views = Views;
                this.PathHash = PathHash;
                this.FakeItems = FakeItems;
                this.FakePathHash = FakePathHash;
                this.NetworkContract = NetworkContract;
                this.BaselineEvidence = BaselineEvidence;
                this.FinalEvidence = FinalEvidence;
                this.Seed = Seed;
                this.ReplaceFakeItems = ReplaceFakeItems;
            }

            internal GameObject[] Roots { get; }
            internal PhotonView[] Views { get; }
            internal byte[] PathHash { get; }
            internal FakeItem[] FakeItems { get; }
            internal byte[] FakePathHash { get; }
            internal GeneratedNetworkContract NetworkContract { get; }
            internal ViewInventoryEvidence? BaselineEvidence { get; }
            internal ViewInventoryEvidence? FinalEvidence { get; }
            internal int Seed { get; }
            internal bool ReplaceFakeItems { get; }
        }

        /// <summary>
        /// Mutable progress of one pending batch: the master's provisional room IDs still open to
        /// rollback, whether a publication awaits its echo, and whether local registration is done.
        /// </summary>
        internal sealed class PendingViewBatch
        {
            internal PendingViewBatch(ViewBatch Batch) { this.Batch = Batch; }
            internal ViewBatch Batch { get; }
            internal List<(PhotonView View, int AllocatedId)> ProvisionalViewIds { get; } = new List<(PhotonView View, int AllocatedId)>();
            internal bool PublicationPending { get; set; }
            internal bool LocalRegistrationComplete { get; set; }
        }

        /// <summary>
        /// Snapshot taken by CapturePendingBatchRetirement; Pending is null when no batch was
        /// pending at that index.
        /// </summary>
        internal readonly struct PendingBatchRetirement
        {
            internal PendingBatchRetirement(int Index, PendingViewBatch Pending)
            {
                this.Index = Index;
                this.Pending = Pending;
            }

            internal int Index { get; }
            internal PendingViewBatch Pending { get; }
        }
        /// <summary>
        /// Which diagnostic TryApplyViewBatch appends to a failure message from TryReadViewBatch.
        /// </summary>
        private enum FailureEvidence { None, ViewInventory, GeneratedNetworkContract }
    }
}
