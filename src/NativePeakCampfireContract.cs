/*
 * Locates PEAK's native Gloom campfire and the RespawnChest wrapper beside it, plus the Beach
 * backpack spawner. It checks every component and setting they must have, then keeps the findings
 * in a NativePeakCampfireSource. Capture throws InvalidOperationException at the first mismatch,
 * so a source exists only for a hierarchy that passed every check. The source later finds the
 * matching objects on a clone, either on the clone root itself or at the original sibling index.
 * ValidatePrebuilt runs the same campfire checks on a root whose PhotonViews must still be
 * unassigned.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>The three native components that make a campfire segment simultaneously
    /// a respawn point, Gloom safe zone, and Beach voyage anchor.</summary>
    internal sealed class NativePeakCampfireSource
    {
        private readonly BerryBush[] Marshmallows;
        private readonly RespawnChest Chest;

        /// <summary>
        /// Stores references only; Capture builds it after every check has passed.
        /// </summary>
        internal NativePeakCampfireSource(Transform CampfireRoot, BerryBush[] Marshmallows,
            Transform RespawnRoot, RespawnChest Chest, SingleItemSpawner Backpack, Pose BackpackPose)
        {
            this.CampfireRoot = CampfireRoot;
            this.Marshmallows = Marshmallows;
            this.RespawnRoot = RespawnRoot;
            this.Chest = Chest;
            this.Backpack = Backpack;
            this.BackpackPose = BackpackPose;
        }

        internal Transform CampfireRoot { get; }
        internal Transform RespawnRoot { get; }
        internal SingleItemSpawner Backpack { get; }
        /// <summary>
        /// Computed by NativeSegmentPorts.LocalPose from the Beach Campfire transform and the
        /// backpack spawner transform.
        /// </summary>
        internal Pose BackpackPose { get; }

        /// <summary>
        /// CloneRoot must be the copy of CampfireRoot; the Campfire sits on the root itself, so no
        /// child lookup is needed.
        /// </summary>
        internal global::Campfire ResolveCampfire(Transform CloneRoot)
        {
            return CloneRoot.GetComponent<global::Campfire>() ?? throw new InvalidOperationException("The cloned Peak campfire lost its native Campfire component.");
        }

        /// <summary>
        /// Each captured bush is a direct child of CampfireRoot, so its sibling index picks the
        /// matching child of the copy; this depends on the clone keeping child order, and the
        /// result keeps the player-requirement order.
        /// </summary>
        internal BerryBush[] ResolveMarshmallows(Transform CloneRoot)
        {
            var Clones = new BerryBush[Marshmallows.Length];
            for (int I = 0; I < Clones.Length; I++)
                Clones[I] = CloneRoot.GetChild(Marshmallows[I].transform.GetSiblingIndex())
                        .GetComponent<BerryBush>() ?? throw new InvalidOperationException(
                            "The cloned Peak campfire lost a native player-gated marshmallow spawner.");
            return Clones;
        }

        /// <summary>
        /// CloneRoot must be the copy of RespawnRoot, the chest's direct parent; the chest is taken
        /// at the same sibling index.
        /// </summary>
        internal RespawnChest ResolveChest(Transform CloneRoot)
        {
            return CloneRoot.GetChild(Chest.transform.GetSiblingIndex()).GetComponent<RespawnChest>()
                ?? throw new InvalidOperationException("The cloned Peak statue reward lost its native RespawnChest.");
        }
    }

    /// <summary>
    /// Captures and validates PEAK's exact long-running campfire contract:
    /// respawn beside destination, Gloom safe zone on that same object, and the
    /// Beach's native backpack export.
    /// </summary>
    internal static class NativePeakCampfireContract
    {
        /// <summary>
        /// One marshmallow bush per player requirement from 1 to 4; the root's own view brings the
        /// PhotonView total to 5.
        /// </summary>
        private const int OutputCount = 4;

        internal static NativePeakCampfireSource Capture(NativeOrdinarySegmentSource Gloom,
            NativeOrdinarySegmentSource Beach)
        {
            // The Gloom checks pass RequireUnassignedViews false, so its views must already be
            // registered scene views.
            if (!Gloom.SegmentCampfire)
                throw new InvalidOperationException("PEAK's native Gloom campfire root is unavailable.");
            Transform CampfireRoot = Gloom.SegmentCampfire.transform;
            ValidateCampfire(CampfireRoot, "PEAK's native Gloom campfire root", false,
                out BerryBush[] Marshmallows);
            Transform Parent = CampfireRoot.parent;
            // The reward wrapper must be the very next sibling of the campfire root, under a
            // parent that lies inside the Gloom container.
            int RespawnIndex = CampfireRoot.GetSiblingIndex() + 1;
            if (!Parent || !TransformOwnership.Contains(Gloom.Container, Parent)
                    || RespawnIndex >= Parent.childCount)
                throw new InvalidOperationException("PEAK's native Gloom campfire branch has no reward wrapper.");
            Transform Respawn = Parent.GetChild(RespawnIndex);
            RespawnChest[] Chests = Respawn.GetComponentsInChildren<RespawnChest>(true);
            // The wrapper must be named RespawnChest and hold exactly one chest as its direct
            // child, so RespawnRoot below is the wrapper itself.
            if (!string.Equals(Respawn.name, "RespawnChest", StringComparison.Ordinal)
                    || Chests.Length != 1 || !Chests[0]
                    || Chests[0].transform.parent != Respawn)
                throw new InvalidOperationException(
                    "PEAK's native Gloom campfire branch has an invalid adjacent RespawnChest wrapper.");
            RespawnChest RewardChest = Chests[0];
            Transform RespawnRoot = RewardChest.transform.parent;
            ValidateRespawn(RespawnRoot, RewardChest, "PEAK's native Gloom RespawnChest wrapper");

            if (!Beach.SegmentCampfire)
                throw new InvalidOperationException("PEAK's native Beach campfire root is unavailable.");
            Transform BeachRoot = Beach.SegmentCampfire.transform;
            // The Beach subtree must hold exactly one Campfire component, counting inactive
            // objects.
            global::Campfire[] Campfires = BeachRoot.GetComponentsInChildren<global::Campfire>(true);
            if (Campfires.Length != 1 || !Campfires[0])
                throw new InvalidOperationException("PEAK's native Beach campfire binding is ambiguous.");
            SingleItemSpawner BackpackSpawner = null;
            // A spawner counts when its prefab carries a Backpack; a second match throws rather
            // than picking one.
            foreach (SingleItemSpawner Candidate in BeachRoot.GetComponentsInChildren<SingleItemSpawner>(true))
            {
                if (Candidate.prefab && Candidate.prefab.TryGetComponent<Backpack>(out _))
                {
                    if (BackpackSpawner) throw new InvalidOperationException("PEAK's native Beach backpack spawner is ambiguous.");
                    BackpackSpawner = Candidate;
                }
            }
            if (!BackpackSpawner) throw new InvalidOperationException("PEAK's native Beach backpack spawner is unavailable.");
            // LocalPose receives the Campfire component's own transform, which may be BeachRoot or
            // any object below it.
            return new NativePeakCampfireSource(CampfireRoot, Marshmallows, RespawnRoot, RewardChest,
                BackpackSpawner, NativeSegmentPorts.LocalPose(Campfires[0].transform, BackpackSpawner.transform));
        }

        /// <summary>
        /// Checks a built campfire: its root must be active itself, and every PhotonView must be
        /// unassigned and a batch origin.
        /// </summary>
        internal static void ValidatePrebuilt(Transform Root, string Context)
        {
            if (!Root || !Root.gameObject.activeSelf)
                throw new InvalidOperationException(Context + " must be active.");
            ValidateCampfire(Root, Context, true, out _);
        }

        /// <summary>
        /// All counts search the whole subtree, inactive objects included, so an extra Campfire,
        /// GloomSafeZone, PropSpawner, BerryBush or PhotonView anywhere below the root fails.
        /// </summary>
        private static void ValidateCampfire(Transform Root, string Context, bool RequireUnassignedViews,
            out BerryBush[] Marshmallows)
        {
            global::Campfire[] Campfires = Root.GetComponentsInChildren<global::Campfire>(true);
            Peak.GloomSafeZone[] SafeZones = Root.GetComponentsInChildren<Peak.GloomSafeZone>(true);
            // Both components must sit on the root object itself, so one object is at once the
            // campfire and the Gloom safe zone.
            if (Campfires.Length != 1 || !Campfires[0] || !Campfires[0].enabled
                    || !NativeFixtures.SameObject(Campfires[0].transform, Root)
                    || SafeZones.Length != 1 || !SafeZones[0] || !SafeZones[0].enabled
                    || !NativeFixtures.SameObject(SafeZones[0].transform, Root))
                throw new InvalidOperationException(Context + " must own one direct enabled Campfire and GloomSafeZone.");
            if (Root.GetComponentsInChildren<PropSpawner>(true).Length != 0)
                throw new InvalidOperationException(Context + " must not contain a PropSpawner.");
            Photon.Pun.PhotonView[] RootViews = Root.GetComponents<Photon.Pun.PhotonView>();
            Marshmallows = OrderedMarshmallows(Root, Context);
            // Exactly five views: one on the root and one on each of the four bushes, which leaves
            // none for any other object.
            if (RootViews.Length != 1 || !ValidView(RootViews[0], RequireUnassignedViews)
                    || Root.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length != OutputCount + 1)
                throw new InvalidOperationException(
                    string.Format("{0} must own {1} enabled PhotonViews: one on the root and one per marshmallow output.", Context, OutputCount + 1));
            foreach (BerryBush Marshmallow in Marshmallows)
                if (!NativeGloomOutput(Root, Marshmallow, RequireUnassignedViews))
                    throw new InvalidOperationException(
                        string.Format("{0} must own exactly {1} direct operational one-item Campfire-marshmallow outputs.", Context, OutputCount));
        }

        private static BerryBush[] OrderedMarshmallows(Transform Root, string Context)
        {
            BerryBush[] Raw = Root.GetComponentsInChildren<BerryBush>(true);
            if (Raw.Length != OutputCount)
                throw new InvalidOperationException(
                    string.Format("{0} must own exactly {1} direct operational one-item Campfire-marshmallow outputs.", Context, OutputCount));
            var Ordered = new BerryBush[OutputCount];
            foreach (BerryBush Marshmallow in Raw)
            {
                // Slot is the requirement minus one: requirements 2, 1, 4, 3 fill slots 1, 0, 3,
                // 2, while a requirement of 0 or 5, or a repeated one, throws.
                int Index = Marshmallow.playersInRoomRequirement - 1;
                if (Index < 0 || Index >= Ordered.Length || Ordered[Index])
                    throw new InvalidOperationException(
                        string.Format("{0} must own Campfire-marshmallow player requirements 1 through {1} exactly once.", Context, OutputCount));
                Ordered[Index] = Marshmallow;
            }
            return Ordered;
        }

        private static void ValidateRespawn(Transform Root, RespawnChest Chest, string Context)
        {
            Photon.Pun.PhotonView[] RootViews = Root.GetComponents<Photon.Pun.PhotonView>();
            Photon.Pun.PhotonView[] ChestViews = Chest.GetComponents<Photon.Pun.PhotonView>();
            // The wrapper and the chest each carry one scene PhotonView, and nothing else below
            // them holds one. The chest must use pool 1 << 17 in random, normal-point mode with
            // chance 1 and must not spawn on start. It has no player or ascent requirement, runs
            // on all run types, centres items, and keeps its skeleton inside the wrapper.
            if (!Root.gameObject.activeSelf || !Chest.enabled || !Chest.gameObject.activeSelf
                    || RootViews.Length != 1 || !ValidView(RootViews[0], false)
                    || ChestViews.Length != 1 || !ValidView(ChestViews[0], false)
                    || Root.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length != 2
                    || (int)Chest.spawnPool != 1 << 17 || Chest.spawnMode != Spawner.SpawnMode.Random
                    || Chest.spawnPointMode != Spawner.SpawnPointMode.Normal
                    || !Chest.baseSpawnChance.Equals(1f) || Chest.spawnOnStart
                    || Chest.playersInRoomRequirement != 0 || Chest.belowAscentRequirement != -1
                    || Chest.normalRunsOnly || !Chest.centerItemsVisually || !Chest.skeleton
                    || !TransformOwnership.Contains(Root, Chest.skeleton.transform))
                throw new InvalidOperationException(Context + " does not match PEAK's normal RespawnChest contract.");
        }

        private static bool NativeGloomOutput(Transform Root, BerryBush Marshmallow, bool RequireUnassignedView)
        {
            // A valid bush is an enabled, direct child of the root and alone on its object. It
            // spawns from pool 1 << 25 on start, with chance 1 and possibleBerries exactly (1, 1),
            // at a single spot that is its own transform. It has no ascent limit, runs on all run
            // types, and carries one PhotonView.
            if (Marshmallow && Marshmallow.enabled && NativeFixtures.SameObject(Marshmallow.transform.parent, Root)
                    && Marshmallow.GetComponents<BerryBush>().Length == 1
                    && (int)Marshmallow.spawnPool == 1 << 25 && Marshmallow.spawnMode == Spawner.SpawnMode.Random
                    && Marshmallow.spawnOnStart && Marshmallow.spawnPointMode == Spawner.SpawnPointMode.Normal
                    && Marshmallow.baseSpawnChance.Equals(1f)
                    && Marshmallow.possibleBerries.Equals(Vector2.one)
                    && Marshmallow.belowAscentRequirement == -1 && !Marshmallow.normalRunsOnly
                    && Marshmallow.spawnSpots is { Count: 1 }
                    && NativeFixtures.SameObject(Marshmallow.spawnSpots[0], Marshmallow.transform)
                    && TransformOwnership.DiscoverableWhenActivated(Root, Marshmallow.transform)
                    && Marshmallow.GetComponents<Photon.Pun.PhotonView>() is { Length: 1 } Views)
                return ValidView(Views[0], RequireUnassignedView);
            return false;
        }

        private static bool ValidView(Photon.Pun.PhotonView View, bool RequireUnassigned)
        {
            // Captured native objects need a positive scene view id and no instantiation id;
            // prebuilt ones need ViewID 0 and must count as batch origins for PhotonCloneIdentity.
            return View && View.enabled && (RequireUnassigned
                ? View.ViewID == 0 && PhotonCloneIdentity.IsBatchOrigin(View)
                : View.sceneViewId > 0 && View.InstantiationId == 0);
        }
    }
}
