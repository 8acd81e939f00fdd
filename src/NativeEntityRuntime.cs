/*
 * Ties generated prefabs to the native resources they hold and reads native mesh geometry. Prefab
 * components own a spawn reservation and a set of native flows; each is released explicitly or
 * from OnDestroy, and release can run more than once. Flow owners must be bound, then initialized
 * once, before their output is written. The material binder swaps authored materials into renderer
 * slots and later restores only the slots that still hold its instance. The mesh cache returns
 * triangle geometry, using GPU buffers when a mesh is not CPU-readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using pworld;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Immutable value whose primary-constructor parameters are copied into get-only properties of the
/// same names.
/// </summary>
readonly struct ActorPlacementIdentity(
    string GenerationOwner,
    int Revision,
    int GenerationSeed,
    int Ordinal
)
{
    internal string GenerationOwner { get; } = GenerationOwner;
    internal int Revision { get; } = Revision;
    internal int GenerationSeed { get; } = GenerationSeed;
    internal int Ordinal { get; } = Ordinal;
}

/// <summary>
/// Identity of a generated prefab and owner of its native spawn reservation,
/// which is released when the component is destroyed.
/// </summary>
[DisallowMultipleComponent]
internal sealed class JalletixGeneratedPrefabIdentity : MonoBehaviour
{
    NativeFeatureGeneration.NativeSpawnReservation Reservation;

    internal GameObject Prefab { get; private set; }
    internal ActorPlacementIdentity? ActorPlacement { get; private set; }

    /// <summary>
    /// First write wins: once an identity is set, later calls are ignored rather than overwriting
    /// it.
    /// </summary>
    internal void PublishActorIdentity(ActorPlacementIdentity Identity)
    {
        if (ActorPlacement.HasValue)
            return;
        ActorPlacement = Identity;
    }

    /// <summary>
    /// The reservation parameter defaults to null, which leaves nothing for Release to hand back.
    /// </summary>
    internal void Bind(
        GameObject Source,
        NativeFeatureGeneration.NativeSpawnReservation Reservation = null
    )
    {
        Prefab = Source;
        this.Reservation = Reservation;
    }

    /// <summary>
    /// The field is cleared before ReleaseOutput runs, so a second call, such as an explicit
    /// Release followed by OnDestroy, finds null and does nothing; each stored token is released at
    /// most once.
    /// </summary>
    internal void Release()
    {
        NativeFeatureGeneration.NativeSpawnReservation Token = Reservation;
        Reservation = null;
        Token?.ReleaseOutput();
    }

    void OnDestroy() => Release();
}

/// <summary>
/// Explicit lifetime owner for native flows embedded in a generated prefab. Its ordinary
/// Unity lifecycle disposes every stored native flow.
/// </summary>
[DisallowMultipleComponent]
internal sealed class JalletixNativeFlowCondition : MonoBehaviour
{
    /// <summary>
    /// Starts as an empty array so Release and the Sources view work even when Bind was never
    /// called.
    /// </summary>
    NativeFlowRuntime[] Flows = Array.Empty<NativeFlowRuntime>();
    bool Initialized;

    internal GameObject OwnerPrefab { get; private set; }

    /// <summary>
    /// Stores the caller's array itself, so the compaction in Initialize writes into that same
    /// array.
    /// </summary>
    internal void Bind(GameObject Prefab, NativeFlowRuntime[] Sources)
    {
        OwnerPrefab = Prefab;
        Flows = Sources;
    }

    internal IReadOnlyList<NativeFlowRuntime> Sources => Flows;

    /// <summary>
    /// Keeps flows whose source object is active in the hierarchy, packing them to the front, and
    /// disposes the rest. With flows A, B and C where B is inactive, the array becomes A, C with
    /// length 2. It throws if called again after a successful run. On the first flow that fails to
    /// initialize, every kept flow is released, and false is returned with Initialized still false.
    /// </summary>
    internal bool Initialize(PropSpawner.SpawnData Data)
    {
        if (Initialized)
            throw new InvalidOperationException(
                "A generated native flow initialized more than once."
            );
        int Active = 0;
        foreach (NativeFlowRuntime Flow in Flows)
        {
            if (Flow.SourceTransform.gameObject.activeInHierarchy)
            {
                Flows[Active++] = Flow;
            }
            else
            {
                Flow.Dispose();
            }
        }
        if (Active != Flows.Length)
            Array.Resize(ref Flows, Active);
        if (Active != 0)
        {
            // Physics.SyncTransforms pushes pending transform changes into the physics scene so
            // surface traces during flow initialization see current positions.
            Physics.SyncTransforms();
            foreach (NativeFlowRuntime Flow in Flows)
            {
                if (!Flow.Initialize(Data, NativePropSpawnerGeneration.TraceFlowSurface))
                {
                    Release();
                    return false;
                }
            }
        }
        this.Initialized = true;
        return true;
    }

    /// <summary>
    /// The output is the flow count as an int, then each flow's own output in array order;
    /// Initialize must have succeeded first.
    /// </summary>
    internal void WriteRealizedOutput(BinaryWriter Writer)
    {
        if (!Initialized)
            throw new InvalidOperationException(
                "A generated native flow was not initialized before output publication."
            );
        Writer.Write(Flows.Length);
        foreach (NativeFlowRuntime Flow in Flows)
            Flow.WriteRealizedOutput(Writer);
    }

    /// <summary>
    /// The array is swapped for an empty one before disposal, so a later call, such as OnDestroy
    /// after an explicit Release, disposes nothing twice. Flows are disposed in reverse order, and
    /// each Dispose goes through CleanupOperations.Capture with a shared failure list. A single
    /// failure is rethrown through ExceptionPropagation.Throw; two or more are wrapped in one
    /// AggregateException.
    /// </summary>
    internal void Release()
    {
        NativeFlowRuntime[] Flows = this.Flows;
        this.Flows = Array.Empty<NativeFlowRuntime>();
        List<Exception> Failures = null;
        for (int Index = Flows.Length - 1; Index >= 0; Index--)
            CleanupOperations.Capture(ref Failures, Flows[Index].Dispose);
        if (Failures != null && Failures.Count == 1)
            ExceptionPropagation.Throw(Failures[0]);
        if (Failures != null)
            throw new AggregateException("Native flow cleanup failed.", Failures);
    }

    void OnDestroy() => Release();
}

/// <summary>
/// Binds explicitly authored Native Materials to an occurrence container and restores
/// the exact slots when they are retired.
/// </summary>
internal sealed class NativeMaterialInstances
{
    /// <summary>
    /// Entries maps each authoring component to the renderer slot it changed, the material that
    /// slot held before and the material installed there.
    /// </summary>
    readonly MapRun Run;
    readonly Dictionary<
        JalletixNativeMaterialAuthoring,
        (Renderer Renderer, int Slot, Material Original, Material Instance)
    > Entries = new();
    /// <summary>
    /// Maps an installed material to its selection preview; TryAdd keeps the first mapping when
    /// several definitions share a material.
    /// </summary>
    readonly Dictionary<Material, Material> Previews = new();
    /// <summary>
    /// Mirrors the renderer and slot pairs in Entries so OwnsSlot is a set lookup; Retire rebuilds
    /// it.
    /// </summary>
    readonly HashSet<(Renderer, int)> Slots = new();

    internal NativeMaterialInstances(MapRun Run) => this.Run = Run;

    internal bool OwnsSlot(Renderer Renderer, int Slot) =>
        Slots.Contains((Renderer, Slot));

    /// <summary>
    /// Returns the preview registered for an installed material, or the material itself when none
    /// is registered.
    /// </summary>
    internal Material CanonicalMaterial(Material Material)
    {
        return Previews.TryGetValue(Material, out Material Canonical)
            ? Canonical
            : Material;
    }

    /// <summary>
    /// Only the first slot with a custom resolution is handled: both return statements leave the
    /// method, either when its contract lists no native materials or after that slot is processed.
    /// A slot without a catalog contract throws. Non-generated definitions resolve their authoring
    /// component directly from the resolved root; components that are already bound are skipped.
    /// </summary>
    internal void Enroll(FeatureOccurrence Occurrence)
    {
        foreach (MapSlot Slot in Occurrence.Slots)
        {
            if (Slot.CustomResolved is not { } Resolved)
                continue;
            if (!BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract Contract))
                throw new InvalidOperationException(
                    "Custom occurrence lost its native material contract."
                );
            if (Contract.NativeMaterialContracts.Count == 0)
                return;
            bool Generated = false;
            foreach (NativeMaterialContract Definition in Contract.NativeMaterialContracts)
            {
                if (Definition.Generated)
                {
                    Generated = true;
                    continue;
                }
                JalletixNativeMaterialAuthoring Source = Definition.Binding.Resolve(
                    Resolved.Root.Value,
                    Contract.Id,
                    "native material"
                );
                if (!Entries.ContainsKey(Source))
                    Bind(Definition, Source, Resolved.Root.Value, Contract);
            }
            if (Generated)
            {
                // Generated definitions are matched by scanning every authoring component under
                // the root, inactive ones included, and binding it with the first generated
                // definition that accepts it, using the returned owner transform as the root.
                foreach (JalletixNativeMaterialAuthoring Source in Resolved.Root.Value
                    .GetComponentsInChildren<JalletixNativeMaterialAuthoring>(true))
                {
                    if (Entries.ContainsKey(Source))
                        continue;
                    bool Matched = false;
                    foreach (NativeMaterialContract Definition in Contract.NativeMaterialContracts)
                    {
                        if (
                            !Definition.Generated
                            || !Definition.TryMatchGenerated(
                                Source,
                                Contract.Id,
                                out Transform Owner
                            )
                        )
                            continue;
                        Bind(Definition, Source, Owner, Contract);
                        Matched = true;
                        break;
                    }
                    // An unmatched component throws only when it belongs to this occurrence's
                    // container; other unmatched components are left unbound.
                    if (
                        !Matched
                        && Run.HookedGeneration.OwnedByOuter(
                            Occurrence.Container,
                            Source.transform
                        )
                    )
                        throw new InvalidOperationException(
                            "Generated Native Material has no sealed candidate binding."
                        );
                }
            }
            return;
        }
    }

    /// <summary>
    /// The original material is read after canonicalization, so a restore puts back the canonical
    /// material. An out-of-range Slot throws on the array index, and a Source that is already bound
    /// throws in Entries.Add; Enroll checks ContainsKey before every call.
    /// </summary>
    void Bind(
        NativeMaterialContract Definition,
        JalletixNativeMaterialAuthoring Source,
        Transform Root,
        BiomeAuthoringContract Contract
    )
    {
        Renderer Renderer = Definition.Resolve(Root, Contract.Id);
        Material[] Materials = ReadCanonicalMaterials(Renderer);
        Material Original = Materials[Definition.Slot];
        // The renderer is retired from the fog runtime before its materials change and bound again
        // afterwards, so the fog side sees the new material array.
        NativeFogRenderRuntime.RetireRenderer(Renderer);
        Materials[Definition.Slot] = Definition.Material;
        Renderer.sharedMaterials = Materials;
        Entries.Add(
            Source,
            (Renderer, Definition.Slot, Original, Definition.Material)
        );
        _ = Previews.TryAdd(Definition.Material, Definition.Selection.Preview);
        Slots.Add((Renderer, Definition.Slot));
        NativeFogRenderRuntime.BindRenderer(Renderer);
    }

    /// <summary>
    /// Restores and forgets every entry whose authoring component was destroyed or lies under Root.
    /// Keys are gathered first because a dictionary cannot be changed while it is enumerated.
    /// Previews are kept.
    /// </summary>
    internal void Retire(GameObject Root)
    {
        List<JalletixNativeMaterialAuthoring> Remove = null;
        foreach (var Entry in Entries)
        {
            if (
                !Entry.Key
                || TransformOwnership.Contains(Root.transform, Entry.Key.transform)
            )
            {
                Restore(Entry.Value);
                (Remove ??= new()).Add(Entry.Key);
            }
        }
        if (Remove is null)
            return;
        foreach (JalletixNativeMaterialAuthoring Source in Remove)
            Entries.Remove(Source);
        // Slots is rebuilt from the remaining entries, because two entries may name the same
        // renderer and slot.
        Slots.Clear();
        foreach (var Entry in Entries.Values)
            Slots.Add((Entry.Renderer, Entry.Slot));
    }

    internal void Clear()
    {
        foreach (var Entry in Entries.Values)
            Restore(Entry);
        Entries.Clear();
        Previews.Clear();
        Slots.Clear();
    }

    /// <summary>
    /// Skips a destroyed renderer, a slot index past the current array, or a slot that no longer
    /// holds the installed instance. This leaves alone a slot that something else has replaced
    /// since binding.
    /// </summary>
    static void Restore((Renderer Renderer, int Slot, Material Original,
        Material Instance) Entry)
    {
        if (!Entry.Renderer)
            return;
        Material[] Materials = ReadCanonicalMaterials(Entry.Renderer);
        if (
            Entry.Slot >= Materials.Length
            || Materials[Entry.Slot] != Entry.Instance
        )
            return;
        NativeFogRenderRuntime.RetireRenderer(Entry.Renderer);
        Materials[Entry.Slot] = Entry.Original;
        Entry.Renderer.sharedMaterials = Materials;
        NativeFogRenderRuntime.BindRenderer(Entry.Renderer);
    }

    /// <summary>
    /// Renderer.sharedMaterials returns a copy, so the edits here reach the renderer only when the
    /// array is assigned back; null slots are left as they are.
    /// </summary>
    static Material[] ReadCanonicalMaterials(Renderer Renderer)
    {
        Material[] Materials = Renderer.sharedMaterials;
        for (int Index = 0; Index < Materials.Length; Index++)
        {
            if (Materials[Index])
                Materials[Index] = NativeFogRenderRuntime.CanonicalMaterial(Materials[Index]);
        }
        return Materials;
    }
}

/// <summary>
/// Reads and caches the triangle geometry of native meshes, including meshes that are not CPU-readable.
/// </summary>
internal sealed class NativeMeshAssets
{
    /// <summary>
    /// Geometry is cached per mesh and never evicted; each Resolve wraps the shared arrays with the
    /// transform read at call time.
    /// </summary>
    readonly Dictionary<Mesh, (Vector3[] Vertices, int[] Triangles)> Cache = new();

    /// <summary>
    /// Returns null when the mesh has no native index buffer; otherwise the caller receives a
    /// GraphicsBuffer, which is disposable.
    /// </summary>
    internal static GraphicsBuffer OpenIndexBuffer(Mesh Mesh) =>
        Mesh.GetNativeIndexBufferPtr() == IntPtr.Zero ? null : Mesh.GetIndexBuffer();

    internal NativeMeshGeometry Resolve(MeshCollider Collider) =>
        Resolve(Collider.sharedMesh, Collider.transform.localToWorldMatrix);

    internal NativeMeshGeometry Resolve(MeshFilter Filter) =>
        Resolve(Filter.sharedMesh, Filter.transform.localToWorldMatrix);

    NativeMeshGeometry Resolve(Mesh Mesh, Matrix4x4 LocalToWorld)
    {
        if (!Cache.TryGetValue(Mesh, out var Geometry))
        {
            Geometry = Read(Mesh);
            Cache.Add(Mesh, Geometry);
        }
        return new(Geometry.Vertices, Geometry.Triangles, LocalToWorld);
    }

    /// <summary>
    /// The first pass rejects any non-triangle submesh and sums index counts with overflow
    /// checking. It runs before the readable shortcut, so readable meshes are checked too.
    /// </summary>
    static (Vector3[] Vertices, int[] Triangles) Read(Mesh Mesh)
    {
        UnityEngine.Rendering.SubMeshDescriptor[] Submeshes =
            new UnityEngine.Rendering.SubMeshDescriptor[Mesh.subMeshCount];
        int IndexCount = 0;
        for (int SubmeshIndex = 0; SubmeshIndex < Submeshes.Length; SubmeshIndex++)
        {
            UnityEngine.Rendering.SubMeshDescriptor Submesh =
                Submeshes[SubmeshIndex] = Mesh.GetSubMesh(SubmeshIndex);
            if (Submesh.topology != MeshTopology.Triangles)
                throw new NotSupportedException(
                    $"Native mesh '{Mesh.name}' submesh {SubmeshIndex} uses '{Submesh.topology}', not triangles."
                );
            IndexCount = checked(IndexCount + Submesh.indexCount);
        }
        if (Mesh.isReadable)
            return (Mesh.vertices, Mesh.triangles);
        UnityEngine.Rendering.VertexAttributeFormat PositionFormat =
            Mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position);
        // Bytes per position component: 4 for 32-bit floats and 2 for half floats; any other
        // format throws.
        int ComponentBytes = PositionFormat switch
        {
            UnityEngine.Rendering.VertexAttributeFormat.Float32 => 4,
            UnityEngine.Rendering.VertexAttributeFormat.Float16 => 2,
            _ => throw new NotSupportedException(
                $"Native mesh '{Mesh.name}' uses unsupported position format '{PositionFormat}'."
            ),
        };
        if (
            Mesh.GetVertexAttributeDimension(
                UnityEngine.Rendering.VertexAttribute.Position
            ) < 3
        )
            throw new NotSupportedException(
                $"Native mesh '{Mesh.name}' has fewer than three position components."
            );
        // Position may share an interleaved stream with other attributes, so its stream, byte
        // offset within a vertex and the stream's stride locate each vertex.
        int Stream = Mesh.GetVertexAttributeStream(
            UnityEngine.Rendering.VertexAttribute.Position
        );
        int Offset = Mesh.GetVertexAttributeOffset(
            UnityEngine.Rendering.VertexAttribute.Position
        );
        int Stride = Mesh.GetVertexBufferStride(Stream);
        Vector3[] Vertices = new Vector3[Mesh.vertexCount];
        using (GraphicsBuffer Buffer = Mesh.GetVertexBuffer(Stream))
        {
            // A tightly packed float3 stream at offset 0 with stride 12 matches the Vector3 layout
            // and is copied straight into the array.
            if (
                PositionFormat
                    == UnityEngine.Rendering.VertexAttributeFormat.Float32
                && Offset == 0
                && Stride == 12
            )
            {
                Buffer.GetData(Vertices);
            }
            else
            {
                // Otherwise the whole stream is read as bytes. For stride 32 and offset 12, vertex
                // 2 starts at byte 76 and its float components sit at 76, 80 and 84. For half
                // floats with stride 8 and offset 0, vertex 3 reads bytes 24, 26 and 28.
                byte[] Bytes = new byte[checked(Vertices.Length * Stride)];
                Buffer.GetData(Bytes);
                for (int Index = 0; Index < Vertices.Length; Index++)
                {
                    int Read = Index * Stride + Offset;
                    Vertices[Index] =
                        PositionFormat
                        == UnityEngine.Rendering.VertexAttributeFormat.Float32
                            ? new Vector3(
                                BitConverter.ToSingle(Bytes, Read),
                                BitConverter.ToSingle(Bytes, Read + ComponentBytes),
                                BitConverter.ToSingle(
                                    Bytes,
                                    Read + 2 * ComponentBytes
                                )
                            )
                            : new Vector3(
                                Mathf.HalfToFloat(BitConverter.ToUInt16(Bytes, Read)),
                                Mathf.HalfToFloat(
                                    BitConverter.ToUInt16(Bytes, Read + ComponentBytes)
                                ),
                                Mathf.HalfToFloat(
                                    BitConverter.ToUInt16(
                                        Bytes,
                                        Read + 2 * ComponentBytes
                                    )
                                )
                            );
                }
            }
        }
        // Submesh indices are written back to back in submesh order, and each index has its
        // submesh's baseVertex added so it addresses the shared vertex array.
        int[] Triangles = new int[IndexCount];
        using (GraphicsBuffer Buffer = Mesh.GetIndexBuffer())
        {
            int Write = 0;
            if (
                Mesh.indexFormat
                == UnityEngine.Rendering.IndexFormat.UInt16
            )
            {
                // 16-bit indices are read in one call and widened to int. With indexStart 6 and
                // baseVertex 100, a stored index of 5 becomes 105.
                ushort[] Indices = new ushort[Buffer.count];
                Buffer.GetData(Indices);
                foreach (UnityEngine.Rendering.SubMeshDescriptor Submesh in Submeshes)
                    for (int Index = 0; Index < Submesh.indexCount; Index++)
                        Triangles[Write++] = checked(
                            Indices[Submesh.indexStart + Index] + Submesh.baseVertex
                        );
            }
            else
            {
                foreach (UnityEngine.Rendering.SubMeshDescriptor Submesh in Submeshes)
                {
                    // 32-bit indices are copied per submesh straight into the output at the
                    // current write position, then shifted by a nonzero baseVertex with overflow
                    // checking.
                    Buffer.GetData(
                        Triangles,
                        Write,
                        Submesh.indexStart,
                        Submesh.indexCount
                    );
                    if (Submesh.baseVertex != 0)
                        for (
                            int Index = Write;
                            Index < Write + Submesh.indexCount;
                            Index++
                        )
                            Triangles[Index] = checked(
                                Triangles[Index] + Submesh.baseVertex
                            );
                    Write += Submesh.indexCount;
                }
            }
        }
        return (Vertices, Triangles);
    }
}
