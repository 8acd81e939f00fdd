// Stand-in for Unity's GraphicsBuffer (bytes held in memory) and ComputeShader (named kernels; there is no GPU to run them).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        /// <summary>
        /// Unlike Unity, where buffer contents live in GPU memory, this stub keeps them in a
        /// managed byte array; Dispose sets it to null, after which GetData and SetData throw
        /// ObjectDisposedException.
        /// </summary>
        byte[] Data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Stride must be greater than zero", nameof(stride));
            this.target = target;
            this.count = count;
            this.stride = stride;
            Data = new byte[checked(count * stride)];
        }
        internal static GraphicsBuffer FromBytes(Target target, byte[] bytes, int stride)
        {
            var buffer = new GraphicsBuffer(target, Math.Max(1, bytes.Length / stride), stride);
            if (bytes.Length == 0) buffer.count = 0;
            buffer.Data = bytes;
            return buffer;
        }

        public Target target { get; }
        public int count { get; private set; }
        public int stride { get; }
        internal byte[] Bytes => Data;

        static Span<byte> AsBytes(Array data)
        {
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            return MemoryMarshal.CreateSpan(ref MemoryMarshal.GetArrayDataReference(data), checked(data.Length * size));
        }
        void Check()
        {
            if (Data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
        }
        public void GetData(Array data)
        {
            Check();
            var target = AsBytes(data);
            Data.AsSpan(0, Math.Min(Data.Length, target.Length)).CopyTo(target);
        }
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            Check();
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            Data.AsSpan(computeBufferStartIndex * size, count * size).CopyTo(AsBytes(data).Slice(managedBufferStartIndex * size));
        }
        public void SetData(Array data)
        {
            Check();
            var source = AsBytes(data);
            source.Slice(0, Math.Min(Data.Length, source.Length)).CopyTo(Data);
        }
        public void Dispose() => Data = null;
    }

    public sealed class ComputeShader : Object
    {
        public readonly List<string> Kernels = new List<string>();

        // The stand-in's way to make one (bundles describe them by their kernel names).
        public ComputeShader(string name, params string[] kernels)
        {
            this.name = name;
            Kernels.AddRange(kernels);
        }

        public bool HasKernel(string name) => Kernels.Contains(name);
    }
}
