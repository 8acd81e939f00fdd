/*
 * Takes ownership of meshes that HeightmapMesh.Generate creates under feature roots during a map
 * run, so they can be destroyed when that root, run or scene is released. A Harmony prefix records
 * the mesh held before Generate, and a finalizer passes it to Capture, which records a new mesh
 * only if none existed before. Capture then ties the mesh to the root found through a stack of
 * generation leases or the active feature root. EnterGeneration pushes a lease, and its disposal
 * must pop in reverse order. Release paths detach each matching mesh from its owner's filters,
 * colliders and _mesh field before destroying it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class OccurrenceHeightmapMeshes
    {
        /// <summary>
        /// Top of a linked stack of leases; null when no EnterGeneration scope is open.
        /// </summary>
        private static GenerationLease ActiveGeneration;

        /// <summary>
        /// Shared across all runs; an entry leaves only through a Release path.
        /// </summary>
        private static readonly List<OwnedMesh> Owned = new List<OwnedMesh>();

        /// <summary>
        /// The caller must dispose the returned lease before any lease opened earlier, otherwise
        /// Dispose throws.
        /// </summary>
        internal static IDisposable EnterGeneration(IReadOnlyList<Transform> Roots)
        {
            var lease = new GenerationLease(new NativeFeatureGeneration.FeatureRoots(Roots), ActiveGeneration);
            ActiveGeneration = lease;
            return lease;
        }

        /// <summary>
        /// Immediate release uses DestroyImmediate, and deferred release uses Destroy, which Unity
        /// carries out later in the frame.
        /// </summary>
        internal static void ReleaseNow(Transform Root)
        {
            Release(Root, true);
        }

        internal static void ReleaseDeferred(Transform Root)
        {
            Release(Root, false);
        }

        /// <summary>
        /// A null run throws. Entries match by reference to the run object.
        /// </summary>
        internal static void ReleaseRun(MapRun Run)
        {
            if (Run == null)
            {
                throw new ArgumentNullException(nameof(Run));
            }

            Release(Entry => ReferenceEquals(Entry.Run, Run), true);
        }

        /// <summary>
        /// Matches the scene handle that was recorded when the mesh was captured, whatever the
        /// run's current state.
        /// </summary>
        internal static void ReleaseScene(int SceneHandle)
        {
            Release(Entry => Entry.SceneHandle == SceneHandle, true);
        }

        private static void Release(Transform Root, bool Immediate)
        {
            // A reference-null root matches nothing.
            if (Root is null)
            {
                return;
            }

            // A destroyed root still matches entries that hold the same reference, but it cannot
            // match descendants, because IsChildOf is only called while the root is alive.
            bool rootAlive = Root;
            Release(
                Entry => ReferenceEquals(Entry.Root, Root)
                    || rootAlive && Entry.Root && Entry.Root.IsChildOf(Root),
                Immediate);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been visited yet. A
        /// failing entry does not stop the others.
        /// </summary>
        private static void Release(Predicate<OwnedMesh> Matches, bool Immediate)
        {
            var failures = new List<Exception>();
            for (int index = Owned.Count - 1; index >= 0; --index)
            {
                if (!Matches(Owned[index]))
                {
                    continue;
                }

                try
                {
                    Release(index, Immediate);
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
            }

            // One failure is rethrown by itself; several are wrapped in an AggregateException.
            if (failures.Count == 1)
            {
                ExceptionPropagation.Throw(failures[0]);
            }

            if (failures.Count != 0)
            {
                throw new AggregateException("Occurrence heightmap mesh release failed.", failures);
            }
        }

        /// <summary>
        /// An entry whose release throws before RemoveAt stays in Owned.
        /// </summary>
        private static void Release(int Index, bool Immediate)
        {
            OwnedMesh entry = Owned[Index];
            HeightmapMesh owner = entry.Owner;
            Mesh mesh = entry.Mesh;
            // Each component is cleared only if it still references this exact mesh, so a mesh
            // assigned to it later is left alone.
            if (owner)
            {
                foreach (MeshFilter filter in owner.GetComponents<MeshFilter>())
                {
                    if (filter && ReferenceEquals(filter.sharedMesh, mesh))
                    {
                        filter.sharedMesh = null;
                    }
                }

                foreach (MeshCollider collider in owner.GetComponents<MeshCollider>())
                {
                    if (collider && ReferenceEquals(collider.sharedMesh, mesh))
                    {
                        collider.sharedMesh = null;
                    }
                }

                if (ReferenceEquals(owner._mesh, mesh))
                {
                    owner._mesh = null;
                }
            }

            // Skips destruction when Unity already reports the mesh as destroyed.
            if (mesh)
            {
                if (Immediate)
                {
                    UnityEngine.Object.DestroyImmediate(mesh);
                }
                else
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }

            Owned.RemoveAt(Index);
        }

        /// <summary>
        /// Only a Generate that started with no live mesh counts. A destroyed previous mesh also
        /// counts as none, by Unity's object test.
        /// </summary>
        private static void Capture(HeightmapMesh Owner, Mesh Previous)
        {
            if (!Owner || Previous)
            {
                return;
            }

            Mesh mesh = Owner._mesh;
            if (mesh is null || !mesh)
            {
                return;
            }

            // The innermost lease that knows the transform wins. Without one it falls back to the
            // active feature root, and with neither, or with no current run, the mesh stays
            // unowned.
            Transform root = ActiveGeneration?.Owner(Owner.transform)
                ?? NativeFeatureGeneration.ActiveFeatureRoot(Owner.transform);
            MapRun run = Map.CurrentRun;
            if (!root || run == null)
            {
                return;
            }

            // A mesh already owned is not added twice.
            foreach (OwnedMesh entry in Owned)
            {
                if (ReferenceEquals(entry.Mesh, mesh))
                {
                    return;
                }
            }

            Owned.Add(new OwnedMesh(run, run.SceneHandle, root, Owner, mesh));
        }

        private sealed class GenerationLease : IDisposable
        {
            private readonly NativeFeatureGeneration.FeatureRoots Roots;
            private readonly GenerationLease Previous;
            private bool Disposed;

            internal GenerationLease(NativeFeatureGeneration.FeatureRoots Roots, GenerationLease Previous)
            {
                this.Roots = Roots;
                this.Previous = Previous;
            }

            /// <summary>
            /// Searches this lease's roots and then each earlier lease in turn, returning null when
            /// none contains the transform.
            /// </summary>
            internal Transform Owner(Transform Value)
            {
                Transform root = Roots.DeepestRoot(Value, out _);
                if (root is null)
                {
                    if (Previous == null)
                    {
                        return null;
                    }

                    root = Previous.Owner(Value);
                }

                return root;
            }

            /// <summary>
            /// A second Dispose does nothing. Disposing a lease that is not on top throws and
            /// leaves the stack unchanged.
            /// </summary>
            public void Dispose()
            {
                if (Disposed)
                {
                    return;
                }

                if (!ReferenceEquals(ActiveGeneration, this))
                {
                    throw new InvalidOperationException(
                        "Heightmap mesh generation leases were disposed out of order.");
                }

                ActiveGeneration = Previous;
                Disposed = true;
            }
        }

        /// <summary>
        /// Records the run and its scene handle as they were at capture time, along with the root
        /// the mesh belongs to.
        /// </summary>
        private readonly struct OwnedMesh
        {
            internal OwnedMesh(MapRun Run, int SceneHandle, Transform Root, HeightmapMesh Owner, Mesh Mesh)
            {
                this.Run = Run;
                this.SceneHandle = SceneHandle;
                this.Root = Root;
                this.Owner = Owner;
                this.Mesh = Mesh;
            }

            internal MapRun Run { get; }

            internal int SceneHandle { get; }

            internal Transform Root { get; }

            internal HeightmapMesh Owner { get; }

            internal Mesh Mesh { get; }
        }

        [HarmonyPatch(typeof(HeightmapMesh), "Generate")]
        private static class HeightmapMeshGenerationPatch
        {
            [HarmonyPrefix]
            private static void Prefix(HeightmapMesh __instance, out Mesh __state)
            {
                // Stores the mesh held before Generate so the finalizer can tell whether Generate
                // created a new one.
                __state = __instance._mesh;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(HeightmapMesh __instance, Mesh __state, Exception __exception)
            {
                Capture(__instance, __state);
                return __exception;
            }
        }
    }
}
