/*
 * Finds the PropGrouper-bearing transforms inside a placement container that are unrelated to
 * every declared segment and campfire root, records each as a contract, and lets a root found
 * later be compared with, or fingerprinted from, that record. Create builds the outermost
 * contracts from the container and its layout sources; ValidateBinding checks a live root against
 * one stored contract; WriteFingerprint serializes the stored fields. Each contract keeps the
 * grouper's relative path, its timing, the activeSelf flag of every step from container to root,
 * and a collision-domain flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal static class NativeFeatureSourceContract
{
    internal sealed class SupplementalRootContract
    {
        private const int FingerprintVersion = 3;
        /// <summary>
        /// activeSelf of each transform from just below the container down to the source, outermost
        /// first; its length is the depth used when sorting.
        /// </summary>
        private readonly bool[] ActiveSelfPath;
        private readonly string PathValue;
        private readonly PropGrouper.PropGrouperTiming Timing;
        private SupplementalRootContract(
            Transform Source,
            Transform Container,
            PropGrouper Grouper,
            bool UsesParentCollisionDomain)
        {
            this.Source = Source;
            PathValue = DeterministicObjectIdentity.RelativeComponentPath(Grouper, Container);
            ActiveSelfPath = CaptureActiveSelfPath(Source, Container);
            Timing = Grouper.timing;
            this.UsesParentCollisionDomain = UsesParentCollisionDomain;
        }
        
        internal Transform Source { get; }
        internal bool UsesParentCollisionDomain { get; }
        
        /// <summary>
        /// Returns outermost undeclared grouper roots in ordinal path order; an empty source list,
        /// or any CustomLayoutSegmentSource, yields an empty array.
        /// </summary>
        internal static SupplementalRootContract[] Create(
            Transform Container,
            IReadOnlyList<LayoutSegmentSource> Sources)
        {
            if (!Container)
                throw new ArgumentNullException(nameof(Container));
            if (Sources is null)
                throw new ArgumentNullException(nameof(Sources));
            if (Sources.Count == 0)
                return Array.Empty<SupplementalRootContract>();

            List<Transform> Declared = new(Sources.Count * 2);
            HashSet<int> DeclaredIds = new();
            bool UsesCitadelCollisionDomain = false;
            // Each declared root must be the container or lie below it; instance IDs keep a root
            // listed once even when two sources share it.
            void AddDeclared(Transform Root)
            {
                if (Root != Container && !Root.IsChildOf(Container))
                    throw new InvalidOperationException("A declared feature root left its placement container.");
                if (DeclaredIds.Add(Root.GetInstanceID()))
                    Declared.Add(Root);
            }
            foreach (LayoutSegmentSource Source in Sources)
            {
                if (Source is null)
                    throw new ArgumentException("A placement source is null.", nameof(Sources));
                // Returning here drops every contract, even when earlier sources were already
                // declared.
                if (Source is CustomLayoutSegmentSource)
                    return Array.Empty<SupplementalRootContract>();
                // Peak attachments declare no roots, so groupers under their parents are not
                // excluded on their account.
                if (Source is PeakAttachmentSource)
                    continue;
                // The flag becomes true once any ordinary native source with Id Citadel has the
                // Darkness role, and then stays true.
                UsesCitadelCollisionDomain |= Source is NativeOrdinarySegmentSource Ordinary
                                              && Source.Id == "Citadel"
                                              && Ordinary.NativeRole == Segment.Darkness;
                AddDeclared(Source.SegmentParent.transform);
                if (Source.SegmentCampfire)
                    AddDeclared(Source.SegmentCampfire.transform);
            }
            List<SupplementalRootContract> Contracts = new();
            HashSet<int> Seen = new();
            foreach (PropGrouper Grouper in Container.GetComponentsInChildren<PropGrouper>(true))
            {
                if (!Grouper)
                    throw new InvalidOperationException("A supplemental PropGrouper component is missing.");
                Transform Source = Grouper.transform;
                // A grouper on the container itself is never a root, and Seen stops a transform
                // from being handled twice.
                if (Source == Container || !Seen.Add(Source.GetInstanceID()))
                    continue;
                bool DeclaredRelated = false;
                // A grouper equal to, inside, or above any declared root is skipped, so only
                // groupers unrelated to all declared roots go on.
                foreach (Transform Root in Declared)
                    if (Source == Root || Source.IsChildOf(Root) || Root.IsChildOf(Source))
                    {
                        DeclaredRelated = true;
                        break;
                    }
                if (DeclaredRelated)
                    continue;
                PropGrouper[] Groupers = Source.GetComponents<PropGrouper>();
                if (Groupers.Length != 1 || Groupers[0] != Grouper)
                    throw new InvalidOperationException("A supplemental native feature root must own exactly one direct PropGrouper.");
                // Only a transform named Treasure Room Spawners whose parent is not the container
                // and is named Gloom Temple gets the flag, and only when the Citadel flag was set.
                bool UsesParentCollisionDomain = UsesCitadelCollisionDomain
                                                 && Source.name == "Treasure Room Spawners"
                                                 && Source.parent != Container
                                                 && Source.parent.name == "Gloom Temple";
                Contracts.Add(new(Source, Container, Grouper, UsesParentCollisionDomain));
            }
            // Depth first puts every ancestor ahead of its descendants, so A at depth 1 precedes
            // A/B at depth 2; equal depths fall back to ordinal path comparison, which keeps the
            // result independent of sibling order.
            Contracts.Sort((Left, Right) =>
            {
                int DepthComparison = Left.ActiveSelfPath.Length.CompareTo(Right.ActiveSelfPath.Length);
                return DepthComparison == 0
                    ? string.CompareOrdinal(Left.PathValue, Right.PathValue)
                    : DepthComparison;
            });
            List<SupplementalRootContract> Roots = new(Contracts.Count);
            // Since ancestors come first, a contract nested in an already kept one is discarded;
            // for A, A/B and C only A and C remain.
            foreach (SupplementalRootContract Contract in Contracts)
            {
                bool NestedInOwnedRoot = false;
                foreach (SupplementalRootContract Root in Roots)
                    if (Contract.Source.IsChildOf(Root.Source))
                    {
                        NestedInOwnedRoot = true;
                        break;
                    }
                if (!NestedInOwnedRoot)
                    Roots.Add(Contract);
            }
            // The final order is by ordinal path alone, no longer by depth.
            Roots.Sort((Left, Right) => string.CompareOrdinal(Left.PathValue, Right.PathValue));
            return Roots.ToArray();
        }
        
        /// <summary>
        /// Root must be a strict descendant of Container with exactly one PropGrouper, and its
        /// path, depth and timing must equal the stored ones; when ValidateActivation is true every
        /// activeSelf flag must also match, index by index.
        /// </summary>
        internal void ValidateBinding(
            Transform Root,
            Transform Container,
            bool ValidateActivation = true)
        {
            if (!Root || !Container || Root == Container || !Root.IsChildOf(Container))
                throw new InvalidOperationException("A supplemental native feature root left its occurrence container.");
            PropGrouper[] Groupers = Root.GetComponents<PropGrouper>();
            if (Groupers.Length != 1)
                throw new InvalidOperationException("A supplemental native feature root must own exactly one direct PropGrouper.");
            string Path = DeterministicObjectIdentity.RelativeComponentPath(Groupers[0], Container);
            bool[] ActiveSelfPath = CaptureActiveSelfPath(Root, Container);
            if (!string.Equals(PathValue, Path, StringComparison.Ordinal)
                || ActiveSelfPath.Length != this.ActiveSelfPath.Length
                || Groupers[0].timing != Timing)
                throw new InvalidOperationException("A supplemental native feature-root binding changed.");
            if (ValidateActivation)
                for (int Index = 0; Index < this.ActiveSelfPath.Length; Index++)
                    if (this.ActiveSelfPath[Index] != ActiveSelfPath[Index])
                        throw new InvalidOperationException("A supplemental native feature-root activation path changed.");
        }
        
        /// <summary>
        /// The write order and the leading version constant make up the byte layout, so reordering
        /// or adding writes changes the fingerprint of an unchanged contract.
        /// </summary>
        internal void WriteFingerprint(BinaryWriter Writer)
        {
            if (Writer is null)
                throw new ArgumentNullException(nameof(Writer));
            Writer.Write(FingerprintVersion);
            Writer.Write(PathValue);
            Writer.Write(ActiveSelfPath.Length);
            foreach (bool Active in ActiveSelfPath)
                Writer.Write(Active);
            Writer.Write((int)Timing);
            Writer.Write(UsesParentCollisionDomain);
        }
        
        /// <summary>
        /// Walks up from Root and stops at Container without recording it, then reverses so the
        /// container's direct child comes first; for Container/A/B with A inactive the result is
        /// false, true. Reaching a transform with no parent before Container throws.
        /// </summary>
        private static bool[] CaptureActiveSelfPath(Transform Root, Transform Container)
        {
            List<bool> Path = new();
            for (Transform Cursor = Root; Cursor != Container; Cursor = Cursor.parent)
            {
                if (!Cursor.parent)
                    throw new InvalidOperationException("A supplemental native feature root is outside its occurrence container.");
                Path.Add(Cursor.gameObject.activeSelf);
            }
            Path.Reverse();
            return Path.ToArray();
        }
    }
}
