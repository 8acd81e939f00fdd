/*
 * Captures each variation authoring component of a staged biome template as an immutable contract,
 * re-checks it before sealing, and binds it to a runtime copy. CreateAll checks the definition's
 * catalog against the template, builds one contract per catalog entry through Create, and then
 * applies cross-contract rules in ValidateHierarchy. Validate and ValidateCore repeat the capture
 * checks on the template's own objects. Prepare resolves the bindings under a runtime root,
 * confirms that nothing drifted, and only then rewrites each VariantObject's spawnChance.
 * WriteManifest serializes the captured bindings and values. Roots, Variants, Weights and EntryIds
 * are parallel arrays indexed by entry position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library {
    /// <summary>
    /// One contract per variation authoring component; index i of every array describes the same
    /// entry, in the component's Entries order.
    /// </summary>
    internal sealed class VariationContract
    {
        /// <summary>
        /// Its Source is the template component that ValidateCore and ValidateHierarchy read back;
        /// Resolve is used to get the matching component under a runtime root.
        /// </summary>
        private readonly ComponentBinding<JalletixVariationAuthoring> Component;

        private readonly ComponentBinding<VariantObjectSelector> Selector;
        /// <summary>
        /// Entry root GameObjects; Create requires each to be an inactive direct child of the
        /// authoring component's GameObject.
        /// </summary>
        private readonly ObjectBinding[] Roots;
        private readonly ComponentBinding<VariantObject>[] Variants;
        /// <summary>
        /// Authored weights as captured; at capture each equals its VariantObject's spawnChance,
        /// and Prepare still compares runtime values against these rather than against effective
        /// weights.
        /// </summary>
        private readonly float[] Weights;
        private readonly string[] EntryIds;
        /// <summary>
        /// Position of the authoring component among the JalletixVariationAuthoring components on
        /// its GameObject; each entry's VariantObject.group must equal it.
        /// </summary>
        private readonly int Group;

        internal string Id { get; }
        internal int EntryCount => Roots.Length;

        internal string EntryId (int Index) => EntryIds [Index];
        /// <summary>
        /// The title is the template root GameObject's name, not the entry id.
        /// </summary>
        internal string EntryTitle (int Index) => Roots [Index].Source.name;
        internal float DefaultWeight (int Index) => Weights [Index];

        private VariationContract (ComponentBinding<JalletixVariationAuthoring> Component, ComponentBinding<VariantObjectSelector> Selector,
            ObjectBinding[] Roots, ComponentBinding<VariantObject>[] Variants, float[] Weights, string[] EntryIds, string Id, int Group)
        {
            this.Component = Component;
            this.Selector = Selector;
            this.Roots = Roots;
            this.Variants = Variants;
            this.Weights = Weights;
            this.EntryIds = EntryIds;
            this.Id = Id;
            this.Group = Group;
        }

        /// <summary>
        /// Builds the contracts in the definition's catalog order and fails with ArgumentException
        /// if the catalog and the template's authoring components differ in any way.
        /// </summary>
        internal static VariationContract[] CreateAll (
            JalletixBiomeDefinition Definition, Transform Template, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            // Authoring placed inside a generated candidate is rejected outright.
            foreach (var Candidate in Graph.Ordered) {
                if (Candidate.GetComponentsInChildren<JalletixVariationAuthoring>(true).Length != 0) {
                    throw new ArgumentException ($"Biome '{Id}' places variation authoring inside a generated candidate.",
                        nameof (Definition));
                }
            }
            // The count check plus the per-item uniqueness and membership checks below make the
            // catalog exactly a reordering of the template's components; for example, three
            // components in the template with two in the catalog are rejected here.
            var Owners = Template.GetComponentsInChildren<JalletixVariationAuthoring>(true);
            if (Owners.Length != Definition.VariationDefinitions.Count) {
                throw new ArgumentException ($"Biome '{Id}' has an incomplete staged variation catalog.",
                    nameof (Definition));
            }
            var Contracts = new VariationContract [Definition.VariationDefinitions.Count];
            var Unique = new HashSet<JalletixVariationAuthoring> ();
            for (var Index = 0; Index < Contracts.Length; Index++) {
                var Source = Definition.VariationDefinitions [Index];
                // The implicit bool test also rejects destroyed Unity objects.
                if (!Source || !Unique.Add (Source) || Array.IndexOf (Owners, Source) < 0) {
                    throw new ArgumentException ($"Biome '{Id}' variation catalog contains a missing, duplicate, or foreign component.",
                        nameof (Definition));
                }
                // Contract order follows the catalog, not hierarchy order; Validate relies on this
                // to detect a reordered catalog.
                Contracts [Index] = Create (Template, Id, Source);
            }
            // Passing true makes hierarchy failures surface as ArgumentException, matching the
            // other errors of this method.
            ValidateHierarchy (Contracts, Template, Id, true);
            return Contracts;
        }

        /// <summary>
        /// Re-checks this contract against the template before sealing, including that the catalog
        /// slot still holds the same component.
        /// </summary>
        internal void Validate (JalletixVariationAuthoring Expected, Transform Template, BiomeId BiomeId)
        {
            Component.Validate (Template, BiomeId, "variation authoring");
            Selector.Validate (Template, BiomeId, "translated VariantObjectSelector");
            if (!ReferenceEquals (Expected, Component.Source)) {
                throw new InvalidOperationException ($"Biome '{BiomeId}' reordered its variation catalog before sealing.");
            }
            ValidateCore (Template, BiomeId);
        }

        /// <summary>
        /// Validates every entry in the runtime copy before any write, then sets each
        /// VariantObject's spawnChance to the weight returned by EffectiveWeight for (variation Id,
        /// entry id).
        /// </summary>
        internal VariationOccurrence.Group Prepare (
            Transform RuntimeRoot, BiomeId BiomeId, Func<string, string, float> EffectiveWeight,
            out VariantObjectSelector RuntimeSelector)
        {
            // Ownership is the runtime authoring component, whose Entries are compared index by
            // index with the captured arrays.
            RuntimeSelector = ResolveSelector (RuntimeRoot, BiomeId, out var Ownership);
            var Variants = new VariantObject [Roots.Length];
            var EffectiveWeights = new float [Roots.Length];
            for (var Index = 0; Index < Roots.Length; Index++) {
                var Root = Roots [Index].Resolve (RuntimeRoot, BiomeId, "variation entry root");
                var Variant = this.Variants [Index].Resolve (RuntimeRoot, BiomeId, "translated VariantObject");
                var Entry = Ownership.Entries [Index];
                // The runtime entry must match the capture exactly: same id, root, weight, parent,
                // a single enabled VariantObject on the root, and group and spawnChance unchanged
                // from authoring.
                if (Entry == null || Entry.EntryId != EntryIds [Index] || Entry.Root != Root
                    || !Entry.Weight.Equals (Weights [Index]) || Root.transform.parent != Ownership.transform
                    || Root.GetComponents<VariantObject>().Length != 1 || Variant.gameObject != Root || !Variant.enabled
                    || (int) Variant.group != Group || !Variant.spawnChance.Equals (Weights [Index])) {
                    throw new InvalidOperationException (
                        $"Biome '{BiomeId}' variation '{Id}' lost its sealed runtime entry binding.");
                }
                Variants [Index] = Variant;
                // Effective weights are gathered in the checking loop, so an exception from the
                // delegate also occurs before any spawnChance is changed.
                EffectiveWeights [Index] = EffectiveWeight (Id, EntryIds [Index]);
            }
            // Writing happens only after every entry has passed, so a failure never leaves a
            // half-rewritten group.
            for (var Index = 0; Index < Variants.Length; Index++) {
                Variants [Index].spawnChance = EffectiveWeights [Index];
            }
            return new VariationOccurrence.Group (Id, Group, Variants, EffectiveWeights);
        }

        /// <summary>
        /// Resolves the runtime authoring component and selector and confirms they still hold the
        /// positions and states captured from the template.
        /// </summary>
        private VariantObjectSelector ResolveSelector (
            Transform RuntimeRoot, BiomeId BiomeId, out JalletixVariationAuthoring Source)
        {
            Source = Component.Resolve (RuntimeRoot, BiomeId, "variation authoring");
            var RuntimeSelector = Selector.Resolve (RuntimeRoot, BiomeId, "translated VariantObjectSelector");
            if (!Source.enabled || Source.Id != Id || Source.Entries.Count != Roots.Length) {
                throw new InvalidOperationException ($"Biome '{BiomeId}' variation '{Id}' changed in its runtime occurrence.");
            }
            var Owners = Source.GetComponents<JalletixVariationAuthoring>();
            // Group must still index this same component among its GameObject's authoring
            // components, and the GameObject must carry exactly one enabled selector, the resolved
            // one.
            if (Owners.Length <= Group || !ReferenceEquals (Owners [Group], Source)
                || Source.GetComponents<VariantObjectSelector>().Length != 1
                || !ReferenceEquals (Source.GetComponent<VariantObjectSelector>(), RuntimeSelector)
                || !RuntimeSelector.enabled) {
                throw new InvalidOperationException ($"Biome '{BiomeId}' variation '{Id}' changed in its runtime occurrence.");
            }
            return RuntimeSelector;
        }

        /// <summary>
        /// Field order: both component bindings, Id, Group, entry count, then for each entry its
        /// root binding, variant binding, weight and entry id.
        /// </summary>
        internal void WriteManifest (BinaryWriter Writer)
        {
            Component.WriteManifest (Writer);
            Selector.WriteManifest (Writer);
            Writer.Write (Id);
            Writer.Write (Group);
            Writer.Write (Roots.Length);
            for (var Index = 0; Index < Roots.Length; Index++) {
                Roots [Index].WriteManifest (Writer);
                Variants [Index].WriteManifest (Writer);
                // Weights go through ManifestEncoding.WriteScalar, not BinaryWriter.Write(float).
                ManifestEncoding.WriteScalar (Writer, Weights [Index]);
                Writer.Write (EntryIds [Index]);
            }
        }

        /// <summary>
        /// Captures one authoring component from the template, throwing ArgumentException for any
        /// owner or entry that breaks the variation rules.
        /// </summary>
        private static VariationContract Create (Transform Template, BiomeId BiomeId, JalletixVariationAuthoring Source)
        {
            var Owners = Source.GetComponents<JalletixVariationAuthoring>();
            var Ownership = Array.IndexOf (Owners, Source);
            var RuntimeSelectors = Source.GetComponents<VariantObjectSelector>();
            // Enabled here also requires the id to pass IsLocalId.
            var Enabled = Source.enabled && JalletixAuthoringValueContract.IsLocalId (Source.Id);
            // The group index is this component's position among the JalletixVariationAuthoring
            // components on its GameObject. Only positions 0 to 3 are accepted, which matches the
            // limit of four components per owner in ValidateHierarchy. A variation also needs at
            // least two entries.
            if (!Enabled || Ownership < 0 || Ownership > 3
                || RuntimeSelectors.Length != 1 || !RuntimeSelectors [0].enabled || Source.Entries.Count < 2) {
                throw new ArgumentException ($"Biome '{BiomeId}' variation '{Source.name}' has an invalid translated owner.",
                    nameof (Source));
            }

            var Roots = new ObjectBinding [Source.Entries.Count];
            var Variants = new ComponentBinding<VariantObject> [Roots.Length];
            var Weights = new float [Roots.Length];
            var EntryIds = new string [Roots.Length];
            // Visited stops one root from being listed twice in this variation; EntryIdValues
            // keeps entry ids distinct under ordinal comparison.
            var Visited = new HashSet<GameObject> ();
            var EntryIdValues = new HashSet<string> (StringComparer.Ordinal);
            var HasEnabledWeight = false;
            for (var Index = 0; Index < Roots.Length; Index++) {
                var Entry = Source.Entries [Index];
                var Root = Entry?.Root;
                var ThemeVariants = Root ? Root.GetComponents<VariantObject>() : Array.Empty<VariantObject>();
                // Each root must be an inactive direct child of the owner, carry exactly one
                // enabled VariantObject with group equal to this component's position, and have
                // spawnChance equal to the entry weight.
                if (!Root || !Visited.Add (Root) || Root.transform.parent != Source.transform || Root.activeSelf
                    || !JalletixAuthoringValueContract.IsVariationWeight (Entry.Weight)
                    || !JalletixAuthoringValueContract.IsVariationEntryId (Entry.EntryId)
                    || !EntryIdValues.Add (Entry.EntryId)
                    || ThemeVariants.Length != 1 || !ThemeVariants [0].enabled || (int) ThemeVariants [0].group != Ownership
                    || !ThemeVariants [0].spawnChance.Equals (Entry.Weight)) {
                    throw new ArgumentException (
                        $"Biome '{BiomeId}' variation '{Source.Id}' has an invalid translated entry.", nameof (Source));
                }
                // At least one weight must be positive: weights (0, 0) are rejected below, while
                // (0, 0.5) are accepted.
                HasEnabledWeight |= Entry.Weight > 0;
                Roots [Index] = ObjectBinding.Create (Template, Root);
                Variants [Index] = ComponentBinding<VariantObject>.Create (Template, ThemeVariants [0]);
                Weights [Index] = Entry.Weight;
                EntryIds [Index] = Entry.EntryId;
            }
            if (!HasEnabledWeight) {
                throw new ArgumentException ($"Biome '{BiomeId}' variation '{Source.Id}' has no enabled entry. " +
                    "Set at least one variation weight above zero.", nameof (Source));
            }
            return new VariationContract (
                ComponentBinding<JalletixVariationAuthoring>.Create (Template, Source),
                ComponentBinding<VariantObjectSelector>.Create (Template, RuntimeSelectors [0]),
                Roots, Variants, Weights, EntryIds, Source.Id, Ownership);
        }

        /// <summary>
        /// Same rules as Create, checked directly on the captured template objects without
        /// resolving through a root.
        /// </summary>
        private void ValidateCore (Transform Template, BiomeId BiomeId)
        {
            var Source = Component.Source;
            if (!Source) {
                throw Failure (BiomeId);
            }
            var Owners = Source.GetComponents<JalletixVariationAuthoring>();
            if (!Source.enabled || Source.Id != Id || Source.Entries.Count != Roots.Length || Owners.Length <= Group
                || !ReferenceEquals (Owners [Group], Source) || Source.GetComponents<VariantObjectSelector>().Length != 1
                || !ReferenceEquals (Source.GetComponent<VariantObjectSelector>(), Selector.Source)
                || !Selector.Source.enabled) {
                throw Failure (BiomeId);
            }
            for (var Index = 0; Index < Roots.Length; Index++) {
                Roots [Index].Validate (Template, BiomeId, "variation entry root");
                Variants [Index].Validate (Template, BiomeId, "translated VariantObject");
                var Entry = Source.Entries [Index];
                // Any change to an entry's root, id, weight, parent, active state, or
                // VariantObject count, group or spawnChance since capture fails the check.
                if (Entry == null || Entry.Root != Roots [Index].Source || Entry.EntryId != EntryIds [Index] || !Entry.Weight.Equals (Weights [Index])
                    || Entry.Root.transform.parent != Source.transform || Roots [Index].Source.activeSelf
                    || Variants [Index].Source.gameObject != Roots [Index].Source || !Variants [Index].Source.enabled
                    || Entry.Root.GetComponents<VariantObject>().Length != 1
                    || (int) Variants [Index].Source.group != Group || !Variants [Index].Source.spawnChance.Equals (Weights [Index])) {
                    throw Failure (BiomeId);
                }
            }
        }

        /// <summary>
        /// Checks the rules that span contracts; Argument chooses ArgumentException at creation or
        /// InvalidOperationException at a later check.
        /// </summary>
        internal static void ValidateHierarchy (
            IReadOnlyList<VariationContract> Contracts, Transform Template, BiomeId BiomeId, bool Argument)
        {
            // Variation ids must be unique across all contracts, and no entry root may be shared
            // between contracts.
            var Ids = new HashSet<string> (StringComparer.Ordinal);
            var Roots = new HashSet<GameObject> ();
            // Contracts are grouped by the Transform that carries their authoring component, since
            // up to four variations can share one owner.
            var Owners = new Dictionary<Transform, List<VariationContract>> ();
            foreach (var Contract in Contracts) {
                var Source = Contract.Component.Source;
                if (!Source || !Ids.Add (Source.Id)) {
                    throw HierarchyFailure (BiomeId, Argument);
                }
                if (!Owners.TryGetValue (Source.transform, out var List)) {
                    Owners.Add (Source.transform, List = new List<VariationContract> ());
                }
                List.Add (Contract);
                foreach (var Binding in Contract.Roots) {
                    if (!Roots.Add (Binding.Source)) {
                        throw HierarchyFailure (BiomeId, Argument);
                    }
                }
            }

            // Keys are copied to an array so each owner can be compared with every other one by
            // index.
            var KnownOwners = new Transform [Owners.Count];
            Owners.Keys.CopyTo (KnownOwners, 0);
            for (var Index = 0; Index < KnownOwners.Length; Index++) {
                var Owner = KnownOwners [Index];
                var Expected = Owners [Owner];
                var Components = Owner.GetComponents<JalletixVariationAuthoring>();
                // Both searches include inactive children, since entry roots are inactive.
                var RuntimeSelectors = Owner.GetComponentsInChildren<VariantObjectSelector>(true);
                var RuntimeVariants = Owner.GetComponentsInChildren<VariantObject>(true);
                var OwnedVariants = new HashSet<VariantObject>();
                foreach (var Contract in Expected) {
                    foreach (var Binding in Contract.Variants) {
                        OwnedVariants.Add (Binding.Source);
                    }
                }
                // Every authoring component on the owner must be in the catalog, none may sit
                // below it, it needs exactly one enabled selector on itself, no VariationSwapper
                // may exist below it, and the VariantObject count must equal the contracts'
                // variant count.
                if (Components.Length != Expected.Count || Components.Length < 1 || Components.Length > 4
                    || Owner.GetComponentsInChildren<JalletixVariationAuthoring>(true).Length != Components.Length
                    || RuntimeSelectors.Length != 1
                    || RuntimeSelectors [0].transform != Owner || !RuntimeSelectors [0].enabled
                    || Owner.GetComponentsInChildren<VariationSwapper>(true).Length != 0
                    || RuntimeVariants.Length != OwnedVariants.Count) {
                    throw HierarchyFailure (BiomeId, Argument);
                }
                // With the counts already equal, removing each found VariantObject from the owned
                // set proves the two sets are identical.
                foreach (var Variant in RuntimeVariants) {
                    if (!OwnedVariants.Remove (Variant)) {
                        throw HierarchyFailure (BiomeId, Argument);
                    }
                }
                // Each contract's Group must still point at its own component on the shared owner.
                foreach (var Contract in Expected) {
                    if (Contract.Group >= Components.Length || !ReferenceEquals (Components [Contract.Group],
                        Contract.Component.Source)) {
                        throw HierarchyFailure (BiomeId, Argument);
                    }
                }
                // Owners may not nest; the index test is needed because IsChildOf also returns
                // true for a Transform compared with itself.
                for (var Foreign = 0; Foreign < KnownOwners.Length; Foreign++) {
                    if (Foreign != Index && (KnownOwners [Foreign].IsChildOf (Owner)
                        || Owner.IsChildOf (KnownOwners [Foreign]))) {
                        throw HierarchyFailure (BiomeId, Argument);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the error whose type depends on whether the check runs during creation or at a
        /// later validation.
        /// </summary>
        private static Exception HierarchyFailure (BiomeId Id, bool Argument)
        {
            return Argument
                ? new ArgumentException ($"Biome '{Id}' has an invalid staged variation hierarchy.", "definition")
                : new InvalidOperationException ($"Biome '{Id}' changed its variation hierarchy before sealing.");
        }

        /// <summary>
        /// Failure reported by ValidateCore, naming this variation's id.
        /// </summary>
        private Exception Failure (BiomeId Id)
        {
            return new InvalidOperationException ($"Biome '{Id}' variation '{this.Id}' changed before sealing.");
        }
    }
}
