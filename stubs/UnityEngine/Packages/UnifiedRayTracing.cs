// Stand-in for the unified ray-tracing package (UnityEngine.Rendering.UnifiedRayTracing): ray
// tracing contexts over a hardware or compute backend, their resources, acceleration structures,
// scratch buffers and the position pool and buffer copy helpers of the compute backend. The
// stand-in has no graphics device, so no backend is supported and no ray is traced; buffer copies
// run on the buffers held in memory when the command buffer they are recorded into executes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering.RadeonRays;

namespace UnityEngine.Rendering.UnifiedRayTracing
{
    public enum RayTracingBackend
    {
        Hardware = 0,
        Compute = 1
    }

    /// <summary>The compute shaders the compute backend runs.</summary>
    public class RayTracingResources
    {
        public ComputeShader geometryPoolKernels;
        public ComputeShader copyBuffer;
        public ComputeShader copyPositions;
        public ComputeShader bitHistogram;
        public ComputeShader blockReducePart;
        public ComputeShader blockScan;
        public ComputeShader buildHlbvh;
        public ComputeShader restructureBvh;
        public ComputeShader scatter;

        /// <summary>Loads each shader from the bundle by its field name.</summary>
        public void LoadFromAssetBundle(AssetBundle assetBundle)
        {
            geometryPoolKernels = assetBundle.LoadAsset<ComputeShader>("geometryPoolKernels");
            copyBuffer = assetBundle.LoadAsset<ComputeShader>("copyBuffer");
            copyPositions = assetBundle.LoadAsset<ComputeShader>("copyPositions");
            bitHistogram = assetBundle.LoadAsset<ComputeShader>("bitHistogram");
            blockReducePart = assetBundle.LoadAsset<ComputeShader>("blockReducePart");
            blockScan = assetBundle.LoadAsset<ComputeShader>("blockScan");
            buildHlbvh = assetBundle.LoadAsset<ComputeShader>("buildHlbvh");
            restructureBvh = assetBundle.LoadAsset<ComputeShader>("restructureBvh");
            scatter = assetBundle.LoadAsset<ComputeShader>("scatter");
        }

        /// <summary>Takes the shaders the active render pipeline registered; false when it registered none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool LoadFromRenderPipelineResources()
        {
            if (!GraphicsSettings.TryGetRenderPipelineSettings(out RayTracingRenderPipelineResources registered))
                return false;
            geometryPoolKernels = registered.GeometryPoolKernels;
            copyBuffer = registered.CopyBuffer;
            copyPositions = registered.CopyPositions;
            bitHistogram = registered.BitHistogram;
            blockReducePart = registered.BlockReducePart;
            blockScan = registered.BlockScan;
            buildHlbvh = registered.BuildHlbvh;
            restructureBvh = registered.RestructureBvh;
            scatter = registered.Scatter;
            return true;
        }
    }

    /// <summary>The ray-tracing shaders a render pipeline registers in its graphics settings.</summary>
    public class RayTracingRenderPipelineResources
    {
        public ComputeShader GeometryPoolKernels { get; set; }
        public ComputeShader CopyBuffer { get; set; }
        public ComputeShader CopyPositions { get; set; }
        public ComputeShader BitHistogram { get; set; }
        public ComputeShader BlockReducePart { get; set; }
        public ComputeShader BlockScan { get; set; }
        public ComputeShader BuildHlbvh { get; set; }
        public ComputeShader RestructureBvh { get; set; }
        public ComputeShader Scatter { get; set; }
    }

    /// <summary>How an acceleration structure is to be built.</summary>
    public class AccelerationStructureOptions
    {
    }

    /// <summary>Counts the live acceleration structures of one context.</summary>
    public class ReferenceCounter
    {
        internal ulong value;

        internal void Inc() => value++;

        internal void Dec() => value--;
    }

    public interface IRayTracingAccelStruct : IDisposable
    {
        void Build(CommandBuffer cmd, GraphicsBuffer scratchBuffer);
        ulong GetBuildScratchBufferRequiredSizeInBytes();
    }

