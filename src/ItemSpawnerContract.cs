/*
 * Turns item-spawner authoring components found in a biome template and its candidate graph into
 * sealed contracts, then later checks and re-resolves those spawners against runtime copies.
 * CreateAll collects, orders and overlap-checks the authoring components and builds one contract
 * per component. Each contract snapshots the authored scalars and binds every relevant object
 * relative to its owner's binding root. The resolve and Validate paths all funnel through
 * ValidateCore, which compares the live objects to that snapshot. WriteManifest serialises the
 * snapshot in a fixed field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Holds one authored item spawner's frozen settings and bindings. Failures during construction
    /// surface as ArgumentException, while failures in later checks or resolution surface as
    /// InvalidOperationException.
    /// </summary>
    internal sealed class ItemSpawnerContract
    {
        private readonly AuthoringBindingOwner Owner;
        private readonly ComponentBinding<JalletixItemSpawnerAuthoring> Component;
        private readonly ComponentBinding<Spawner> SpawnerBinding;
        private readonly ComponentBinding<Peak.SpawnedItemTracker> TrackerBinding;
        private readonly ObjectBinding RootBinding;
        private readonly TransformBinding[] SpawnPoints;
        /// <summary>
        /// Item reference checked against the authoring's Item field. At runtime it yields the
        /// prefab that ResolveCore places in the result.
        /// </summary>
        private readonly ItemContract Item;
        /// <summary>
        /// The snapshot fields below are compared by ValidateCore and ValidSpawner against both the
        /// authoring component and the translated Spawner, so any later edit to either one is
        /// rejected.
        /// </summary>
        private readonly float Chance;
        private readonly int Players;
        private readonly int BelowAscent;
        private readonly bool Kinematic;
        private readonly bool Center;
        /// <summary>
        /// Sort key for stable spawners: the relative component path under the binding root.
        /// Generated spawners build their key in TryResolveGenerated instead.
        /// </summary>
        private readonly string OrderKey;

        private ItemSpawnerContract(AuthoringBindingOwner Owner, ResolvedItemSpawner Authored, BiomeId Id)
        {
            this.Owner = Owner;
            this.OrderKey = Authored.OrderKey;
            this.Chance = Authored.Authoring.Chance;
            this.Players = Authored.Authoring.PlayersInRoomRequirement;
            this.BelowAscent = Authored.Authoring.BelowAscentRequirement;
            this.Kinematic = Authored.Authoring.IsKinematic;
            this.Center = Authored.Authoring.CenterItemsVisually;
            // The array is sized here but filled only after ValidateCore. That is fine because
            // authoring-time validation reads spawn points from the authoring list, not from these
            // bindings.
            this.SpawnPoints = new TransformBinding[Authored.Authoring.SpawnPoints.Count];
            // Item and the scalar fields must be assigned before ValidateCore, because it compares
            // the authoring against them.
            this.Item = ItemContract.Create(Authored.Item, Id, OwnerName);
            // Runtime is false here, so shape and ownership failures surface as ArgumentException
            // naming the template.
            ValidateCore(Authored, Owner.BindingRoot, Id, false);
            // Bindings are created only after validation has passed, so a rejected spawner never
            // records any bindings.
            Component = ComponentBinding<JalletixItemSpawnerAuthoring>.Create(Owner.BindingRoot, Authored.Authoring);
            SpawnerBinding = ComponentBinding<Spawner>.Create(Owner.BindingRoot, Authored.Spawner);
            TrackerBinding = ComponentBinding<Peak.SpawnedItemTracker>.Create(Owner.BindingRoot, Authored.Tracker);
            RootBinding = ObjectBinding.Create(Owner.BindingRoot, Authored.Root);
            for (int i = 0; i < this.SpawnPoints.Length; i++)
                this.SpawnPoints[i] = TransformBinding.Create(Owner.BindingRoot, Authored.Authoring.SpawnPoints[i]);
        }

        /// <summary>
        /// Reports whether the owner sits in a generated candidate rather than in the stable
        /// template.
        /// </summary>
        internal bool Generated { get { return Owner.Generated; } }

        /// <summary>
        /// Scans the template first and then each graph object in Graph.Ordered. It sorts by
        /// candidate index and then by ordinal path, so the result order does not depend on
        /// traversal order. It throws if two spawners from the same source root nest inside one
        /// another.
        /// </summary>
        internal static ItemSpawnerContract[] CreateAll(Transform Template, Transform Floor, Transform Campfire, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            List<(AuthoringBindingOwner, string, JalletixItemSpawnerAuthoring)> Values = new List<(AuthoringBindingOwner, string, JalletixItemSpawnerAuthoring)>();
            Collect(Template.gameObject);
            foreach (GameObject Graph_Item in Graph.Ordered)
                Collect(Graph_Item);
            // Ordinal comparison keeps ties culture-independent. For example, candidate index 2
            // always sorts before 5, and within one index "A/B" sorts before "a".
            Values.Sort((Left, Right) => { int Order = Left.Item1.CandidateIndex.CompareTo(Right.Item1.CandidateIndex); return Order == 0 ? StringComparer.Ordinal.Compare(Left.Item2, Right.Item2) : Order; });
            // Pairwise check, quadratic in the spawner count. Spawners from different source roots
            // are never compared.
            for (int First = 0; First < Values.Count; First++)
                for (int Second = First + 1; Second < Values.Count; Second++)
                    if (ReferenceEquals(Values[First].Item1.SourceRoot, Values[Second].Item1.SourceRoot) && (TransformOwnership.Contains(Values[First].Item3.transform, Values[Second].Item3.transform) || TransformOwnership.Contains(Values[Second].Item3.transform, Values[First].Item3.transform)))
                        throw new ArgumentException(string.Format("Biome '{0}' item-spawner roots overlap.", Id), "template");
            // Contracts are built in sorted order, so Result[i] corresponds to Values[i].
            ItemSpawnerContract[] Result = new ItemSpawnerContract[Values.Count];
            for (int Index = 0; Index < Result.Length; Index++)
                Result[Index] = Create(Floor, Campfire, Id, Values[Index]);
            return Result;

            // GetComponentsInChildren also returns spawners from nested graph objects. Such a
            // spawner is recorded only when the root being scanned is its owner's source root, so
            // each spawner is collected once.
            void Collect(GameObject GraphRoot)
            {
                foreach (JalletixItemSpawnerAuthoring Spawner in GraphRoot.GetComponentsInChildren<JalletixItemSpawnerAuthoring>(true))
                {
                    if (!Spawner) throw new ArgumentException(string.Format("Biome '{0}' contains a destroyed item-spawner component.", Id), "template");
                    AuthoringBindingOwner SpawnerOwner = AuthoringBindingOwner.Create(Template, Graph, Spawner.transform, Id, "item spawner");
                    if (ReferenceEquals(SpawnerOwner.SourceRoot, GraphRoot))
                        Values.Add((SpawnerOwner, DeterministicObjectIdentity.RelativeComponentPath<JalletixItemSpawnerAuthoring>(Spawner, SpawnerOwner.BindingRoot, 0), Spawner));
                }
            }
        }

        /// <summary>
        /// Forwards to the item contract. OwnerName labels any error with this spawner's order key.
        /// </summary>
        internal void ResolveExternal(ItemDatabaseCatalog Catalog, BiomeId Id) { this.Item.ResolveDatabase(Catalog, Id, OwnerName); }
        internal void ClearExternal() { this.Item.ClearExternal(); }

        /// <summary>
        /// Only stable, non-generated spawners are accepted, and their sealed OrderKey is reused
        /// unchanged.
        /// </summary>
        internal ResolvedItemSpawner ResolveStable(Transform RuntimeRoot, BiomeId Id)
        {
            if (Generated) throw new InvalidOperationException(string.Format("Biome '{0}' cannot resolve a generated item spawner as stable authoring.", Id));
            return ResolveCore(RuntimeRoot, null, Id, OrderKey);
        }

        /// <summary>
        /// Returns false without throwing when the component binding does not match the source.
        /// Resolved is then left at its default value.
        /// </summary>
        internal bool TryResolveGenerated(JalletixItemSpawnerAuthoring Source, BiomeId Id, out ResolvedItemSpawner Resolved)
        {
            Resolved = default;
            if (!Component.TryMatchGenerated(Owner, Source, Id, "generated item spawner", out Transform RuntimeRoot)) return false;
            // The order key is the candidate index zero-padded to eight digits, followed by the
            // force-authoring key. For example, index 3 becomes "00000003/" plus that key, so the
            // key sorts numerically by candidate first.
            Resolved = ResolveCore(RuntimeRoot, Source, Id, Owner.CandidateIndex.ToString("D8", System.Globalization.CultureInfo.InvariantCulture) + "/" + FinalForceAuthoringContract.Key(RuntimeRoot, Source));
            return true;
        }

        /// <summary>
        /// Re-checks a sealed contract against its original sources: owner placement, every
        /// binding, feature ownership, the full shape check in runtime mode, and finally the item
        /// source.
        /// </summary>
        internal void Validate(Transform Template, Transform Floor, Transform Campfire, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            Owner.Validate(Template, Graph, Component.Source.transform, Id, "item spawner");
            Transform Root = Owner.BindingRoot;
            Component.Validate(Root, Id, "item-spawner authoring");
            SpawnerBinding.Validate(Root, Id, "translated item Spawner");
            TrackerBinding.Validate(Root, Id, "translated SpawnedItemTracker");
            RootBinding.Validate(Root, Id, "item-spawner root");
            // The same ownership rule as at creation, now reported as InvalidOperationException
            // because the contract already exists.
            if (!ValidFeatureOwner(Component.Source, Owner, Floor, Campfire)) throw new InvalidOperationException(string.Format("Biome '{0}' changed an item-spawner owner before sealing.", Id));
            // Builds a result from the bound sources with the sealed OrderKey. Runtime is true, so
            // spawn points are resolved through their bindings.
            ValidateCore(new ResolvedItemSpawner(Component.Source, RootBinding.Source, SpawnerBinding.Source, TrackerBinding.Source, Item.Source, OrderKey), Root, Id, true);
            Item.ValidateSource(Id, OwnerName);
        }

        /// <summary>
        /// Writes fields in a fixed order: owner, bindings, order key, scalars, spawn-point count
        /// and points, then the item. Any reader must consume them in exactly this sequence.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Owner.WriteManifest(Writer);
            Component.WriteManifest(Writer);
            RootBinding.WriteManifest(Writer);
            SpawnerBinding.WriteManifest(Writer);
            TrackerBinding.WriteManifest(Writer);
            Writer.Write(OrderKey);
            // Chance goes through ManifestEncoding, whose CanEncode is required by ValidateCore,
            // while the integer and bool fields are written directly.
            ManifestEncoding.WriteScalar(Writer, Chance); Writer.Write(Players); Writer.Write(BelowAscent); Writer.Write(Kinematic); Writer.Write(Center);
            // The count precedes the points so the list length can be recovered.
            Writer.Write(SpawnPoints.Length);
            foreach (TransformBinding Point in SpawnPoints) Point.WriteManifest(Writer);
            Item.WriteManifest(Writer);
        }

        /// <summary>
        /// Rejects any spawner outside its allowed owner area before construction. The Spawner and
        /// tracker are found by searching the authoring's children, including inactive ones.
        /// </summary>
        private static ItemSpawnerContract Create(Transform Floor, Transform Campfire, BiomeId Id, (AuthoringBindingOwner Owner, string OrderKey, JalletixItemSpawnerAuthoring Spawner) Entry)
        {
            JalletixItemSpawnerAuthoring Value = Entry.Spawner;
            if (!ValidFeatureOwner(Value, Entry.Owner, Floor, Campfire)) throw new ArgumentException(string.Format("Biome '{0}' item spawner '{1}' has an invalid authoring root.", Id, Value.name), "template");
            return new ItemSpawnerContract(Entry.Owner, new ResolvedItemSpawner(Value, Value.Root, Value.GetComponentInChildren<Spawner>(true), Value.GetComponentInChildren<Peak.SpawnedItemTracker>(true), Value.Item, Entry.OrderKey), Id);
        }

        /// <summary>
        /// Expected is null for stable resolution. For generated resolution it must be the very
        /// component that matched.
        /// </summary>
        private ResolvedItemSpawner ResolveCore(Transform BindingRoot, JalletixItemSpawnerAuthoring Expected, BiomeId Id, string RuntimeOrderKey)
        {
            JalletixItemSpawnerAuthoring Source = Component.Resolve(BindingRoot, Id, "item-spawner authoring");
            if (!ReferenceEquals(Expected, null) && !ReferenceEquals(Source, Expected)) throw new InvalidOperationException(string.Format("Biome '{0}' generated item-spawner binding changed.", Id));
            ResolvedItemSpawner Result = new ResolvedItemSpawner(Source, RootBinding.Resolve(BindingRoot, Id, "item-spawner root"), SpawnerBinding.Resolve(BindingRoot, Id, "translated item Spawner"), TrackerBinding.Resolve(BindingRoot, Id, "translated SpawnedItemTracker"), Item.Source, RuntimeOrderKey);
            // Validation runs against Item.Source, which is the value ValidateCore compares with
            // the authoring's Item field.
            ValidateCore(Result, BindingRoot, Id, true);
            // The returned copy swaps in the runtime item prefab. The struct is otherwise
            // identical to the validated one.
            return new ResolvedItemSpawner(Result.Authoring, Result.Root, Result.Spawner, Result.Tracker, Item.ResolveRuntime(Id, OwnerName), Result.OrderKey);
        }

        /// <summary>
        /// Runs three groups of checks: the authoring root and value ranges, the translated native
        /// component shape, and equality with the sealed snapshot. Each failure is reported as an
        /// argument error at authoring time or an invalid-operation error at runtime.
        /// </summary>
        private void ValidateCore(ResolvedItemSpawner Resolved, Transform BindingRoot, BiomeId Id, bool Runtime)
        {
            JalletixItemSpawnerAuthoring Value = Resolved.Authoring;
            if (!Value) throw Failure(Id, Runtime, "was destroyed");
            // Allowed ranges: Chance from 0 to 1 inclusive and encodable, PlayersInRoomRequirement
            // at least 0, and BelowAscentRequirement at least -1. The authoring must be enabled,
            // appear once on its object, and be its own Root. No prop spawner may lie on the path
            // from the binding root.
            if (!Value.enabled || Value.GetComponents<JalletixItemSpawnerAuthoring>().Length != 1 || !Resolved.Root || Value.Root != Value.gameObject || Value.Root != Resolved.Root || TransformOwnership.HasPropSpawnerInPath(BindingRoot, Value.transform) || !ValidRoleSeparation(Value, BindingRoot) || Value.Chance < 0 || Value.Chance > 1 || !ManifestEncoding.CanEncode(Value.Chance) || Value.PlayersInRoomRequirement < 0 || Value.BelowAscentRequirement < -1) throw Runtime ? Failure(Id, Runtime, "changed its sealed fields or translated native shape") : new ArgumentException(string.Format("Biome '{0}' item spawner '{1}' has an invalid authoring root.", Id, Value.name), "template");
            Spawner[] Spawners = Value.GetComponentsInChildren<Spawner>(true);
            Peak.SpawnedItemTracker[] Trackers = Value.GetComponentsInChildren<Peak.SpawnedItemTracker>(true);
            ISpawner[] ISpawners = Value.GetComponentsInChildren<ISpawner>(true);
            Photon.Pun.PhotonView[] Views = Value.GetComponentsInChildren<Photon.Pun.PhotonView>(true);
            // Exactly one Spawner, one tracker and one ISpawner may exist under the authoring, all
            // on Root, and no PhotonView may be present anywhere beneath it.
            if (!Resolved.Spawner || !Resolved.Tracker || Spawners.Length != 1 || Spawners[0] != Resolved.Spawner || Trackers.Length != 1 || Trackers[0] != Resolved.Tracker || Resolved.Spawner.gameObject != Resolved.Root || Resolved.Tracker.gameObject != Resolved.Root || ISpawners.Length != 1 || ISpawners[0] != Resolved.Spawner || Views.Length != 0) throw Runtime ? Failure(Id, Runtime, "changed its sealed fields or translated native shape") : new ArgumentException(string.Format("Biome '{0}' item spawner '{1}' has an invalid translated native shape.", Id, Value.name), "template");
            // The Spawner's own fields must also match the snapshot; see ValidSpawner.
            if (Value.Item != Item.Source || !Value.Chance.Equals(Chance) || Value.PlayersInRoomRequirement != Players || Value.BelowAscentRequirement != BelowAscent || Value.IsKinematic != Kinematic || Value.CenterItemsVisually != Center || Value.SpawnPoints.Count != SpawnPoints.Length || !ValidSpawner(Resolved.Spawner, Id, Runtime)) throw Failure(Id, Runtime, "changed its sealed fields or translated native shape");
            // Used to reject duplicates. Two list entries pointing at the same transform fail on
            // the second Add.
            HashSet<Transform> Points = new HashSet<Transform>();
            for (int Index = 0; Index < SpawnPoints.Length; Index++)
            {
                // At authoring time the expected point is the authoring's own entry. At runtime it
                // comes from the sealed binding, which catches points that were swapped or moved.
                Transform Expected = Runtime ? SpawnPoints[Index].ResolveValidated(BindingRoot, Id.Value, "item-spawner spawn point") : Value.SpawnPoints[Index];
                // Order matters: with points A,B and spawnSpots B,A, index 0 fails. Each point
                // must also lie under the authoring transform.
                if (!Expected || !Points.Add(Expected) || !TransformOwnership.Contains(Value.transform, Expected) || Value.SpawnPoints[Index] != Expected || Resolved.Spawner.spawnSpots[Index] != Expected) throw Runtime ? Failure(Id, Runtime, "changed its sealed spawn-point order") : new ArgumentException(string.Format("Biome '{0}' item spawner '{1}' has a missing, duplicate, or unowned spawn point.", Id, Value.name), "template");
            }
        }

        /// <summary>
        /// Checks that the Spawner is in the single configuration this contract supports and that
        /// its values mirror the snapshot.
        /// </summary>
        private bool ValidSpawner(Spawner Value, BiomeId Id, bool Runtime)
        {
            // Outside runtime the spawnedObjectPrefab must be empty. At runtime it may be empty or
            // equal to the resolved item. Pools, spawns and weighted spots must be empty, and
            // spawnSpots must be non-empty with one entry per sealed point.
            return Value.enabled && Value.spawnMode == default(Spawner.SpawnMode) && Value.spawnPointMode == default(Spawner.SpawnPointMode) && (!Value.spawnedObjectPrefab || Runtime && Value.spawnedObjectPrefab == Item.ResolveRuntime(Id, OwnerName)) && !Value.spawns && Value.spawnPool == default(SpawnPool) && Value.spawnSpots != null && Value.spawnSpots.Count > 0 && Value.spawnSpots.Count == SpawnPoints.Length && Value.weightedSpawnSpots != null && Value.weightedSpawnSpots.Count == 0 && !Value.spawnUpTowardsTarget && !Value.spawnTransformIsSpawnerTransform && !Value.spawnAwayFromUpTarget && Value.centerItemsVisually == Center && Value.spawnOnStart && Value.isKinematic == Kinematic && Value.baseSpawnChance.Equals(Chance) && Value.playersInRoomRequirement == Players && Value.belowAscentRequirement == BelowAscent && !Value.normalRunsOnly && !Value.canRepeatSpawns && Value.heightBasedSpawnPools != null && Value.heightBasedSpawnPools.Count == 0 && !Value.fallbackSpawn;
        }

        /// <summary>
        /// A generated spawner must lie within its binding root. A template spawner must lie under
        /// Floor or Campfire and may not be either transform itself.
        /// </summary>
        private static bool ValidFeatureOwner(JalletixItemSpawnerAuthoring Source, AuthoringBindingOwner Owner, Transform Floor, Transform Campfire)
        {
            return Owner.Generated
                ? TransformOwnership.Contains(Owner.BindingRoot, Source.transform)
                : Source.transform != Floor && Source.transform != Campfire && (TransformOwnership.Contains(Floor, Source.transform) || TransformOwnership.Contains(Campfire, Source.transform));
        }

        /// <summary>
        /// Rejects the spawner if its Root overlaps any other feature under the binding root. That
        /// includes other item spawners, luggage, statues, campfires, effects, visuals, sound,
        /// stingers, resolver and generation markers, segment ports, segment fog and progress
        /// points, and biome anchors.
        /// </summary>
        private static bool ValidRoleSeparation(JalletixItemSpawnerAuthoring Source, Transform BindingRoot)
        {
            Transform Root = Source.Root ? Source.Root.transform : null;
            // A spawner without a Root fails outright.
            if (!Root) return false;
            // Destroyed or rootless other spawners are skipped. The spawner itself is excluded by
            // reference.
            foreach (JalletixItemSpawnerAuthoring Other in BindingRoot.GetComponentsInChildren<JalletixItemSpawnerAuthoring>(true)) if (Other && Other != Source && Other.Root && TransformOwnership.Overlaps(Root, Other.Root.transform)) return false;
            foreach (JalletixLuggageAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixLuggageAuthoring>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            foreach (JalletixStatueAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixStatueAuthoring>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            foreach (JalletixCampfireAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixCampfireAuthoring>(true)) if (Value && Value.Root && TransformOwnership.Overlaps(Root, Value.Root.transform)) return false;
            foreach (JalletixEffectAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixEffectAuthoring>(true)) if (Value && Value.Root && TransformOwnership.Overlaps(Root, Value.Root.transform)) return false;
            foreach (JalletixEffectZoneAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixEffectZoneAuthoring>(true)) if (Value && Value.Root && TransformOwnership.Overlaps(Root, Value.Root.transform)) return false;
            foreach (JalletixVisualAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixVisualAuthoring>(true)) if (Value && Value.Root && TransformOwnership.Overlaps(Root, Value.Root.transform)) return false;
            foreach (JalletixSoundEmitterAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixSoundEmitterAuthoring>(true)) if (Value && Value.Root && TransformOwnership.Overlaps(Root, Value.Root.transform)) return false;
            foreach (JalletixBiomeStingerAuthoring Value in BindingRoot.GetComponentsInChildren<JalletixBiomeStingerAuthoring>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            foreach (JALLETIXNativeResolver Value in BindingRoot.GetComponentsInChildren<JALLETIXNativeResolver>(true)) if (Value && Value.Root && TransformOwnership.Overlaps(Root, Value.Root.transform)) return false;
            foreach (JALLETIXForceSpawner Value in BindingRoot.GetComponentsInChildren<JALLETIXForceSpawner>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            foreach (JALLETIXFinalGeneration Value in BindingRoot.GetComponentsInChildren<JALLETIXFinalGeneration>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            foreach (JALLETIXNoPropSpawn Value in BindingRoot.GetComponentsInChildren<JALLETIXNoPropSpawn>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            foreach (SegmentPort Value in BindingRoot.GetComponentsInChildren<SegmentPort>(true)) if (Value && TransformOwnership.Overlaps(Root, Value.transform)) return false;
            // Fog and progress objects are read from the binding root only, not from its children.
            CustomSegmentRuntime CustomSegment = BindingRoot.GetComponent<CustomSegmentRuntime>();
            if (CustomSegment && (TransformOwnership.Overlaps(Root, CustomSegment.FogOrigin.transform) || TransformOwnership.Overlaps(Root, CustomSegment.FogCutout.transform) || TransformOwnership.Overlaps(Root, CustomSegment.ProgressPoint.transform))) return false;
            // With no anchors component the check passes. Optional statue and formation roots are
            // tested only when present, while the other anchors are always tested.
            JalletixBiomePrefabAnchors Anchors = BindingRoot.GetComponent<JalletixBiomePrefabAnchors>();
            return !Anchors || (!Anchors.StatueRoot || !TransformOwnership.Overlaps(Root, Anchors.StatueRoot.transform)) && !TransformOwnership.Overlaps(Root, Anchors.StartAnchor) && (!Anchors.PlayerFormationRoot || !TransformOwnership.Overlaps(Root, Anchors.PlayerFormationRoot.transform)) && !TransformOwnership.Overlaps(Root, Anchors.PlaneAnchor) && !TransformOwnership.Overlaps(Root, Anchors.FogBeginAnchor) && !TransformOwnership.Overlaps(Root, Anchors.FogCutoffAnchor);
        }

        /// <summary>
        /// Embeds the order key in every error message so failures name the specific spawner.
        /// </summary>
        private string OwnerName { get { return "item spawner '" + OrderKey + "'"; } }
        /// <summary>
        /// The runtime flag selects the exception type: InvalidOperationException at runtime,
        /// otherwise ArgumentException with parameter name "source".
        /// </summary>
        private Exception Failure(BiomeId Id, bool Runtime, string Reason) { return Runtime ? (Exception)new InvalidOperationException(string.Format("Biome '{0}' {1} {2}.", Id, OwnerName, Reason)) : new ArgumentException(string.Format("Biome '{0}' {1} {2}.", Id, OwnerName, Reason), "source"); }
    }

    /// <summary>
    /// Read-only bundle of one spawner's authoring, root, native components, item and order key,
    /// passed between the contract's resolve and validate steps.
    /// </summary>
    internal readonly struct ResolvedItemSpawner
    {
        internal ResolvedItemSpawner(JalletixItemSpawnerAuthoring Authoring, GameObject Root, Spawner Spawner, Peak.SpawnedItemTracker Tracker, GameObject Item, string OrderKey)
        { this.Authoring = Authoring; this.Root = Root; this.Spawner = Spawner; this.Tracker = Tracker; this.Item = Item; this.OrderKey = OrderKey; }
        internal JalletixItemSpawnerAuthoring Authoring { get; }
        internal GameObject Root { get; }
        internal Spawner Spawner { get; }
        internal Peak.SpawnedItemTracker Tracker { get; }
        internal GameObject Item { get; }
        internal string OrderKey { get; }
        /// <summary>
        /// Prepends a prefix to the order key and keeps every other member, for example "g/" plus
        /// "00000003/x" gives "g/00000003/x".
        /// </summary>
        internal ResolvedItemSpawner WithOrderPrefix(string Prefix) { return new ResolvedItemSpawner(Authoring, Root, Spawner, Tracker, Item, Prefix + OrderKey); }
    }
}
