// Stand-in for the UnityEngine.Rendering namespace (core engine part): shader property and mesh
// layout enumerations, submesh and vertex-attribute descriptors, device capability enumerations,
// command buffers with their graphics fences, asynchronous GPU readback (this stand-in has no
// graphics device, so every readback completes at once with an error), the render-pipeline
// events, graphics settings, ray-tracing shader assets, post-processing volumes and the block
// allocator.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }

    [Flags]
    public enum ShaderPropertyFlags
    {
        None = 0,
        HideInInspector = 1,
        PerRendererData = 2,
        NoScaleOffset = 4,
        Normal = 8,
        HDR = 16,
        Gamma = 32,
        NonModifiableTextureData = 64,
        MainTexture = 128,
        MainColor = 256
    }

    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4,
        Tex2DArray = 5,
        CubeArray = 6
    }

    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
        TexCoord1 = 5,
        TexCoord2 = 6,
        TexCoord3 = 7,
        TexCoord4 = 8,
        TexCoord5 = 9,
        TexCoord6 = 10,
        TexCoord7 = 11,
        BlendWeight = 12,
        BlendIndices = 13
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        UInt8 = 6,
        SInt8 = 7,
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }

    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
        Copy3D = 2,
        DifferentTypes = 4,
        TextureToRT = 8,
        RTToTexture = 16
    }

    public enum LightShadowResolution
    {
        FromQualitySettings = -1,
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }

    /// <summary>One submesh: its index range, topology and the vertex range it touches.</summary>
    [Serializable]
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }
        public int firstVertex { get; set; }
        public int indexCount { get; set; }
        public int indexStart { get; set; }
        public MeshTopology topology { get; set; }
        public int vertexCount { get; set; }

        public override string ToString() =>
            $"(topo={topology} indices={indexStart},{indexCount} vertices={firstVertex},{vertexCount} basevertex={baseVertex} bounds={bounds})";
    }

    /// <summary>One vertex attribute of a mesh layout: which, in what format, how many components, which stream.</summary>
    [Serializable]
    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public enum GraphicsFenceType
    {
        AsyncQueueSynchronisation = 0,
        CPUSynchronisation = 1
    }

    [Flags]
    public enum SynchronisationStageFlags
    {
        VertexProcessing = 1,
        PixelProcessing = 2,
        ComputeProcessing = 4,
        AllGPUOperations = 7
    }

    /// <summary>A fence recorded into a command buffer; it passes once that buffer has executed.</summary>
    public struct GraphicsFence
    {
        internal sealed class State
        {
            internal bool m_Passed;
        }

        internal State m_State;
        internal GraphicsFenceType m_Type;

        public bool passed => m_State != null && m_State.m_Passed;
    }

    /// <summary>
    /// A list of recorded graphics commands. Executing it (Graphics.ExecuteCommandBuffer) runs the
    /// recorded steps in order and passes the fences recorded into it; the stand-in renders
    /// nothing, so drawing commands are only recorded.
    /// </summary>
    public class CommandBuffer : IDisposable
    {
        internal readonly List<(string Name, Action Step)> m_Commands = new List<(string, Action)>();
        internal bool m_Disposed;

        public CommandBuffer()
        {
        }

        public void Blit(Texture source, RenderTexture dest)
        {
            m_Commands.Add(("Blit", null));
        }

        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, int nameID, int offset, int size)
        {
            m_Commands.Add(("SetGlobalConstantBuffer", () => Shader.SetGlobalConstantBuffer(nameID, buffer, offset, size)));
        }

        /// <summary>Records a step of work done on the buffers held in memory.</summary>
        internal void AddStep(string name, Action step) => m_Commands.Add((name, step));

        public GraphicsFence CreateGraphicsFence(GraphicsFenceType fenceType, SynchronisationStageFlags stage)
        {
            var fence = new GraphicsFence { m_State = new GraphicsFence.State(), m_Type = fenceType };
            m_Commands.Add(("CreateGraphicsFence", () => fence.m_State.m_Passed = true));
            return fence;
        }

        /// <summary>Runs the recorded steps in order (called by Graphics.ExecuteCommandBuffer).</summary>
        internal void Execute()
        {
            if (m_Disposed)
                throw new ObjectDisposedException(nameof(CommandBuffer));
            foreach (var command in m_Commands)
                command.Step?.Invoke();
        }

        public void Release() => Dispose();

        public void Dispose()
        {
            m_Disposed = true;
            m_Commands.Clear();
        }
    }

    /// <summary>The result of a GPU readback. Without a graphics device it is done and has an error.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal bool m_Done;
        internal bool m_HasError;
        internal int m_Width;
        internal int m_Height;
        internal byte[] m_Data;

        public bool done => m_Done;
        public bool hasError => m_HasError;
        public int width => m_Width;
        public int height => m_Height;
        public bool forcePlayerLoopUpdate { get; set; }

        public void WaitForCompletion()
        {
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!m_Done || m_HasError)
                throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(m_Data, 0, m_Data.Length / System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, GraphicsFormat dstFormat,
            Action<AsyncGPUReadbackRequest> callback)
        {
            var request = Fail(src);
            callback?.Invoke(request);
            return request;
        }

        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src) where T : struct
        {
            return Fail(src);
        }

        /// <summary>The stand-in has no graphics device to read from, so a request ends in an error.</summary>
        private static AsyncGPUReadbackRequest Fail(Texture src) => new AsyncGPUReadbackRequest
        {
            m_Done = true,
            m_HasError = true,
            m_Width = src ? src.width : 0,
            m_Height = src ? src.height : 0
        };
    }

    /// <summary>The render context handed to render-pipeline callbacks.</summary>
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Called by the frame loop for each camera it has rendered.</summary>
        internal static void EndCameraRendering(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }

    public static class GraphicsSettings
    {
        /// <summary>Settings the active render pipeline registered, by type; the stand-in registers none.</summary>
        internal static readonly Dictionary<Type, object> s_RenderPipelineSettings = new Dictionary<Type, object>();

        public static bool TryGetRenderPipelineSettings<T>(out T settings) where T : class
        {
            settings = s_RenderPipelineSettings.TryGetValue(typeof(T), out object value) ? value as T : null;
            return settings != null;
        }
    }

    /// <summary>A ray-tracing shader asset; the stand-in has no device to run it on.</summary>
    public class RayTracingShader : Object
    {
    }

    /// <summary>A post-processing volume; its weight scales its effect.</summary>
    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }

    /// <summary>Hands out and frees contiguous ranges of a block of elements, first fit.</summary>
    public struct BlockAllocator
    {
        public struct Allocation
        {
            public static readonly Allocation Invalid = new Allocation { handle = -1 };

            public int handle;
            public int block;
            public int count;

            public bool valid => handle != -1;
        }

        private List<(int Start, int Count)> m_Free;
        private int m_NextHandle;

        public int capacity { get; private set; }

        public void Initialize(int initialCapacity)
        {
            m_Free = new List<(int, int)>();
            if (initialCapacity > 0)
                m_Free.Add((0, initialCapacity));
            capacity = initialCapacity;
            m_NextHandle = 0;
        }

        public Allocation Allocate(int count)
        {
            for (int index = 0; index < m_Free.Count; index++)
            {
                var range = m_Free[index];
                if (range.Count < count)
                    continue;
                if (range.Count == count)
                    m_Free.RemoveAt(index);
                else
                    m_Free[index] = (range.Start + count, range.Count - count);
                return new Allocation { handle = m_NextHandle++, block = range.Start, count = count };
            }
            return Allocation.Invalid;
        }

        public void FreeAllocation(in Allocation allocation)
        {
            if (!allocation.valid)
                return;
            m_Free.Add((allocation.block, allocation.count));
            m_Free.Sort((a, b) => a.Start.CompareTo(b.Start));
            for (int index = m_Free.Count - 1; index > 0; index--)
            {
                var previous = m_Free[index - 1];
                var current = m_Free[index];
                if (previous.Start + previous.Count == current.Start)
                {
                    m_Free[index - 1] = (previous.Start, previous.Count + current.Count);
                    m_Free.RemoveAt(index);
                }
            }
        }

        /// <summary>Adds room at the end; returns the old capacity.</summary>
        public int Grow(int newCapacity)
        {
            int old = capacity;
            if (newCapacity <= old)
                return old;
            FreeAllocation(new Allocation { handle = m_NextHandle++, block = old, count = newCapacity - old });
            capacity = newCapacity;
            return old;
        }

        public void Dispose()
        {
            m_Free = null;
            capacity = 0;
        }
    }
}