    public sealed class RayTracingContext : IDisposable
    {
        public RayTracingContext(RayTracingBackend backend, RayTracingResources resources)
        {
            if (!IsBackendSupported(backend))
                throw new InvalidOperationException($"The {backend} ray-tracing backend is not supported on this graphics device.");
            if (resources == null)
                throw new ArgumentNullException(nameof(resources));
            BackendType = backend;
        }

        public RayTracingBackend BackendType { get; }

        /// <summary>
        /// Hardware ray tracing needs a ray-tracing GPU and the compute backend a compute-capable
        /// one; the stand-in has no graphics device, so neither is supported.
        /// </summary>
        public static bool IsBackendSupported(RayTracingBackend backend) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }
    }

    public sealed class ComputeRayTracingBackend
    {
        public readonly RayTracingResources m_Resources;

        public ComputeRayTracingBackend(RayTracingResources resources)
        {
            m_Resources = resources;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IRayTracingAccelStruct CreateAccelerationStructure(AccelerationStructureOptions options, ReferenceCounter counter)
        {
            return new ComputeRayTracingAccelStruct(options, m_Resources, counter);
        }
    }

    /// <summary>
    /// A two-level bounding volume hierarchy built by compute shaders; it counts itself in its
    /// context's reference counter while alive.
    /// </summary>
    public sealed class ComputeRayTracingAccelStruct : IRayTracingAccelStruct
    {
        public const int DefaultBlasNodeBufferInitialSizeBytes = 64 * 1024 * 1024;

        private readonly ReferenceCounter m_Counter;
        private readonly int m_BlasNodeBufferBytes;
        private bool m_Disposed;

        public ComputeRayTracingAccelStruct(AccelerationStructureOptions options, RayTracingResources resources,
            ReferenceCounter counter, int blasNodeBufferInitialSizeBytes = DefaultBlasNodeBufferInitialSizeBytes)
        {
            if (resources == null)
                throw new ArgumentNullException(nameof(resources));
            m_Counter = counter;
            m_BlasNodeBufferBytes = blasNodeBufferInitialSizeBytes;
            counter?.Inc();
        }

        /// <summary>The top-level build over no instances yet.</summary>
        public ulong GetBuildScratchBufferRequiredSizeInBytes() =>
            (ulong)HlbvhTopLevelBuilder.ScratchBufferLayout.Create(0).TotalSize * sizeof(uint);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Build(CommandBuffer cmd, GraphicsBuffer scratchBuffer)
        {
            if (m_Disposed)
                throw new ObjectDisposedException(nameof(ComputeRayTracingAccelStruct));
            ulong required = GetBuildScratchBufferRequiredSizeInBytes();
            if (scratchBuffer == null || (ulong)scratchBuffer.count * (ulong)scratchBuffer.stride < required)
                throw new ArgumentException($"The scratch buffer must hold at least {required} bytes.", nameof(scratchBuffer));
        }

        public void Dispose()
        {
            if (m_Disposed)
                return;
            m_Disposed = true;
            m_Counter?.Dec();
        }
    }

    public static class RayTracingHelper
    {
        /// <summary>A raw buffer of the size the structure asks for (at least one word).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GraphicsBuffer CreateScratchBufferForBuild(IRayTracingAccelStruct accelStruct)
        {
            ulong bytes = accelStruct.GetBuildScratchBufferRequiredSizeInBytes();
            return new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)Math.Max(1UL, bytes / 4), 4);
        }

        /// <summary>64 words of ray state per traced cell.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GraphicsBuffer CreateScratchBufferForTrace(uint dispatchWidth, uint dispatchHeight, uint dispatchDepth)
        {
            ulong words = checked((ulong)dispatchWidth * dispatchHeight * dispatchDepth * 64UL);
            return new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)Math.Max(1UL, words), 4);
        }
    }

    public static class GraphicsHelpers
    {
        /// <summary>The largest graphics buffer the backend allocates: 2 GiB.</summary>
        public const long MaxGraphicsBufferSizeInBytes = 2L * 1024 * 1024 * 1024;

        /// <summary>Copies sizeInDWords words from src to dst with the copy shader, in its own command buffer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyBuffer(ComputeShader copyShader, GraphicsBuffer src, int srcOffsetInDWords,
            GraphicsBuffer dst, int dstOffsetInDwords, int sizeInDWords)
        {
            var cmd = new CommandBuffer();
            if (!copyShader.HasKernel("CopyBuffer"))
                throw new ArgumentException("The copy shader has no CopyBuffer kernel.", nameof(copyShader));
            cmd.AddStep("CopyBuffer", () => Buffer.BlockCopy(src.Bytes, srcOffsetInDWords * 4, dst.Bytes,
                dstOffsetInDwords * 4, sizeInDWords * 4));
            Graphics.ExecuteCommandBuffer(cmd);
            cmd.Dispose();
        }
    }

    /// <summary>A run of vertices in a vertex buffer; the start and stride count 32-bit words.</summary>
    public struct VertexBufferChunk
    {
        public GraphicsBuffer vertices;
        public int verticesStartOffset;
        public uint vertexCount;
        public uint vertexStride;
        public int baseVertex;
    }

    /// <summary>
    /// One buffer holding the float3 positions of every bottom-level structure; each chunk of
    /// vertices gets a block of it, and the buffer grows by half again when full.
    /// </summary>
    public sealed class BLASPositionsPool : IDisposable
    {
        private const int InitialVertexCount = 1000;
        private const int BytesPerVertex = 3 * sizeof(float);

        private readonly ComputeShader m_CopyPositionsShader;
        private readonly ComputeShader m_CopyShader;
        private BlockAllocator m_Allocator;
        private GraphicsBuffer m_VerticesBuffer;

        public BLASPositionsPool(ComputeShader copyPositionsShader, ComputeShader copyShader)
        {
            m_CopyPositionsShader = copyPositionsShader;
            m_CopyShader = copyShader;
            m_Allocator = new BlockAllocator();
            m_Allocator.Initialize(InitialVertexCount);
            m_VerticesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, InitialVertexCount * 3, sizeof(float));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(VertexBufferChunk info, ref BlockAllocator.Allocation verticesAllocation)
        {
            int count = checked((int)info.vertexCount);
            verticesAllocation = m_Allocator.Allocate(count);
            if (!verticesAllocation.valid)
            {
                int oldCapacity = m_Allocator.capacity;
                int newCapacity = Math.Max(checked(oldCapacity + oldCapacity / 2), checked(oldCapacity + count));
                if ((long)newCapacity * BytesPerVertex > GraphicsHelpers.MaxGraphicsBufferSizeInBytes)
                    throw new InvalidOperationException("The BLAS position pool would exceed the largest graphics buffer.");
                var grown = new GraphicsBuffer(GraphicsBuffer.Target.Structured, newCapacity * 3, sizeof(float));
                GraphicsHelpers.CopyBuffer(m_CopyShader, m_VerticesBuffer, 0, grown, 0, oldCapacity * 3);
                m_VerticesBuffer.Dispose();
                m_VerticesBuffer = grown;
                m_Allocator.Grow(newCapacity);
                verticesAllocation = m_Allocator.Allocate(count);
            }

            var cmd = new CommandBuffer();
            if (!m_CopyPositionsShader.HasKernel("CopyVertexBuffer"))
                throw new InvalidOperationException("The position copy shader has no CopyVertexBuffer kernel.");
            GraphicsBuffer input = info.vertices, output = m_VerticesBuffer;
            int outputVertex = verticesAllocation.block;
            cmd.AddStep("CopyVertexBuffer", () =>
            {
                if (input == null)
                    return;
                for (int vertex = 0; vertex < count; vertex++)
                {
                    int from = checked((info.verticesStartOffset + vertex) * (int)info.vertexStride * 4);
                    Buffer.BlockCopy(input.Bytes, from, output.Bytes, (outputVertex + vertex) * BytesPerVertex, BytesPerVertex);
                }
            });
            Graphics.ExecuteCommandBuffer(cmd);
            cmd.Dispose();
        }

        public void Dispose()
        {
            m_VerticesBuffer?.Dispose();
            m_VerticesBuffer = null;
            m_Allocator.Dispose();
        }
    }
}
