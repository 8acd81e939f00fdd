/*
 * Tracks the prefab instances spawned under one hooked target root during a generation pass, keeps
 * a geometry budget reserved as they appear, and reduces the final hierarchy to a SHA-256
 * fingerprint. AfterClear runs first so that transforms already present form the baseline. The
 * Harmony patch on HelperFunctions.SpawnPrefab then calls BeginSpawn before, and EndSpawn plus
 * Record after, each spawn beneath the active capture's root. Freeze sorts instances and nodes by
 * sibling-index path, checks every instance against its prefab's component and child layout, and
 * serializes transforms, renderers, colliders, meshes and materials into a hashed binary stream. A
 * second patch on PropSpawner.Spawn tracks nested candidate attempts so that output from failed or
 * rejected attempts is destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace JALLETIX.Library
{
    // Freezes active-generation renderer/collider output. Each instance owns its
    // isolated subtree and geometry, and no later producer can alter the outcome.
    internal sealed class GeneratedPropOutputCapture
    {
        private readonly HookedPropTarget Target;
        private readonly int GenerationSeed;
        /// <summary>
        /// Maps each prefab ordinal to the prefab's transform count, root included. It is filled on
        /// first spawn so that reservations, Record and pruning charge and refund the same number
        /// for that prefab.
        /// </summary>
        private readonly Dictionary<int, int> PrefabNodes = new Dictionary<int, int>();
        /// <summary>
        /// Holds the transforms present under the target root right after AfterClear. Record
        /// refuses them as output, Freeze skips them, and Freeze empties the set when it finishes.
        /// </summary>
        private readonly HashSet<Transform> Baseline = new HashSet<Transform>();
        /// <summary>
        /// Maps the root transform of each recorded spawn to its prefab ordinal. A destroyed root
        /// stays as a key that tests as null until PruneDestroyed drops it.
        /// </summary>
        private readonly Dictionary<Transform, int> Instances = new Dictionary<Transform, int>();
        /// <summary>
        /// Caches one hash per mesh for a single Freeze pass. A mesh shared by several renderers or
        /// colliders is therefore validated, hashed and charged to the budget only once; the cache
        /// is cleared at the end of Freeze.
        /// </summary>
        private readonly Dictionary<Mesh, byte[]> MeshHashes = new Dictionary<Mesh, byte[]>();
        private readonly GeneratedPropAssetCatalog Catalog;
        private readonly GeneratedGeometryBudget Budget;
        /// <summary>
        /// These are running totals passed to Budget.ReserveNativeOutput. The Pending fields cover
        /// spawns between BeginSpawn and EndSpawn, and RawNodes covers recorded instances until
        /// Freeze recomputes it. ProceduralMeshes and RawMeshBytes grow only for readable meshes
        /// not owned by the catalog, the interaction runtime or spline generation.
        /// </summary>
        private long RawMeshBytes;
        /// <summary>
        /// Renderers and Colliders count every WriteRenderer and WriteCollider call made on this
        /// instance and are never reset here.
        /// </summary>
        private int Renderers;
        private int Colliders;
        private int PendingInstances;
        private int RawNodes;
        private int PendingNodes;
        private int ProceduralMeshes;

        internal GeneratedPropOutputCapture(
            HookedPropTarget Target,
            GeneratedPropAssetCatalog Catalog,
            int Revision,
            GeneratedGeometryBudget Budget,
            int GenerationSeed)
        {
            this.Target = Target;
            this.Catalog = Catalog;
            this.Revision = Revision;
            this.Budget = Budget;
            this.GenerationSeed = GenerationSeed;
        }

        internal HookedPropTarget Owner => Target;
        /// <summary>
        /// Revision and GenerationSeed go into every actor placement identity that Freeze
        /// publishes.
        /// </summary>
        internal int Revision { get; }

        /// <summary>
        /// Call this after the target root is cleared and before spawning begins. It releases the
        /// target's previously reserved native output, then snapshots every remaining transform,
        /// inactive ones included, so none of them is mistaken for generated output.
        /// </summary>
        internal void AfterClear()
        {
            Budget.ReleaseNativeOutput(Target);
            foreach (Transform Node in Target.Root.GetComponentsInChildren<Transform>(true))
            {
                Baseline.Add(Node);
            }
        }

        /// <summary>
        /// Called from the spawn prefix before the prefab is instantiated. It rejects prefabs the
        /// target contract does not allow, then reserves budget as if this spawn had already
        /// landed. Example: with 2 recorded instances, 1 pending, 40 raw and 10 pending nodes, a
        /// 5-node prefab reserves 4 instances and 55 nodes. The pending counters grow only after
        /// the reservation call returns, so if it throws they stay unchanged.
        /// </summary>
        private int BeginSpawn(GameObject Prefab)
        {
            int Ordinal = Catalog.PrefabOrdinal(Prefab);
            if (!Target.Contract.AllowsPrefab(Ordinal))
            {
                throw new InvalidOperationException("Hooked generation selected a foreign prefab.");
            }
            if (!PrefabNodes.TryGetValue(Ordinal, out int Nodes))
            {
                Nodes = Prefab.GetComponentsInChildren<Transform>(true).Length;
                PrefabNodes.Add(Ordinal, Nodes);
            }
            // Destroyed instances are dropped first so their nodes are not charged again in this
            // reservation.
            PruneDestroyed();
            Budget.ReserveNativeOutput(
                Target,
                Instances.Count + PendingInstances + 1,
                checked(RawNodes + PendingNodes + Nodes),
                ProceduralMeshes,
                RawMeshBytes);
            ++PendingInstances;
            PendingNodes += Nodes;
            return Ordinal;
        }

        /// <summary>
        /// Unity's overloaded null test finds instance roots that were destroyed. They are
        /// collected first because Instances cannot change while its keys are enumerated, then
        /// removed, with their prefab node counts refunded from RawNodes.
        /// </summary>
        private void PruneDestroyed()
        {
            List<Transform> Stale = null;
            foreach (Transform Root in Instances.Keys)
            {
                if (!Root) (Stale ??= new List<Transform>()).Add(Root);
            }
            if (Stale == null) return;
            foreach (Transform Root in Stale)
            {
                RawNodes -= PrefabNodes[Instances[Root]];
                Instances.Remove(Root);
            }
        }

        /// <summary>
        /// Called in the spawn finalizer whether or not the spawn threw. It takes the spawn out of
        /// the pending totals and reserves the smaller amount; a successful spawn is then added
        /// back through Record.
        /// </summary>
        private void EndSpawn(int Ordinal)
        {
            --PendingInstances;
            PendingNodes -= PrefabNodes[Ordinal];
            Budget.ReserveNativeOutput(
                Target,
                Instances.Count + PendingInstances,
                RawNodes + PendingNodes,
                ProceduralMeshes,
                RawMeshBytes);
        }

        /// <summary>
        /// Accepts a spawn result only if it was not present at AfterClear, lies under the target
        /// root and has not been recorded before. TryAdd is tested last, so a refused object is
        /// never inserted. The prefab's node count then moves into RawNodes and the budget is
        /// reserved again.
        /// </summary>
        private void Record(int Ordinal, GameObject Output)
        {
            if (Baseline.Contains(Output.transform) ||
                !TransformOwnership.Contains(Target.Root, Output.transform) ||
                !Instances.TryAdd(Output.transform, Ordinal))
            {
                throw new InvalidOperationException("Hooked generation produced foreign, duplicate, or excessive output.");
            }
            RawNodes += PrefabNodes[Ordinal];
            Budget.ReserveNativeOutput(
                Target,
                Instances.Count + PendingInstances,
                RawNodes + PendingNodes,
                ProceduralMeshes,
                RawMeshBytes);
        }

        /// <summary>
        /// Walks from Value up through its ancestors, stopping before the target root or at a
        /// missing parent. It returns the nearest recorded instance root spawned from Source,
        /// compared by reference. Instances of other prefabs on the way are passed over, so a
        /// nested spawn does not hide an outer match.
        /// </summary>
        internal bool TryGetGeneratedRoot(Transform Value, GameObject Source, out Transform Root)
        {
            for (Transform Node = Value;
                 Node && Node != Target.Root;
                 Node = Node.parent)
            {
                if (Instances.TryGetValue(Node, out int Ordinal) &&
                    ReferenceEquals(Catalog.Prefab(Ordinal), Source))
                {
                    Root = Node;
                    return true;
                }
            }
            Root = null;
            return false;
        }

        /// <summary>
        /// Runs the same upward search without limiting it to this capture. It climbs to the scene
        /// root and matches the first ancestor whose JalletixGeneratedPrefabIdentity refers to
        /// Source.
        /// </summary>
        internal static bool TryGetNativeGeneratedRoot(Transform Value, GameObject Source, out Transform Root)
        {
            for (Transform Node = Value; Node; Node = Node.parent)
            {
                JalletixGeneratedPrefabIdentity Identity = Node.GetComponent<JalletixGeneratedPrefabIdentity>();
                if (Identity is not null && ReferenceEquals(Identity.Prefab, Source))
                {
                    Root = Node;
                    return true;
                }
            }
            Root = null;
            return false;
        }

        /// <summary>
        /// Produces the final fingerprint in a fixed order. It orders and identifies instance
        /// roots, inventories and counts every generated node, and reserves the budget from that
        /// recount. It then validates each instance against its prefab, and only then serializes
        /// and hashes. Any broken rule throws InvalidOperationException and no hash is returned.
        /// </summary>
        internal byte[] Freeze()
        {
            NativeFeatureGeneration.NativeOutputInventory NativeOutputs =
                NativeFeatureGeneration.OutputInventory(Target.Grouper);
            // The path cache is seeded with the target root as the empty path. Path stops there,
            // and every other entry is relative to it.
            Dictionary<Transform, int[]> Paths = new Dictionary<Transform, int[]>
            {
                [Target.Root] = Array.Empty<int>()
            };
            List<Transform> Roots = new List<Transform>(Instances.Count);
            PruneDestroyed();
            foreach (Transform Value in Instances.Keys)
            {
                if (!Value) continue;
                Roots.Add(Value);
                Path(Target.Root, Value, Paths);
            }
            // Roots are ordered by sibling-index path, which depends only on hierarchy position.
            // The index passed to each identity below is therefore the same for the same layout,
            // whatever order the spawns were recorded in.
            Roots.Sort((Left, Right) => Compare(Paths[Left], Paths[Right]));
            for (int Root = 0; Root < Roots.Count; Root++)
            {
                // Generation order, not runtime spawn execution, identifies
                // duplicated task-specific entities.
                Roots[Root].GetComponent<JalletixGeneratedPrefabIdentity>().PublishActorIdentity(
                    new ActorPlacementIdentity(
                        Target.Contract.StableTargetKey,
                        Revision,
                        GenerationSeed,
                        Root));
            }

            List<Transform> Nodes = new List<Transform>();
            int RawCount = 0;
            // Every non-baseline transform under the root, inactive ones included, must belong to
            // a recorded instance. RawCount leaves out nodes inside a native-tracked prefab, under
            // a native flow owner, or holding interaction-owned geometry.
            foreach (Transform Value in Target.Root.GetComponentsInChildren<Transform>(true))
            {
                if (Baseline.Contains(Value)) continue;
                bool NativeFootprint;
                Transform Owner = InstanceOwner(Value, NativeOutputs, out NativeFootprint);
                if (!Owner) throw new InvalidOperationException("Hooked generation produced unrecorded output.");
                Nodes.Add(Value);
                Path(Target.Root, Value, Paths);
                if (!NativeFootprint &&
                    !NativeFlowRuntime.TryGetOwner(Value, out _) &&
                    !PropInteractionRuntime.OwnsNativeGeometry(Value))
                {
                    ++RawCount;
                }
            }
            // RawNodes is replaced by the recount rather than adjusted. The budget is checked
            // against the frozen root and raw node counts before any mesh is hashed.
            RawNodes = RawCount;
            Budget.ReserveNativeOutput(
                Target,
                Roots.Count,
                RawCount,
                ProceduralMeshes,
                RawMeshBytes);
            // Path order is a preorder: a parent's path is a prefix of its children's paths and
            // sorts before them.
            Nodes.Sort((Left, Right) => Compare(Paths[Left], Paths[Right]));
            foreach (Transform Root in Roots)
            {
                // Instances[Root] is the ordinal saved by Record, so each root is compared with
                // the catalog prefab it was spawned from.
                ValidateInstance(Root, Catalog.Prefab(Instances[Root]).transform, NativeOutputs);
            }

            using (MemoryStream Stream = new MemoryStream())
            {
                // The encoder writes UTF-8 without a byte order mark and throws on invalid text,
                // such as unpaired surrogates, instead of writing replacement characters.
                // leaveOpen keeps the stream readable for hashing after the writer is disposed and
                // flushed.
                using (BinaryWriter Writer = new BinaryWriter(Stream, new UTF8Encoding(false, true), true))
                {
                    // The layout is a header string, then one record per root (path, prefab
                    // ordinal, optional flow-condition output), then one record per node in path
                    // order. BinaryWriter writes integers little-endian and strings with a length
                    // prefix.
                    Writer.Write("JALLETIX/HookedPropGeneratedOutput/v2");
                    Writer.Write(Roots.Count);
                    foreach (Transform Root in Roots)
                    {
                        WritePath(Writer, Paths[Root]);
                        Writer.Write(Instances[Root]);
                        JalletixNativeFlowCondition Condition =
                            Root.GetComponent<JalletixNativeFlowCondition>();
                        Writer.Write(Condition != null);
                        if (Condition) Condition.WriteRealizedOutput(Writer);
                    }
                    Writer.Write(Nodes.Count);
                    foreach (Transform Node in Nodes)
                    {
                        WritePath(Writer, Paths[Node]);
                        // The pose is stored relative to the target root rather than in world
                        // space, so moving the whole root leaves the fingerprint unchanged.
                        // Element Index is row Index / 4 and column Index % 4, written row by row.
                        Matrix4x4 Local = Target.Root.worldToLocalMatrix * Node.localToWorldMatrix;
                        for (int Index = 0; Index < 16; Index++)
                        {
                            WriteFloat(Writer, Local[Index / 4, Index % 4]);
                        }
                        Writer.Write(Node.gameObject.activeSelf);
                        Writer.Write(Node.gameObject.layer);
                        string Tag = Node.gameObject.tag;
                        if (Tag == "EditorOnly")
                        {
                            throw new InvalidOperationException("Hooked output uses an EditorOnly tag.");
                        }
                        Writer.Write(Tag);
                        // A node under a native flow owner writes only this flag; its components
                        // are not inspected or fingerprinted.
                        bool HasConditionDriver = NativeFlowRuntime.TryGetOwner(Node, out _);
                        Writer.Write(HasConditionDriver);
                        if (HasConditionDriver) continue;
                        Component[] Components = Node.GetComponents<Component>();
                        // MeshFilter and MeshRenderer counts must match on each node before any
                        // renderer on it is written.
                        if (Node.GetComponents<MeshFilter>().Length != Node.GetComponents<MeshRenderer>().Length)
                        {
                            throw new InvalidOperationException("Hooked output has an unpaired MeshFilter.");
                        }
                        Renderer[] Renderers = Node.GetComponents<Renderer>();
                        Writer.Write(Renderers.Length);
                        foreach (Renderer Renderer in Renderers)
                        {
                            WriteRenderer(Writer, Renderer, Components, Paths);
                            // Binding happens during serialization, so every renderer written here
                            // is bound to the fog runtime as a side effect of Freeze.
                            NativeFogRenderRuntime.BindRenderer(Renderer);
                        }
                        Collider[] Colliders = Node.GetComponents<Collider>();
                        Writer.Write(Colliders.Length);
                        foreach (Collider Collider in Colliders)
                        {
                            WriteCollider(Writer, Collider, Components);
                        }
                    }
                }
                using (SHA256 Hash = SHA256.Create())
                {
                    // GetBuffer returns the whole backing array, which can be longer than the
                    // data, so only the first Length bytes are hashed. Because of checked, a
                    // stream longer than Int32 range throws.
                    byte[] Result = Hash.ComputeHash(Stream.GetBuffer(), 0, checked((int)Stream.Length));
                    // The per-pass mesh cache and the baseline are cleared only after a successful
                    // serialization. Instances and the counters are kept.
                    MeshHashes.Clear();
                    Baseline.Clear();
                    return Result;
                }
            }
        }

        /// <summary>
        /// Walks up from Node to just below the target root and returns the nearest recorded
        /// instance root, or null if there is none. NativeFootprint turns true when Node, or any
        /// ancestor checked up to and including that root, is a prefab tracked in NativeOutputs.
        /// Passing null for NativeOutputs skips that test.
        /// </summary>
        private Transform InstanceOwner(
            Transform Node,
            NativeFeatureGeneration.NativeOutputInventory NativeOutputs,
            out bool NativeFootprint)
        {
            NativeFootprint = false;
            for (Transform Candidate = Node;
                 Candidate && Candidate != Target.Root;
                 Candidate = Candidate.parent)
            {
                if (!NativeFootprint && NativeOutputs != null &&
                    NativeOutputs.TryGetTrackedPrefab(Candidate, out _))
                {
                    NativeFootprint = true;
                }
                if (Instances.ContainsKey(Candidate)) return Candidate;
            }
            return null;
        }

        /// <summary>
        /// Compares an instance with its source prefab depth-first, node by node. The candidate's
        /// components must match the source's by exact type and order. Components added at runtime
        /// are skipped: a SpawnedItemTracker past the prefab's list on an ISpawner node,
        /// source-lifetime, flow and identity components, and components owned by an enclosing
        /// interaction runtime. Example: [Transform, MeshFilter, MeshRenderer] against [Transform,
        /// MeshRenderer, MeshFilter] throws. A missing script on either side also throws.
        /// </summary>
        private void ValidateInstance(
            Transform Instance,
            Transform Source,
            NativeFeatureGeneration.NativeOutputInventory NativeOutputs)
        {
            Stack<(Transform, Transform)> Pending = new Stack<(Transform, Transform)>();
            Pending.Push((Instance, Source));
            while (Pending.Count > 0)
            {
                (Transform CandidateNode, Transform SourceNode) = Pending.Pop();
                Component[] Candidate = CandidateNode.GetComponents<Component>();
                Component[] Expected = SourceNode.GetComponents<Component>();
                int SourceIndex = 0;
                foreach (Component Component in Candidate)
                {
                    if (!Component) throw new InvalidOperationException("Hooked output has a missing script.");
                    if (Component is SpawnedItemTracker &&
                        SourceIndex == Expected.Length &&
                        CandidateNode.GetComponent<ISpawner>() != null)
                    {
                        continue;
                    }
                    if (NativeSpawnAdmission.IsOwnedSourceLifetime(Component)) continue;
                    if (Component is JalletixNativeFlowCondition || Component is JalletixGeneratedPrefabIdentity ||
                        NativeFlowRuntime.IsOwnedComponent(Component))
                    {
                        continue;
                    }
                    PropInteractionRuntime Interaction =
                        Component.GetComponentInParent<JalletixPropInteractionDriver>(true)?.Owner;
                    if (Interaction != null && Interaction.OwnsRuntimeComponent(Component)) continue;
                    if (SourceIndex == Expected.Length || !Expected[SourceIndex] ||
                        Component.GetType() != Expected[SourceIndex++].GetType())
                    {
                        throw new InvalidOperationException("Hooked output changed its sealed component graph.");
                    }
                }
                if (SourceIndex != Expected.Length)
                {
                    throw new InvalidOperationException("Hooked output removed a sealed component.");
                }

                // Children are paired with source children in sibling order. Nested recorded
                // instances, flow-owned children and interaction geometry are skipped. A natively
                // tracked prefab child is checked against its own tracked prefab and does not use
                // up a source child. Every source child must be used exactly once.
                int SourceChild = 0;
                for (int Index = 0; Index < CandidateNode.childCount; Index++)
                {
                    Transform Child = CandidateNode.GetChild(Index);
                    if (Instances.ContainsKey(Child) ||
                        NativeFlowRuntime.TryGetOwner(Child, out _) ||
                        PropInteractionRuntime.OwnsNativeGeometry(Child))
                    {
                        continue;
                    }
                    if (NativeOutputs.TryGetTrackedPrefab(Child, out GameObject NativeSource))
                    {
                        Pending.Push((Child, NativeSource.transform));
                        continue;
                    }
                    if (SourceChild == SourceNode.childCount)
                    {
                        throw new InvalidOperationException("Hooked output changed its sealed hierarchy.");
                    }
                    Pending.Push((Child, SourceNode.GetChild(SourceChild++)));
                }
                if (SourceChild != SourceNode.childCount)
                {
                    throw new InvalidOperationException("Hooked output removed a sealed node.");
                }
            }
        }

        /// <summary>
        /// Builds and caches the sibling indices from Root down to Node. The first walk counts
        /// depth and throws if the parent chain ends before reaching Root; the second fills the
        /// array from the end. Example: the third child of Root's first child gets [0, 2].
        /// </summary>
        private static int[] Path(Transform Root, Transform Node, Dictionary<Transform, int[]> Paths)
        {
            if (Paths.TryGetValue(Node, out int[] Cached)) return Cached;
            int Depth = 0;
            for (Transform Walk = Node; Walk != Root; Walk = Walk.parent)
            {
                if (!Walk) throw new InvalidOperationException("Hooked output escaped its target root.");
                ++Depth;
            }
            int[] Value = new int[Depth];
            for (Transform Walk = Node; Walk != Root; Walk = Walk.parent)
            {
                Value[--Depth] = Walk.GetSiblingIndex();
            }
            Paths.Add(Node, Value);
            return Value;
        }

        /// <summary>
        /// Orders paths lexicographically, and when one path is a prefix of the other the shorter
        /// comes first. Example: [0] &lt; [0, 2] &lt; [1].
        /// </summary>
        private static int Compare(int[] Left, int[] Right)
        {
            for (int Index = 0; Index < Math.Min(Left.Length, Right.Length); Index++)
            {
                if (Left[Index] != Right[Index]) return Left[Index].CompareTo(Right[Index]);
            }
            return Left.Length.CompareTo(Right.Length);
        }

        /// <summary>
        /// Each path is written as an Int32 zero, then its length, then each index.
        /// </summary>
        private static void WritePath(BinaryWriter Writer, int[] Values)
        {
            Writer.Write(0);
            Writer.Write(Values.Length);
            foreach (int Value in Values) Writer.Write(Value);
        }

        /// <summary>
        /// Floats are written as their IEEE bit patterns, and NaN or infinities throw. Negative
        /// zero is written as 0, so it fingerprints the same as positive zero; otherwise its bits
        /// would be 0x80000000.
        /// </summary>
        private static void WriteFloat(BinaryWriter Writer, float Value)
        {
            if (!float.IsFinite(Value)) throw new InvalidOperationException("Hooked output contains nonfinite geometry.");
            Writer.Write(Value == 0f ? 0 : BitConverter.SingleToInt32Bits(Value));
        }

        private static void WriteVector(BinaryWriter Writer, Vector3 Value)
        {
            WriteFloat(Writer, Value.x);
            WriteFloat(Writer, Value.y);
            WriteFloat(Writer, Value.z);
        }

        /// <summary>
        /// Writes the slot count, then a presence flag per slot and, for each non-null slot, a
        /// catalog ordinal. Each material is canonicalized first by the fog runtime, then by
        /// surface textures, then by native materials. A renderer with a property block throws.
        /// </summary>
        private void WriteMaterials(BinaryWriter Writer, Renderer Renderer)
        {
            if (Renderer.HasPropertyBlock())
            {
                throw new InvalidOperationException("Hooked raw output has a material property block.");
            }
            Material[] Materials = Renderer.sharedMaterials;
            Writer.Write(Materials.Length);
            foreach (Material Value in Materials)
            {
                Writer.Write(Value != null);
                if (Value != null)
                {
                    Writer.Write(Catalog.MaterialOrdinal(Map.CurrentRun.NativeMaterials.CanonicalMaterial(
                        Map.CurrentRun.SurfaceTextures.CanonicalMaterial(
                            NativeFogRenderRuntime.CanonicalMaterial(Value)))));
                }
            }
        }

        /// <summary>
        /// Each renderer record starts with its index in the node's component array and whether a
        /// native flow owns it; a flow-owned renderer writes nothing more. Otherwise a kind byte
        /// picks the body: 3 for an interaction-backed renderer, 1 for a MeshRenderer with its
        /// single MeshFilter, 2 for a SkinnedMeshRenderer whose mesh is in the catalog. The counter
        /// throws once it passes 65536.
        /// </summary>
        private void WriteRenderer(
            BinaryWriter Writer,
            Renderer Renderer,
            Component[] Components,
            Dictionary<Transform, int[]> Paths)
        {
            int Count = ++Renderers;
            if (Count > 65536) throw new InvalidOperationException("Hooked output exceeds its renderer budget.");
            Writer.Write(Array.IndexOf(Components, Renderer));
            bool NativeOwned = NativeFlowRuntime.OwnsRenderer(Renderer);
            Writer.Write(NativeOwned);
            if (NativeOwned) return;

            Writer.Write(Renderer.enabled);
            Writer.Write(Renderer.forceRenderingOff);
            PropInteractionRuntime Interaction =
                Renderer.GetComponentInParent<JalletixPropInteractionDriver>(true)?.Owner;
            if (Interaction != null &&
                Interaction.TryNativeRenderer(Renderer, out Mesh NativeMesh, out Material NativeMaterial))
            {
                Writer.Write((byte)3);
                // The interaction mesh is required and counts as owned geometry, so it is hashed
                // without charging the raw mesh budget. Its material is fingerprinted by
                // serialized content rather than by catalog ordinal.
                WriteMesh(Writer, NativeMesh, true, true);
                Writer.Write(VisualFingerprintWriter.HashSerializedObject(
                    NativeMaterial,
                    "JALLETIX/PropNativeMaterial/v1"));
                return;
            }
            if (Renderer is MeshRenderer)
            {
                Writer.Write((byte)1);
                MeshFilter[] Filters = Renderer.GetComponents<MeshFilter>();
                if (Filters.Length != 1 || Renderer.GetComponents<MeshRenderer>().Length != 1)
                {
                    throw new InvalidOperationException("Hooked output requires one MeshFilter and MeshRenderer pair.");
                }
                Writer.Write(Array.IndexOf(Components, Filters[0]));
                // The filter's mesh is optional; a null mesh writes kind 0.
                WriteMesh(Writer, Filters[0].sharedMesh, false);
                WriteMaterials(Writer, Renderer);
                return;
            }

            SkinnedMeshRenderer Skinned = Renderer as SkinnedMeshRenderer;
            if (Skinned == null || !Skinned.sharedMesh || !Catalog.TryMeshOrdinal(Skinned.sharedMesh, out int MeshOrdinal))
            {
                throw new InvalidOperationException("Hooked output contains an unsupported renderer or skinned mesh.");
            }
            Writer.Write((byte)2);
            Writer.Write(MeshOrdinal);
            WriteMaterials(Writer, Renderer);
            // Every bone must sit inside the instance that owns this renderer, found here without
            // the native inventory, and is written as a path from the target root.
            Transform Instance = (InstanceOwner(Renderer.transform, null, out _));
            void WriteBone(Transform Bone)
            {
                if (!Bone || !TransformOwnership.Contains(Instance, Bone))
                {
                    throw new InvalidOperationException("Hooked skinned output has a foreign bone.");
                }
                WritePath(Writer, Path(Target.Root, Bone, Paths));
            }
            Writer.Write(Skinned.rootBone != null);
            if (Skinned.rootBone) WriteBone(Skinned.rootBone);
            Transform[] Bones = Skinned.bones;
            Writer.Write(Bones.Length);
            foreach (Transform Bone in Bones) WriteBone(Bone);
            // Bounds, flags, quality and blend shape weights follow in a fixed order. The number
            // of weights equals the mesh's blend shape count.
            WriteVector(Writer, Skinned.localBounds.center);
            WriteVector(Writer, Skinned.localBounds.extents);
            Writer.Write(Skinned.updateWhenOffscreen);
            Writer.Write(Skinned.skinnedMotionVectors);
            Writer.Write((int)Skinned.quality);
            Writer.Write(Skinned.sharedMesh.blendShapeCount);
            for (int Shape = 0; Shape < Skinned.sharedMesh.blendShapeCount; Shape++)
            {
                WriteFloat(Writer, Skinned.GetBlendShapeWeight(Shape));
            }
        }

        /// <summary>
        /// Writes one of three forms. Kind 0 means no mesh and throws when Required. Kind 1 plus
        /// the catalog ordinal is used for a catalog mesh that is unreadable or has blend shapes.
        /// Kind 2 plus a content hash covers everything else. A non-catalog mesh must be readable
        /// and free of blend shapes.
        /// </summary>
        private void WriteMesh(BinaryWriter Writer, Mesh Mesh, bool Required, bool InteractionOwned = false)
        {
            if (!Mesh)
            {
                if (Required) throw new InvalidOperationException("Hooked mesh collider has no mesh.");
                Writer.Write((byte)0);
                return;
            }
            bool CatalogMesh = Catalog.TryMeshOrdinal(Mesh, out int Ordinal);
            if (CatalogMesh && (!Mesh.isReadable || Mesh.blendShapeCount != 0))
            {
                Writer.Write((byte)1);
                Writer.Write(Ordinal);
                return;
            }
            if (!Mesh.isReadable || Mesh.blendShapeCount != 0)
            {
                throw new InvalidOperationException("Hooked output has an unreadable or unsupported procedural mesh.");
            }
            // The first time a mesh is seen in a pass, all its submeshes must be triangles and its
            // bounds extents nonnegative. Geometry not owned by the catalog, the interaction
            // runtime or spline generation is hashed under a byte limit of the budget's remaining
            // mesh bytes. Its size then adds to RawMeshBytes, the procedural count grows and the
            // budget is reserved again. Owned geometry gets long.MaxValue and is not counted.
            if (!MeshHashes.TryGetValue(Mesh, out byte[] Hash))
            {
                for (int Submesh = 0; Submesh < Mesh.subMeshCount; Submesh++)
                {
                    if (Mesh.GetTopology(Submesh) != MeshTopology.Triangles)
                    {
                        throw new InvalidOperationException("Hooked output mesh has nontriangle topology.");
                    }
                }
                if (!Nonnegative(Mesh.bounds.extents))
                {
                    throw new InvalidOperationException("Hooked output mesh has negative bounds.");
                }
                bool OwnedGeometry = CatalogMesh || InteractionOwned ||
                    NativeFeatureGeneration.OwnsRawSplineMesh(Mesh);
                Hash = VisualFingerprintWriter.HashGeneratedPropMesh(
                    Mesh,
                    OwnedGeometry ? long.MaxValue : Budget.RemainingMeshBytes,
                    out long RawBytes);
                if (!OwnedGeometry)
                {
                    RawMeshBytes += RawBytes;
                    ++ProceduralMeshes;
                    Budget.ReserveNativeOutput(Target, Instances.Count, RawNodes, ProceduralMeshes, RawMeshBytes);
                }
                MeshHashes.Add(Mesh, Hash);
            }
            Writer.Write((byte)2);
            // Write(byte[]) writes the raw hash bytes with no length prefix.
            Writer.Write(Hash);
        }

        /// <summary>
        /// Each collider writes its component index, enabled and trigger flags and contact offset,
        /// then an optional physics material. The material writes kind 1 with its catalog ordinal,
        /// or kind 2 when it is not in the catalog, followed in both cases by its name and friction
        /// and bounce settings. Shape kinds are 1 box, 2 sphere, 3 capsule and 4 mesh; any other
        /// collider throws. The counter throws past 65536.
        /// </summary>
        private void WriteCollider(BinaryWriter Writer, Collider Collider, Component[] Components)
        {
            int Count = ++Colliders;
            if (Count > 65536) throw new InvalidOperationException("Hooked output exceeds its collider budget.");
            Writer.Write(Array.IndexOf(Components, Collider));
            Writer.Write(Collider.enabled);
            Writer.Write(Collider.isTrigger);
            WriteFloat(Writer, Collider.contactOffset);
            PhysicsMaterial Material = Collider.sharedMaterial;
            Writer.Write(Material != null);
            if (Material != null)
            {
                if (Catalog.TryPhysicsMaterialOrdinal(Material, out int MaterialOrdinal))
                {
                    Writer.Write((byte)1);
                    Writer.Write(MaterialOrdinal);
                }
                else
                {
                    Writer.Write((byte)2);
                }
                Writer.Write(Material.name);
                WriteFloat(Writer, Material.dynamicFriction);
                WriteFloat(Writer, Material.staticFriction);
                WriteFloat(Writer, Material.bounciness);
                Writer.Write((int)Material.frictionCombine);
                Writer.Write((int)Material.bounceCombine);
            }
            if (Collider is BoxCollider Box)
            {
                if (!Nonnegative(Box.size))
                    throw new InvalidOperationException("Hooked box collider has a negative size.");
                Writer.Write((byte)1);
                WriteVector(Writer, Box.center);
                WriteVector(Writer, Box.size);
            }
            else if (Collider is SphereCollider Sphere)
            {
                if (Sphere.radius < 0f) throw new InvalidOperationException("Hooked sphere collider has a negative radius.");
                Writer.Write((byte)2);
                WriteVector(Writer, Sphere.center);
                WriteFloat(Writer, Sphere.radius);
            }
            else if (Collider is CapsuleCollider Capsule)
            {
                // Capsule direction must be 0, 1 or 2, which is the X, Y or Z axis in Unity.
                if (Capsule.radius < 0f || Capsule.height < 0f || Capsule.direction is < 0 or > 2)
                    throw new InvalidOperationException("Hooked capsule collider has invalid dimensions.");
                Writer.Write((byte)3);
                WriteVector(Writer, Capsule.center);
                WriteFloat(Writer, Capsule.radius);
                WriteFloat(Writer, Capsule.height);
                Writer.Write(Capsule.direction);
            }
            else if (Collider is MeshCollider MeshCollider)
            {
                Writer.Write((byte)4);
                // A mesh collider must have a mesh. Its convex flag and cooking options are part
                // of the fingerprint.
                WriteMesh(Writer, MeshCollider.sharedMesh, true);
                Writer.Write(MeshCollider.convex);
                Writer.Write((int)MeshCollider.cookingOptions);
            }
            else
            {
                throw new InvalidOperationException("Hooked output contains an unsupported collider.");
            }
        }

        private static bool Nonnegative(Vector3 Value)
            => Value.x >= 0f && Value.y >= 0f && Value.z >= 0f;

        /// <summary>
        /// Patches HelperFunctions.SpawnPrefab(prefab, position, rotation, parent); __0 is the
        /// prefab and __3 the parent. Harmony hands the prefix's out __state to the finalizer of
        /// the same call.
        /// </summary>
        [HarmonyPatch(typeof(HelperFunctions), nameof(HelperFunctions.SpawnPrefab), new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform) })]
        private static class SpawnCapturePatch
        {
            // Leaves state null, so the spawn goes untracked, when the parent is missing, is not
            // generation output, or belongs to a native flow. When the active capture's root
            // contains the parent, the spawn is charged through BeginSpawn and a native
            // reservation is opened with false. Otherwise only a native reservation is opened,
            // with true, and the ordinal is -1.
            [HarmonyPrefix]
            private static void Prefix(GameObject __0, Transform __3, out (GeneratedPropOutputCapture Capture, int Ordinal, NativeFeatureGeneration.NativeSpawnReservation Reservation)? __state)
            {
                __state = null;
                GeneratedPropOutputCapture Active = Map.CurrentRun?.HookedGeneration.ActiveCapture;
                if (!__3 || !NativeFeatureGeneration.OwnsGenerationOutput(__3) ||
                    NativeFlowRuntime.TryGetOwner(__3, out _)) return;
                __state = Active != null && TransformOwnership.Contains(Active.Target.Root, __3)
                    ? (Active, Active.BeginSpawn(__0), NativeFeatureGeneration.BeginNativeSpawn(__0, false))
                    : (null, -1, NativeFeatureGeneration.BeginNativeSpawn(__0, true));
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(
                GameObject __0, Transform __3, GameObject __result,
                (GeneratedPropOutputCapture Capture, int Ordinal, NativeFeatureGeneration.NativeSpawnReservation Reservation)? __state,
                Exception __exception)
            {
                // Untracked calls pass any exception through unchanged. For tracked calls EndSpawn
                // runs first, so pending budget is released even when the spawn threw, and a
                // thrown spawn returns its own exception.
                if (__state is not (var Active, var Ordinal, var Reservation)) return __exception;
                try
                {
                    Active?.EndSpawn(Ordinal);
                    if (__exception != null) return __exception;
                    // If the innermost PropSpawner.Spawn attempt spawned through this parent and
                    // has no output yet, this result becomes its output, so CandidateFailurePatch
                    // can destroy it if that attempt fails.
                    GeneratedPropOutputCapture.CandidateAttempt Candidate = GeneratedPropOutputCapture.ActiveAttempt;
                    if (Candidate != null && Candidate.Output is null &&
                        Candidate.Spawner == __3)
                        Candidate.Output = __result;
                    // If the parent stopped being generation output, or another capture became
                    // active during the spawn, the result is not recorded. The exception from
                    // Cancelled() is returned instead, and Harmony throws it.
                    if (!NativeFeatureGeneration.OwnsGenerationOutput(__3) ||
                        (Active != null && !ReferenceEquals(Map.CurrentRun?.HookedGeneration.ActiveCapture, Active)))
                        return MapRun.FeatureWriter.Cancelled();
                    // On success the result is recorded. Its identity comes either from completing
                    // the native reservation or from a new JalletixGeneratedPrefabIdentity bound
                    // to the prefab. A flow condition is added only when the prefab has flows, and
                    // the spawner registry is updated. Returning null lets the call finish without
                    // an exception.
                    Active?.Record(Ordinal, __result);
                    if (Reservation != null) Reservation.Complete(__result);
                    else __result.AddComponent<JalletixGeneratedPrefabIdentity>().Bind(__0, null);
                    var Flows = NativeFeatureGeneration.BindGeneratedFlows(__0, __result);
                    if (Flows.Length != 0)
                        __result.AddComponent<JalletixNativeFlowCondition>().Bind(__0, Flows);
                    Map.CurrentRun.NativeSpawners.EnrollGenerated(__0, __result);
                    return null;
                }
                finally
                {
                    // The reservation is disposed on every tracked path, including after Complete.
                    Reservation?.Dispose();
                }
            }
        }

        // Candidate-generator postfixes consume Spawn's exact return, not generic
        // spawner containment: registration attempts its own native spawn.
        [HarmonyPatch(typeof(PropSpawner), nameof(PropSpawner.Spawn), new[] { typeof(PropSpawner.SpawnData) })]
        private static class CandidateFailurePatch
        {
            // A CandidateAttempt is created only for spawners whose transform is generation
            // output. Constructing it makes it the innermost ActiveAttempt.
            [HarmonyPrefix]
            private static void Prefix(PropSpawner __instance,
                out CandidateAttempt __state)
                => __state = NativeFeatureGeneration.OwnsGenerationOutput(__instance.transform)
                    ? new CandidateAttempt(__instance.transform) : null;

            // A result that carries a JalletixNativeFlowCondition must initialize from this
            // spawn's data. When Initialize returns false, the native output is destroyed and
            // Spawn reports null to its caller.
            [HarmonyPostfix]
            private static void Postfix(PropSpawner.SpawnData __0,
                ref GameObject __result, CandidateAttempt __state)
            {
                if (__state == null || !__result || !__result.TryGetComponent(
                    out JalletixNativeFlowCondition Condition)) return;
                if (Condition.Initialize(__0)) return;
                NativeFeatureGeneration.DestroyNativeOutput(__result);
                __result = null;
            }

            // Restores the enclosing attempt first, so nested Spawn calls unwind in order even on
            // failure. If Spawn threw after producing output, that output is destroyed. If
            // destroying it also throws, both exceptions are combined in an AggregateException.
            [HarmonyFinalizer]
            private static Exception Finalizer(
                CandidateAttempt __state, Exception __exception)
            {
                if (__state == null) return __exception;
                ActiveAttempt = __state.Previous;
                try
                {
                    if (__exception != null && __state.Output is { } Output && Output)
                        NativeFeatureGeneration.DestroyNativeOutput(Output);
                }
                catch (Exception Cleanup)
                {
                    return new AggregateException(
                        "Native candidate generation and cleanup both failed.",
                        __exception,
                        Cleanup);
                }
                return __exception;
            }
        }

        /// <summary>
        /// Node in a stack of in-progress PropSpawner.Spawn calls, linked through Previous. Output
        /// is set by SpawnCapturePatch from the first SpawnPrefab result under the matching
        /// spawner.
        /// </summary>
        private sealed class CandidateAttempt
        {
            internal CandidateAttempt(Transform Spawner)
            {
                this.Spawner = Spawner;
                Previous = ActiveAttempt;
                ActiveAttempt = this;
            }

            internal Transform Spawner { get; }
            internal CandidateAttempt Previous { get; }
            internal GameObject Output { get; set; }
        }

        /// <summary>
        /// Holds the innermost in-progress candidate attempt, or null outside any tracked Spawn
        /// call.
        /// </summary>
        private static CandidateAttempt ActiveAttempt;
    }
}
