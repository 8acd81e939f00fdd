// Stand-in for the render-graph API of the scriptable render pipeline
// (UnityEngine.Rendering.RenderGraphModule), with the frame-data container, render-texture handles
// and the blitter of UnityEngine.Rendering. A graph records its passes with their render functions;
// nothing is drawn, as the stand-in has no graphics device.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    /// <summary>Per-frame data kept in a ContextContainer.</summary>
    public abstract class ContextItem
    {
    }

    /// <summary>Holds one item of each frame-data type, made on first request.</summary>
    public class ContextContainer
    {
        private readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            // Asking for a type that is not yet in the container makes a new item here. URP's
            // ContextContainer.Get throws unless the item was first made with Create.
            if (!m_Items.TryGetValue(typeof(T), out ContextItem item))
                m_Items.Add(typeof(T), item = new T());
            return (T)item;
        }
    }

    /// <summary>A render texture (or texture) handed to the render pipeline.</summary>
    public class RTHandle
    {
        internal Texture m_Texture;

        public void Release()
        {
            m_Texture = null;
        }
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(Texture texture) => new RTHandle { m_Texture = texture };
    }

    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, TextureHandle source, Vector4 scaleBias, Material material, int pass)
        {
            // Only a named entry with no step is recorded, and every argument is ignored, so
            // nothing is copied. Unity's Blitter draws the source through the material and pass.
            cmd.m_Commands.Add(("BlitTexture", null));
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        Discard = 4,
        WriteAll = Write | Discard,
        ReadWrite = Read | Write
    }

    /// <summary>A texture of a render graph, by index into the graph's texture list.</summary>
    public struct TextureHandle
    {
        internal RenderGraph m_Graph;
        internal int m_Index;

        public bool IsValid() => m_Graph != null && m_Index >= 0;
    }

    /// <summary>A buffer of a render graph, by index into the graph's buffer list.</summary>
    public struct BufferHandle
    {
        internal RenderGraph m_Graph;
        internal int m_Index;

        public bool IsValid() => m_Graph != null && m_Index >= 0;
    }

    public struct TextureDesc
    {
        public int width;
        public int height;
        public string name;
        public bool clearBuffer;
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    /// <summary>The commands a raster pass may record.</summary>
    public class RasterCommandBuffer
    {
        internal readonly List<(string Name, Action Step)> m_Commands = new List<(string, Action)>();

        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, int nameID, int offset, int size)
        {
            m_Commands.Add(("SetGlobalConstantBuffer", () => Shader.SetGlobalConstantBuffer(nameID, buffer, offset, size)));
        }

        public void SetGlobalTexture(int nameID, TextureHandle texture)
        {
            m_Commands.Add(("SetGlobalTexture", () =>
            {
                if (texture.IsValid() && texture.m_Graph.m_Textures[texture.m_Index].Texture is Texture bound)
                    Shader.SetGlobalTexture(nameID, bound);
            }));
        }
    }

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; internal set; }
    }

    public interface IRasterRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void UseBuffer(in BufferHandle input, AccessFlags flags = AccessFlags.Read);
        void SetRenderAttachment(TextureHandle texture, int index, AccessFlags flags = AccessFlags.Write);
        void AllowGlobalStateModification(bool value);
        void AllowPassCulling(bool value);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>Records the raster passes of one camera.</summary>
    public class RenderGraph
    {
        internal readonly List<(TextureDesc Desc, Texture Texture)> m_Textures = new List<(TextureDesc, Texture)>();
        internal readonly List<GraphicsBuffer> m_Buffers = new List<GraphicsBuffer>();
        internal readonly List<Pass> m_Passes = new List<Pass>();

        internal sealed class Pass
        {
            internal string Name;
            internal object Data;
            internal Action<RasterGraphContext> Run;
            internal bool Writes;
            internal bool AllowCulling = true;
        }

        public TextureHandle CreateTexture(in TextureDesc desc)
        {
            m_Textures.Add((desc, null));
            return new TextureHandle { m_Graph = this, m_Index = m_Textures.Count - 1 };
        }

        public TextureHandle ImportTexture(RTHandle rt)
        {
            Texture texture = rt?.m_Texture;
            m_Textures.Add((new TextureDesc
            {
                name = texture ? texture.name : "",
                width = texture ? texture.width : 0,
                height = texture ? texture.height : 0
            }, texture));
            return new TextureHandle { m_Graph = this, m_Index = m_Textures.Count - 1 };
        }

        public BufferHandle ImportBuffer(GraphicsBuffer graphicsBuffer)
        {
            m_Buffers.Add(graphicsBuffer);
            return new BufferHandle { m_Graph = this, m_Index = m_Buffers.Count - 1 };
        }

        public TextureDesc GetTextureDesc(in TextureHandle texture)
        {
            if (!texture.IsValid() || texture.m_Graph != this)
                throw new ArgumentException("The texture handle does not belong to this render graph.", nameof(texture));
            return m_Textures[texture.m_Index].Desc;
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new Pass { Name = passName, Data = passData };
            return new RasterBuilder(this, pass);
        }

        private sealed class RasterBuilder : IRasterRenderGraphBuilder
        {
            private readonly RenderGraph m_Graph;
            private readonly Pass m_Pass;

            internal RasterBuilder(RenderGraph graph, Pass pass)
            {
                m_Graph = graph;
                m_Pass = pass;
            }

            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read)
            {
                // The handle itself is ignored here and only the write flag is kept. No dependency
                // is recorded and an invalid handle is not refused, unlike the real builder, which
                // throws on one.
                if ((flags & AccessFlags.Write) != 0)
                    m_Pass.Writes = true;
            }

            public void UseBuffer(in BufferHandle input, AccessFlags flags = AccessFlags.Read)
            {
                if ((flags & AccessFlags.Write) != 0)
                    m_Pass.Writes = true;
            }

            public void SetRenderAttachment(TextureHandle texture, int index, AccessFlags flags = AccessFlags.Write)
            {
                m_Pass.Writes = true;
            }

            public void AllowGlobalStateModification(bool value)
            {
            }

            public void AllowPassCulling(bool value)
            {
                m_Pass.AllowCulling = value;
            }

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
            {
                var data = (PassData)m_Pass.Data;
                m_Pass.Run = context => renderFunc(data, context);
            }

            public void Dispose()
            {
                m_Graph.m_Passes.Add(m_Pass);
            }
        }
    }
}
