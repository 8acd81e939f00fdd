/*
 * Stores an amulet spawner's opportunity category, plus a zone volume and presentation kept in
 * hidden serialized bundle fields. ResolveCategory maps a category to a slot index from 0 to 3.
 * CapturePotential computes which spawner indices can fire under a root and how many, recursing
 * into variation groups. The presentation is read lazily from a one-element serialized reference
 * array and cached until the next deserialization clears it. JalletixAmuletVolumeConstraint lets a
 * prop spawner accept a position only inside its spawner's volume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Amulet Spawner")]
    public sealed class JalletixAmuletSpawnerAuthoring : MonoBehaviour, ISerializationCallbackReceiver
    {
        [SerializeField] JalletixAmuletOpportunityCategory CategoryValue;
        /// <summary>
        /// Not serialized. It is filled on the first read of Presentation and cleared after
        /// deserialization, so a reloaded bundle is read again.
        /// </summary>
        JalletixAmuletPresentation PreparedPresentation;
        [SerializeField, HideInInspector] JalletixZoneShape BundleShape;
        [SerializeField, HideInInspector] Vector3 BundleCenter;
        [SerializeField, HideInInspector] Vector3 BundleSize;
        [SerializeField, HideInInspector] float BundleRadius;
        [SerializeReference, HideInInspector] object[] BundlePresentation;
        public JalletixAmuletOpportunityCategory Category => CategoryValue;
        /// <summary>
        /// Explicit categories map to 0 to 3. InheritBiome takes the resolved behaviour's Role
        /// clamped to 3, so Role 5 gives 3, and throws when Resolve yields null.
        /// </summary>
        internal static int ResolveCategory(JalletixAmuletOpportunityCategory Category, JalletixBiomeBehavior Behavior) =>
            Category switch
            {
                JalletixAmuletOpportunityCategory.First => 0,
                JalletixAmuletOpportunityCategory.Second => 1,
                JalletixAmuletOpportunityCategory.Third => 2,
                JalletixAmuletOpportunityCategory.Fourth => 3,
                JalletixAmuletOpportunityCategory.InheritBiome =>
                    Math.Min((byte)(JalletixBiomeBehaviorCompatibility.Resolve(Behavior) ??
                        throw new ArgumentException("An Authored biome requires an explicit amulet opportunity category.", nameof(Category))).Role, (byte)3),
                _ => throw new ArgumentException("The amulet opportunity category is undefined.", nameof(Category))
            };

        /// <summary>
        /// Returns a bitmask of spawner indices and a count. Sources
        /// directly under Root each set their bit and add one. For each variation group, the mask
        /// keeps only indices present in every entry, and the count adds the largest entry count.
        /// Example: entries with {0,1} and {1} give mask 0b0010 and add 2.
        /// </summary>
        internal static (int Mask, int Count) CapturePotential<T>(
            Transform Root,
            IReadOnlyList<JalletixVariationAuthoring> Groups,
            IReadOnlyList<T> Sources,
            Func<T, (Transform Parent, int Index)> ReadSource)
        {
            // Direct pass: a source counts when its parent lies under Root, no variation entry
            // strictly below Root encloses it, and its path is potentially active.
            int Mask = 0, Potential = 0;
            foreach (var Source in Sources)
            {
                var (Parent, Index) = ReadSource(Source);
                if (!TransformOwnership.Contains(Root, Parent)) continue;
                bool CandidateOwned = false;
                // Sources inside a nested entry are skipped here; they are reached only through
                // the group pass below, which recurses into each entry root.
                foreach (var Group in Groups)
                    foreach (var Entry in Group.Entries)
                        if (Entry.Root.transform != Root &&
                            TransformOwnership.Contains(Root, Entry.Root.transform) &&
                            TransformOwnership.Contains(Entry.Root.transform, Parent))
                            CandidateOwned = true;
                if (CandidateOwned || !PotentiallyActive(Parent, Root)) continue;
                Mask |= 1 << Index;
                Potential++;
            }
            // Group pass: a group counts when its first entry's root is strictly below Root and
            // the group object is under Root and potentially active. No entry root of another
            // group under Root may enclose the anchor.
            foreach (var Group in Groups)
            {
                if (Group.Entries.Count == 0) continue;
                var Anchor = Group.Entries[0].Root.transform;
                if (!TransformOwnership.Contains(Root, Anchor)) continue;
                if (Anchor == Root ||
                    !TransformOwnership.Contains(Root, Group.transform) || !PotentiallyActive(Group.transform, Root)) continue;
                bool GroupOwned = false;
                foreach (var OtherGroup in Groups)
                    foreach (var Entry in OtherGroup.Entries)
                        if (OtherGroup != Group &&
                            Entry.Root.transform != Root &&
                            TransformOwnership.Contains(Root, Entry.Root.transform) &&
                            TransformOwnership.Contains(Entry.Root.transform, Anchor))
                            GroupOwned = true;
                if (GroupOwned) continue;
                // Starting from all four bits, the AND keeps only indices that every entry
                // produces, while the count takes the largest entry. Example: entries giving {2}
                // with count 1 and {2,3} with count 3 add 0b0100 and 3. Empty groups were skipped
                // above, so the full mask is never added unreduced.
                int SharedMask = 0b1111, MaximumPotential = 0;
                foreach (var Entry in Group.Entries)
                {
                    var Child = CapturePotential(Entry.Root.transform, Groups, Sources, ReadSource);
                    SharedMask &= Child.Mask;
                    MaximumPotential = Math.Max(MaximumPotential, Child.Count);
                }
                Mask |= SharedMask;
                Potential += MaximumPotential;
            }
            return (Mask, Potential);
        }

        /// <summary>
        /// An inactive object that carries JALLETIXFinalGeneration still counts as potentially active.
        /// Root itself is not checked.
        /// </summary>
        static bool PotentiallyActive(Transform Source, Transform Root)
        {
            // Any inactive object without JALLETIXFinalGeneration on the way up makes the source
            // inactive.
            for (Transform Part = Source; Part != Root; Part = Part.parent)
                if (!Part.gameObject.activeSelf && !Part.GetComponent<JALLETIXFinalGeneration>()) return false;
            return true;
        }
        /// <summary>
        /// Rebuilt from the four hidden bundle fields on every read.
        /// </summary>
        public JalletixZoneVolume Volume => new(BundleShape, BundleCenter, BundleSize, BundleRadius);
        public JalletixAmuletPresentation Presentation => PreparedPresentation ??= ReadPresentation();
        /// <summary>
        /// Needs exactly one element, and that element must be a presentation; anything else throws
        /// the Missing error.
        /// </summary>
        JalletixAmuletPresentation ReadPresentation()
            => BundlePresentation is { Length: 1 } && BundlePresentation[0] is JalletixAmuletPresentation Value
                ? Value
                : throw JalletixBundleSerialization.Missing(nameof(BundlePresentation));
        void ISerializationCallbackReceiver.OnBeforeSerialize() { }
        void ISerializationCallbackReceiver.OnAfterDeserialize() => PreparedPresentation = null;
    }

    // Limits spawn positions to the volume of its amulet spawner.
    [Serializable]
    public sealed class JalletixAmuletVolumeConstraint : PropSpawnerConstraint
    {
        [SerializeField] JalletixAmuletSpawnerAuthoring Source;

        /// <summary>
        /// Rejects a null source and also a destroyed one, because the check uses Unity's object
        /// truth test.
        /// </summary>
        public JalletixAmuletVolumeConstraint(JalletixAmuletSpawnerAuthoring Source)
        {
            if (!Source)
                throw new ArgumentNullException(nameof(Source));
            this.Source = Source;
        }
        internal JalletixAmuletSpawnerAuthoring Owner => Source;
        /// <summary>
        /// Places the volume using the spawner's current transform on each check, so moving the
        /// spawner moves the allowed region.
        /// </summary>
        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
            => JalletixZoneMath.Contains(Source.transform, Source.Volume, spawnData.pos);
    }
}
