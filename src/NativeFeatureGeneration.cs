/*
 * Runs a PropGrouper's level-generation pass over a declared set of feature roots and keeps
 * account of everything that pass creates. Run takes a GenerationOperation and waits until no
 * other generation holds the static activeLease. It then installs a GenerationLease, opens
 * spawner, RPC and tower scopes, applies any seeded variation configuration, and drives
 * PropGrouper.RunAll, waiting across frames for its task. While the lease is active, Harmony
 * patches route instantiation, destruction, step discovery, ClearAll and spline-mesh creation
 * through this class, so each new object is recorded by the owning NativeOutputInventory and
 * counted against an optional GeneratedGeometryBudget. A rewrite of RunAll's async state machines
 * swaps the generation's own Random stream in on every resumption and out on every suspension, and
 * the per-grouper ownership outlives the run so a later Clear undoes exactly what it made.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Splines;
using Object = UnityEngine.Object;
using Math = System.Math;
using Random = UnityEngine.Random;
using Component = UnityEngine.Component;
using Photon.Pun;
using Peak.LevelGeneration;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library
{
    /// <summary>
    /// Static entry point and shared registries. The static fields near the end (activeLease,
    /// ActiveClone, RawSplines, RawRivers, RawMeshes, OwnedFeatures) are read by the Harmony
    /// patches below, so at most one generation is active at a time.
    /// </summary>
    internal static class NativeFeatureGeneration
    {
        /// <summary>
        /// An immutable, duplicate-free list of live root transforms. Ownership checks and
        /// deterministic paths resolve a transform against it through DeepestRoot, and the index of
        /// a root in it is the rank used in those paths.
        /// </summary>
        internal sealed class FeatureRoots : global::System.Collections.Generic.IReadOnlyList<global::UnityEngine.Transform>
        {
            /// <summary>
            /// A private copy of the roots, so later changes to the caller's list cannot add,
            /// remove or reorder roots after validation.
            /// </summary>
            private readonly global::UnityEngine.Transform[] Values;

            /// <summary>
            /// Shared empty instance. DeepestRoot over it returns null for every candidate, so
            /// nothing is owned.
            /// </summary>
            internal static FeatureRoots Empty { get; } =
                new FeatureRoots(global::System.Array.Empty<global::UnityEngine.Transform>());

            /// <summary>
            /// Rejects a null list, any missing or destroyed transform, and any transform listed
            /// twice. A failure throws before the instance exists, so a half-built root set never
            /// escapes.
            /// </summary>
            internal FeatureRoots(
                global::System.Collections.Generic.IReadOnlyList<global::UnityEngine.Transform> Roots)
            {
                if (Roots == null)
                {
                    throw new global::System.ArgumentNullException(nameof(Roots));
                }

                Values = new global::UnityEngine.Transform[Roots.Count];
                var Seen = new global::System.Collections.Generic.HashSet<int>();
                for (var Index = 0; Index < Roots.Count; Index++)
                {
                    var Root = Roots[Index];
                    // Uses Unity's overloaded boolean test, so a destroyed Transform is rejected
                    // as well as a null reference.
                    if (!Root)
                    {
                        throw new global::System.InvalidOperationException(
                            "A native feature root is missing.");
                    }

                    // Duplicates are detected by instance ID. For example, [A, B, A] fails on the
                    // third entry because A's ID is already in Seen.
                    if (!Seen.Add(Root.GetInstanceID()))
                    {
                        throw new global::System.InvalidOperationException(
                            "A native feature root was declared more than once.");
                    }

                    // Entries keep their input order, because that order is the Rank that
                    // DeepestRoot reports and that deterministic identity paths include.
                    Values[Index] = Root;
                }
            }

            public int Count => Values.Length;

            public global::UnityEngine.Transform this[int Index] => Values[Index];

            /// <summary>
            /// Resolves Candidate to the most deeply nested of these roots that contains it,
            /// reporting that root's index as Rank (-1 with a null result when no root contains
            /// it).
            /// </summary>
            internal global::UnityEngine.Transform DeepestRoot(
                global::UnityEngine.Transform Candidate,
                out int Rank)
            {
                return NativeFeatureGeneration.DeepestRoot(Values, Candidate, out Rank);
            }

            /// <summary>
            /// Enumerates the private array through its generic interface, so callers can iterate
            /// but cannot write back into it.
            /// </summary>
            public global::System.Collections.Generic.IEnumerator<global::UnityEngine.Transform> GetEnumerator()
            {
                return ((global::System.Collections.Generic.IEnumerable<global::UnityEngine.Transform>)Values)
                    .GetEnumerator();
            }

            global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
            {
                return Values.GetEnumerator();
            }
        }

        /// <summary>
        /// Immutable bundle of everything one Run call needs: the grouper, its owned and collision
        /// roots, seeds, the writer whose cancellation stops the run, and optional callbacks that
        /// Run invokes at fixed points in its sequence.
        /// </summary>
        internal sealed class GenerationOperation
        {
            private readonly FeatureRoots OwnedFeatureRoots;
            private readonly FeatureRoots OwnedCollisionRoots;
            /// <summary>
            /// Optional factory for a disposable collision scope. Run opens it just before RunAll
            /// and disposes it after output publication or during cleanup.
            /// </summary>
            private readonly Func<global::System.IDisposable> OpenExternalCollisionScopeCapability;

            /// <summary>
            /// Validates before assigning anything. The grouper must be alive and active in the
            /// hierarchy, at least one owned root must be declared, and every owned root must be
            /// the grouper's transform or lie beneath it.
            /// </summary>
            internal GenerationOperation(
                global::PropGrouper GrouperValue,
                FeatureRoots OwnedRootsValue,
                global::System.Collections.Generic.IReadOnlyList<global::UnityEngine.Transform> CollisionFeatureRootsValue,
                PlacementFrame PlacementFrameValue,
                int GenerationSeedValue,
                bool NoSkyPropsValue,
                bool RunSynchronouslyValue,
                MapRun.FeatureWriter WriterValue,
                Configuration PendingConfigurationValue,
                Func<global::System.IDisposable> OpenExternalCollisionScope,
                FinalForceOccurrence FinalForceValue,
                global::System.Collections.Generic.IReadOnlyDictionary<LevelGenStep, int> CriticalRanks = null,
                global::System.Collections.Generic.IReadOnlyList<global::UnityEngine.Transform> ExcludedRoots = null,
                bool ReplaceExisting = false,
                global::System.Action AfterClear = null,
                global::System.Func<global::UnityEngine.GameObject, global::UnityEngine.GameObject, NativeFlowRuntime[]> BindGeneratedFlows = null,
                global::System.Action<NativeFlowSurfaceQuery> InitializeFixedFlows = null,
                global::System.Action PrepareFixedFlows = null,
                GeneratedGeometryBudget GeometryBudget = null,
                FeatureOwnership PreparedOwnership = null,
                string ActorGenerationOwner = null,
                global::System.Action CompleteAuthoring = null)
            {
                if (!GrouperValue)
                {
                    throw new global::System.ArgumentNullException(nameof(GrouperValue));
                }

                // An inactive grouper is refused up front, since the step discovery in OwnedSteps
                // skips roots that are not active in the hierarchy.
                if (!GrouperValue.gameObject.activeInHierarchy)
                {
                    throw new global::System.InvalidOperationException(
                        "Native feature generation requires an active execution grouper.");
                }

                if (OwnedRootsValue == null)
                {
                    throw new global::System.ArgumentNullException(nameof(OwnedRootsValue));
                }

                if (OwnedRootsValue.Count == 0)
                {
                    throw new global::System.InvalidOperationException(
                        "Native feature generation requires at least one declared root.");
                }

                // Checks containment for each root. For example, a root parented under a sibling
                // grouper fails here, even if FeatureRoots accepted it.
                foreach (var Root in OwnedRootsValue)
                {
                    // Comparing with the grouper's own transform first lets the grouper itself
                    // serve as a root, alongside any of its descendants.
                    if (Root != GrouperValue.transform && !Root.IsChildOf(GrouperValue.transform))
                    {
                        throw new global::System.InvalidOperationException(
                            "A declared native feature root left its execution grouper.");
                    }
                }

                // Collision roots pass through the same FeatureRoots validation (non-null, alive,
                // no duplicates) but, unlike owned roots, are not required to lie under the
                // grouper.
                var CollisionRootSet = new FeatureRoots(CollisionFeatureRootsValue);

                Grouper = GrouperValue;
                OwnedFeatureRoots = OwnedRootsValue;
                OwnedCollisionRoots = CollisionRootSet;
                PlacementFrame = PlacementFrameValue;
                GenerationSeed = GenerationSeedValue;
                NoSkyProps = NoSkyPropsValue;
                RunSynchronously = RunSynchronouslyValue;
                // The writer is mandatory because every lease check (Cancelled, RequireCurrent)
                // consults it.
                Writer = WriterValue ?? throw new global::System.ArgumentNullException(nameof(WriterValue));
                PendingConfiguration = PendingConfigurationValue;
                OpenExternalCollisionScopeCapability = OpenExternalCollisionScope;
                FinalForce = FinalForceValue;
                this.CriticalRanks = CriticalRanks;
                // A null exclusion list becomes an empty array so that FeatureOwnership.Contains
                // can iterate it without a null test.
                this.ExcludedRoots = ExcludedRoots ?? global::System.Array.Empty<global::UnityEngine.Transform>();
                this.ReplaceExisting = ReplaceExisting;
                this.AfterClear = AfterClear;
                this.BindGeneratedFlows = BindGeneratedFlows;
                this.InitializeFixedFlows = InitializeFixedFlows;
                this.PrepareFixedFlows = PrepareFixedFlows;
                this.GeometryBudget = GeometryBudget;
                this.PreparedOwnership = PreparedOwnership;
                this.ActorGenerationOwner = ActorGenerationOwner;
                this.CompleteAuthoring = CompleteAuthoring;
            }

            internal PropGrouper Grouper { get; }

            internal FeatureRoots FeatureRootSet => OwnedFeatureRoots;

            internal FeatureRoots CollisionRoots => OwnedCollisionRoots;

            internal PlacementFrame PlacementFrame { get; }

            internal int GenerationSeed { get; }

            internal string ActorGenerationOwner { get; }

            internal bool NoSkyProps { get; }

            internal bool RunSynchronously { get; }

            internal MapRun.FeatureWriter Writer { get; }

            internal Configuration PendingConfiguration { get; }

            internal FinalForceOccurrence FinalForce { get; }

            internal global::System.Collections.Generic.IReadOnlyDictionary<LevelGenStep, int> CriticalRanks { get; }

            internal global::System.Collections.Generic.IReadOnlyList<global::UnityEngine.Transform> ExcludedRoots { get; }

            internal bool ReplaceExisting { get; }

            internal global::System.Action AfterClear { get; }

            internal global::System.Func<global::UnityEngine.GameObject, global::UnityEngine.GameObject, NativeFlowRuntime[]> BindGeneratedFlows { get; }

            internal global::System.Action<NativeFlowSurfaceQuery> InitializeFixedFlows { get; }

            internal global::System.Action PrepareFixedFlows { get; }

            internal GeneratedGeometryBudget GeometryBudget { get; }

            internal FeatureOwnership PreparedOwnership { get; }

            internal global::System.Action CompleteAuthoring { get; }

            /// <summary>
            /// Returns null when no factory was supplied. Run only ever disposes the result with a
            /// null-conditional call.
            /// </summary>
            internal global::System.IDisposable OpenExternalCollisionScope()
            {
                return OpenExternalCollisionScopeCapability?.Invoke();
            }

            /// <summary>
            /// Wraps a delegate that Configure calls with the grouper's transform. The returned
            /// VariationOccurrence supplies the selectors allowed to run while inactive and, later,
            /// the recorded selections.
            /// </summary>
            internal sealed class VariationResolution
            {
                private readonly Func<global::UnityEngine.Transform, VariationOccurrence> PrepareCapability;

                internal VariationResolution(
                    Func<global::UnityEngine.Transform, VariationOccurrence> Prepare)
                {
                    PrepareCapability = Prepare;
                }

                internal VariationOccurrence Prepare(global::UnityEngine.Transform Root)
                {
                    return PrepareCapability.Invoke(Root);
                }
            }

            /// <summary>
            /// Describes the seeded variation pass that Run performs before RunAll. Seed is fed to
            /// Random.InitState, Configure then runs, and its result is handed to RecordVariations.
            /// </summary>
            internal sealed class Configuration
            {
                private readonly global::System.Action<VariationSelection[]> RecordVariationsCapability;

                internal Configuration(
                    bool RequiresNativeVariantSelection,
                    int ConfigurationSeed,
                    global::System.Action<VariationSelection[]> RecordVariations,
                    VariationResolution VariationResolution,
                    Func<(bool Applied, VariationSwapper[] Roots)> ApplyNativeVariations = null)
                {
                    // The recording callback is mandatory, because Run always reports Configure's
                    // result through it.
                    RecordVariationsCapability = RecordVariations
                        ?? throw new global::System.ArgumentNullException(nameof(RecordVariations));
                    this.RequiresNativeVariantSelection = RequiresNativeVariantSelection;
                    Seed = ConfigurationSeed;
                    Resolution = VariationResolution;
                    this.ApplyNativeVariations = ApplyNativeVariations;
                }

                /// <summary>
                /// When true, Configure runs a temporary VariantObjectSelector on the grouper even
                /// if ApplyNativeVariations applied nothing.
                /// </summary>
                internal bool RequiresNativeVariantSelection { get; }

                internal int Seed { get; }

                internal VariationResolution Resolution { get; }

                /// <summary>
                /// Optional. Configure treats a null delegate as (false, empty), meaning nothing
                /// was applied. Swappers listed in Roots are skipped later, because they were
                /// already applied.
                /// </summary>
                internal Func<(bool Applied, VariationSwapper[] Roots)> ApplyNativeVariations { get; }

                internal void RecordVariations(VariationSelection[] Variations)
                {
                    RecordVariationsCapability.Invoke(Variations);
                }
            }
        }

        /// <summary>
        /// One in-flight prefab instantiation. It holds the node count charged to the budget and
        /// any RawSplineMesh resources captured while the clone runs. Reservations form a stack
        /// through PreviousClone, with the static ActiveClone as its top, so nested instantiations
        /// complete in last-in, first-out order.
        /// </summary>
        internal sealed class NativeSpawnReservation : global::System.IDisposable
        {
            private readonly NativeOutputInventory Owner;
            internal readonly global::UnityEngine.GameObject Prefab;
            private readonly NativeSpawnReservation PreviousClone;
            private readonly global::System.Collections.Generic.List<RawSplineMesh> SplineMeshes =
                new global::System.Collections.Generic.List<RawSplineMesh>();
            /// <summary>
            /// The first failure raised while preparing this clone's spline meshes. Complete
            /// rethrows it instead of publishing the output.
            /// </summary>
            private Exception PreparationFailure;
            /// <summary>
            /// True from construction until Complete, Dispose or DetachPending. Each of those acts
            /// only once, because each checks and clears this flag.
            /// </summary>
            private bool Pending = true;

            internal global::UnityEngine.Transform Root { get; private set; }
            /// <summary>
            /// Settable because NativeOutputInventory.Complete replaces the prefab-based estimate
            /// with the measured count of new transforms under this output.
            /// </summary>
            internal int Nodes { get; set; }
            /// <summary>
            /// False for clones whose footprint is not charged, such as those parented under
            /// prop-interaction geometry. Such outputs are skipped during measurement and do not
            /// count as instances.
            /// </summary>
            internal bool TrackFootprint { get; }

            /// <summary>
            /// Captures the current stack top as PreviousClone. NativeOutputInventory.Begin sets
            /// ActiveClone to this reservation only after construction, which is why that order
            /// matters.
            /// </summary>
            internal NativeSpawnReservation(
                NativeOutputInventory Owner,
                global::UnityEngine.GameObject Prefab,
                int Nodes,
                bool TrackFootprint = true)
            {
                this.Owner = Owner;
                this.Prefab = Prefab;
                this.Nodes = Nodes;
                this.TrackFootprint = TrackFootprint;
                PreviousClone = ActiveClone;
            }

            /// <summary>
            /// Called from RawSplineOwner when a SplineExtrude with no registered resource is
            /// touched while this clone is on top of the stack. The resource is tied to this clone,
            /// so its IsFixed is false and it is released along with this output.
            /// </summary>
            internal RawSplineMesh Capture(global::UnityEngine.Splines.SplineExtrude Extrude)
            {
                var Resource = Owner.CaptureSpline(Extrude, this);
                SplineMeshes.Add(Resource);
                return Resource;
            }

            /// <summary>
            /// Keeps only the first failure, so that a later cleanup error cannot hide the error
            /// that caused it.
            /// </summary>
            internal void RecordFailure(Exception Failure)
            {
                if (PreparationFailure == null)
                {
                    PreparationFailure = Failure;
                }
            }

            /// <summary>
            /// Publishes a finished instantiation. The reservation must still be pending and the
            /// output must exist. Any SplineExtrude in the output not yet registered (and not owned
            /// by a flow) is captured, so its mesh is owned even if instantiation never triggered
            /// the patched spline calls.
            /// </summary>
            internal void Complete(global::UnityEngine.GameObject Output)
            {
                if (!Pending || !Output)
                {
                    throw new global::System.InvalidOperationException(
                        "A native clone reservation cannot accept this output.");
                }

                foreach (var Extrude in Output.GetComponentsInChildren<global::UnityEngine.Splines.SplineExtrude>(true))
                {
                    if (!RawSplines.ContainsKey(Extrude)
                        && !NativeFlowRuntime.TryGetOwner(Extrude.transform, out _))
                    {
                        Capture(Extrude);
                    }
                }
                // A recorded failure is rethrown after the capture pass but before Transfer, so
                // the output is never recorded. The caller's Dispose then releases this
                // reservation as pending, together with all of its captured splines.
                if (PreparationFailure != null)
                {
                    ExceptionPropagation.Throw(PreparationFailure);
                }

                // The identity component marks the root as generated. DestroyCreatedLavaOutput and
                // RawSplineMesh.ClearChildren both test for this component.
                var Identity = Output.AddComponent<JalletixGeneratedPrefabIdentity>();
                // Transfer moves this reservation from the inventory's pending set to its outputs
                // keyed by this root. It throws if the root lies outside the ownership or is
                // already recorded.
                Owner.Transfer(this, Output.transform);
                Root = Output.transform;
                Pending = false;
                // Pops the clone stack before binding the identity, so code run by Bind no longer
                // captures splines into this clone.
                CloseCloneScope();
                Identity.Bind(Prefab, this);
            }

            /// <summary>
            /// Cancels a reservation that never completed. It pops the clone stack, disposes
            /// captured spline resources, and returns the counted instance and nodes to the
            /// inventory, which then re-reserves the smaller totals. After Complete this is a
            /// no-op, which is why callers can always dispose in a finally.
            /// </summary>
            public void Dispose()
            {
                if (!Pending)
                {
                    return;
                }

                Pending = false;
                CloseCloneScope();
                ReleaseSplines();
                Owner.ReleasePending(this);
            }

            /// <summary>
            /// Used when the whole inventory is disposed. It stops the reservation without
            /// releasing counters, which are cleared wholesale anyway, then unwinds ActiveClone
            /// past every closed entry. For example, with stack C→B→A and all three detached, the
            /// loop pops C, B and A, leaving A's predecessor on top.
            /// </summary>
            internal void DetachPending()
            {
                if (!Pending)
                {
                    return;
                }

                Pending = false;
                while (ActiveClone is { Pending: false } Closed)
                {
                    ActiveClone = Closed.PreviousClone;
                }
            }

            /// <summary>
            /// Forwards to the inventory, which only acts if this reservation completed and its
            /// root is still recorded as an output.
            /// </summary>
            internal void ReleaseOutput()
            {
                Owner.ReleaseOutput(this);
            }

            /// <summary>
            /// Enforces last-in, first-out completion: an outer clone cannot finish while an inner
            /// one is still on top of ActiveClone.
            /// </summary>
            private void CloseCloneScope()
            {
                if (ActiveClone != this)
                {
                    throw new global::System.InvalidOperationException(
                        "Native clone resource scopes completed out of order.");
                }

                ActiveClone = PreviousClone;
            }

            /// <summary>
            /// Disposes every captured spline resource and collects failures, so one throwing
            /// Dispose does not stop the others. ThrowFailures runs only after all have been
            /// attempted.
            /// </summary>
            internal void ReleaseSplines()
            {
                List<Exception> Failures = null;
                foreach (var Resource in SplineMeshes)
                {
                    CleanupOperations.Capture(ref Failures, Resource.Dispose);
                }

                GeneratedGeometryBudget.ThrowFailures(Failures);
                SplineMeshes.Clear();
            }
        }

        /// <summary>
        /// Tracks everything one FeatureOwnership has generated: the transforms and meshes that
        /// existed beforehand (Baseline and AssetMeshes), in-flight and completed clones, owned
        /// spline meshes, and procedural meshes with their byte sizes and owning clones. It reports
        /// its totals to the optional GeneratedGeometryBudget after each change.
        /// </summary>
        internal sealed class NativeOutputInventory : global::System.IDisposable
        {
            private readonly FeatureOwnership Ownership;
            private readonly GeneratedGeometryBudget Budget;
            /// <summary>
            /// Owned transforms present before generation. Complete counts only transforms outside
            /// this set as new nodes.
            /// </summary>
            private readonly HashSet<global::UnityEngine.Transform> Baseline =
                new HashSet<global::UnityEngine.Transform>();
            /// <summary>
            /// Meshes that came from the scene or from prefabs. These are shared assets and are
            /// never charged as procedural bytes.
            /// </summary>
            private readonly HashSet<global::UnityEngine.Mesh> AssetMeshes =
                new HashSet<global::UnityEngine.Mesh>();
            /// <summary>
            /// Cache of transform counts per prefab, so each prefab hierarchy is walked only once.
            /// </summary>
            private readonly global::System.Collections.Generic.Dictionary<global::UnityEngine.GameObject, int> PrefabNodes =
                new global::System.Collections.Generic.Dictionary<global::UnityEngine.GameObject, int>();
            /// <summary>
            /// Completed clones keyed by their root transform. Complete finds a transform's owner
            /// by walking up parents until it reaches one of these keys.
            /// </summary>
            private readonly global::System.Collections.Generic.Dictionary<global::UnityEngine.Transform, NativeSpawnReservation> Outputs =
                new global::System.Collections.Generic.Dictionary<global::UnityEngine.Transform, NativeSpawnReservation>();
            private readonly HashSet<NativeSpawnReservation> Pending =
                new HashSet<NativeSpawnReservation>();
            private readonly HashSet<RawSplineMesh> SplineMeshes =
                new HashSet<RawSplineMesh>();
            /// <summary>
            /// Not readonly, because Complete replaces the whole map with the freshly measured one.
            /// Each entry's Owners set lets ReleaseOutput drop a mesh once its last owning clone is
            /// gone.
            /// </summary>
            private Dictionary<global::UnityEngine.Mesh, (long Bytes, HashSet<NativeSpawnReservation> Owners)>
                ProceduralMeshes =
                    new Dictionary<global::UnityEngine.Mesh, (long, HashSet<NativeSpawnReservation>)>();
            /// <summary>
            /// Tower objects already stacked when the inventory was built. They count as instances,
            /// and their subtrees are kept out of Baseline and AssetMeshes.
            /// </summary>
            private readonly HashSet<global::UnityEngine.Transform> RetainedRoots =
                new HashSet<global::UnityEngine.Transform>();
            /// <summary>
            /// Running totals that are passed to the budget. Begin, ReleasePending and
            /// ReleaseOutput adjust them, and Complete overwrites Nodes and Bytes with measured
            /// values.
            /// </summary>
            private int Nodes;
            private int Instances;
            private long Bytes;
            /// <summary>
            /// Set by Dispose. AfterClear then does nothing, so a disposed inventory is not
            /// re-measured or re-reserved.
            /// </summary>
            private bool Released;

            /// <summary>
            /// Ownership must already have Roots and exclusions assigned, because Contains is
            /// called here. Without a budget nothing is recorded, so Begin counts no nodes and
            /// Complete only binds renderers.
            /// </summary>
            internal NativeOutputInventory(FeatureOwnership Ownership, GeneratedGeometryBudget Budget)
            {
                this.Ownership = Ownership;
                this.Budget = Budget;
                if (Budget == null)
                {
                    return;
                }

                // The tower pass runs first, because the component pass below needs RetainedRoots
                // to know which subtrees to leave out.
                foreach (var Root in Ownership.Roots)
                {
                    foreach (var Stacker in Root.GetComponentsInChildren<Peak.TowerStacker>(true))
                    {
                        if (!Ownership.Contains(Stacker.transform))
                        {
                            continue;
                        }

                        // Tower part prefabs are recorded as asset meshes, so meshes instantiated
                        // from them later are not charged as procedural geometry.
                        foreach (var Prefab in Stacker.parts)
                        {
                            CapturePrefab(Prefab);
                        }

                        foreach (var Tower in Stacker.stack)
                        {
                            RetainedRoots.Add(Tower.transform);
                        }
                    }
                }

                // Every owned component, including inactive ones, is examined. A component under a
                // retained tower contributes nothing. Any other Transform joins Baseline, and any
                // mesh it references joins AssetMeshes.
                foreach (var Root in Ownership.Roots)
                {
                    foreach (var Component in Root.GetComponentsInChildren<global::UnityEngine.Component>(true))
                    {
                        if (!Component || !Ownership.Contains(Component.transform))
                        {
                            continue;
                        }

                        var Path = Component.transform;
                        var Navigation = Path;
                        var IsRetained = false;
                        // Walks all ancestors up to the scene root, not just up to the feature
                        // root, so a retained root anywhere above the component is found.
                        while (Navigation)
                        {
                            if (RetainedRoots.Contains(Navigation))
                            {
                                IsRetained = true;
                                break;
                            }

                            Navigation = Navigation.parent;
                        }

                        if (Component is global::UnityEngine.Transform && !IsRetained)
                        {
                            Baseline.Add(Path);
                        }

                        if (!IsRetained)
                        {
                            var Mesh = MeshOf(Component);
                            if (Mesh != null)
                            {
                                AssetMeshes.Add(Mesh);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Starts tracking a clone of Prefab. The budget is asked for the totals that would
            /// hold after this clone before any counter changes, so if that call throws the
            /// inventory is left as it was. For example, 3 instances, 2 retained towers and
            /// tracking on gives 6 instances, and 40 nodes plus a 12-transform prefab gives 52.
            /// </summary>
            internal NativeSpawnReservation Begin(global::UnityEngine.GameObject Prefab, bool TrackFootprint = true)
            {
                // New nodes are counted only for tracked clones with a budget present. Otherwise
                // the reservation carries 0 nodes and releasing it subtracts nothing.
                var NewNodes = TrackFootprint && Budget != null ? CapturePrefab(Prefab) : 0;
                // The addition is checked, so an overflowing node total throws instead of wrapping
                // to a negative value.
                Budget?.ReserveNativeOutput(
                    this,
                    Instances + RetainedRoots.Count + (TrackFootprint ? 1 : 0),
                    checked(Nodes + NewNodes),
                    ProceduralMeshes.Count,
                    Bytes);
                var Reservation = new NativeSpawnReservation(this, Prefab, NewNodes, TrackFootprint);
                if (TrackFootprint)
                {
                    Instances++;
                }

                Pending.Add(Reservation);
                Nodes += NewNodes;
                // Pushes the reservation onto the clone stack. Its constructor already remembered
                // the previous top, so CloseCloneScope can restore it.
                ActiveClone = Reservation;
                return Reservation;
            }

            /// <summary>
            /// Registers a spline resource both here and in the static RawSplines map.
            /// Dictionary.Add throws if the extrude is already registered, so each SplineExtrude
            /// has at most one resource.
            /// </summary>
            internal RawSplineMesh CaptureSpline(
                global::UnityEngine.Splines.SplineExtrude Extrude,
                NativeSpawnReservation Clone = null)
            {
                var Resource = new RawSplineMesh(this, Extrude, Budget, Clone);
                SplineMeshes.Add(Resource);
                RawSplines.Add(Extrude, Resource);
                // Links the resource to its LavaRiver, if it has one. Only the first resource
                // bound to a river is kept.
                Resource.BindRiver();
                return Resource;
            }

            /// <summary>
            /// Registers every owned, not yet registered, non-flow SplineExtrude found before
            /// generation. These resources have no clone, so they are fixed and persist across
            /// clears.
            /// </summary>
            internal void PrepareSplines()
            {
                foreach (var Root in Ownership.Roots)
                {
                    foreach (var Extrude in Root.GetComponentsInChildren<global::UnityEngine.Splines.SplineExtrude>(true))
                    {
                        if (Ownership.Contains(Extrude.transform)
                            && !RawSplines.ContainsKey(Extrude)
                            && !NativeFlowRuntime.TryGetOwner(Extrude.transform, out _))
                        {
                            CaptureSpline(Extrude);
                        }
                    }
                }
            }

            /// <summary>
            /// Rethrows the first failure any registered spline resource recorded during mesh
            /// preparation. Complete calls this first, so a failed spline rebuild blocks
            /// publication.
            /// </summary>
            internal void RequirePrepared()
            {
                foreach (var Resource in SplineMeshes)
                {
                    Resource.RequirePrepared();
                }
            }

            /// <summary>
            /// Works from a copy, because each Dispose calls ForgetSpline and removes itself from
            /// SplineMeshes during iteration.
            /// </summary>
            internal void ReleaseSplines()
            {
                var Resources = new RawSplineMesh[SplineMeshes.Count];
                SplineMeshes.CopyTo(Resources);
                List<Exception> Failures = null;
                foreach (var Resource in Resources)
                {
                    CleanupOperations.Capture(ref Failures, Resource.Dispose);
                }

                GeneratedGeometryBudget.ThrowFailures(Failures);
            }

            /// <summary>
            /// Called by RawSplineMesh.Dispose so the inventory stops listing a released resource.
            /// </summary>
            internal void ForgetSpline(RawSplineMesh Resource)
            {
                SplineMeshes.Remove(Resource);
            }

            /// <summary>
            /// Releases the meshes of fixed resources only, leaving them registered so their next
            /// rebuild creates a new owned mesh. Clone-linked resources are disposed along with
            /// their outputs instead.
            /// </summary>
            internal void ClearSplineMeshes()
            {
                List<Exception> Failures = null;
                foreach (var Resource in SplineMeshes)
                {
                    if (Resource.IsFixed)
                    {
                        CleanupOperations.Capture(ref Failures, Resource.ReleaseMesh);
                    }
                }

                GeneratedGeometryBudget.ThrowFailures(Failures);
            }

            /// <summary>
            /// Called by NativeSpawnReservation.Complete. The reservation must still be pending,
            /// the root must be owned, and the root must not already be an output. Any of these
            /// failing throws without changing the sets.
            /// </summary>
            internal void Transfer(NativeSpawnReservation Reservation, global::UnityEngine.Transform Root)
            {
                if (!Pending.Contains(Reservation)
                    || !Ownership.Contains(Root)
                    || !Outputs.TryAdd(Root, Reservation))
                {
                    throw new global::System.InvalidOperationException(
                        "A native clone left its reserved output owner.");
                }

                Pending.Remove(Reservation);
            }

            /// <summary>
            /// Reports the prefab behind a completed output only when that output is tracked.
            /// Untracked outputs answer false, as unknown roots do.
            /// </summary>
            internal bool TryGetTrackedPrefab(global::UnityEngine.Transform Root,
                out global::UnityEngine.GameObject Prefab)
            {
                if (Outputs.TryGetValue(Root, out var Reservation) && Reservation.TrackFootprint)
                {
                    Prefab = Reservation.Prefab;
                    return true;
                }

                Prefab = null;
                return false;
            }

            /// <summary>
            /// Only a reservation still in Pending is undone. A completed or already released one
            /// returns early, so counts are never subtracted twice.
            /// </summary>
            internal void ReleasePending(NativeSpawnReservation Reservation)
            {
                if (!Pending.Remove(Reservation))
                {
                    return;
                }

                if (Reservation.TrackFootprint)
                {
                    Instances--;
                }

                Nodes -= Reservation.Nodes;
                // Re-reserves the reduced totals, so the budget reflects the release at once.
                Reserve();
            }

            /// <summary>
            /// Undoes a completed output. It disposes its splines, forgets the root, subtracts its
            /// instance and measured nodes, and removes it from each procedural mesh's owners.
            /// Meshes left with no owner are dropped and their bytes subtracted, then the smaller
            /// totals are re-reserved.
            /// </summary>
            internal void ReleaseOutput(NativeSpawnReservation Reservation)
            {
                var Root = Reservation.Root;
                // Uses reference null rather than Unity's overloaded test, so a root whose
                // GameObject is already destroyed is still found in Outputs and released.
                if (Root is null || !Outputs.ContainsKey(Root))
                {
                    return;
                }

                Reservation.ReleaseSplines();
                Outputs.Remove(Root);
                if (Reservation.TrackFootprint)
                {
                    Instances--;
                }

                Nodes -= Reservation.Nodes;
                List<Mesh> Removed = null;
                // Removals are collected first and applied after the loop, because a Dictionary
                // cannot be modified while it is being enumerated.
                foreach (var Entry in ProceduralMeshes)
                {
                    // A mesh shared by two clones keeps its bytes until the second one is
                    // released. Only the owner count reaching 0 subtracts the bytes.
                    if (Entry.Value.Owners.Remove(Reservation) && Entry.Value.Owners.Count == 0)
                    {
                        Bytes -= Entry.Value.Bytes;
                        (Removed ??= new List<Mesh>()).Add(Entry.Key);
                    }
                }

                if (Removed != null)
                {
                    foreach (var Mesh in Removed)
                    {
                        ProceduralMeshes.Remove(Mesh);
                    }
                }

                Reserve();
            }

            /// <summary>
            /// Measures the real footprint after generation and replaces the running estimates with
            /// it. All spline resources must have prepared cleanly and no clone may still be
            /// pending. Without a budget, it only binds every owned renderer to the fog runtime
            /// once each.
            /// </summary>
            internal void Complete()
            {
                RequirePrepared();
                if (Pending.Count != 0)
                {
                    throw new global::System.InvalidOperationException(
                        "Native output publication has pending clones.");
                }

                if (Budget == null)
                {
                    var Processed = new HashSet<global::UnityEngine.Renderer>();
                    foreach (var Root in Ownership.Roots)
                    {
                        foreach (var Renderer in Root.GetComponentsInChildren<global::UnityEngine.Renderer>(true))
                        {
                            if (Ownership.Contains(Renderer.transform) && Processed.Add(Renderer))
                            {
                                NativeFogRenderRuntime.BindRenderer(Renderer);
                            }
                        }
                    }

                    return;
                }

                // Each pass builds fresh totals: new transforms, procedural bytes, new transforms
                // per clone, and each procedural mesh with its owning clones.
                var Count = 0;
                long MeshBytes = 0;
                var Owners = new Dictionary<NativeSpawnReservation, int>();
                var Meshes = new Dictionary<global::UnityEngine.Mesh,
                    (long Bytes, HashSet<NativeSpawnReservation> Owners)>();
                // Roots may nest. VisitedTransforms ensures a transform under two roots is
                // measured once.
                var VisitedTransforms = new HashSet<global::UnityEngine.Transform>();
                foreach (var Root in Ownership.Roots)
                {
                    if (!Root)
                    {
                        continue;
                    }

                    foreach (var Transform in Root.GetComponentsInChildren<global::UnityEngine.Transform>(true))
                    {
                        // Transforms not owned, already visited, or owned by a flow runtime are
                        // skipped entirely.
                        if (!VisitedTransforms.Add(Transform)
                            || !Ownership.Contains(Transform)
                            || NativeFlowRuntime.TryGetOwner(Transform, out _))
                        {
                            continue;
                        }

                        // Prop-interaction geometry has its renderers bound but is neither counted
                        // nor measured.
                        if (PropInteractionRuntime.OwnsNativeGeometry(Transform))
                        {
                            foreach (var Renderer in Transform.GetComponents<global::UnityEngine.Renderer>())
                            {
                                NativeFogRenderRuntime.BindRenderer(Renderer);
                            }

                            continue;
                        }

                        // Finds the nearest ancestor that is a recorded output. If there is none,
                        // Owner stays null and the transform's meshes are recorded with a null
                        // owner.
                        NativeSpawnReservation Owner = null;
                        for (var Path = Transform; Path; Path = Path.parent)
                        {
                            if (Outputs.TryGetValue(Path, out Owner))
                            {
                                break;
                            }
                        }

                        // Subtrees of untracked clones are skipped, so their transforms and meshes
                        // are never charged.
                        if (Owner is { TrackFootprint: false })
                        {
                            continue;
                        }

                        // Only transforms absent from Baseline count as new nodes, and each is
                        // also credited to its owning clone for later release.
                        if (!Baseline.Contains(Transform))
                        {
                            Count++;
                            if (Owner != null)
                            {
                                Owners.TryGetValue(Owner, out var OwnerValue);
                                Owners[Owner] = OwnerValue + 1;
                            }
                        }

                        // When the renderer on this transform is owned by a flow runtime, that
                        // filter's mesh is excluded from the byte count.
                        var FilterMesh = Transform.TryGetComponent<global::UnityEngine.MeshFilter>(out var Filter)
                            && Transform.TryGetComponent<global::UnityEngine.Renderer>(out var FilterRenderer)
                            && NativeFlowRuntime.OwnsRenderer(FilterRenderer)
                                ? Filter.sharedMesh
                                : null;

                        foreach (var Component in Transform.GetComponents<global::UnityEngine.Component>())
                        {
                            if (Component is global::UnityEngine.Renderer Rendered)
                            {
                                NativeFogRenderRuntime.BindRenderer(Rendered);
                            }

                            var Mesh = MeshOf(Component);
                            // Asset meshes, meshes owned by RawSplineMesh resources and the
                            // excluded flow mesh are not procedural output, so they add nothing.
                            if (Mesh == null || AssetMeshes.Contains(Mesh)
                                || RawMeshes.Contains(Mesh)
                                || Mesh == FilterMesh)
                            {
                                continue;
                            }

                            // A mesh already measured in this pass gains another owner but adds no
                            // bytes, so a shared mesh is charged once.
                            if (Meshes.TryGetValue(Mesh, out var Entry))
                            {
                                Entry.Owners.Add(Owner);
                                continue;
                            }

                            long New;
                            // Readable meshes are sized from their mesh data: index bytes plus
                            // every vertex stream.
                            if (Mesh.isReadable)
                            {
                                using var Data = global::UnityEngine.Mesh.AcquireReadOnlyMeshData(Mesh);
                                var MeshData = Data[0];
                                New = MeshData.GetIndexData<byte>().Length;
                                for (var Stream = 0; Stream < MeshData.vertexBufferCount; Stream++)
                                {
                                    New = checked(New + MeshData.GetVertexData<byte>(Stream).Length);
                                }
                            }
                            else
                            {
                                // Non-readable meshes are sized from buffer shapes. For example,
                                // 3000 indices with stride 2 give 6000 bytes, and 1000 vertices in
                                // one stream of stride 32 give 32000 bytes, for 38000 in total. A
                                // missing index buffer counts as 0.
                                using var Indices = NativeMeshAssets.OpenIndexBuffer(Mesh);
                                New = Indices == null ? 0 :
                                    checked((long)Indices.count * Indices.stride);
                                for (var Stream = 0; Stream < Mesh.vertexBufferCount; Stream++)
                                {
                                    New = checked(New + (long)Mesh.vertexCount
                                        * Mesh.GetVertexBufferStride(Stream));
                                }
                            }

                            // Overflow in the byte total throws rather than wrapping.
                            MeshBytes = checked(MeshBytes + New);
                            Meshes.Add(
                                Mesh,
                                (New, new HashSet<NativeSpawnReservation> { Owner }));
                        }
                    }
                }

                // Reserves the measured totals before committing them. No extra instance is added
                // here, unlike in Begin, because no clone is in flight.
                Budget.ReserveNativeOutput(
                    this,
                    Instances + RetainedRoots.Count,
                    Count,
                    Meshes.Count,
                    MeshBytes);
                Nodes = Count;
                Bytes = MeshBytes;
                ProceduralMeshes = Meshes;
                // Each output's Nodes becomes its measured share, or 0 if none of its transforms
                // were new, so a later ReleaseOutput subtracts exactly what was counted.
                foreach (var Reservation in Outputs.Values)
                {
                    Owners.TryGetValue(Reservation, out var OwnerValue);
                    Reservation.Nodes = OwnerValue;
                }
            }

            /// <summary>
            /// Called after the owned steps have cleared. It drops destroyed tower roots and
            /// re-measures whatever survived. If nothing at all remains, the budget entry is
            /// released entirely.
            /// </summary>
            internal void AfterClear()
            {
                if (Released)
                {
                    return;
                }

                RetainedRoots.RemoveWhere(Root => !Root);
                // Complete throws if clones are still pending or a spline failed, so an unclean
                // clear surfaces here.
                Complete();
                if (Outputs.Count == 0 && RetainedRoots.Count == 0
                    && Nodes == 0 && ProceduralMeshes.Count == 0
                    && SplineMeshes.Count == 0)
                {
                    Budget?.ReleaseNativeOutput(this);
                }
            }

            /// <summary>
            /// Gives each live output a deterministic actor identity. Outputs are sorted ordinally
            /// by their path relative to their deepest owning root, and the sort position becomes
            /// the index, so the result does not depend on dictionary order.
            /// </summary>
            internal void PublishActorIdentities(string GenerationOwner, int GenerationSeed)
            {
                var Outputs = new List<(string Path, Transform Root)>(this.Outputs.Count);
                foreach (var Root in this.Outputs.Keys)
                {
                    if (!Root)
                    {
                        continue;
                    }

                    // Every output root must still resolve to one of the declared roots. Otherwise
                    // the publication throws.
                    var Owner = Ownership.Roots.DeepestRoot(Root, out var Rank)
                        ?? throw new InvalidOperationException(
                            "A native actor output left its generation owner.");
                    Outputs.Add((DeterministicObjectIdentity.RelativeComponentPath(Root, Owner, Rank), Root));
                }

                Outputs.Sort(
                    (Left, Right) => global::System.StringComparer.Ordinal.Compare(Left.Path, Right.Path));
                for (var Index = 0; Index < Outputs.Count; Index++)
                {
                    // Each output root carries the identity component added in
                    // NativeSpawnReservation.Complete, so GetComponent finds one here.
                    Outputs[Index].Root.GetComponent<JalletixGeneratedPrefabIdentity>().PublishActorIdentity(
                        new ActorPlacementIdentity(
                            GenerationOwner,
                            0,
                            GenerationSeed,
                            Index));
                }
            }

            /// <summary>
            /// Ends the inventory. Spline resources are disposed first, pending clones are detached
            /// without touching counters, and then every collection and counter is reset and the
            /// budget entry is released.
            /// </summary>
            public void Dispose()
            {
                ReleaseSplines();
                Released = true;
                // DetachPending does not modify the Pending set, so iterating it here is allowed.
                // The set is cleared afterwards.
                foreach (var Reservation in Pending)
                {
                    Reservation.DetachPending();
                }

                Outputs.Clear();
                Pending.Clear();
                RetainedRoots.Clear();
                ProceduralMeshes.Clear();
                PrefabNodes.Clear();
                Baseline.Clear();
                AssetMeshes.Clear();
                Instances = Nodes = 0;
                Bytes = 0;
                Budget?.ReleaseNativeOutput(this);
            }

            /// <summary>
            /// Re-sends the current totals to the budget, if there is one, after a release has
            /// changed them.
            /// </summary>
            private void Reserve()
            {
                Budget?.ReserveNativeOutput(
                    this,
                    Instances + RetainedRoots.Count,
                    Nodes,
                    ProceduralMeshes.Count,
                    Bytes);
            }

            /// <summary>
            /// Counts the transforms in a prefab hierarchy, including inactive ones, and records
            /// its meshes as asset meshes. The count is cached per prefab, so a second Begin with
            /// the same prefab returns the stored value.
            /// </summary>
            private int CapturePrefab(global::UnityEngine.GameObject Prefab)
            {
                if (PrefabNodes.TryGetValue(Prefab, out var Cached))
                {
                    return Cached;
                }

                var Count = 0;
                foreach (var Component in Prefab.GetComponentsInChildren<global::UnityEngine.Component>(true))
                {
                    if (Component is global::UnityEngine.Transform)
                    {
                        Count++;
                    }

                    var Mesh = MeshOf(Component);
                    if (Mesh != null)
                    {
                        AssetMeshes.Add(Mesh);
                    }
                }

                PrefabNodes.Add(Prefab, Count);
                return Count;
            }

            /// <summary>
            /// The first matching case wins: MeshFilter, SkinnedMeshRenderer or MeshCollider. A
            /// component of none of these types, or one whose mesh is missing, yields null.
            /// </summary>
            private static global::UnityEngine.Mesh MeshOf(global::UnityEngine.Component Component)
            {
                return Component switch
                {
                    global::UnityEngine.MeshFilter Filter
                        when Filter.sharedMesh => Filter.sharedMesh,
                    global::UnityEngine.SkinnedMeshRenderer Renderer
                        when Renderer.sharedMesh => Renderer.sharedMesh,
                    global::UnityEngine.MeshCollider Collider
                        when Collider.sharedMesh => Collider.sharedMesh,
                    _ => null
                };
            }
        }

        /// <summary>
        /// Defines which transforms one generation owns: those under a declared root but outside
        /// every excluded root. It also carries the tower generation state and the output inventory
        /// for those roots.
        /// </summary>
        internal sealed class FeatureOwnership
        {
            private readonly IReadOnlyList<global::UnityEngine.Transform> ExcludedRoots;

            internal FeatureOwnership(
                FeatureRoots RootsValue,
                IReadOnlyList<global::UnityEngine.Transform> ExcludedRoots,
                GeneratedGeometryBudget GeometryBudget)
            {
                Roots = RootsValue;
                Towers = new NativeTowerStacker.Generation(RootsValue);
                this.ExcludedRoots = ExcludedRoots;
                // The inventory is created last, because its constructor calls Contains, which
                // needs Roots and ExcludedRoots already assigned.
                Outputs = new NativeOutputInventory(this, GeometryBudget);
            }

            internal FeatureRoots Roots { get; }

            internal NativeTowerStacker.Generation Towers { get; }

            internal NativeOutputInventory Outputs { get; }

            /// <summary>
            /// A value is owned when some declared root contains it and no excluded root does. For
            /// example, with root A and exclusion A/X, A/Y is owned but A/X/Z is not.
            /// </summary>
            internal bool Contains(global::UnityEngine.Transform Value)
            {
                if (Roots.DeepestRoot(Value, out _) == null)
                {
                    return false;
                }

                foreach (var Excluded in ExcludedRoots)
                {
                    if (TransformOwnership.Contains(Excluded, Value))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Per-run state shared between Run, the patches and the rewritten RunAll state machines.
        /// It holds the epoch, cancellation flags, the generation's Random state while that state
        /// is parked, and the transport pump timestamp.
        /// </summary>
        private sealed class GenerationLease
        {
            private readonly MapRun.FeatureWriter Writer;
            /// <summary>
            /// A single cached cancellation exception. Returning the same instance lets
            /// OwnsCancellation recognise it later.
            /// </summary>
            private global::System.OperationCanceledException WriterCancellation;

            internal GenerationLease(
                long EpochValue,
                PropGrouper GrouperValue,
                FeatureOwnership OwnershipValue,
                bool RunSynchronouslyValue,
                MapRun.FeatureWriter WriterValue,
                global::System.Collections.Generic.IReadOnlyDictionary<LevelGenStep, int> CriticalRanks)
            {
                Epoch = EpochValue;
                Grouper = GrouperValue;
                Ownership = OwnershipValue;
                RunSynchronously = RunSynchronouslyValue;
                Writer = WriterValue;
                this.CriticalRanks = CriticalRanks;
                // Starting the pump clock at creation means the first transport pump waits at
                // least one interval.
                LastTransportPumpTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            }

            internal long Epoch { get; }

            internal PropGrouper Grouper { get; }

            internal FeatureOwnership Ownership { get; }

            internal FeatureRoots Roots => Ownership.Roots;

            internal bool RunSynchronously { get; }

            /// <summary>
            /// Set by Cancel through Reset. Run's loops observe it through Cancelled and
            /// RequireCurrent.
            /// </summary>
            internal bool CancellationRequested { get; private set; }

            /// <summary>
            /// True when either this lease or its writer has been asked to cancel.
            /// </summary>
            internal bool Cancelled => CancellationRequested || Writer.CancellationRequested;

            /// <summary>
            /// The generation's Random stream while it is swapped out. EnterNativeRandom installs
            /// it, and ExitNativeRandom saves the advanced state back into it.
            /// </summary>
            internal UnityEngine.Random.State GenerationRandomState { get; set; }

            /// <summary>
            /// Nesting depth of entered random scopes. Only the outermost enter and exit actually
            /// swap Random.state.
            /// </summary>
            internal int RandomDepth { get; set; }

            /// <summary>
            /// False while RunAll runs its first synchronous stretch on the seeded state Run
            /// installed directly. Run sets it once RunAll returns, and from then on each
            /// resumption swaps the stream in.
            /// </summary>
            internal bool RandomHandoffReady { get; set; }

            internal IReadOnlyDictionary<LevelGenStep, int> CriticalRanks { get; }

            internal long LastTransportPumpTimestamp { get; set; }

            internal global::System.Action AfterClear { get; set; }

            internal global::System.Func<UnityEngine.GameObject, UnityEngine.GameObject, NativeFlowRuntime[]>
                BindGeneratedFlows { get; set; }

            /// <summary>
            /// Only raises the flag. The generation stops at its next RequireCurrent or Cancelled
            /// check.
            /// </summary>
            internal void Cancel()
            {
                CancellationRequested = true;
            }

            /// <summary>
            /// Creates the cancellation exception once, through MapRun.FeatureWriter.Cancelled, and
            /// returns that same instance on every later call.
            /// </summary>
            internal global::System.OperationCanceledException OwnedCancellation()
            {
                return WriterCancellation ??= MapRun.FeatureWriter.Cancelled();
            }

            /// <summary>
            /// Reference comparison, so only the exact exception this lease produced counts as its
            /// own.
            /// </summary>
            internal bool OwnsCancellation(Exception Failure)
            {
                return ReferenceEquals(WriterCancellation, Failure);
            }

            /// <summary>
            /// Throws the lease's own cancellation when either the writer or the lease has been
            /// cancelled. A writer failure that is not a requested cancellation propagates
            /// unchanged.
            /// </summary>
            internal void RequireCurrent()
            {
                try
                {
                    Writer.RequireCurrent();
                }
                catch (global::System.OperationCanceledException)
                    when (Writer.CancellationRequested)
                {
                    throw OwnedCancellation();
                }

                if (CancellationRequested)
                {
                    throw OwnedCancellation();
                }
            }
        }

        /// <summary>
        /// Takes over a SplineExtrude's output mesh, replacing it with one owned here. It remembers
        /// the meshes it displaced so that ReleaseMesh can restore them, reserves an estimated size
        /// against the budget before each rebuild, and records the first preparation failure for
        /// its inventory and clone.
        /// </summary>
        internal sealed class RawSplineMesh : global::System.IDisposable
        {
            private readonly NativeOutputInventory Owner;
            private readonly SplineExtrude Extrude;
            private readonly GeneratedGeometryBudget Budget;
            private readonly NativeSpawnReservation Clone;
            private readonly LavaRiver River;
            private readonly global::UnityEngine.Transform Lights;
            private readonly global::UnityEngine.Transform Details;
            /// <summary>
            /// The mesh this resource created. It is registered in RawMeshes while it exists and
            /// destroyed by ReleaseMesh.
            /// </summary>
            private Mesh OwnedMesh;
            /// <summary>
            /// The meshes that the extrude, filter and collider referenced before the first
            /// takeover. Each is put back only where the owned mesh is still assigned.
            /// </summary>
            private Mesh BorrowedMesh;
            private Mesh BorrowedTarget;
            private Mesh BorrowedFilter;
            private Mesh BorrowedCollider;
            private global::UnityEngine.MeshFilter Filter;
            private global::UnityEngine.MeshCollider Collider;
            /// <summary>
            /// The first preparation failure. RequirePrepared rethrows it later from the inventory.
            /// </summary>
            private Exception PreparationFailure;
            /// <summary>
            /// Makes Dispose run only once.
            /// </summary>
            private bool Released;

            /// <summary>
            /// Looks up the LavaRiver among the extrude's parents, including inactive ones, along
            /// with its "BakedLights" and "DetailObjects" children. ClearChildren uses these
            /// children later.
            /// </summary>
            internal RawSplineMesh(
                NativeOutputInventory Owner,
                global::UnityEngine.Splines.SplineExtrude Extrude,
                GeneratedGeometryBudget Budget,
                NativeSpawnReservation Clone)
            {
                this.Owner = Owner;
                this.Extrude = Extrude;
                this.Budget = Budget;
                this.Clone = Clone;
                River = Extrude.GetComponentInParent<LavaRiver>(true);
                if (River)
                {
                    Lights = River.transform.Find("BakedLights");
                    Details = River.transform.Find("DetailObjects");
                }
            }

            internal void BindRiver()
            {
                if (River)
                {
                    // TryAdd keeps the first resource bound to a river. Dispose removes the entry
                    // only if it still belongs to this resource.
                    RawRivers.TryAdd(River, this);
                }
            }

            /// <summary>
            /// A resource without a clone was registered before generation and is kept across
            /// clears. A clone-linked one lives only as long as its output.
            /// </summary>
            internal bool IsFixed => Clone == null;

            /// <summary>
            /// Also forwards the failure to the owning clone, so that clone's Complete refuses to
            /// publish.
            /// </summary>
            internal void RecordFailure(Exception Failure)
            {
                if (PreparationFailure == null)
                {
                    PreparationFailure = Failure;
                }

                Clone?.RecordFailure(Failure);
            }

            internal void RequirePrepared()
            {
                if (PreparationFailure != null)
                {
                    ExceptionPropagation.Throw(PreparationFailure);
                }
            }

            /// <summary>
            /// Called from the EnsureMeshExists and Rebuild patches. It estimates the mesh size,
            /// reserves it, installs the owned mesh, and returns whether the original Rebuild
            /// should run. It returns false for an empty extrude, whose mesh is simply cleared.
            /// </summary>
            internal bool PrepareRebuild()
            {
                RequirePrepared();
                // Empty means no container, no splines, or a zero-width range. For example, a
                // Range of (0.5, 0.5) yields an empty mesh.
                var Empty = !Extrude.Container || Extrude.Splines.Count == 0
                    || Extrude.Range.x == Extrude.Range.y;
                var EstimatedBytes = 0L;
#pragma warning disable CS0618 // Retained native spline mesh assignment
                if (!Empty)
                {
                    // Assigns a circular shape with the extrude's side count when none is set.
                    // This persists on the component.
                    Extrude.Shape ??= new global::UnityEngine.Splines.ExtrusionShapes.Circle
                    {
                        SideCount = Extrude.Sides
                    };
                    var Settings = new global::UnityEngine.Splines.ExtrudeSettings<global::UnityEngine.Splines.IExtrudeShape>(Extrude.Shape)
                    {
                        Radius = Extrude.Radius,
                        CapEnds = Extrude.Capped,
                        Range = Extrude.Range,
                        FlipNormals = Extrude.FlipNormals
                    };
                    int Vertices = 0, Indices = 0;
                    foreach (var ExtrudeSpline in Extrude.Splines)
                    {
                        // Splines with fewer than two knots produce no geometry and are left out
                        // of the estimate.
                        if (ExtrudeSpline.Count < 2)
                        {
                            continue;
                        }

                        // The segment count is spline length × range span × segments per unit. For
                        // example, length 10 with range 0 to 1 at 2 per unit gives 20.
                        var Length = ExtrudeSpline.GetLength() * Mathf.Abs(Settings.Range.y - Settings.Range.x)
                            * Extrude.SegmentsPerUnit;
                        // Rejects NaN, infinite, negative or int-overflowing segment counts before
                        // the cast below.
                        if (!float.IsFinite(Length) || Length < 0f || Length >= int.MaxValue)
                        {
                            throw new global::System.InvalidOperationException(
                                "Native spline segments exceed the supported count.");
                        }

                        // At least one segment. For example, a length of 0.4 truncates to 0 and
                        // becomes 1.
                        Settings.SegmentCount = Mathf.Max((int)Length, 1);
                        // Bounds 6 × (sides + 1) × (segments + 2) in long arithmetic, so the
                        // counts that SplineMesh computes next fit in int.
                        if (Extrude.Shape.SideCount < 0
                            || 6L * (Extrude.Shape.SideCount + 1L)
                                * (Settings.SegmentCount + 2L) > int.MaxValue)
                        {
                            throw new global::System.InvalidOperationException(
                                "Native spline geometry exceeds the supported count.");
                        }

                        global::UnityEngine.Splines.SplineMesh.GetVertexAndIndexCount(
                            ExtrudeSpline, Settings, out var SplineVertices, out var SplineIndices);
                        Vertices = checked(Vertices + SplineVertices);
                        Indices = checked(Indices + SplineIndices);
                    }

                    // Estimates 32 bytes per vertex plus 2 or 4 bytes per index. For example, 1000
                    // vertices and 6000 indices give 32000 + 12000 = 44000. At 70000 vertices the
                    // indices cost 4 bytes each.
                    EstimatedBytes = checked(32L * Vertices
                        + (Vertices < ushort.MaxValue ? 2L : 4L) * Indices);
                }

                // Reserves one mesh of the estimated size before touching any mesh references. An
                // empty extrude reserves 0 bytes.
                Budget?.ReserveNativeOutput(this, 0, 0, 1, EstimatedBytes);
                // Only the first takeover saves the displaced meshes. Later rebuilds reuse
                // OwnedMesh, so the originals recorded here are never overwritten by the owned
                // mesh itself.
                if (!OwnedMesh)
                {
                    BorrowedMesh = Extrude.m_Mesh;
                    BorrowedTarget = Extrude.m_TargetMesh;
                    Extrude.TryGetComponent(out Filter);
                    Extrude.TryGetComponent(out Collider);
                    BorrowedFilter = Filter ? Filter.sharedMesh : null;
                    BorrowedCollider = Collider ? Collider.sharedMesh : null;
                    OwnedMesh = new Mesh();
                    // Registering the mesh in RawMeshes keeps NativeOutputInventory.Complete from
                    // charging it as procedural output and lets OwnsRawSplineMesh recognise it.
                    RawMeshes.Add(OwnedMesh);
                    OwnedMesh.name = "<Spline Extruded Mesh>";
                    OwnedMesh.hideFlags = global::UnityEngine.HideFlags.HideAndDontSave;
                }

                // Reassigned on every call, in case other code replaced the extrude's or filter's
                // mesh since the last rebuild.
                Extrude.m_Mesh = OwnedMesh;
                Extrude.m_TargetMesh = OwnedMesh;
                if (Filter)
                {
                    Filter.sharedMesh = OwnedMesh;
                }

                // For an empty extrude the owned mesh is cleared, and a collider still using it is
                // detached so it has no zero-size shape.
                if (Empty)
                {
                    OwnedMesh.Clear();
                    if (Collider && Collider.sharedMesh == OwnedMesh)
                    {
                        Collider.sharedMesh = null;
                    }
                }

                return !Empty;
            }

            /// <summary>
            /// Puts back each displaced mesh only where the owned mesh is still assigned, so a mesh
            /// set later by other code is kept. It then destroys and unregisters the owned mesh.
            /// The budget entry is released even when no owned mesh exists.
            /// </summary>
            internal void ReleaseMesh()
            {
                if (OwnedMesh is not null)
                {
                    if (Extrude)
                    {
                        if (Extrude.m_Mesh == OwnedMesh)
                        {
                            Extrude.m_Mesh = BorrowedMesh;
                        }

                        if (Extrude.m_TargetMesh == OwnedMesh)
                        {
                            Extrude.m_TargetMesh = BorrowedTarget;
                        }
                    }

                    if (Filter && Filter.sharedMesh == OwnedMesh)
                    {
                        Filter.sharedMesh = BorrowedFilter;
                    }

                    if (Collider && Collider.sharedMesh == OwnedMesh)
                    {
                        Collider.sharedMesh = BorrowedCollider;
                    }

                    // Leaves OwnedMesh null so the next PrepareRebuild saves the current meshes
                    // afresh and builds a new owned mesh.
                    Object.DestroyImmediate(OwnedMesh);
                    RawMeshes.Remove(OwnedMesh);
                    OwnedMesh = null;
                }
#pragma warning restore CS0618
                Budget?.ReleaseNativeOutput(this);
            }

            /// <summary>
            /// Fully retires the resource: it releases the mesh, removes the extrude from
            /// RawSplines, removes the river link if this resource still holds it, and leaves its
            /// inventory's list.
            /// </summary>
            public void Dispose()
            {
                if (Released)
                {
                    return;
                }

                ReleaseMesh();
                RawSplines.Remove(Extrude);
                if (River is not null && RawRivers.TryGetValue(River, out var Current)
                    && ReferenceEquals(Current, this))
                {
                    RawRivers.Remove(River);
                }

                Owner.ForgetSpline(this);
                Released = true;
            }

            /// <summary>
            /// Destroys only generated children, those carrying JalletixGeneratedPrefabIdentity,
            /// under the river's lights, details and spline-object parents. Children without the
            /// identity are left in place.
            /// </summary>
            internal void ClearChildren()
            {
                void Clear(global::UnityEngine.Transform Parent)
                {
                    if (!Parent)
                    {
                        return;
                    }

                    // Iterates backwards, because destroying a child shifts the indices of the
                    // children after it.
                    for (var Index = Parent.childCount - 1; Index >= 0; Index--)
                    {
                        var Child = Parent.GetChild(Index);
                        if (Child.GetComponent<JalletixGeneratedPrefabIdentity>())
                        {
                            DestroyNativeOutput(Child.gameObject);
                        }
                    }
                }

                Clear(Lights);
                Clear(Details);
                Clear(River ? River.splineObjectParent : null);
            }
        }

        /// <summary>
        /// Marks an OnEnable or targetMesh-setter call on an owned extrude as in progress. The
        /// result of EnsureMeshExists's preparation can then be reused by a Rebuild inside the same
        /// call, instead of preparing twice. Calls nest through Previous.
        /// </summary>
        private sealed class RawSplineCall : global::System.IDisposable
        {
            private readonly RawSplineCall Previous;

            internal RawSplineMesh Owner { get; }
            /// <summary>
            /// Null until EnsureMeshExists prepares. Rebuild consumes the value and resets it to
            /// null.
            /// </summary>
            internal bool? PreparedRebuild { get; set; }

            /// <summary>
            /// Pushes itself as ActiveSplineCall. Dispose restores the previous call, so nested
            /// calls unwind in order.
            /// </summary>
            internal RawSplineCall(RawSplineMesh Owner)
            {
                this.Owner = Owner;
                Previous = ActiveSplineCall;
                ActiveSplineCall = this;
            }

            public void Dispose()
            {
                ActiveSplineCall = Previous;
            }
        }

        /// <summary>
        /// Replaces EnsureMeshExists for owned extrudes. It prepares the owned mesh and stores the
        /// result for an enclosing call on the same resource, and a failure is recorded before
        /// being rethrown.
        /// </summary>
        [HarmonyPatch(typeof(global::UnityEngine.Splines.SplineExtrude), "EnsureMeshExists")]
        private static class RawSplineEnsurePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(global::UnityEngine.Splines.SplineExtrude __instance)
            {
                // Returns null for flow-owned or untracked extrudes. Returning true then lets the
                // original method run untouched.
                var Resource = RawSplineOwner(__instance);
                if (Resource == null)
                {
                    return true;
                }

                try
                {
                    var Prepared = Resource.PrepareRebuild();
                    if (ActiveSplineCall is { } Current && ReferenceEquals(Current.Owner, Resource))
                    {
                        Current.PreparedRebuild = Prepared;
                    }
                }
                catch (Exception Failure)
                {
                    Resource.RecordFailure(Failure);
                    throw;
                }

                // False skips the original EnsureMeshExists, since the owned mesh has already been
                // installed.
                return false;
            }
        }

        /// <summary>
        /// Controls Rebuild for owned extrudes. It reuses a preparation stored by the enclosing
        /// call or prepares now, and the returned flag decides whether the original Rebuild builds
        /// into the owned mesh.
        /// </summary>
        [HarmonyPatch(typeof(global::UnityEngine.Splines.SplineExtrude), "Rebuild")]
        private static class RawSplineRebuildPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                global::UnityEngine.Splines.SplineExtrude __instance,
                out RawSplineMesh __state)
            {
                // The resource travels in __state so the finalizer can record a failure thrown
                // anywhere in Rebuild.
                __state = RawSplineOwner(__instance);
                var Resource = __state;
                if (Resource == null)
                {
                    return true;
                }

                // A stored result is consumed once. A second Rebuild in the same call prepares
                // again.
                if (ActiveSplineCall is { PreparedRebuild: { } Prepared } Current
                    && ReferenceEquals(Current.Owner, Resource))
                {
                    Current.PreparedRebuild = null;
                    return Prepared;
                }

                return Resource.PrepareRebuild();
            }

            /// <summary>
            /// Returning the exception unchanged means Harmony rethrows it. Recording it first
            /// makes Complete and the clone refuse publication.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(
                RawSplineMesh __state,
                Exception __exception)
            {
                if (__exception != null)
                {
                    __state?.RecordFailure(__exception);
                }

                return __exception;
            }
        }

        /// <summary>
        /// For registered extrudes, the extrude's own cleanup is replaced with ReleaseMesh, which
        /// restores the displaced meshes. It looks up RawSplines directly, so a cleanup never
        /// captures a new resource into the active clone.
        /// </summary>
        [HarmonyPatch(typeof(global::UnityEngine.Splines.SplineExtrude), "CleanupMesh")]
        private static class RawSplineCleanupPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(global::UnityEngine.Splines.SplineExtrude __instance)
            {
                if (!RawSplines.TryGetValue(__instance, out var Resource))
                {
                    return true;
                }

                Resource.ReleaseMesh();
                return false;
            }
        }

        /// <summary>
        /// Opens a RawSplineCall for the duration of OnEnable on an owned extrude. The finalizer
        /// closes it even when OnEnable throws.
        /// </summary>
        [HarmonyPatch(typeof(global::UnityEngine.Splines.SplineExtrude), "OnEnable")]
        private static class RawSplineEnablePatch
        {
            [HarmonyPrefix]
            private static void Prefix(
                global::UnityEngine.Splines.SplineExtrude __instance,
                out RawSplineCall __state)
            {
                var Resource = RawSplineOwner(__instance);
                __state = Resource == null ? null : new RawSplineCall(Resource);
            }

            [HarmonyFinalizer]
            private static void Finalizer(RawSplineCall __state)
            {
                __state?.Dispose();
            }
        }

        /// <summary>
        /// Same call scope around the targetMesh setter, so an EnsureMeshExists inside it and a
        /// following Rebuild share one preparation.
        /// </summary>
        [HarmonyPatch(typeof(global::UnityEngine.Splines.SplineExtrude), "targetMesh", MethodType.Setter)]
        private static class RawSplineTargetPatch
        {
            [HarmonyPrefix]
            private static void Prefix(
                global::UnityEngine.Splines.SplineExtrude __instance,
                out RawSplineCall __state)
            {
                var Resource = RawSplineOwner(__instance);
                __state = Resource == null ? null : new RawSplineCall(Resource);
            }

            [HarmonyFinalizer]
            private static void Finalizer(RawSplineCall __state)
            {
                __state?.Dispose();
            }
        }

        /// <summary>
        /// Adjusts LavaRiver.Clear. The prefix destroys the generated children of registered
        /// rivers, and the transpiler sends every destroy in Clear through
        /// DestroyCreatedLavaOutput.
        /// </summary>
        [HarmonyPatch(typeof(LavaRiver), "Clear")]
        private static class RawLavaClearPatch
        {
            [HarmonyPrefix]
            private static void Prefix(LavaRiver __instance)
            {
                if (RawRivers.TryGetValue(__instance, out var Resource))
                {
                    Resource.ClearChildren();
                }
            }

            /// <summary>
            /// Priority.Last makes this transpiler see the instructions after
            /// NativeOutputCapturePatch has rewritten DestroyImmediate to DestroyNativeOutput, so
            /// both forms are matched and redirected.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> Instructions)
            {
                var Destroy = AccessTools.DeclaredMethod(
                    typeof(global::UnityEngine.Object),
                    nameof(global::UnityEngine.Object.DestroyImmediate),
                    new[] { typeof(global::UnityEngine.Object) });
                var DestroyNative = AccessTools.DeclaredMethod(
                    typeof(NativeFeatureGeneration),
                    nameof(DestroyNativeOutput),
                    new[] { typeof(global::UnityEngine.Object) });
                var DestroyCreated = AccessTools.DeclaredMethod(
                    typeof(NativeFeatureGeneration),
                    nameof(DestroyCreatedLavaOutput),
                    new[] { typeof(global::UnityEngine.Object) });
                foreach (var Instruction in Instructions)
                {
                    if (Instruction.Calls(Destroy) || Instruction.Calls(DestroyNative))
                    {
                        // Only the call target changes. The argument on the stack is the same
                        // single Object, since all three methods take one Object.
                        Instruction.operand = DestroyCreated;
                    }

                    yield return Instruction;
                }
            }
        }

        /// <summary>
        /// State carried by the local that the rewritten RunAll state machines declare. Lease is
        /// null when entering swapped nothing, and Ambient is the Random state to restore on the
        /// outermost exit.
        /// </summary>
        private struct NativeRandomScope
        {
            internal GenerationLease Lease;
            internal UnityEngine.Random.State Ambient;

            internal NativeRandomScope(
                GenerationLease Lease,
                UnityEngine.Random.State Ambient)
            {
                this.Lease = Lease;
                this.Ambient = Ambient;
            }
        }

        /// <summary>
        /// A named delegate type is needed to take a MethodInfo for ExitNativeRandom, because of
        /// its ref parameter.
        /// </summary>
        private delegate void NativeRandomScopeAction(ref NativeRandomScope Scope);

        /// <summary>
        /// Replaces RockMaterialSwapper.Start entirely. It assigns the swapper's material to every
        /// MeshRenderer under its parents except those owned by a flow runtime, by surface
        /// textures, or by native materials in slot 0.
        /// </summary>
        [HarmonyPatch(typeof(RockMaterialSwapper), "Start")]
        private static class FlowMaterialOwnershipPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(RockMaterialSwapper __instance)
            {
                foreach (var Parent in __instance.parents)
                {
                    if (!Parent)
                    {
                        continue;
                    }

                    foreach (var Renderer in Parent.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // The != true comparisons treat a missing current run the same as "not
                        // owned", so the material is applied.
                        if (!NativeFlowRuntime.OwnsRenderer(Renderer)
                            && Map.CurrentRun?.SurfaceTextures.OwnsRenderer(Renderer) != true
                            && Map.CurrentRun?.NativeMaterials.OwnsSlot(Renderer, 0) != true)
                        {
                            Renderer.sharedMaterial = __instance.mat;
                        }
                    }
                }

                // False means the original Start never runs.
                return false;
            }
        }

        /// <summary>
        /// Tracks prefabs instantiated by HelperFunctions.InstantiatePrefab into owned, non-flow
        /// parents. The prefix opens a reservation, and the finalizer completes it with the
        /// instance or cancels it.
        /// </summary>
        [HarmonyPatch(typeof(HelperFunctions), "InstantiatePrefab",
            typeof(GameObject), typeof(Transform))]
        private static class InstantiateCapturePatch
        {
            [HarmonyPrefix]
            private static void Prefix(GameObject __0, Transform __1, out NativeSpawnReservation __state)
            {
                // A missing parent, an unowned parent, a flow-owned parent or no active lease all
                // leave __state null, and the call is then untracked.
                __state = __1 && OwnsGenerationOutput(__1)
                    && !NativeFlowRuntime.TryGetOwner(__1, out _)
                    ? BeginNativeSpawn(__0)
                    : null;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(
                Transform __1,
                GameObject __result,
                NativeSpawnReservation __state,
                Exception __exception)
            {
                // Untracked calls pass their exception through unchanged.
                if (__state == null)
                {
                    return __exception;
                }

                try
                {
                    if (__exception != null)
                    {
                        return __exception;
                    }

                    // If the lease was cancelled or ended during instantiation, a cancellation
                    // exception replaces the result, and Dispose in the finally releases the
                    // reservation.
                    if (!OwnsGenerationOutput(__1))
                    {
                        return MapRun.FeatureWriter.Cancelled();
                    }

                    // Returning null means the instantiation succeeded. Dispose afterwards is a
                    // no-op because Complete cleared Pending.
                    __state.Complete(__result);
                    return null;
                }
                finally
                {
                    __state.Dispose();
                }
            }
        }

        /// <summary>
        /// Rewrites the level generators' bodies so that
        /// Object.Instantiate&lt;GameObject&gt;(prefab, position, rotation, parent) goes through
        /// InstantiateNativeOutput and DestroyImmediate(Object) goes through DestroyNativeOutput.
        /// For PhysicsSimStep.Execute, the patched body is its enumerator's MoveNext.
        /// </summary>
        [HarmonyPatch]
        private static class NativeOutputCapturePatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(LavaRiver), "AddLights");
                yield return AccessTools.DeclaredMethod(typeof(LavaRiver), "addAlongSpline");
                yield return AccessTools.DeclaredMethod(typeof(LavaRiver), "SpawnItemsAlongSpline");
                yield return AccessTools.DeclaredMethod(typeof(LavaRiver), "Clear");
                yield return AccessTools.DeclaredMethod(
                    typeof(PropSpawner),
                    "Spawn",
                    new[] { typeof(PropSpawner.SpawnData) });
                yield return AccessTools.DeclaredMethod(typeof(PropSpawner), "Clear");
                yield return AccessTools.DeclaredMethod(typeof(DecorSpawner), "Clear");
                yield return AccessTools.DeclaredMethod(typeof(DesertRockSpawner), "Clear");
                yield return AccessTools.DeclaredMethod(typeof(Peak.TowerStacker), "delete");
                yield return AccessTools.DeclaredMethod(typeof(JungleVine), "PickTreePlatforms");
                yield return AccessTools.EnumeratorMoveNext(
                    AccessTools.DeclaredMethod(typeof(Peak.LevelGeneration.PhysicsSimStep), "Execute"));
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> Instructions)
            {
                // Taking the method from a delegate yields the closed generic
                // Instantiate<GameObject> overload that the targets call.
                var Instantiate = new Func<GameObject, Vector3, Quaternion, Transform, GameObject>(
                    global::UnityEngine.Object.Instantiate<GameObject>).Method;
                var TrackedInstantiate = AccessTools.DeclaredMethod(
                    typeof(NativeFeatureGeneration),
                    nameof(InstantiateNativeOutput),
                    new[]
                    {
                        typeof(GameObject),
                        typeof(Vector3),
                        typeof(Quaternion),
                        typeof(Transform)
                    });
                var Destroy = AccessTools.DeclaredMethod(
                    typeof(global::UnityEngine.Object),
                    nameof(global::UnityEngine.Object.DestroyImmediate),
                    new[] { typeof(global::UnityEngine.Object) });
                var DestroyNative = AccessTools.DeclaredMethod(
                    typeof(NativeFeatureGeneration),
                    nameof(DestroyNativeOutput),
                    new[] { typeof(Object) });
                foreach (var Instruction in Instructions)
                {
                    // Only plain call instructions are matched. Both replaced methods are static,
                    // so the stack shape is unchanged.
                    if (Instruction.opcode == OpCodes.Call
                        && Instruction.operand is MethodInfo Method)
                    {
                        if (Method == Instantiate)
                        {
                            Instruction.operand = TrackedInstantiate;
                        }
                        else if (Method == Destroy)
                        {
                            Instruction.operand = DestroyNative;
                        }
                    }

                    yield return Instruction;
                }
            }
        }

        /// <summary>
        /// Runs each time the grouper asks whether to wait for a frame, giving synchronous
        /// generation a chance to flush network traffic.
        /// </summary>
        [HarmonyPatch(typeof(PropGrouper), "ShouldWaitForFrame", MethodType.Getter)]
        private static class PropGrouperTransportPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PropGrouper __instance)
            {
                PumpOutgoingDuringSynchronousGeneration(__instance);
            }
        }

        /// <summary>
        /// Locates the async state machines of PropGrouper.RunAll(bool, bool) and of the single
        /// nested async method it calls, then rewrites both. Every resumption then runs on the
        /// generation's Random stream and restores the ambient stream before any suspension or
        /// completion, and their component discovery is limited to owned objects.
        /// </summary>
        [HarmonyPatch]
        private static class PropGrouperRandomPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var Factory = AccessTools.DeclaredMethod(
                    typeof(PropGrouper),
                    nameof(PropGrouper.RunAll),
                    new[] { typeof(bool), typeof(bool) })
                    ?? throw new MissingMethodException(
                        typeof(PropGrouper).FullName,
                        nameof(PropGrouper.RunAll));
                var Original = BindAsyncMoveNext(Factory);
                MethodInfo Nested = null;
                var Instructions = PatchProcessor.GetOriginalInstructions(Original);
                foreach (var Instruction in Instructions)
                {
                    // The nested method is identified as a call to a method declared in a type
                    // nested inside PropGrouper that returns the same type as RunAll. Finding two
                    // such calls throws.
                    if (Instruction.operand is MethodInfo Method
                        && (Instruction.opcode == OpCodes.Call
                            || Instruction.opcode == OpCodes.Callvirt)
                        && Method.DeclaringType?.DeclaringType == typeof(PropGrouper)
                        && Method.ReturnType == Factory.ReturnType)
                    {
                        if (Nested != null)
                        {
                            throw new global::System.Reflection.AmbiguousMatchException(
                                nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                                + " calls multiple nested async factories.");
                        }

                        Nested = Method;
                    }
                }

                // Returns both MoveNext methods. A missing nested call throws, so the patch fails
                // as a whole.
                return new[]
                {
                    Original,
                    BindAsyncMoveNext(Nested ?? throw new MissingMethodException(
                        nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                        + " has no nested async completion factory."))
                };
            }

            /// <summary>
            /// Resolves an async method to the instance MoveNext of the state-machine type named by
            /// its AsyncStateMachineAttribute. Anything else throws MissingMethodException.
            /// </summary>
            private static MethodBase BindAsyncMoveNext(MethodInfo Factory)
            {
                var StateMachineType = Factory.GetCustomAttribute<
                    global::System.Runtime.CompilerServices.AsyncStateMachineAttribute>()?.StateMachineType
                    ?? throw new MissingMethodException(
                        Factory.DeclaringType?.FullName + "." + Factory.Name
                        + " has no async state machine.");
                var StateMachine = StateMachineType;
                var NextMethod = AccessTools.DeclaredMethod(
                    StateMachine,
                    nameof(global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext),
                    global::System.Type.EmptyTypes)
                    ?? throw new MissingMethodException(
                        StateMachine.FullName,
                        nameof(global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext));
                if (NextMethod.IsStatic || NextMethod.ReturnType != typeof(void))
                {
                    throw new MissingMethodException(
                        StateMachine.FullName
                        + "."
                        + nameof(global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext)
                        + " has an incompatible signature.");
                }

                return NextMethod;
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions,
                ILGenerator generator,
                MethodBase __originalMethod)
            {
                // Rewrites one MoveNext. It checks the exact instruction shape first, then inserts
                // scope entry after the prologue and scope exits before completion, failure and
                // the shared return, then swaps discovery calls. Any mismatch throws, so a
                // different method body fails to patch instead of being altered wrongly.
                var codes = new List<CodeInstruction>(instructions);
                var StateMachine = __originalMethod.DeclaringType
                    ?? throw new MissingMethodException(
                        nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                        + " async state-machine type was not found.");
                // The state machine's fields for its resume state, its owner and its method
                // builder. Their names are fixed by C#'s async lowering, and each must exist.
                var State = AccessTools.DeclaredField(StateMachine, "<>1__state")
                    ?? throw new MissingFieldException(StateMachine.FullName, "<>1__state");
                var Owner = AccessTools.DeclaredField(StateMachine, "<>4__this")
                    ?? throw new MissingFieldException(StateMachine.FullName, "<>4__this");
                var Builder = AccessTools.DeclaredField(StateMachine, "<>t__builder")
                    ?? throw new MissingFieldException(StateMachine.FullName, "<>t__builder");
                // Set for the nested method, whose owner field holds an object that in turn
                // references the PropGrouper. Loading it lets the entry call receive the grouper.
                FieldInfo OuterOwner = null;
                // The exact counts the shape check accepts: 4 switch targets and 4 await sites for
                // RunAll, 5 of each for the nested method.
                var ExpectedStates = 4;
                var ExpectedAwaits = 4;
                if (Owner.FieldType != typeof(PropGrouper))
                {
                    OuterOwner = AccessTools.DeclaredField(Owner.FieldType, "<>4__this");
                    if (OuterOwner?.FieldType != typeof(PropGrouper))
                    {
                        throw new MissingFieldException(
                            nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                            + " async owner chain was not found.");
                    }

                    ExpectedStates = 5;
                    ExpectedAwaits = 5;
                }
                var Enter = new Func<PropGrouper, NativeRandomScope>(EnterNativeRandom).Method;
                MethodInfo Exit = new NativeRandomScopeAction(ExitNativeRandom).Method;

                // Accepts only this prologue: load state into local 0, load owner into local 1,
                // then a switch on the state that begins the try block with the expected number of
                // targets.
                if (codes.Count < 8
                    || codes[0].opcode != OpCodes.Ldarg_0
                    || codes[1].opcode != OpCodes.Ldfld
                    || !Equals(codes[1].operand, State)
                    || codes[2].opcode != OpCodes.Stloc_0
                    || codes[3].opcode != OpCodes.Ldarg_0
                    || codes[4].opcode != OpCodes.Ldfld
                    || !Equals(codes[4].operand, Owner)
                    || codes[5].opcode != OpCodes.Stloc_1
                    || codes[6].opcode != OpCodes.Ldloc_0
                    || codes[6].blocks.Count != 1
                    || codes[6].blocks[0].blockType != ExceptionBlockType.BeginExceptionBlock
                    || codes[7].opcode != OpCodes.Switch
                    || !(codes[7].operand is Label[] StateTargets)
                    || StateTargets.Length != ExpectedStates)
                {
                    throw new MissingMethodException(
                        nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                        + " async entry shape was not found.");
                }

                // Finds the builder's AwaitOnCompleted, SetException and SetResult calls. Each of
                // the latter two must appear exactly once.
                var FailureIndex = -1;
                var CompletionIndex = -1;
                var AwaitIndexes = new List<int>();
                for (var Index = 0; Index < codes.Count; Index++)
                {
                    if (!(codes[Index].operand is MethodInfo Method)
                        || Method.DeclaringType != Builder.FieldType)
                    {
                        continue;
                    }

                    switch (Method.Name)
                    {
                        case "AwaitOnCompleted":
                            AwaitIndexes.Add(Index);
                            break;
                        case "SetException":
                            if (FailureIndex >= 0)
                            {
                                throw new global::System.Reflection.AmbiguousMatchException(
                                    nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                                    + " SetException call is ambiguous.");
                            }

                            FailureIndex = Index;
                            break;
                        case "SetResult":
                            if (CompletionIndex >= 0)
                            {
                                throw new global::System.Reflection.AmbiguousMatchException(
                                    nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                                    + " SetResult call is ambiguous.");
                            }

                            CompletionIndex = Index;
                            break;
                    }
                }

                // Checks that SetException is preceded by loading the builder address and the
                // exception local and is followed by a leave to label L. SetResult must be
                // preceded by the builder address and followed by the final ret, which must carry
                // L.
                if (FailureIndex < 3
                    || CompletionIndex < 2
                    || CompletionIndex + 1 != codes.Count - 1
                    || codes[FailureIndex - 3].opcode != OpCodes.Ldarg_0
                    || codes[FailureIndex - 2].opcode != OpCodes.Ldflda
                    || !Equals(codes[FailureIndex - 2].operand, Builder)
                    || codes[FailureIndex - 1].opcode != OpCodes.Ldloc_S
                    || codes[FailureIndex + 1].opcode != OpCodes.Leave
                    || !(codes[FailureIndex + 1].operand is Label LeaveLabel)
                    || codes[CompletionIndex - 2].opcode != OpCodes.Ldarg_0
                    || codes[CompletionIndex - 1].opcode != OpCodes.Ldflda
                    || !Equals(codes[CompletionIndex - 1].operand, Builder)
                    || codes[CompletionIndex + 1].opcode != OpCodes.Ret
                    || !codes[CompletionIndex + 1].labels.Contains(LeaveLabel)
                    || AwaitIndexes.Count != ExpectedAwaits)
                {
                    throw new MissingMethodException(
                        nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                        + " async completion shape was not found.");
                }

                // Every await must leave straight to the same final ret, so an exit inserted there
                // covers all suspension paths.
                foreach (var AwaitIndex in AwaitIndexes)
                {
                    if (AwaitIndex + 1 >= codes.Count
                        || codes[AwaitIndex + 1].opcode != OpCodes.Leave
                        || !(codes[AwaitIndex + 1].operand is Label AwaitLeaveLabel)
                        || !codes[CompletionIndex + 1].labels.Contains(AwaitLeaveLabel))
                    {
                        throw new MissingMethodException(
                            nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                            + " async suspension shape was not found.");
                    }
                }

                // A new local holds the NativeRandomScope across the body.
                var Scope = generator.DeclareLocal(typeof(NativeRandomScope));
                // Inserts run from the highest index down so earlier indices stay valid. The exit
                // before the final ret takes over its labels, so every leave that jumps there
                // (awaits, the failure path) runs the exit first.
                Insert(CompletionIndex + 1, true);
                // An exit before SetResult restores the ambient state before the builder is told
                // the method finished. The later exit at ret is then a no-op, because
                // ExitNativeRandom clears Scope.Lease.
                Insert(CompletionIndex - 2, false);
                // The same before SetException, so a failing run also restores the ambient state
                // before reporting.
                Insert(FailureIndex - 3, false);
                // The try-begin marker moves from ldloc.0 onto this new first instruction, so the
                // entry call runs inside the method's own try. If it throws, the method's catch
                // reports the exception through SetException with the scope still default.
                var Assign = new CodeInstruction(OpCodes.Ldloc_1);
                Assign.blocks.AddRange(codes[6].blocks);
                codes[6].blocks.Clear();
                var PrologueSuffix = new List<CodeInstruction> { Assign };
                // For the nested method the grouper is one field further in, so its owner's field
                // is loaded before the call.
                if (OuterOwner != null)
                {
                    PrologueSuffix.Add(
                        new CodeInstruction(OpCodes.Ldfld, OuterOwner));
                }

                PrologueSuffix.Add(new CodeInstruction(OpCodes.Call, Enter));
                PrologueSuffix.Add(new CodeInstruction(OpCodes.Stloc, Scope));
                // Inserted right after stloc.1, where local 1 already holds the owner.
                codes.InsertRange(6, PrologueSuffix);
                if (OuterOwner == null)
                {
                    // RunAll's GetComponentsInChildren<LevelGenStep>() becomes
                    // OwnedSteps(grouper). The grouper reference already on the stack becomes the
                    // static call's argument.
                    var Steps = new Func<PropGrouper, LevelGenStep[]>(OwnedSteps).Method;
                    var ReplacedSteps = false;
                    foreach (var Instruction in codes)
                    {
                        if (Instruction.operand is MethodInfo Method
                            && Method.IsGenericMethod
                            && Method.Name == nameof(Component.GetComponentsInChildren)
                            && Method.GetParameters().Length == 0
                            && Method.GetGenericArguments() is { Length: 1 } Arguments
                            && Arguments[0] == typeof(LevelGenStep))
                        {
                            if (ReplacedSteps)
                            {
                                throw new global::System.Reflection.AmbiguousMatchException(
                                    nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                                    + " LevelGenStep discovery is ambiguous.");
                            }

                            // A static call consumes the same single stack argument, so callvirt
                            // can be replaced outright.
                            Instruction.opcode = OpCodes.Call;
                            Instruction.operand = Steps;
                            ReplacedSteps = true;
                        }
                    }

                    // Finding no discovery call is an error, since generation would otherwise run
                    // every step under the grouper.
                    if (!ReplacedSteps)
                    {
                        throw new MissingMethodException(
                            nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                            + " LevelGenStep discovery was not found.");
                    }
                }
                else
                {
                    // The nested method's GetComponentsInChildren<ILevelGenFinalizer>() becomes
                    // OwnedFinalizers(grouper), matched and replaced the same way.
                    var Findings = new Func<PropGrouper, ILevelGenFinalizer[]>(OwnedFinalizers).Method;
                    var ReplacedFinalizers = false;
                    foreach (var Instruction in codes)
                    {
                        if (Instruction.operand is MethodInfo Method
                            && Method.IsGenericMethod
                            && Method.Name == nameof(Component.GetComponentsInChildren)
                            && Method.GetParameters().Length == 0
                            && Method.GetGenericArguments() is { Length: 1 } Arguments
                            && Arguments[0] == typeof(ILevelGenFinalizer))
                        {
                            if (ReplacedFinalizers)
                            {
                                throw new global::System.Reflection.AmbiguousMatchException(
                                    nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                                    + " finalizer discovery is ambiguous.");
                            }

                            Instruction.opcode = OpCodes.Call;
                            Instruction.operand = Findings;
                            ReplacedFinalizers = true;
                        }
                    }

                    if (!ReplacedFinalizers)
                    {
                        throw new MissingMethodException(
                            nameof(PropGrouper) + "." + nameof(PropGrouper.RunAll)
                            + " finalizer discovery was not found.");
                    }
                }

                // Walks backwards so that insertions do not shift instructions still to be
                // visited. A leave that carries exception-block markers hands them to a nop bridge
                // placed after it, and a leave directly followed by a marked instruction gets a
                // nop between them.
                for (var Index = codes.Count - 1; Index >= 0; Index--)
                {
                    var Instruction = codes[Index];
                    if (Instruction.opcode != OpCodes.Leave
                        && Instruction.opcode != OpCodes.Leave_S)
                    {
                        continue;
                    }

                    if (Instruction.blocks.Count > 0)
                    {
                        var Bridge = new CodeInstruction(OpCodes.Nop);
                        Bridge.blocks.AddRange(Instruction.blocks);
                        Instruction.blocks.Clear();
                        codes.InsertRange(Index + 1, new[]
                        {
                            new CodeInstruction(OpCodes.Nop),
                            Bridge
                        });
                    }
                    else if (Index + 1 < codes.Count && codes[Index + 1].blocks.Count > 0)
                    {
                        codes.Insert(Index + 1, new CodeInstruction(OpCodes.Nop));
                    }
                }

                return codes;

                // Inserts "ldloca scope; call ExitNativeRandom" at index. With moveLabels set,
                // jumps that targeted the old instruction now run the exit first.
                void Insert(int index, bool moveLabels)
                {
                    var Scoped = new CodeInstruction(OpCodes.Ldloca, Scope);
                    if (moveLabels)
                    {
                        Scoped.labels.AddRange(codes[index].labels);
                        codes[index].labels.Clear();
                    }

                    codes.InsertRange(index, new[]
                    {
                        Scoped,
                        new CodeInstruction(OpCodes.Call, Exit)
                    });
                }
            }
        }

        /// <summary>
        /// While a generation is active for this grouper, ClearAll clears only that generation's
        /// owned steps, towers and spline meshes and then runs the lease's AfterClear. The
        /// original, which would clear the whole grouper, is skipped.
        /// </summary>
        [HarmonyPatch(typeof(PropGrouper), "ClearAll")]
        private static class ClearPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(PropGrouper __instance)
            {
                var Lease = activeLease;
                if (Lease == null || !ReferenceEquals(Lease.Grouper, __instance))
                {
                    return true;
                }

                Clear(Lease.Ownership);
                Lease.AfterClear?.Invoke();
                return false;
            }
        }

        /// <summary>
        /// MapPublication.SuppressOriginals runs before every RunAll, whether native generation is
        /// active or not.
        /// </summary>
        [HarmonyPatch(typeof(PropGrouper), "RunAll")]
        private static class GenerationPatch
        {
            [HarmonyPrefix]
            private static void Prefix() => MapPublication.SuppressOriginals();
        }

        /// <summary>
        /// Picks the most deeply nested root that equals or contains Candidate. A later root
        /// replaces the current choice only when it lies inside it. For example, roots [A, A/B]
        /// with candidate A/B/C give A/B and Rank 1, while roots [A/B, A] give A/B and Rank 0.
        /// </summary>
        internal static global::UnityEngine.Transform DeepestRoot(
            global::System.Collections.Generic.IReadOnlyList<global::UnityEngine.Transform> Roots,
            global::UnityEngine.Transform Candidate,
            out int Rank)
        {
            // Rank stays -1 and the result null for a missing candidate or one no root contains.
            Rank = -1;
            if (!Candidate)
            {
                return null;
            }

            global::UnityEngine.Transform Selected = null;
            for (var Index = 0; Index < Roots.Count; Index++)
            {
                var Root = Roots[Index];
                // Roots that are missing or destroyed are skipped rather than treated as errors.
                if (Root && (Candidate.GetInstanceID() == Root.GetInstanceID()
                    || Candidate.IsChildOf(Root)))
                {
                    if (!Selected || Root.IsChildOf(Selected))
                    {
                        Rank = Index;
                        Selected = Root;
                    }
                }
            }

            return Selected;
        }

        /// <summary>
        /// True only while the lease with this epoch is active and not cancelled, and root is
        /// itself one of the declared roots rather than merely inside one.
        /// </summary>
        internal static bool IsCurrent(global::UnityEngine.Transform root, long epoch)
        {
            var lease = activeLease;
            return lease != null
                && !lease.Cancelled
                && lease.Epoch == epoch
                && OwnsRoot(lease, root);
        }

        internal static bool HasLiveOperation { get => activeLease != null; }

        internal static bool OwnsRawSplineMesh(global::UnityEngine.Mesh Mesh)
        {
            return RawMeshes.Contains(Mesh);
        }

        /// <summary>
        /// Decides whether a SplineExtrude's mesh belongs to this class. Flow-owned extrudes never
        /// do. A registered extrude returns its resource. An unregistered one is captured into the
        /// active clone if there is one, and otherwise yields null, so the original spline code
        /// runs.
        /// </summary>
        private static RawSplineMesh RawSplineOwner(global::UnityEngine.Splines.SplineExtrude Extrude)
        {
            if (NativeFlowRuntime.TryGetOwner(Extrude.transform, out _))
            {
                return null;
            }

            if (RawSplines.TryGetValue(Extrude, out var Resource))
            {
                return Resource;
            }

            return ActiveClone?.Capture(Extrude);
        }

        /// <summary>
        /// Gives an extrude's filter a fresh Mesh only when no RawSplineMesh owns it.
        /// </summary>
        private static void AssignNativeLavaMesh(global::UnityEngine.Splines.SplineExtrude Extrude)
        {
            if (RawSplineOwner(Extrude) == null)
            {
                Extrude.GetComponent<global::UnityEngine.MeshFilter>().mesh = new global::UnityEngine.Mesh();
            }
        }

        /// <summary>
        /// Replacement for destroys inside LavaRiver.Clear. Ungenerated objects under a river with
        /// a registered resource are kept, and everything else goes through DestroyNativeOutput.
        /// </summary>
        private static void DestroyCreatedLavaOutput(global::UnityEngine.Object Output)
        {
            if (Output is global::UnityEngine.GameObject Root && Root
                && Root.GetComponentInParent<LavaRiver>(true) is { } River
                && RawRivers.ContainsKey(River)
                && !Root.GetComponent<JalletixGeneratedPrefabIdentity>())
            {
                return;
            }

            DestroyNativeOutput(Output);
        }

        /// <summary>
        /// Returns the active, owned TreePlatforms under the current roots, once each, in root
        /// order. It throws when no lease exists or the lease is no longer current.
        /// </summary>
        internal static TreePlatform[] CaptureOwnedTreePlatforms()
        {
            var Generation = activeLease ?? throw new global::System.InvalidOperationException(
                "Platform capture requires the current generation lease.");
            Generation.RequireCurrent();
            var Values = new global::System.Collections.Generic.List<TreePlatform>();
            var Seen = new global::System.Collections.Generic.HashSet<TreePlatform>();
            foreach (var Root in Generation.Ownership.Roots)
            {
                foreach (var Platform in Root.GetComponentsInChildren<TreePlatform>(true))
                {
                    if (Platform.gameObject.activeInHierarchy
                        && Generation.Ownership.Contains(Platform.transform)
                        && Seen.Add(Platform))
                    {
                        Values.Add(Platform);
                    }
                }
            }

            return Values.ToArray();
        }

        /// <summary>
        /// False without a lease, after cancellation, or for transforms outside the ownership.
        /// </summary>
        internal static bool OwnsGenerationOutput(global::UnityEngine.Transform Value)
        {
            var Lease = activeLease;
            return Lease != null && !Lease.Cancelled && Lease.Ownership.Contains(Value);
        }

        /// <summary>
        /// Reapplies each enabled RockMaterialSwapper's material after generation. It uses the same
        /// exclusions as FlowMaterialOwnershipPatch and additionally requires the swapper and each
        /// renderer to be owned by the grouper as outer root.
        /// </summary>
        private static void ReapplyRockMaterials(PropGrouper grouper)
        {
            foreach (var Swapper in grouper.GetComponentsInChildren<RockMaterialSwapper>(true))
            {
                if (!Swapper.isActiveAndEnabled
                    || !Map.CurrentRun.HookedGeneration.OwnedByOuter(
                        grouper.transform,
                        Swapper.transform))
                {
                    continue;
                }

                foreach (var Parent in Swapper.parents)
                {
                    if (!Parent)
                    {
                        continue;
                    }

                    foreach (var Renderer in Parent.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (!NativeFlowRuntime.OwnsRenderer(Renderer)
                            && Map.CurrentRun.SurfaceTextures.OwnsRenderer(Renderer) != true
                            && Map.CurrentRun.NativeMaterials.OwnsSlot(Renderer, 0) != true
                            && Map.CurrentRun.HookedGeneration.OwnedByOuter(
                                grouper.transform,
                                Renderer.transform))
                        {
                            Renderer.sharedMaterial = Swapper.mat;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dictionary indexing throws KeyNotFoundException when the grouper has no recorded
        /// ownership.
        /// </summary>
        internal static NativeOutputInventory OutputInventory(PropGrouper Grouper)
        {
            return OwnedFeatures[Grouper].Outputs;
        }

        /// <summary>
        /// Returns null when no generation is active. Otherwise it checks that the lease is still
        /// current, then starts a reservation on that generation's inventory.
        /// </summary>
        internal static NativeSpawnReservation BeginNativeSpawn(
            global::UnityEngine.GameObject Prefab,
            bool TrackFootprint = true)
        {
            var Generation = activeLease;
            if (Generation == null)
            {
                return null;
            }

            RequireCurrentLease(Generation);
            return Generation.Ownership.Outputs.Begin(Prefab, TrackFootprint);
        }

        /// <summary>
        /// Replaces Object.Instantiate in the patched generators. Outside a generation, or for
        /// unowned or flow-owned parents, it instantiates plainly. Otherwise the clone is reserved,
        /// and its footprint is tracked unless the parent is prop-interaction geometry.
        /// </summary>
        private static global::UnityEngine.GameObject InstantiateNativeOutput(
            global::UnityEngine.GameObject Prefab,
            global::UnityEngine.Vector3 Position,
            global::UnityEngine.Quaternion Rotation,
            global::UnityEngine.Transform Parent)
        {
            var Generation = activeLease;
            if (Generation == null || !Generation.Ownership.Contains(Parent)
                || NativeFlowRuntime.TryGetOwner(Parent, out _))
            {
                return global::UnityEngine.Object.Instantiate(Prefab, Position, Rotation, Parent);
            }

            // Checked before reserving, so a cancelled lease throws without touching the
            // inventory.
            RequireCurrentLease(Generation);
            using var Reservation = Generation.Ownership.Outputs.Begin(
                Prefab,
                !PropInteractionRuntime.OwnsNativeGeometry(Parent));
            var Output = global::UnityEngine.Object.Instantiate(
                Prefab, Position, Rotation, Parent);
            var Completed = false;
            try
            {
                // Checked again after instantiation, since component callbacks during Instantiate
                // can run arbitrary code, including cancellation.
                RequireCurrentLease(Generation);
                Reservation.Complete(Output);
                Completed = true;
                return Output;
            }
            finally
            {
                // Any failure after instantiation destroys the new object through
                // DestroyNativeOutput. The using statement then releases the pending reservation.
                if (!Completed && Output)
                {
                    DestroyNativeOutput(Output);
                }
            }
        }

        /// <summary>
        /// Destroys an object and everything this class attached to it. Non-GameObjects and already
        /// destroyed objects are simply destroyed. Every step's failure is collected, so later
        /// steps still run. A single failure is rethrown as is, and several are wrapped in
        /// AggregateException.
        /// </summary>
        internal static void DestroyNativeOutput(global::UnityEngine.Object Output)
        {
            if (Output is not global::UnityEngine.GameObject Root || !Root)
            {
                global::UnityEngine.Object.DestroyImmediate(Output);
                return;
            }

            List<Exception> Failures = null;
            Component[] Components = System.Array.Empty<Component>();
            // Components are listed before anything is destroyed, including inactive ones. If
            // listing fails, the array stays empty and only the destroy is attempted.
            CleanupOperations.Capture(ref Failures, () =>
                Components = Root.GetComponentsInChildren<Component>(true));
            // Renderers and shader effects are retired from the fog runtime while their objects
            // still exist.
            foreach (var Component in Components)
            {
                if (Component is Renderer Renderer)
                {
                    CleanupOperations.Capture(
                        ref Failures,
                        () => NativeFogRenderRuntime.RetireRenderer(Renderer));
                }
                else if (Component is ShaderEffect Effect)
                {
                    CleanupOperations.Capture(
                        ref Failures,
                        () => NativeFogRenderRuntime.RetireEffect(Effect));
                }
            }

            // Flow conditions are released, and spline resources disposed, before destruction.
            // Their displaced meshes are restored while the extrude is still alive.
            foreach (var Component in Components)
            {
                if (Component is JalletixNativeFlowCondition Condition)
                {
                    CleanupOperations.Capture(ref Failures, Condition.Release);
                }
                else if (Component is global::UnityEngine.Splines.SplineExtrude Extrude
                    && RawSplines.TryGetValue(Extrude, out var Resource))
                {
                    CleanupOperations.Capture(ref Failures, Resource.Dispose);
                }
            }

            CleanupOperations.Capture(
                ref Failures,
                () => global::UnityEngine.Object.DestroyImmediate(Output));
            // Identities are released after the destroy.
            foreach (var Component in Components)
            {
                if (Component is JalletixGeneratedPrefabIdentity Identity)
                {
                    CleanupOperations.Capture(ref Failures, Identity.Release);
                }
            }

            if (Failures is { Count: 1 })
            {
                ExceptionPropagation.Throw(Failures[0]);
            }

            if (Failures != null)
            {
                throw new global::System.AggregateException(
                    "Native output cleanup failed.",
                    Failures);
            }
        }

        /// <summary>
        /// Delegates to the lease's flow binder. It throws without a lease and returns an empty
        /// array when no binder was supplied.
        /// </summary>
        internal static NativeFlowRuntime[] BindGeneratedFlows(
            global::UnityEngine.GameObject Prefab,
            global::UnityEngine.GameObject Instance)
        {
            var Generation = activeLease ?? throw new InvalidOperationException(
                "Generated flow binding has no native generation lease.");
            RequireCurrentLease(Generation);
            return Generation.BindGeneratedFlows?.Invoke(Prefab, Instance)
                ?? Array.Empty<NativeFlowRuntime>();
        }

        /// <summary>
        /// Runs the seeded configuration pass over the grouper. It applies native variations, runs
        /// a temporary VariantObjectSelector if required or if anything was applied, runs every
        /// eligible IGenConfigStep, and returns the chosen selections. The lease is rechecked
        /// between steps, so cancellation stops the pass.
        /// </summary>
        private static VariationSelection[] Configure(
            GenerationOperation.Configuration Configuration,
            GenerationLease Lease)
        {
            var Root = Lease.Grouper.transform;
            // A null applier counts as nothing applied, with no pre-applied swappers.
            var ApplicationResult = Configuration.ApplyNativeVariations?.Invoke()
                ?? (false, Array.Empty<VariationSwapper>());
            if (Configuration.RequiresNativeVariantSelection || ApplicationResult.Applied)
            {
                // The selector is added to the grouper, run once and destroyed immediately, even
                // if RunStep throws.
                var Selector = Root.gameObject.AddComponent<VariantObjectSelector>();
                try
                {
                    Selector.RunStep();
                }
                finally
                {
                    Object.DestroyImmediate(Selector);
                }

                Lease.RequireCurrent();
            }

            var Resolution = Configuration.Resolution?.Prepare(Root);
            var Selectors = Resolution?.Selectors ?? Array.Empty<VariantObjectSelector>();
            // Includes inactive components. Inactive ones run only if they are selectors listed by
            // the resolution.
            foreach (var Step in Root.GetComponentsInChildren<IGenConfigStep>(true))
            {
                Lease.RequireCurrent();
                var Component = (Component)Step;
                var Owner = Lease.Roots.DeepestRoot(Component.transform, out _);
                // Skips steps outside any declared root, outside the ownership, or inside output
                // generated by NativeCollision.
                if (!Owner || !Lease.Ownership.Contains(Component.transform)
                    || NativeCollision.IsGeneratedOutput(Root, Component.transform))
                {
                    continue;
                }

                var Selector = Step as VariantObjectSelector;
                if (!Component.gameObject.activeInHierarchy
                    && (Selector == null || Array.IndexOf(Selectors, Selector) < 0))
                {
                    continue;
                }

                // Swappers already applied by ApplyNativeVariations are not run a second time.
                if (Step is VariationSwapper Swapper
                    && Array.IndexOf(ApplicationResult.Roots, Swapper) >= 0)
                {
                    continue;
                }

                // A swapper runs only if every variation lies under its deepest owning root. See
                // CanConfigure.
                if (Step is VariationSwapper OwnedSwapper && !CanConfigure(Owner, OwnedSwapper))
                {
                    continue;
                }

                Step.RunStep();
                // After the step runs, a material swapper that chose a theme and is not
                // force-disabled applies it.
                if (Step is ChildMaterialSwapper Material
                    && !Material.forceDisable && Material.chosenTheme is not null)
                {
                    Lease.RequireCurrent();
                    Material.ApplyRandomTheme();
                }
            }

            Lease.RequireCurrent();
            // With a resolution, its own capture is used. Otherwise the active selections are read
            // back from the hierarchy.
            return Resolution != null
                ? Resolution.CaptureSelections()
                : CaptureNativeSelections(Root);
        }

        /// <summary>
        /// Collects the active choice of each configurable VariationSwapper as swapper path and
        /// chosen parent path, and each active VariantObject as its group number and its path. It
        /// sorts the result ordinally by RootPath, then Id, so the result does not depend on
        /// hierarchy traversal order.
        /// </summary>
        private static VariationSelection[] CaptureNativeSelections(Transform Root)
        {
            var Values = new List<VariationSelection>();
            foreach (var Swapper in Root.GetComponentsInChildren<VariationSwapper>(true))
            {
                if (!Swapper.gameObject.activeInHierarchy || !CanConfigure(Root, Swapper))
                {
                    continue;
                }

                foreach (var Variation in Swapper.Variations)
                {
                    if (Variation.parent.activeSelf)
                    {
                        Values.Add(new VariationSelection(
                            DeterministicObjectIdentity.RelativeComponentPath(Swapper, Root),
                            DeterministicObjectIdentity.RelativeComponentPath(
                                Variation.parent.transform, Root)));
                    }
                }
            }

            foreach (var Variant in Root.GetComponentsInChildren<VariantObject>(true))
            {
                if (Variant && Variant.gameObject.activeSelf)
                {
                    // The group's integer value is written with invariant culture. For example,
                    // group 3 becomes "3" on every locale.
                    Values.Add(new VariationSelection(
                        ((int)Variant.group).ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                        DeterministicObjectIdentity.RelativeComponentPath(Variant, Root)));
                }
            }

            Values.Sort((Left, Right) =>
            {
                var Order = global::System.StringComparer.Ordinal.Compare(
                    Left.RootPath,
                    Right.RootPath);
                return Order == 0
                    ? global::System.StringComparer.Ordinal.Compare(Left.Id, Right.Id)
                    : Order;
            });
            return Values.ToArray();
        }

        /// <summary>
        /// A swapper is configurable only with at least two variations, each with a live parent
        /// equal to or under root. A single-variation swapper has nothing to choose.
        /// </summary>
        private static bool CanConfigure(Transform root, VariationSwapper swapper)
        {
            var Variations = swapper.Variations;
            if (Variations == null || Variations.Length <= 1)
            {
                return false;
            }

            foreach (var Variation in Variations)
            {
                if (Variation == null || !Variation.parent)
                {
                    return false;
                }

                var Parent = Variation.parent.transform;
                if (Parent != root && !Parent.IsChildOf(root))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requests cancellation of the active lease, without removing it, and resets RPC deferral.
        /// Run clears activeLease during its own cleanup.
        /// </summary>
        internal static void Reset()
        {
            activeLease?.Cancel();
            GeneratedRpcDeferral.Reset();
        }

        /// <summary>
        /// Disposes every recorded inventory, collecting failures, and forgets all ownership. It
        /// refuses while a generation is active.
        /// </summary>
        internal static void ReleaseOwnership()
        {
            if (activeLease != null)
            {
                throw new InvalidOperationException(
                    "Native feature ownership cannot be released while generation is active.");
            }

            List<Exception> Failures = null;
            foreach (var Ownership in OwnedFeatures.Values)
            {
                CleanupOperations.Capture(ref Failures, Ownership.Outputs.Dispose);
            }

            OwnedFeatures.Clear();
            GeneratedGeometryBudget.ThrowFailures(Failures);
        }

        /// <summary>
        /// Retires the grouper from the current run's registries. With recorded ownership, it
        /// clears only owned output, disposes the inventory and forgets the grouper. Without it, it
        /// falls back to the grouper's own ClearAll.
        /// </summary>
        internal static void Clear(PropGrouper grouper)
        {
            Map.CurrentRun?.PropInteractions.Retire(grouper.gameObject);
            Map.CurrentRun?.SurfaceTextures.Retire(grouper.gameObject);
            Map.CurrentRun?.NativeMaterials.Retire(grouper.gameObject);
            Map.CurrentRun?.NativeSpawners.Retire(grouper.gameObject, true);
            Map.CurrentRun?.ClimbingFixtures.Retire(grouper.gameObject);
            Map.CurrentRun?.NativeSpawns.RetireOutputs(grouper.gameObject);
            if (!OwnedFeatures.TryGetValue(grouper, out var Ownership))
            {
                grouper.ClearAll();
                return;
            }

            Clear(Ownership);
            Ownership.Outputs.Dispose();
            OwnedFeatures.Remove(grouper);
        }

        /// <summary>
        /// Clears every level step under Root that the outer root owns, except tower stackers.
        /// </summary>
        internal static void ClearDeferredOutput(global::UnityEngine.Transform Root)
        {
            foreach (var Step in Root.GetComponentsInChildren<LevelGenStep>(true))
            {
                if (Step && Step is not Peak.TowerStacker
                    && Map.CurrentRun.HookedGeneration.OwnedByOuter(Root, Step.transform))
                {
                    Step.Clear();
                }
            }
        }

        /// <summary>
        /// Null without an active lease. Otherwise it gives the deepest declared root containing
        /// Value.
        /// </summary>
        internal static global::UnityEngine.Transform ActiveFeatureRoot(global::UnityEngine.Transform Value)
        {
            var Lease = activeLease;
            return Lease == null ? null : Lease.Roots.DeepestRoot(Value, out _);
        }

        /// <summary>
        /// True for strict descendants of an active root, and false for a root itself or for
        /// unowned values.
        /// </summary>
        internal static bool IsActiveDescendant(global::UnityEngine.Transform Value)
        {
            var Root = ActiveFeatureRoot(Value);
            return Root != null && Value.GetInstanceID() != Root.GetInstanceID();
        }

        /// <summary>
        /// True only when Value resolves to itself, meaning it is exactly one of the declared
        /// roots.
        /// </summary>
        private static bool OwnsRoot(GenerationLease Lease, Transform Value)
        {
            var Owner = Lease.Roots.DeepestRoot(Value, out _);
            return Owner != null && Owner.GetInstanceID() == Value.GetInstanceID();
        }

        /// <summary>
        /// Replaces RunAll's step discovery. For any other grouper, or with no lease, it returns
        /// the normal result. Otherwise it lists active, owned steps once each, leaving out towers
        /// that need no generation. Steps with a critical rank come first, by rank and then
        /// discovery order. For example, A(2), B, C(1), D(2) become C, A, D, B.
        /// </summary>
        private static LevelGenStep[] OwnedSteps(PropGrouper Grouper)
        {
            var Generation = activeLease;
            if (Generation == null || !ReferenceEquals(Generation.Grouper, Grouper))
            {
                return Grouper.GetComponentsInChildren<LevelGenStep>();
            }

            var Regular = new global::System.Collections.Generic.List<LevelGenStep>();
            var Critical = Generation.CriticalRanks == null
                ? null
                : new global::System.Collections.Generic.List<(int Rank, int Order, LevelGenStep Step)>();
            var Seen = new HashSet<int>();
            foreach (var Root in Generation.Roots)
            {
                // Roots inactive in the hierarchy contribute nothing. The parameterless
                // GetComponentsInChildren below also skips inactive children.
                if (!Root.gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (var Step in Root.GetComponentsInChildren<LevelGenStep>())
                {
                    if (!Step
                        || !Generation.Ownership.Contains(Step.transform)
                        || !Seen.Add(Step.GetInstanceID())
                        || Step is Peak.TowerStacker Stacker
                            && !Generation.Ownership.Towers.RequiresGeneration(Stacker))
                    {
                        continue;
                    }

                    if (Critical != null
                        && Generation.CriticalRanks.TryGetValue(Step, out var CriticalRank))
                    {
                        Critical.Add((CriticalRank, Critical.Count, Step));
                    }
                    else
                    {
                        Regular.Add(Step);
                    }
                }
            }

            if (Critical is { Count: > 0 })
            {
                Critical.Sort((Left, Right) =>
                {
                    var Rank = Left.Rank.CompareTo(Right.Rank);
                    return Rank == 0 ? Left.Order.CompareTo(Right.Order) : Rank;
                });
                var Ordered = new LevelGenStep[Critical.Count + Regular.Count];
                for (var Index = 0; Index < Critical.Count; Index++)
                {
                    Ordered[Index] = Critical[Index].Step;
                }

                Regular.CopyTo(Ordered, Critical.Count);
                return Ordered;
            }

            return Regular.ToArray();
        }

        /// <summary>
        /// Replaces the nested method's finalizer discovery. It keeps owned finalizers under active
        /// roots, once each, in root order.
        /// </summary>
        private static ILevelGenFinalizer[] OwnedFinalizers(PropGrouper grouper)
        {
            var Generation = activeLease;
            if (Generation == null || !ReferenceEquals(Generation.Grouper, grouper))
            {
                return grouper.GetComponentsInChildren<ILevelGenFinalizer>();
            }

            var Values = new global::System.Collections.Generic.List<ILevelGenFinalizer>();
            var Seen = new HashSet<int>();
            foreach (var Root in Generation.Roots)
            {
                if (!Root.gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (var Finding in Root.GetComponentsInChildren<ILevelGenFinalizer>())
                {
                    var Component = (Component)Finding;
                    if (Component && Generation.Ownership.Contains(Component.transform)
                        && Seen.Add(Component.GetInstanceID()))
                    {
                        Values.Add(Finding);
                    }
                }
            }

            return Values.ToArray();
        }

        /// <summary>
        /// Clears an ownership's output. Owned non-tower steps are collected first, then each is
        /// cleared, then towers, then fixed spline meshes. Each stage's failure is collected, so
        /// later stages still run.
        /// </summary>
        private static void Clear(FeatureOwnership Ownership)
        {
            var Steps = new global::System.Collections.Generic.List<LevelGenStep>();
            var Seen = new HashSet<int>();
            foreach (var Root in Ownership.Roots)
            {
                if (!Root)
                {
                    continue;
                }

                foreach (var Step in Root.GetComponentsInChildren<LevelGenStep>(true))
                {
                    // Tower stackers are left out here because Towers.ClearGenerated clears them
                    // below.
                    if (Step && Ownership.Contains(Step.transform)
                        && Seen.Add(Step.GetInstanceID())
                        && Step is not Peak.TowerStacker)
                    {
                        Steps.Add(Step);
                    }
                }
            }

            var Failures = new global::System.Collections.Generic.List<Exception>();
            foreach (var Step in Steps)
            {
                try
                {
                    if (Step)
                    {
                        Step.Clear();
                    }
                }
                catch (Exception Failure)
                {
                    Failures.Add(Failure);
                }
            }

            try
            {
                Ownership.Towers.ClearGenerated();
            }
            catch (Exception Failure)
            {
                Failures.Add(Failure);
            }

            try
            {
                Ownership.Outputs.ClearSplineMeshes();
            }
            catch (Exception Failure)
            {
                Failures.Add(Failure);
            }

            // The inventory is re-measured only after a fully clean clear, since Complete would
            // throw over leftovers from a failed one.
            if (Failures.Count == 0)
            {
                Ownership.Outputs.AfterClear();
            }

            if (Failures.Count == 1)
            {
                ExceptionPropagation.Throw(Failures[0]);
            }

            if (Failures.Count != 0)
            {
                throw new global::System.AggregateException(
                    "Native feature output cleanup failed.",
                    Failures);
            }
        }

        /// <summary>
        /// Top of the stack of in-flight clone reservations, or null. RawSplineOwner captures
        /// unregistered extrudes into it.
        /// </summary>
        private static NativeSpawnReservation ActiveClone;

        private static RawSplineCall ActiveSplineCall;

        /// <summary>
        /// The one running generation. Run waits for it to become null before starting, and the
        /// patches consult it to decide whether to intervene.
        /// </summary>
        private static GenerationLease activeLease;

        /// <summary>
        /// Incremented before each run, so epochs are unique and increasing. Run refuses to start
        /// once the counter reaches long.MaxValue.
        /// </summary>
        private static long nextEpoch;

        /// <summary>
        /// Maps each managed SplineExtrude to its resource, so the spline patches can find it from
        /// __instance.
        /// </summary>
        private static readonly
            global::System.Collections.Generic.Dictionary<
                global::UnityEngine.Splines.SplineExtrude,
                RawSplineMesh> RawSplines =
            new global::System.Collections.Generic.Dictionary<
                global::UnityEngine.Splines.SplineExtrude,
                RawSplineMesh>();

        /// <summary>
        /// Maps each LavaRiver to the first resource bound to it, which marks the river as managed
        /// in the Clear patches.
        /// </summary>
        private static readonly
            global::System.Collections.Generic.Dictionary<
                LavaRiver,
                RawSplineMesh> RawRivers =
            new global::System.Collections.Generic.Dictionary<
                LavaRiver,
                RawSplineMesh>();

        /// <summary>
        /// Every mesh currently owned by a RawSplineMesh.
        /// </summary>
        private static readonly HashSet<global::UnityEngine.Mesh> RawMeshes =
            new HashSet<global::UnityEngine.Mesh>();

        /// <summary>
        /// Ownership kept per grouper after a run finishes, so Clear and OutputInventory can reach
        /// what that run produced.
        /// </summary>
        private static readonly
            global::System.Collections.Generic.Dictionary<PropGrouper, FeatureOwnership>
            OwnedFeatures =
                new global::System.Collections.Generic.Dictionary<PropGrouper, FeatureOwnership>();

        /// <summary>
        /// One thirtieth of a second in Stopwatch ticks. For example, a frequency of 10,000,000
        /// gives 333,333 ticks.
        /// </summary>
        private static readonly long TransportPumpIntervalTicks =
            global::System.Diagnostics.Stopwatch.Frequency / 30;

        /// <summary>
        /// Called at every resumption of the rewritten state machines. For any other grouper, or
        /// before the handoff, it returns a default scope that restores nothing. A nested entry
        /// only deepens the count. The outermost entry saves the ambient Random state and installs
        /// the generation's.
        /// </summary>
        private static NativeRandomScope EnterNativeRandom(PropGrouper grouper)
        {
            var Lease = activeLease;
            if (Lease == null || !ReferenceEquals(Lease.Grouper, grouper))
            {
                return default;
            }

            // Throws the lease's cancellation if it is no longer current, inside the state
            // machine's try, so the run's task fails.
            Lease.RequireCurrent();
            if (!Lease.RandomHandoffReady)
            {
                return default;
            }

            // Post-increment: depth 0 becomes 1 and falls through to the swap, while any deeper
            // entry returns a scope with no ambient state to restore.
            if (Lease.RandomDepth++ > 0)
            {
                return new NativeRandomScope(Lease, default);
            }

            var Ambient = UnityEngine.Random.state;
            UnityEngine.Random.state = Lease.GenerationRandomState;
            return new NativeRandomScope(Lease, Ambient);
        }

        /// <summary>
        /// Ends a scope. The outermost exit saves the advanced generation state into the lease and
        /// restores the ambient state, and inner exits only decrement.
        /// </summary>
        private static void ExitNativeRandom(ref NativeRandomScope Scope)
        {
            if (Scope.Lease is not { } Lease)
            {
                return;
            }

            // Clearing the lease first makes a second exit on the same scope a no-op. The rewrite
            // relies on this, since completion paths pass two exits.
            Scope.Lease = null;
            if (Lease.RandomDepth <= 0)
            {
                throw new InvalidOperationException(
                    "Native feature random-scope depth is invalid.");
            }

            if (--Lease.RandomDepth > 0)
            {
                return;
            }

            Lease.GenerationRandomState = UnityEngine.Random.state;
            UnityEngine.Random.state = Scope.Ambient;
        }

        /// <summary>
        /// Throws the lease's cancellation once another lease, or none, has taken its place, then
        /// applies the lease's own checks.
        /// </summary>
        private static void RequireCurrentLease(GenerationLease Lease)
        {
            if (!ReferenceEquals(activeLease, Lease))
            {
                throw Lease.OwnedCancellation();
            }

            Lease.RequireCurrent();
        }

        /// <summary>
        /// During synchronous generation for the active lease's grouper, it sends queued Photon
        /// traffic at most once per interval. It does nothing offline, when disconnected, with the
        /// message queue paused, or outside a room.
        /// </summary>
        private static void PumpOutgoingDuringSynchronousGeneration(PropGrouper Grouper)
        {
            var Lease = activeLease;
            if (Lease == null || Lease.Cancelled || !Lease.RunSynchronously
                || !ReferenceEquals(Lease.Grouper, Grouper) || !PhotonNetwork.IsConnected
                || !PhotonNetwork.IsMessageQueueRunning || PhotonNetwork.OfflineMode
                || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }

            var Now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (Now - Lease.LastTransportPumpTimestamp < TransportPumpIntervalTicks)
            {
                return;
            }

            Lease.LastTransportPumpTimestamp = Now;
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.SendOutgoingCommands();
        }

        /// <summary>
        /// Coroutine that performs one generation. It waits its turn, installs the lease and
        /// scopes, configures, runs RunAll and waits for it across frames, finalizes and publishes
        /// output, and cleans up in its finally. If the caller stops it while RunAll's task is
        /// still pending, cleanup waits until that task completes.
        /// </summary>
        internal static IEnumerator Run(GenerationOperation Operation)
        {
            var Writer = Operation.Writer;
            Writer.RequireCurrent();
            // Waits a frame at a time while another generation holds the lease, rechecking that
            // the writer is still current.
            while (activeLease != null)
            {
                yield return null;
                Writer.RequireCurrent();
            }

            if (nextEpoch == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Native feature generation exhausted its monotonic epoch.");
            }

            var FeatureRootSet = Operation.FeatureRootSet;
            var CollisionRootSet = Operation.CollisionRoots;
            // The caller's Random state, which is restored after RunAll's first synchronous part
            // or during cleanup.
            var RandomState = UnityEngine.Random.state;
            var Grouper = Operation.Grouper;
            // Uses the prepared ownership if one was given. Otherwise it replaces this grouper's
            // existing ownership, or builds a new one and registers its existing splines.
            var Ownership = Operation.PreparedOwnership;
            if (Ownership == null)
            {
                if (Operation.ReplaceExisting
                    && OwnedFeatures.TryGetValue(Grouper, out var ReplacementOwnership))
                {
                    Ownership = ReplacementOwnership;
                }
                else
                {
                    Ownership = new FeatureOwnership(
                        FeatureRootSet,
                        Operation.ExcludedRoots,
                        Operation.GeometryBudget);
                    Ownership.Outputs.PrepareSplines();
                }
            }

            var Lease = new GenerationLease(
                ++nextEpoch,
                Grouper,
                Ownership,
                Operation.RunSynchronously,
                Writer,
                Operation.CriticalRanks);
            Lease.AfterClear = Operation.AfterClear;
            Lease.BindGeneratedFlows = Operation.BindGeneratedFlows;
            // Holds the writer's operation open until cleanup disposes it, which is last.
            var WriterLease = Writer.RetainOperation();
            var SeededConfiguration = Operation.PendingConfiguration;
            var Finalizers = Operation.FinalForce;
            IDisposable ExternalScope = null;
            IDisposable Scope = null;
            IDisposable RpcScope = null;
            IDisposable TowerScope = null;
            // True while RunAll's task is unfinished. Cleanup then does nothing, and the
            // completion callback runs it later.
            var AwaitPending = false;
            // Set once the iterator's finally has run, telling the completion callback to do the
            // deferred cleanup itself.
            var Disposed = false;
            var Cleaned = false;

            // Clears the field before disposing, so the scope is disposed at most once whether
            // finalization or cleanup reaches it first.
            void DisposeExternalScope()
            {
                var Disposable = ExternalScope;
                ExternalScope = null;
                Disposable?.Dispose();
            }

            // Runs at most once, and never while the await is pending. It disposes the scopes in
            // reverse of opening, releases the lease and then the writer lease, collects every
            // failure, and rethrows one as is or several as AggregateException.
            void Cleanup()
            {
                if (Cleaned || AwaitPending)
                {
                    return;
                }

                Cleaned = true;
                List<Exception> Failures = null;
                CleanupOperations.Capture(ref Failures, DisposeExternalScope);
                CleanupOperations.Capture(
                    ref Failures,
                    () => TowerScope?.Dispose());
                CleanupOperations.Capture(ref Failures, () =>
                {
                    if (Lease.RandomDepth != 0)
                    {
                        throw new InvalidOperationException(
                            "Native feature random scope remained active during cleanup.");
                    }

                    // Before the handoff, Random still holds the generation stream, so the
                    // caller's state is put back. After it, Run already restored the caller's
                    // state.
                    if (!Lease.RandomHandoffReady)
                    {
                        UnityEngine.Random.state = RandomState;
                    }
                });
                CleanupOperations.Capture(
                    ref Failures,
                    () => RpcScope?.Dispose());
                CleanupOperations.Capture(
                    ref Failures,
                    () => Scope?.Dispose());
                // Only this run's lease is cleared. Finding a different lease active is reported
                // as a failure.
                if (ReferenceEquals(activeLease, Lease))
                {
                    activeLease = null;
                }
                else if (activeLease != null)
                {
                    (Failures ??= new List<Exception>()).Add(
                        new InvalidOperationException(
                            "Native feature generation lost its active lease during cleanup."));
                }

                CleanupOperations.Capture(
                    ref Failures,
                    WriterLease.Dispose);
                if (Failures is { Count: 1 })
                {
                    ExceptionPropagation.Throw(Failures[0]);
                }

                if (Failures != null)
                {
                    throw new global::System.AggregateException(
                        "Native feature generation cleanup failed.",
                        Failures);
                }
            }

            try
            {
                // The lease becomes active before the scopes open, so their callbacks and the
                // patches see it.
                activeLease = Lease;
                Scope = NativePropSpawnerGeneration.EnterGeneration(
                    FeatureRootSet,
                    CollisionRootSet,
                    Operation.PlacementFrame,
                    Operation.NoSkyProps,
                    () => Lease.Cancelled,
                    () => RequireCurrentLease(Lease));
                Lease.RequireCurrent();
                RpcScope = GeneratedRpcDeferral.ReserveRoots(
                    FeatureRootSet,
                    () => Lease.Cancelled);
                TowerScope = NativeTowerStacker.EnterGeneration(
                    Ownership.Towers,
                    FeatureRootSet,
                    () => Lease.Cancelled,
                    () => RequireCurrentLease(Lease));
                // Replacement overwrites an existing entry, while a fresh run uses Add, which
                // throws if the grouper already has ownership recorded.
                if (Operation.ReplaceExisting)
                {
                    OwnedFeatures[Grouper] = Ownership;
                }
                else
                {
                    OwnedFeatures.Add(Grouper, Ownership);
                }

                Lease.RequireCurrent();
                Finalizers?.Stage(Lease.Epoch);
                // The seeded configuration runs on its own seed and its selections are recorded
                // before the generation seed is installed.
                if (SeededConfiguration != null)
                {
                    Lease.RequireCurrent();
                    UnityEngine.Random.InitState(SeededConfiguration.Seed);
                    SeededConfiguration.RecordVariations(Configure(SeededConfiguration, Lease));
                }

                Lease.RequireCurrent();
                Finalizers?.Prepare(Lease.Epoch);
                Lease.RequireCurrent();
                Operation.PrepareFixedFlows?.Invoke();
                Lease.RequireCurrent();
                ExternalScope = Operation.OpenExternalCollisionScope();
                Lease.RequireCurrent();
                // Seeding right before RunAll means its first synchronous part, which runs before
                // RandomHandoffReady is set, draws directly from this seeded stream.
                UnityEngine.Random.InitState(Operation.GenerationSeed);
                Lease.RequireCurrent();
                var Generation = Grouper.RunAll(false, Operation.RunSynchronously);
                // Parks the advanced generation stream in the lease and gives the caller back its
                // state. Later resumptions swap the stream in through EnterNativeRandom.
                Lease.GenerationRandomState = UnityEngine.Random.state;
                UnityEngine.Random.state = RandomState;
                Lease.RandomHandoffReady = true;
                var Completion = Generation.GetAwaiter();
                Exception AwaitFailure = null;
                // Runs when the RunAll task completes. It captures any failure and clears
                // AwaitPending. If the iterator has already finished, it runs the deferred cleanup
                // and logs the outcome. The lease's own cancellation is not reported, so only
                // cleanup errors remain.
                Action CompleteAwait = () =>
                {
                    try
                    {
                        Completion.GetResult();
                    }
                    catch (Exception Failure)
                    {
                        AwaitFailure = Failure;
                    }

                    AwaitPending = false;
                    if (!Disposed)
                    {
                        return;
                    }

                    Exception CleanupFailure = null;
                    try
                    {
                        Cleanup();
                    }
                    catch (Exception Failure)
                    {
                        CleanupFailure = Failure;
                    }

                    // If the failure is this lease's cancellation, only the cleanup error is
                    // reported. If only one of the two exists, it is reported. If both exist, they
                    // are combined.
                    var Reported = AwaitFailure != null
                        && Lease.OwnsCancellation(AwaitFailure)
                        ? CleanupFailure
                        : AwaitFailure == null || CleanupFailure == null
                            ? AwaitFailure ?? CleanupFailure
                            : new AggregateException(
                                "Native feature generation and its deferred cleanup both failed.",
                                AwaitFailure,
                                CleanupFailure);
                    if (Reported != null)
                    {
                        Plugin.JALLETIXLog.LogError(
                            $"Native feature generation failed after its map iterator stopped. " +
                            $"{Reported}");
                    }
                };
                // If registering the continuation throws, AwaitPending is reset so the finally's
                // cleanup is not skipped.
                AwaitPending = !Completion.IsCompleted;
                if (AwaitPending)
                {
                    try
                    {
                        Completion.OnCompleted(CompleteAwait);
                    }
                    catch
                    {
                        AwaitPending = false;
                        throw;
                    }
                }
                else
                {
                    CompleteAwait();
                }

                var Cancelled = false;
                // Polls once per frame until the task finishes, remembering whether cancellation
                // was seen on any frame.
                while (AwaitPending)
                {
                    yield return null;
                    Cancelled |= Lease.Cancelled;
                }

                // A RunAll failure is reported before a cancellation observed meanwhile.
                if (AwaitFailure != null)
                {
                    ExceptionPropagation.Throw(AwaitFailure);
                }

                if (Cancelled)
                {
                    throw Lease.OwnedCancellation();
                }

                Lease.RequireCurrent();
                Ownership.Towers.ValidateCompleted();
                Lease.RequireCurrent();
                // Finalizers and fixed-flow setup run on the generation's Random stream. The scope
                // is exited even if they throw.
                var OwnedRandom = EnterNativeRandom(Grouper);
                try
                {
                    Finalizers?.Complete(Lease.Epoch);
                    var FlowSetup = Operation.InitializeFixedFlows;
                    if (FlowSetup != null)
                    {
                        // Pushes pending transform changes to physics, so the surface traces used
                        // by flow setup see the generated layout.
                        Physics.SyncTransforms();
                        FlowSetup(NativePropSpawnerGeneration.TraceFlowSurface);
                    }
                }
                finally
                {
                    ExitNativeRandom(ref OwnedRandom);
                }

                Lease.RequireCurrent();
                ReapplyRockMaterials(Grouper);
                Lease.RequireCurrent();
                var Authoring = Operation.CompleteAuthoring;
                if (Authoring != null)
                {
                    // Authoring also draws from the generation stream, inside its own scope.
                    var AuthoringRandom = EnterNativeRandom(Grouper);
                    try
                    {
                        Authoring();
                    }
                    finally
                    {
                        ExitNativeRandom(ref AuthoringRandom);
                    }

                    Lease.RequireCurrent();
                }

                // Measures and reserves the final footprint, which throws on pending clones or
                // failed splines, before any actor identities are published.
                Ownership.Outputs.Complete();
                if (Operation.ActorGenerationOwner is { } ActorGeneration)
                {
                    Ownership.Outputs.PublishActorIdentities(
                        ActorGeneration,
                        Operation.GenerationSeed);
                }

                // If disposing the collision scope or refreshing trap warning lines fails, cleanup
                // runs at once. A cleanup failure is combined with the original, and otherwise the
                // original is rethrown. The finally's Cleanup then does nothing, because Cleaned
                // is set.
                try
                {
                    DisposeExternalScope();
                    Lease.RequireCurrent();
                    PlacementExecution.RebaseTrapWarningLines(FeatureRootSet);
                }
                catch (Exception FinalizationFailure)
                {
                    Exception CleanupFailure = null;
                    try
                    {
                        Cleanup();
                    }
                    catch (Exception Failure)
                    {
                        CleanupFailure = Failure;
                    }

                    if (CleanupFailure != null)
                    {
                        throw new AggregateException(
                            "Native trap-indicator refresh and generation cleanup both failed.",
                            FinalizationFailure,
                            CleanupFailure);
                    }

                    throw;
                }

                Lease.RequireCurrent();
            }
            finally
            {
                // Reached on completion, on failure, or when the caller disposes the iterator
                // early. Cleanup is skipped while the task is pending and is then run by the
                // completion callback.
                Disposed = true;
                Cleanup();
            }
        }
    }
}
