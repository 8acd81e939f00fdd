/*
 * Captures each native spawner authored in a biome template graph and keeps bindings to its
 * authoring component, its translated native component, its spawn points and optional up target,
 * so later calls can prove none of them moved. The expected order is Capture, then ResolveExternal
 * to seal catalog content and weights, then Bind to write that content into the native prop or
 * item spawner. Bind and external manifests throw until content is sealed, and ClearExternal drops
 * it again. Unbind puts a native component back into the empty state that RequireUnbound demands.
 * Validate and both Resolve entry points re-capture the authoring settings and throw if they
 * differ from the captured Selection.
 */
using Peak;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed class NativeSpawnerContract
    {
        private readonly ComponentBinding<JalletixNativeSpawnerAuthoring> Binding;
        private readonly ObjectBinding Native;
        private readonly Component NativeSource;
        /// <summary>
        /// One binding per entry of Selection.Points, in the same order; Resolve compares them
        /// index by index with a fresh capture.
        /// </summary>
        private readonly TransformBinding[] Points;
        /// <summary>
        /// Stays null when the selection has no up target; Resolve then requires the fresh capture
        /// to have none as well.
        /// </summary>
        private readonly TransformBinding UpTowards;
        /// <summary>
        /// Set together by ResolveExternal and cleared by ClearExternal; a null Resolutions means
        /// the content is not sealed, and Bind and external manifests throw.
        /// </summary>
        private NativeSpawnResolution[] Resolutions;
        /// <summary>
        /// One family per selection entry, in the same order: a prop family for props, or a
        /// one-element array holding the item prefab, which Bind reads as Resolved[Index][0].
        /// </summary>
        private GameObject[][] Families;
        private byte[] PoolFingerprint;
        /// <summary>
        /// Sum of the entry weights, used as the exclusive upper bound of the draw in SelectProp.
        /// </summary>
        private int TotalWeight;

        private NativeSpawnerContract(
            AuthoringBindingOwner Owner,
            JalletixNativeSpawnerAuthoring Source,
            JalletixNativeSpawnerSelection Selection)
        {
            this.Owner = Owner;
            this.Selection = Selection;
            Binding = ComponentBinding<JalletixNativeSpawnerAuthoring>.Create(
                Owner.BindingRoot,
                Source);
            NativeSource = JalletixNativeSpawnerShape.Require(Source, Selection);
            Native = ObjectBinding.Create(
                Owner.BindingRoot,
                NativeSource.gameObject);
            // The native component must hold no bound output when captured; Validate runs the same
            // check again.
            RequireUnbound();
            Points = new TransformBinding[Selection.Points.Count];
            for (int Index = 0; Index < Points.Length; Index++)
                Points[Index] = TransformBinding.Create(
                    Owner.BindingRoot,
                    Selection.Points[Index]);
            // Unity's object test, so a destroyed up target counts as absent.
            if (Selection.UpTowards)
                UpTowards = TransformBinding.Create(
                    Owner.BindingRoot,
                    Selection.UpTowards);
        }

        internal AuthoringBindingOwner Owner { get; }
        internal JalletixNativeSpawnerSelection Selection { get; }
        internal bool Generated => Owner.Generated;
        internal JalletixNativeSpawnerAuthoring Source => Binding.Source;

        internal static NativeSpawnerContract[] Capture(
            Transform Template,
            Transform Floor,
            Transform Campfire,
            AuthoringCandidateGraph Graph,
            BiomeId Id)
        {
            List<(AuthoringBindingOwner Owner,
                string Path,
                JalletixNativeSpawnerAuthoring Source)> Owners =
                AuthoringBindingOwner.GraphComponents
                    <JalletixNativeSpawnerAuthoring>(Template, Id, Graph, "native spawner");
            NativeSpawnerContract[] Result =
                new NativeSpawnerContract[Owners.Count];
            for (int Index = 0; Index < Result.Length; Index++)
            {
                (AuthoringBindingOwner Owner,
                    string,
                    JalletixNativeSpawnerAuthoring Source) Item = Owners[Index];
                // Content spawners may only sit on a stable zone, never on a generated candidate.
                if (Item.Owner.Generated && Item.Source is JalletixContentSpawnerAuthoring)
                {
                    throw new ArgumentException(
                        "Content Spawner requires a stable biome zone, not a generated candidate.");
                }
                // A stable spawner must lie under the floor or the campfire; generated owners skip
                // this check.
                if (!Item.Owner.Generated &&
                    !TransformOwnership.Contains(Floor, Item.Source.transform) &&
                    !TransformOwnership.Contains(Campfire, Item.Source.transform))
                {
                    throw new ArgumentException(
                        "Food and Content Spawners must belong to the floor, campfire or a reachable candidate.");
                }
                // Item.Source.Capture() supplies the Selection snapshot that every later Resolve
                // compares against.
                Result[Index] = new NativeSpawnerContract(
                    Item.Owner,
                    Item.Source,
                    Item.Source.Capture());
            }
            return Result;
        }

        internal void ResolveExternal()
        {
            // Builds every result in locals and commits them only after the loop and the pool
            // lookup succeed, so a failing lookup or a weight overflow leaves the fields and the
            // catalog retention untouched.
            NativeSpawnResolution[] Resolution =
                new NativeSpawnResolution[Selection.Entries.Count];
            int Weight = 0;
            GameObject[][] Resolved =
                new GameObject[Resolution.Length][];
            for (int Index = 0; Index < Resolution.Length; Index++)
            {
                // Props selections resolve prop content; every other kind resolves item content.
                Resolution[Index] = NativeSpawnCatalog.ResolveContent(
                    Selection.Entries[Index].Name,
                    Selection.Kind == JalletixNativeSpawnerKind.Props
                        ? JalletixContentKind.Props
                        : JalletixContentKind.Items);
                Resolved[Index] = Selection.Kind == JalletixNativeSpawnerKind.Props
                    ? ((NativePropSpawnResolution)Resolution[Index]).PropFamily()
                    : new[] { ((NativeItemSpawnResolution)Resolution[Index]).Prefab() };
                // Checked addition: weights 3 and 5 give 8, while a sum past int.MaxValue throws
                // OverflowException before anything is committed.
                Weight = checked(
                    Weight + Selection.Entries[Index].Weight);
            }
            // Without a pool the fingerprint is not assigned, and WriteManifest does not ask for
            // it.
            if (Selection.Pool != SpawnPool.None)
                PoolFingerprint = NativeSpawnCatalog.ResolveFoodPool(
                    Selection.Pool);
            Resolutions = Resolution;
            Families = Resolved;
            TotalWeight = Weight;
            // Retained only after the fields are set, so the release in ClearExternal pairs with a
            // completed resolution.
            NativeSpawnCatalog.RetainContent(this);
        }

        internal void ClearExternal()
        {
            // Releases the catalog retention before dropping the sealed fields; Bind and external
            // manifests then throw until ResolveExternal runs again.
            NativeSpawnCatalog.ReleaseContent(this);
            Resolutions = null;
            Families = null;
            PoolFingerprint = null;
            TotalWeight = 0;
        }

        internal void Validate(
            Transform Template,
            AuthoringCandidateGraph Graph,
            BiomeId Id)
        {
            // Checks the owner, the authoring binding and the translated native binding under the
            // owner's binding root, then runs Resolve there to compare settings, points and up
            // target with the captured Selection, and finally requires the native component to
            // still be unbound.
            Owner.Validate(
                Template,
                Graph,
                Source.transform,
                Id,
                "native spawner");
            Binding.Validate(
                Owner.BindingRoot,
                Id,
                "native spawner");
            Native.Validate(
                Owner.BindingRoot,
                Id,
                "translated native spawner");
            Resolve(
                Owner.BindingRoot,
                Id);
            RequireUnbound();
        }

        internal Component ResolveStable(
            Transform Root,
            BiomeId Id)
        {
            // Stable and generated spawners use different entry points; calling the wrong one
            // throws before any binding is resolved.
            if (Generated)
                throw new InvalidOperationException(
                    "Generated native spawners need a candidate instance.");
            return Resolve(Root, Id);
        }

        internal Component ResolveGenerated(
            Transform Root,
            BiomeId Id)
        {
            if (!Generated)
                throw new InvalidOperationException(
                    "Stable native spawners need their biome instance.");
            return Resolve(Root, Id);
        }

        private Component Resolve(Transform Root, BiomeId Id)
        {
            JalletixNativeSpawnerAuthoring Actual = Binding.Resolve(
                Root,
                Id,
                "native spawner");
            // Fresh capture of the live authoring component; any setting that differs from the
            // captured Selection throws.
            JalletixNativeSpawnerSelection Current = Actual.Capture();
            if (!Selection.HasSameSettings(Current))
                throw new InvalidOperationException(
                    "Native spawner settings changed after capture.");
            // Each captured point binding must resolve to the same transform that the fresh
            // capture lists at that index.
            for (int Index = 0; Index < Points.Length; Index++)
                if (Points[Index].ResolveValidated(Root, Id.Value, "food spawn point") !=
                    Current.Points[Index])
                    throw new InvalidOperationException(
                        "Food Spawner point bindings changed.");
            // With no bound up target the fresh capture must have none; otherwise the bound target
            // must resolve to the captured one.
            if (UpTowards == null
                    ? Current.UpTowards != null
                    : UpTowards.ResolveValidated(
                            Root,
                            Id.Value,
                            "food up target") != Current.UpTowards)
                throw new InvalidOperationException(
                    "Food Spawner up target changed.");
            Component Component = JalletixNativeSpawnerShape.Require(
                Actual,
                Current);
            // The component found from the current settings must sit on the same GameObject that
            // was bound at capture.
            if (Component.gameObject != Native.Resolve(
                    Root,
                    Id,
                    "translated native spawner"))
                throw new InvalidOperationException(
                    "Native spawner component binding changed.");
            return Component;
        }

        internal void Bind(Component Native)
        {
            NativeSpawnResolution[] Resolution = Resolutions ??
                throw new InvalidOperationException(
                    "Native spawner content is not sealed.");
            GameObject[][] Resolved = Families;
            // Re-checks each resolution before writing anything: item entries call Prefab() again
            // and prop entries validate the stored family.
            for (int Index = 0; Index < Resolution.Length; Index++)
                if (Resolution[Index] is NativeItemSpawnResolution Item)
                    Item.Prefab();
                else ((NativePropSpawnResolution)Resolution[Index])
                    .ValidateFamily(Resolved[Index]);
            if (Native is JalletixContentPropSpawner PropSpawner)
            {
                // Flattens all families into one array: families of 2 and 3 prefabs give 5 slots,
                // with the second family starting at offset 2.
                int Count = 0;
                foreach (GameObject[] Family in Resolved)
                    Count = checked(
                        Count + Family.Length);
                GameObject[] Props = new GameObject[Count];
                int Offset = 0;
                foreach (GameObject[] Family in Resolved)
                {
                    Family.CopyTo(Props, Offset);
                    Offset += Family.Length;
                }
                PropSpawner.props = Props;
                // The weighted pick reads Families and the entry weights, not the flat props
                // array.
                PropSpawner.SelectPrefab = SelectProp;
                return;
            }
            // Any native component that is not a prop spawner is cast to Spawner; any other type
            // throws InvalidCastException.
            Spawner ItemSpawner = (Spawner)Native;
            // With a food pool the item list is left as it is, which for ground food is the single
            // placeholder entry that RequireUnbound accepts.
            if (Selection.Pool == SpawnPool.None)
            {
                List<SpawnEntry> Entries = new List<SpawnEntry>(
                    Resolved.Length);
                // One entry per selection entry, pairing the item's single prefab with its
                // authored weight.
                for (int Index = 0; Index < Resolved.Length; Index++)
                    Entries.Add(new SpawnEntry
                    {
                        prefab = Resolved[Index][0],
                        weight = Selection.Entries[Index].Weight,
                    });
                ItemSpawner.spawns.items = Entries;
            }
        }

        /// <summary>
        /// Weighted pick: a draw in [0, TotalWeight) is reduced by each weight in turn until it
        /// goes negative. With weights 3 and 5, draws 0 to 2 select the first family and 3 to 7 the
        /// second. A zero weight never makes the draw negative, so its entry is never picked. A
        /// prefab is then chosen uniformly within the chosen family.
        /// </summary>
        private GameObject SelectProp()
        {
            int Draw = UnityEngine.Random.Range(0, TotalWeight);
            for (int Index = 0; Index < Selection.Entries.Count; Index++)
            {
                Draw -= Selection.Entries[Index].Weight;
                if (Draw < 0)
                {
                    GameObject[] Family = Families[Index];
                    return Family[UnityEngine.Random.Range(0, Family.Length)];
                }
            }
            // Reached only when no weight turned the draw negative, for example when every weight
            // is zero.
            throw new InvalidOperationException(
                "Native prop weights have no selected entry.");
        }

        internal void Unbind(Component Native)
        {
            // A null or destroyed component is skipped.
            if (!Native)
                return;
            if (Native is JalletixContentPropSpawner PropSpawner)
            {
                PropSpawner.SelectPrefab = null;
                PropSpawner.props = Array.Empty<GameObject>();
                return;
            }
            Spawner ItemSpawner = (Spawner)Native;
            // Removes any spawn tracker, then resets prefab, mode and item list to the values
            // RequireUnbound expects.
            if (ItemSpawner.TryGetComponent(out SpawnedItemTracker Tracker))
                SpawnTrackerTransaction.RemoveSpawnTracker(Tracker);
            ItemSpawner.spawnedObjectPrefab = null;
            ItemSpawner.spawnMode = Spawner.SpawnMode.ItemList;
            if (ItemSpawner.spawns)
            {
                ItemSpawner.spawns.items.Clear();
                // Pooled ground food keeps one entry with no prefab and weight 1, the only
                // placeholder RequireUnbound allows.
                if (Selection.Kind == JalletixNativeSpawnerKind.GroundFood &&
                    Selection.Pool != SpawnPool.None)
                    ItemSpawner.spawns.items.Add(
                        new SpawnEntry { weight = 1 });
            }
        }

        private void RequireUnbound()
        {
            // Demands the empty state of the native component. For props that means a non-null
            // empty array, no delegate, no current spawns and no children. For items it means
            // ItemList mode and no prefab, plus either an empty list or, for pooled ground food,
            // exactly one entry with no prefab and weight 1.
            Component Current = NativeSource;
            if (Current is JalletixContentPropSpawner PropSpawner)
            {
                if (PropSpawner.props == null ||
                    PropSpawner.props.Length != 0 ||
                    PropSpawner.SelectPrefab != null ||
                    PropSpawner.currentSpawns != 0 ||
                    PropSpawner.transform.childCount != 0)
                    throw new ArgumentException(
                        "Content Spawner retained native output before binding.");
                return;
            }
            Spawner ItemSpawner = (Spawner)Current;
            if (ItemSpawner.spawnMode != Spawner.SpawnMode.ItemList ||
                ItemSpawner.spawnedObjectPrefab ||
                ItemSpawner.spawns.items.Count !=
                    (Selection.Kind == JalletixNativeSpawnerKind.GroundFood &&
                     Selection.Pool != SpawnPool.None
                    ? 1
                    : 0) ||
                (ItemSpawner.spawns.items.Count == 1 &&
                 (ItemSpawner.spawns.items[0].prefab ||
                  ItemSpawner.spawns.items[0].weight != 1)))
                throw new ArgumentException(
                    "Food or Content Spawner retained item bindings before sealing.");
        }

        internal void WriteManifest(BinaryWriter Writer, bool External)
        {
            // Fixed write order; counts and presence flags precede the variable parts so a reader
            // knows how much follows.
            Owner.WriteManifest(Writer);
            Binding.WriteManifest(Writer);
            Native.WriteManifest(Writer);
            Selection.WriteManifest(Writer);
            Writer.Write(Points.Length);
            foreach (TransformBinding Point in Points)
                Point.WriteManifest(Writer);
            Writer.Write(UpTowards != null);
            UpTowards?.WriteManifest(Writer);
            // Only external manifests add the sealed content, which must already exist.
            if (!External)
                return;
            NativeSpawnResolution[] Resolution = Resolutions ??
                throw new InvalidOperationException(
                    "Native spawner content is not sealed.");
            foreach (NativeSpawnResolution Entry in Resolution)
                Entry.WriteFingerprint(Writer);
            if (Selection.Pool != SpawnPool.None)
            {
                byte[] Identity = PoolFingerprint ??
                    throw new InvalidOperationException(
                        "Native food pool is not sealed.");
                // The pool identity is written length-prefixed after the resolution fingerprints.
                Writer.Write(Identity.Length);
                Writer.Write(Identity);
            }
        }
    }
}
