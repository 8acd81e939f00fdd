/*
 * Walks the roots and slot attachments of a light volume's target occurrence and collects the mesh
 * renderers and enabled lights that qualify for baking. When the compute backend is requested, it
 * also estimates the GPU memory that the ray-tracing acceleration structures will need. TryCapture
 * drives everything. Its local Visit function filters renderers through TryGetSupportedMesh, adds
 * up triangle, instance and scratch totals, and grows a simulated position buffer through
 * TryAllocatePositions. TryCalculateBlasBytes then sizes the bottom-level structure. The resulting
 * inventory is read-only, and its renderers and lights are replayed through the Iterate methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RadeonRays;
using UnityEngine.Rendering.UnifiedRayTracing;

namespace JALLETIX.Library;

/// <summary>
/// Instances come only from TryCapture. All byte sizes stay zero when capture ran without Compute.
/// </summary>
internal sealed class LightVolumeBakeInventory {
    /// <summary>
    /// One vertex position is three floats, 12 bytes. Position capacities are counted in vertices
    /// and multiplied by this.
    /// </summary>
    private const long PositionBytesPerVertex = 3L * sizeof(float);
    private const int InitialPositionCapacity = 1000;
    /// <summary>
    /// Each light takes 13 floats, 52 bytes, in the light buffer.
    /// </summary>
    private const int LightBytes = sizeof(float) * 13;
    private const int RestructureDispatchBytes = 24;

    private readonly MeshRenderer[] RendererValues;
    private readonly BakedVolumeLight[] LightValues;
    private LightVolumeBakeInventory(MeshRenderer[] Renderers, BakedVolumeLight[] Lights, int BlasInitialBytes,
                                     long AccelerationResidentBytes, long AccelerationPeakBytes,
                                     long BuildScratchBytes, long TopLevelBytes, Bounds Bounds) {
        RendererValues = Renderers;
        LightValues = Lights;
        this.BlasInitialBytes = BlasInitialBytes;
        this.AccelerationResidentBytes = AccelerationResidentBytes;
        this.AccelerationPeakBytes = AccelerationPeakBytes;
        this.BuildScratchBytes = BuildScratchBytes;
        this.TopLevelBytes = TopLevelBytes;
        this.Bounds = Bounds;
    }

    internal int BlasInitialBytes { get; }
    internal long AccelerationResidentBytes { get; }
    internal long AccelerationPeakBytes { get; }
    internal long BuildScratchBytes { get; }
    internal long TopLevelBytes { get; }
    /// <summary>
    /// At least one light slot is reserved, so zero lights still give 52 bytes, and three lights
    /// give 156.
    /// </summary>
    internal long LightBufferBytes => checked(Math.Max(LightValues.Length, 1) * (long)LightBytes);
    internal Bounds Bounds { get; }

    internal void IterateRenderers(Action<MeshRenderer> Action) {
        if (Action == null)
            throw new ArgumentNullException(nameof(Action));
        foreach (var renderer in RendererValues)
            Action(renderer);
    }

    internal void IterateLights(Func<BakedVolumeLight, bool> IsValid, Action<BakedVolumeLight> Action) {
        if (Action == null)
            throw new ArgumentNullException(nameof(Action));
        foreach (var light in LightValues) {
            // A null predicate accepts every light.
            if (IsValid?.Invoke(light) ?? true)
                Action(light);
        }
    }

    internal static bool TryCapture(LightVolume Volume, MapSlot TargetSlot, bool Compute,
                                    out LightVolumeBakeInventory Inventory, out string Rejection) {
        Inventory = null;
        Rejection = null;
        var occurrence = TargetSlot.Occurrence;
        // An occurrence with no slots throws rather than returning a rejection string.
        if (occurrence.Slots.Count == 0)
            throw new InvalidOperationException("A light-volume target occurrence has no layout slots.");
        var renderers = new List<MeshRenderer>();
        var lights = new List<BakedVolumeLight>();
        var rendererCandidates = new List<MeshRenderer>();
        var lightCandidates = new List<BakedVolumeLight>();
        var seenRoots = new HashSet<int>();
        var seenRenderers = new HashSet<int>();
        var seenLights = new HashSet<int>();
        // Keyed by mesh and submesh, so a mesh shared by several renderers adds triangles, scratch
        // and positions only once. instanceCount still counts every renderer's submeshes.
        var uniqueSubmeshes = new HashSet<(int Mesh, int Submesh)>();
        long positionCapacity = InitialPositionCapacity, positionUsed = 0;
        long positionPeakBytes = positionCapacity * PositionBytesPerVertex;
        // The ceiling in vertices is the largest graphics buffer divided by 12 bytes, also held
        // within int range. It is zero and unused when Compute is false.
        long maximumPositionCapacity = Compute
            ? Math.Min((long)int.MaxValue,
                GraphicsHelpers.MaxGraphicsBufferSizeInBytes / PositionBytesPerVertex)
            : 0;
        // Under compute, scratch starts at 16 bytes and keeps the maximum, not the sum, of every
        // builder requirement seen, top-level included.
        long buildScratchBytes = Compute ? 16 : 0;
        int instanceCount = 0;
        long triangleCount = 0;
        Bounds bounds = default;
        bool boundsFound = false;
        string failure = null;

        // Destroyed, inactive or already visited roots are ignored. Once failure is set, every
        // later call returns at once.
        void Visit(Transform Root) {
            if (failure != null || !Root || !Root.gameObject.activeInHierarchy ||
                !seenRoots.Add(Root.GetInstanceID()))
                return;
            Root.GetComponentsInChildren(false, rendererCandidates);
            foreach (var renderer in rendererCandidates) {
                if (!renderer || !seenRenderers.Add(renderer.GetInstanceID()))
                    continue;
                if (!TryGetSupportedMesh(Volume, renderer, out var mesh, out var rendererBounds, out var reason)) {
                    // A null reason means the renderer is merely unsupported and is skipped. A
                    // non-null reason aborts the whole capture.
                    failure ??= reason;
                    if (failure != null)
                        break;
                    continue;
                }
                var submeshCount = mesh.subMeshCount;
                // Checked arithmetic throws OverflowException instead of wrapping.
                instanceCount = checked(instanceCount + submeshCount);
                for (var submesh = 0; submesh < submeshCount; submesh++) {
                    if (!uniqueSubmeshes.Add((mesh.GetInstanceID(), submesh)))
                        continue;
                    var descriptor = mesh.GetSubMesh(submesh);
                    var submeshTriangles = descriptor.indexCount / 3;
                    triangleCount = checked(triangleCount + submeshTriangles);
                    if (Compute) {
                        var elementCount = checked((uint)submeshTriangles);
                        var triangleScratch = checked((long)HlbvhBuilder.ScratchBufferLayout
                            .Create(elementCount).TotalSize * sizeof(uint));
                        var refitScratch = checked((long)RestructureBvh.ScratchBufferLayout
                            .Create(elementCount).TotalSize * sizeof(uint));
                        buildScratchBytes = Math.Max(buildScratchBytes,
                            Math.Max(triangleScratch, refitScratch));
                        // Only first-seen submeshes reserve position space, sized by their
                        // vertexCount.
                        if (!TryAllocatePositions(checked((uint)descriptor.vertexCount),
                                maximumPositionCapacity, ref positionUsed, ref positionCapacity,
                                ref positionPeakBytes)) {
                            failure = $"eligible mesh '{mesh.name}' exceeds the compute position-buffer limit";
                            break;
                        }
                    }
                }
                if (failure != null)
                    break;
                renderers.Add(renderer);
                // The occurrence bounds are the union of the world bounds of the accepted
                // renderers.
                if (boundsFound)
                    bounds.Encapsulate(rendererBounds);
                else {
                    bounds = rendererBounds;
                    boundsFound = true;
                }
            }
            // The candidate lists are reused across Visit calls, so they are emptied after each
            // root.
            rendererCandidates.Clear();
            if (failure != null)
                return;
            // Lights under a root are gathered only if none of its renderers set a failure.
            Root.GetComponentsInChildren(false, lightCandidates);
            foreach (var light in lightCandidates) {
                if (light && light.enabled && seenLights.Add(light.GetInstanceID()))
                    lights.Add(light);
            }
            lightCandidates.Clear();
        }

        // Roots are visited before slot attachments. An attachment that is also a root is skipped
        // by seenRoots.
        foreach (var root in occurrence.Roots)
            Visit(root);
        foreach (var slot in occurrence.Slots)
            Visit(slot.PeakAttachment);

        if (failure != null) {
            Rejection = failure;
            return false;
        }
        // A capture with no triangles is rejected even though nothing failed.
        if (!boundsFound || instanceCount == 0 || triangleCount == 0) {
            Rejection = "the target occurrence contains no supported light-volume triangles";
            return false;
        }
        if (!Compute) {
            Inventory = new LightVolumeBakeInventory(renderers.ToArray(), lights.ToArray(),
                0, 0, 0, 0, 0, bounds);
            return true;
        }
        // The compute builders take a uint element count, so the total is held to int range.
        if (triangleCount > int.MaxValue) {
            Rejection = "the target occurrence exceeds the compute backend's element limit";
            return false;
        }
        if (!TryCalculateBlasBytes(triangleCount, out var blasInitialBytes, out var blasResidentBytes)) {
            Rejection = "the target occurrence exceeds the compute BLAS buffer limit";
            return false;
        }
        var nodeBytes = RadeonRaysAPI.BvhInternalNodeSizeInBytes();
        var positionBytes = checked(positionCapacity * PositionBytesPerVertex);
        // Resident counts the final position buffer. Peak instead uses positionPeakBytes, which
        // includes the moment when an old and a grown buffer exist together.
        var resident = checked(blasResidentBytes + positionBytes);
        var peak = checked(blasResidentBytes + positionPeakBytes);
        var topLevelScratch = checked((long)HlbvhTopLevelBuilder.ScratchBufferLayout
            .Create(checked((uint)instanceCount)).TotalSize * sizeof(uint));
        buildScratchBytes = Math.Max(buildScratchBytes, topLevelScratch);
        // Each instance costs one InstanceInfo record plus one internal node.
        var topLevelBytes = checked((long)instanceCount *
            (Marshal.SizeOf<InstanceInfo>() + nodeBytes));
        Inventory = new LightVolumeBakeInventory(renderers.ToArray(), lights.ToArray(), blasInitialBytes,
            resident, peak, buildScratchBytes, topLevelBytes, bounds);
        return true;
    }

    private static bool TryGetSupportedMesh(LightVolume Volume, MeshRenderer Renderer, out Mesh Mesh,
                                            out Bounds Bounds, out string Rejection) {
        Mesh = null;
        Bounds = default;
        Rejection = null;
        // Renderers rejected here or by the parent-name check return no reason, so the caller
        // skips them silently.
        if (!Volume.CheckRendererValid(Renderer))
            return false;
        var parent = Renderer.transform.parent;
        if (parent && parent.name is "WaterMesh" or "Water")
            return false;
        var filter = Renderer.GetComponent<MeshFilter>();
        var mesh = filter ? filter.sharedMesh : null;
        // Meshes that are missing, unreadable, without positions, or without submeshes are
        // rejected without a reason.
        if (!mesh || !mesh.isReadable || !mesh.HasVertexAttribute(VertexAttribute.Position) ||
            mesh.subMeshCount == 0)
            return false;
        // A single submesh that is not a whole triangle list makes the entire mesh unsupported.
        for (var index = 0; index < mesh.subMeshCount; index++) {
            var descriptor = mesh.GetSubMesh(index);
            if (descriptor.topology != MeshTopology.Triangles || descriptor.vertexCount == 0 ||
                descriptor.indexCount < 3 || descriptor.indexCount % 3 != 0)
                return false;
        }
        var worldBounds = Renderer.bounds;
        // Only non-finite world bounds produce a reason, and that reason aborts the capture.
        if (!UnityValueContract.Finite(worldBounds.min) || !UnityValueContract.Finite(worldBounds.max)) {
            Rejection = $"eligible renderer '{Renderer.name}' has invalid world bounds";
            return false;
        }
        Mesh = mesh;
        Bounds = worldBounds;
        return true;
    }

    private static bool TryCalculateBlasBytes(long TriangleCount, out int InitialBytes, out long ResidentBytes) {
        var nodeSize = RadeonRaysAPI.BvhInternalNodeSizeInBytes();
        var leafSize = RadeonRaysAPI.BvhLeafNodeSizeInBytes();
        // The initial BLAS allocation is one internal node per triangle and must fit an int byte
        // count.
        var nodeBytes = checked(TriangleCount * nodeSize);
        if (nodeBytes > int.MaxValue) {
            InitialBytes = 0;
            ResidentBytes = 0;
            return false;
        }
        InitialBytes = (int)nodeBytes;
        // The resident size adds one leaf node per triangle and the fixed restructure-dispatch
        // bytes to the initial node bytes.
        ResidentBytes = checked(nodeBytes + TriangleCount * leafSize + RestructureDispatchBytes);
        return true;
    }

    private static bool TryAllocatePositions(uint Count, long MaximumCapacity, ref long Used,
                                             ref long Capacity, ref long PeakBytes) {
        // With capacity 1000, used 900 and count 300, required is 1200. Growth by half gives 1500,
        // so capacity becomes 1500 and used becomes 1200.
        var required = checked(Used + Count);
        if (required > Capacity) {
            // This comparison avoids computing Capacity + Capacity / 2 beyond the maximum. In that
            // case growth clamps to MaximumCapacity.
            var half = Capacity > MaximumCapacity - Capacity / 2
                ? MaximumCapacity
                : Capacity + Capacity / 2;
            var replacement = Math.Max(required, half);
            // Fails when even the clamped capacity cannot hold the required vertices.
            if (replacement > MaximumCapacity)
                return false;
            // While the buffer grows, the old and new buffers are counted together. In the
            // 1000-to-1500 example that is 2500 × 12 = 30000 bytes.
            PeakBytes = Math.Max(PeakBytes,
                checked((Capacity + replacement) * PositionBytesPerVertex));
            Capacity = replacement;
        }
        Used = required;
        // Without growth, the peak is simply the current capacity in bytes.
        PeakBytes = Math.Max(PeakBytes, checked(Capacity * PositionBytesPerVertex));
        return true;
    }
}
