/*
 * Tracks one placed map feature occurrence through its lifetime. The constructor resolves and
 * validates the supplemental roots. Bind then runs once, with at least one slot belonging to this
 * occurrence, and records the owned roots, collision roots, zones and hooked targets; BatchIndex
 * and RequestIndex depend on those slots. EnrollActors fills the hazard and entity instance lists.
 * PublishActors and ApplyActorSourceCommands apply enable commands from the run's hooked
 * generation, and RetireActors removes the instances under a given root. RecordVariations stores
 * the variation configuration once and sets ConfigurationReady.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed class FeatureOccurrence
    {
        /// <summary>
        /// Parallel to SupplementalRootValues: the same index pairs a contract with the root
        /// resolved for it, and both are filled only in the constructor.
        /// </summary>
        private readonly NativeFeatureSourceContract.SupplementalRootContract[] SupplementalContractValues;
        private readonly Transform[] SupplementalRootValues;
        /// <summary>
        /// Set by RecordVariations so that a second configuration is rejected.
        /// </summary>
        private bool ConfigurationCaptured;
        /// <summary>
        /// Set only at the end of Bind, after every check has passed; a second Bind throws.
        /// </summary>
        private bool Bound;
        private VariationSelection[] VariationValues = Array.Empty<VariationSelection>();
        private MapSlot[] SlotValues = Array.Empty<MapSlot>();
        private Transform[] RootValues = Array.Empty<Transform>();
        private Transform[] CollisionRootValues = Array.Empty<Transform>();
        /// <summary>
        /// Each instance is kept with its authoring contract because Contract.Source is the key for
        /// looking up actor source commands.
        /// </summary>
        private readonly List<(HazardAuthoringContract Contract, HazardInstance Instance)> HazardInstances =
                new List<(HazardAuthoringContract Contract, HazardInstance Instance)>();
        private readonly List<(EntityAuthoringContract Contract, EntityBinding Instance)> EntityInstances =
                new List<(EntityAuthoringContract Contract, EntityBinding Instance)>();

        internal FeatureOccurrence(
            MapRun Run,
            Transform Container,
            Transform SourceContainer,
            IReadOnlyList<NativeFeatureSourceContract.SupplementalRootContract> SupplementalContracts,
            bool RequiresNativeVariantSelection,
            int ConfigurationSeed,
            int GenerationSeed,
            int ActivationSeed)
        {
            this.Run = Run;
            this.Container = Container;
            this.RequiresNativeVariantSelection = RequiresNativeVariantSelection;
            this.ConfigurationSeed = ConfigurationSeed;
            this.GenerationSeed = GenerationSeed;
            this.ActivationSeed = ActivationSeed;
            // Both arrays are sized to the contract count, so an empty list gives no supplemental
            // roots.
            SupplementalContractValues =
                    new NativeFeatureSourceContract.SupplementalRootContract[SupplementalContracts.Count];
            SupplementalRootValues = new Transform[SupplementalContracts.Count];
            for (var Index = 0; Index < SupplementalContracts.Count; Index++)
            {
                // A null contract entry aborts construction rather than leaving a gap in the
                // parallel arrays.
                var Contract = SupplementalContracts[Index] ?? throw new InvalidOperationException(
                        "A supplemental native feature root has no source contract.");
                // The contract's Source is mapped from SourceContainer into Container, and a
                // missing counterpart in the placed copy throws.
                var Root = DeterministicObjectIdentity.ResolveHierarchy(Contract.Source, SourceContainer, Container) ??
                        throw new InvalidOperationException(
                                "A placed occurrence is missing a supplemental native feature root.");
                Contract.ValidateBinding(Root, Container, true);
                SupplementalContractValues[Index] = Contract;
                SupplementalRootValues[Index] = Root;
            }
            // Starts true only when there are no supplemental roots; otherwise it stays false
            // until other code sets it.
            SupplementalReady = SupplementalRootValues.Length == 0;
        }

        internal GeneratedGeometryBudget GeometryBudget { get; } = new GeneratedGeometryBudget();
        internal NativeFlowRuntime[] FixedFlows { get; private set; } = Array.Empty<NativeFlowRuntime>();
        internal EntityZoneBinding[] EntityZones { get; private set; } = Array.Empty<EntityZoneBinding>();
        internal HazardZoneBinding[] HazardZones { get; private set; } = Array.Empty<HazardZoneBinding>();
        internal HookedPropTarget[] HookedTargets { get; private set; } = Array.Empty<HookedPropTarget>();
        internal Transform[] ExcludedHookedSubtrees { get; private set; } = Array.Empty<Transform>();

        internal Transform Container { get; }
        internal MapRun Run { get; }
        internal bool RequiresNativeVariantSelection { get; }
        internal int ConfigurationSeed { get; }
        internal int GenerationSeed { get; }
        internal int ActivationSeed { get; }

        internal IReadOnlyList<VariationSelection> Variations => VariationValues;
        internal IReadOnlyList<MapSlot> Slots => SlotValues;
        internal IReadOnlyList<Transform> Roots => RootValues;
        internal IReadOnlyList<Transform> CollisionRoots => CollisionRootValues;
        internal IReadOnlyList<NativeFeatureSourceContract.SupplementalRootContract> SupplementalContracts =>
                SupplementalContractValues;
        internal IReadOnlyList<Transform> SupplementalRoots => SupplementalRootValues;

        /// <summary>
        /// The index of the last bound slot; for slots with indices 3, 4 and 5 it is 5. It throws
        /// before Bind, because Bind rejects an empty slot array.
        /// </summary>
        internal int BatchIndex
        {
            get
            {
                if (SlotValues.Length != 0)
                    return SlotValues[SlotValues.Length - 1].Index;
                throw new InvalidOperationException("A map occurrence has no bound layout slots.");
            }
        }

        /// <summary>
        /// Gives 0 only when the first slot has index 0, and otherwise gives BatchIndex: slots
        /// 0,1,2 give 0, while slots 3,4 give 4. With no slots it falls through to BatchIndex,
        /// which throws.
        /// </summary>
        internal int RequestIndex
        {
            get
            {
                if (SlotValues.Length == 0 || SlotValues[0].Index != 0)
                    return BatchIndex;
                return 0;
            }
        }

        internal bool ConfigurationReady { get; set; }
        internal bool SupplementalReady { get; set; }

        internal void PublishFixedFlows(NativeFlowRuntime[] Sources)
        {
            // Stores the caller's array reference as is.
            FixedFlows = Sources;
        }

        internal Transform RequireCustomFrame(BiomeId Biome)
        {
            // Returns the root of the first slot that has a custom resolution and whose source Id
            // maps in the catalog to the requested biome.
            foreach (var Slot in SlotValues)
            {
                var Resolved = Slot.CustomResolved;
                if (Resolved != null && BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out var Authoring) &&
                        Authoring.Id == Biome)
                    return Resolved.Root.Value;
            }
            // Building this message reads RequestIndex, which itself throws if no slots are bound.
            throw new InvalidOperationException(string.Format(
                    "Occurrence {0} has no custom frame for biome '{1}'.", RequestIndex, Biome));
        }

        /// <summary>
        /// Works in two phases. Fixed (non-generated) definitions are resolved from DefinitionRoot.
        /// Generated actors are then found by scanning authoring components under Scope, or under
        /// DefinitionRoot when Scope is null or destroyed.
        /// </summary>
        internal void EnrollActors(BiomeAuthoringContract Contract, Transform DefinitionRoot, Transform Scope = null)
        {
            foreach (var Hazard in Contract.Hazards)
            {
                if (Hazard.Generated)
                    continue;
                var Source = Hazard.ResolveFixedSource(DefinitionRoot, Contract.Id);
                // Sources that already have a Binding are skipped, and a null or destroyed Scope
                // accepts every source.
                if (Source.Binding == null && (!Scope || TransformOwnership.Contains(Scope, Source.transform)))
                    HazardInstances.Add((Hazard,
                            Hazard.BindFixed(DefinitionRoot, Contract.Id, this, Hazard.FixedPlacementOrdinal)));
            }
            foreach (var Entity in Contract.Entities)
            {
                if (Entity.Generated)
                    continue;
                var Source = Entity.ResolveFixedSource(DefinitionRoot, Contract.Id);
                if (Source.Binding == null && (!Scope || TransformOwnership.Contains(Scope, Source.transform)))
                    EntityInstances.Add((Entity,
                            Entity.BindFixed(DefinitionRoot, Contract.Id, this, Entity.FixedPlacementOrdinal)));
            }

            var SearchRoot = Scope ? Scope : DefinitionRoot;
            // The true argument includes inactive children, so disabled generated actors are still
            // enrolled.
            foreach (var Authoring in SearchRoot.GetComponentsInChildren<JalletixHazardAuthoring>(true))
            {
                if (Authoring.Binding != null)
                    continue;
                // The placement ordinal comes from the nearest JalletixGeneratedPrefabIdentity on
                // this object or its parents; with no identity, Placement stays null and the next
                // check throws.
                var Identity = Authoring.GetComponentInParent<JalletixGeneratedPrefabIdentity>();
                var Placement = Identity ? Identity.ActorPlacement : null;
                if (!Placement.HasValue)
                    throw new InvalidOperationException("A placed Hazard has no generation-owned output identity.");
                var Matched = false;
                // The first generated definition whose TryBindGenerated accepts the component
                // wins. If none accepts it, the loop throws instead of leaving the actor unbound.
                foreach (var Hazard in Contract.Hazards)
                {
                    if (Hazard.Generated && Hazard.TryBindGenerated(Authoring, Contract.Id, this,
                            Placement.Value.Ordinal, out var Instance))
                    {
                        HazardInstances.Add((Hazard, Instance));
                        Matched = true;
                        break;
                    }
                }
                if (!Matched)
                    throw new InvalidOperationException("A generated Hazard has no sealed definition.");
            }
            // Mirrors the hazard scan for entity authoring components, with the same ownership and
            // matching rules.
            foreach (var Authoring in SearchRoot.GetComponentsInChildren<JalletixEntityAuthoring>(true))
            {
                if (Authoring.Binding != null)
                    continue;
                var Identity = Authoring.GetComponentInParent<JalletixGeneratedPrefabIdentity>();
                var Placement = Identity ? Identity.ActorPlacement : null;
                if (!Placement.HasValue)
                    throw new InvalidOperationException("A placed Entity has no generation-owned output identity.");
                var Matched = false;
                foreach (var Entity in Contract.Entities)
                {
                    if (Entity.Generated && Entity.TryBindGenerated(Authoring, Contract.Id, this,
                            Placement.Value.Ordinal, out var Instance))
                    {
                        EntityInstances.Add((Entity, Instance));
                        Matched = true;
                        break;
                    }
                }
                if (!Matched)
                    throw new InvalidOperationException("A generated Entity has no sealed definition.");
            }
        }

        internal void PublishActors(Transform Scope = null)
        {
            // Does nothing until the run is active and reports this occurrence ready.
            if (!Run.Active || !Run.IsOccurrenceReady(this))
                return;
            foreach (var (Contract, Instance) in HazardInstances)
            {
                // Instances whose source object has been destroyed are skipped.
                if (!Instance.Source)
                    continue;
                if (!Scope || TransformOwnership.Contains(Scope, Instance.Source.transform))
                {
                    // The enable command is applied before Publish so the published state already
                    // reflects it; with no command, the enabled state is left unchanged.
                    if (Run.HookedGeneration.TryGetActorSourceCommand(this, Contract.Source, out var Enabled))
                        Instance.SetEnabled(Enabled);
                    Instance.Publish();
                }
            }
            foreach (var (Contract, Instance) in EntityInstances)
            {
                if (!Instance.Source)
                    continue;
                if (!Scope || TransformOwnership.Contains(Scope, Instance.Source.transform))
                {
                    if (Run.HookedGeneration.TryGetActorSourceCommand(this, Contract.Source, out var Enabled))
                        Instance.SetEnabled(Enabled);
                    Instance.Publish();
                }
            }
        }

        /// <summary>
        /// Reapplies the enable commands to every live instance without publishing, and ignores
        /// scope and readiness.
        /// </summary>
        internal void ApplyActorSourceCommands()
        {
            foreach (var (Contract, Instance) in HazardInstances)
            {
                if (Instance.Source &&
                        Run.HookedGeneration.TryGetActorSourceCommand(this, Contract.Source, out var Enabled))
                    Instance.SetEnabled(Enabled);
            }
            foreach (var (Contract, Instance) in EntityInstances)
            {
                if (Instance.Source &&
                        Run.HookedGeneration.TryGetActorSourceCommand(this, Contract.Source, out var Enabled))
                    Instance.SetEnabled(Enabled);
            }
        }

        internal void RetireActors(GameObject Root)
        {
            List<Exception> Failures = null;
            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (var Index = HazardInstances.Count - 1; Index >= 0; Index--)
            {
                var Instance = HazardInstances[Index].Instance;
                // Retires instances whose source is destroyed or lies under Root.
                if (!Instance.Source || TransformOwnership.Contains(Root.transform, Instance.Source.transform))
                {
                    // Capture collects the exception so that the remaining instances are still
                    // retired and removed.
                    CleanupOperations.Capture(ref Failures, Instance.Retire);
                    // Clearing Binding lets a later EnrollActors bind this source again, because
                    // enrollment skips sources that still have a Binding.
                    if (Instance.Source)
                        Instance.Source.Binding = null;
                    HazardInstances.RemoveAt(Index);
                }
            }
            for (var Index = EntityInstances.Count - 1; Index >= 0; Index--)
            {
                var Instance = EntityInstances[Index].Instance;
                if (!Instance.Source || TransformOwnership.Contains(Root.transform, Instance.Source.transform))
                {
                    CleanupOperations.Capture(ref Failures, Instance.Retire);
                    if (Instance.Source)
                        Instance.Source.Binding = null;
                    EntityInstances.RemoveAt(Index);
                }
            }
            // A single failure is rethrown on its own, and several are wrapped together in one
            // AggregateException.
            if (Failures != null && Failures.Count == 1)
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures != null && Failures.Count > 1)
                throw new AggregateException("Actor instance retirement failed.", Failures);
        }

        internal void Bind(MapSlot[] OccurrenceSlots, EntityZoneBinding[] EntityZones, HazardZoneBinding[] HazardZones)
        {
            if (Bound)
                throw new InvalidOperationException("A map occurrence repeated its slot binding.");
            if (OccurrenceSlots.Length == 0)
                throw new InvalidOperationException("A map occurrence requires at least one layout slot.");

            // The capacity allows two roots per slot (parent and campfire) plus each supplemental
            // root.
            var OwnedRoots = new List<Transform>(OccurrenceSlots.Length * 2 + SupplementalRootValues.Length);
            // Deduplicates by instance ID, so two slots that share a segmentParent contribute one
            // root.
            var Seen = new HashSet<int>();

            void AddOwnedRoot(GameObject Value)
            {
                // Null or destroyed objects and already seen roots are ignored. Any other root
                // must be the container or lie inside it.
                if (!Value || !Seen.Add(Value.GetInstanceID()))
                    return;
                var Root = Value.transform;
                if (Root != Container && !Root.IsChildOf(Container))
                    throw new InvalidOperationException("A feature root left its occurrence container.");
                OwnedRoots.Add(Root);
            }

            foreach (var Slot in OccurrenceSlots)
            {
                // Rejects slots that belong to another occurrence before any state is stored.
                if (!ReferenceEquals(Slot.Occurrence, this))
                    throw new InvalidOperationException("A map occurrence received a foreign layout slot.");
                AddOwnedRoot(Slot.Segment.segmentParent);
                AddOwnedRoot(Slot.Segment.segmentCampfire);
            }
            foreach (var Supplemental in SupplementalRootValues)
            {
                // Each supplemental root is checked against the slot roots and against the
                // supplemental roots added before it.
                foreach (var Owned in OwnedRoots)
                    if (TransformOwnership.Overlaps(Supplemental, Owned))
                        throw new InvalidOperationException(
                                "A supplemental native feature root overlaps a declared slot root.");
                AddOwnedRoot(Supplemental.gameObject);
            }
            SlotValues = OccurrenceSlots;

            // Hooked targets come only from the first slot's custom resolution; a non-custom first
            // slot leaves both hooked arrays empty.
            var Resolved = OccurrenceSlots[0].CustomResolved;
            if (Resolved != null)
            {
                if (!BiomeAuthoringCatalog.TryGet(OccurrenceSlots[0].Source.Id, out var Authoring))
                    throw new InvalidOperationException("A custom occurrence lost its sealed authoring contract.");
                // There is one target per hooked generation entry, and ExcludedHookedSubtrees
                // holds each target's Root at the same index.
                HookedTargets = new HookedPropTarget[Authoring.HookedGeneration.Count];
                ExcludedHookedSubtrees = new Transform[HookedTargets.Length];
                for (var Index = 0; Index < HookedTargets.Length; Index++)
                {
                    HookedTargets[Index] = Authoring.HookedGeneration[Index].Resolve(
                            Resolved.Root.Value, Authoring.Id, this, Index);
                    ExcludedHookedSubtrees[Index] = HookedTargets[Index].Root;
                }
            }

            this.EntityZones = EntityZones;
            // Only PluginEntityPopulation zones are attached to this occurrence, whereas every
            // hazard zone is.
            foreach (var Zone in EntityZones)
                if (Zone is PluginEntityPopulation Population)
                    Population.AttachOccurrence(this);
            this.HazardZones = HazardZones;
            foreach (var Zone in HazardZones)
                Zone.AttachOccurrence(this);

            RootValues = OwnedRoots.ToArray();
            // Shares the RootValues array until a supplemental root needs its parent as collision
            // root.
            CollisionRootValues = RootValues;
            for (var Index = 0; Index < SupplementalRootValues.Length; Index++)
            {
                if (!SupplementalContractValues[Index].UsesParentCollisionDomain)
                    continue;
                // Cloned on the first such root so that Roots stays unchanged.
                if (CollisionRootValues == RootValues)
                    CollisionRootValues = (Transform[])RootValues.Clone();
                // Supplemental roots were appended last, so this index addresses supplemental
                // Index; with 4 roots and 2 supplementals, Index 1 maps to 3.
                CollisionRootValues[RootValues.Length - SupplementalRootValues.Length + Index] =
                        SupplementalRootValues[Index].parent;
            }
            Bound = true;
        }

        internal void PublishCurrentEntityPopulation()
        {
            // Returns without acting when there are no entity zones, no current run, or native
            // spawns are not ready for this occurrence.
            if (EntityZones.Length == 0)
                return;
            var CurrentRun = Map.CurrentRun;
            if (CurrentRun == null || !CurrentRun.NativeSpawns.Ready(this))
                return;
            try
            {
                foreach (var Zone in EntityZones)
                    Zone.Publish();
            }
            catch (Exception Failure)
            {
                // Aborts lazy generation only if the same run is still current, so a failure that
                // outlives its run does not abort a newer one.
                if (ReferenceEquals(Map.CurrentRun, CurrentRun))
                {
                    try
                    {
                        LazySlotGenerator.AbortLazyGeneration(CurrentRun, BatchIndex,
                                "Entity population admission failed", Failure);
                    }
                    catch (Exception AbortFailure)
                    {
                        // If the abort also fails, both exceptions are reported together.
                        throw new AggregateException("Entity admission and run abort both failed.",
                                Failure, AbortFailure);
                    }
                }
                // Otherwise the original failure is rethrown unchanged.
                throw;
            }
        }

        internal void RetirePluginEntityPopulation()
        {
            List<Exception> Failures = null;
            // Only plugin populations are retired here. Failures are collected so that every
            // population is attempted.
            foreach (var Zone in EntityZones)
                if (Zone is PluginEntityPopulation Population)
                    CleanupOperations.Capture(ref Failures, Population.Retire);
            if (Failures != null && Failures.Count == 1)
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures != null && Failures.Count > 1)
                throw new AggregateException("Plugin entity population retirement failed.", Failures);
        }

        internal void RecordVariations(VariationSelection[] Selected)
        {
            if (ConfigurationCaptured)
                throw new InvalidOperationException("A map occurrence repeated its variation configuration.");
            // A null argument throws before ConfigurationCaptured is set, so a later valid call
            // can still succeed. The array is stored without copying.
            VariationValues = Selected ?? throw new ArgumentNullException(nameof(Selected));
            ConfigurationCaptured = true;
            ConfigurationReady = true;
        }
    }
}
