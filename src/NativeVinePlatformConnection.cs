/*
 * Connects a jungle vine between two platforms picked from a validated, owned set inside a scope,
 * with SpawnConnectingBridge.parent pointed at that scope during the pick. The previous parent is
 * restored in every case. If picking throws or yields an unsupported span, connections added
 * between owned platforms during the attempt are removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class NativeVinePlatformConnection
    {
        internal static void Build(
            JungleVine Vine,
            IReadOnlyList<TreePlatform> Platforms,
            Transform Scope)
        {
            if (!NativeFeatureGeneration.IsActiveDescendant(Vine.transform))
                throw new InvalidOperationException(
                    "Native platform connection requires the current generation lease.");
            List<TreePlatform> Owned = new List<TreePlatform>(Platforms.Count);
            HashSet<TreePlatform> Seen = new HashSet<TreePlatform>();
            foreach (TreePlatform Platform in Platforms)
            {
                // Each platform must be alive, inside Scope, active, listed once and have a
                // connection list; a duplicate fails Seen.Add.
                if (!Platform ||
                    !TransformOwnership.Contains(Scope, Platform.transform) ||
                    !Platform.gameObject.activeInHierarchy ||
                    !Seen.Add(Platform) ||
                    Platform.connectedPlatforms == null)
                    throw new InvalidOperationException(
                        "Native platform inventory must contain unique ready owned platforms.");
                Owned.Add(Platform);
            }
            if (Owned.Count < 2)
                throw new InvalidOperationException(
                    "Native platform connection needs at least two owned platforms.");
            Transform Previous = SpawnConnectingBridge.parent;
            // Copies each platform's connections before picking; this copy is the baseline for
            // rollback.
            Dictionary<TreePlatform, HashSet<TreePlatform>> Connections =
                new Dictionary<TreePlatform, HashSet<TreePlatform>>(Owned.Count);
            foreach (TreePlatform Platform in Owned)
                Connections.Add(
                    Platform,
                    new HashSet<TreePlatform>(Platform.connectedPlatforms));
            bool Completed = false;
            try
            {
                SpawnConnectingBridge.parent = Scope;
                Vine.PickTreePlatforms(Owned);
                // The vine must survive with both ends among the owned platforms and a collider
                // root holding at least one child.
                if (!Vine ||
                    !Vine.startTreePlatform ||
                    !Vine.endTreePlatform ||
                    !Seen.Contains(Vine.startTreePlatform) ||
                    !Seen.Contains(Vine.endTreePlatform) ||
                    !Vine.colliderRoot ||
                    Vine.colliderRoot.childCount == 0)
                    throw new InvalidOperationException(
                        "Native platform connection did not produce an owned supported span.");
                Completed = true;
            }
            finally
            {
                SpawnConnectingBridge.parent = Previous;
                // Rollback removes only links that were absent before and point at owned
                // platforms. If A held [X] and the pick added B, A returns to [X], while any link
                // to a platform outside the set stays.
                if (!Completed)
                    foreach (TreePlatform Platform in Owned)
                        Platform.connectedPlatforms.RemoveAll(Value =>
                            !Connections[Platform].Contains(Value) && Seen.Contains(Value));
            }
        }
    }
}
