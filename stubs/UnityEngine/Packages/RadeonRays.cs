// Stand-in for the bounding-volume-hierarchy builders under the unified ray-tracing package
// (UnityEngine.Rendering.RadeonRays): node sizes, the scratch-buffer layouts of the bottom-level
// builder, the treelet restructuring pass and the top-level builder, and the per-instance record.
using System.Runtime.InteropServices;
using UnityEngine;

namespace UnityEngine.Rendering.RadeonRays
{
    /// <summary>An internal node: two children, parent and update counter, and the two child boxes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BvhNode
    {
        public uint child0;
        public uint child1;
        public uint parent;
        public uint update;
        public Vector3 aabb0Min;
        public Vector3 aabb0Max;
        public Vector3 aabb1Min;
        public Vector3 aabb1Max;
    }

    /// <summary>A leaf: the three vertex indices of a triangle and its primitive index.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BvhLeafNode
    {
        public uint v0;
        public uint v1;
        public uint v2;
        public uint primitiveIndex;
    }

    public static class RadeonRaysAPI
    {
        public static int BvhInternalNodeSizeInBytes() => Marshal.SizeOf<BvhNode>();

        public static int BvhLeafNodeSizeInBytes() => Marshal.SizeOf<BvhLeafNode>();
    }

    /// <summary>What the top-level structure keeps per mesh instance.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InstanceInfo
    {
        public int blasOffset;
        public int instanceMask;
        public int vertexOffset;
        public int indexOffset;
        public Matrix4x4 worldToLocalTransform;
        public Matrix4x4 localToWorldTransform;
    }

    /// <summary>The radix sort used by the builders: a per-block histogram of 16 buckets for each element block.</summary>
    internal static class RadixSortScratch
    {
        internal const uint BlockSize = 256;
        internal const uint Buckets = 16;

        internal static uint Words(uint elements)
        {
            uint blocks = checked((elements + BlockSize - 1) / BlockSize);
            return checked(2 * elements + Buckets * blocks + Buckets);
        }
    }

    /// <summary>Builds a bottom-level hierarchy over a mesh's triangles from their Morton codes.</summary>
    public static class HlbvhBuilder
    {
        /// <summary>Word offsets of the builder's scratch regions.</summary>
        public struct ScratchBufferLayout
        {
            public uint Aabb;
            public uint MortonCodes;
            public uint PrimitiveRefs;
            public uint SortedMortonCodes;
            public uint SortedPrimitiveRefs;
            public uint SortMemory;
            public uint TotalSize;

            public static ScratchBufferLayout Create(uint primitiveCount)
            {
                var layout = new ScratchBufferLayout();
                layout.Aabb = 0;
                layout.MortonCodes = 6;
                layout.PrimitiveRefs = checked(layout.MortonCodes + primitiveCount);
                layout.SortedMortonCodes = checked(layout.PrimitiveRefs + primitiveCount);
                layout.SortedPrimitiveRefs = checked(layout.SortedMortonCodes + primitiveCount);
                layout.SortMemory = checked(layout.SortedPrimitiveRefs + primitiveCount);
                layout.TotalSize = checked(layout.SortMemory + RadixSortScratch.Words(primitiveCount));
                return layout;
            }
        }
    }

    /// <summary>Improves a built hierarchy by rebuilding small treelets.</summary>
    public static class RestructureBvh
    {
        public struct ScratchBufferLayout
        {
            public uint PrimitiveCounts;
            public uint TreeletRoots;
            public uint TreeletCount;
            public uint TreeletDispatchBuffer;
            public uint TotalSize;

            public static ScratchBufferLayout Create(uint primitiveCount)
            {
                var layout = new ScratchBufferLayout();
                uint nodes = primitiveCount > 0 ? checked(2 * primitiveCount - 1) : 0;
                layout.PrimitiveCounts = 0;
                layout.TreeletRoots = nodes;
                layout.TreeletCount = checked(layout.TreeletRoots + primitiveCount);
                layout.TreeletDispatchBuffer = checked(layout.TreeletCount + 1);
                layout.TotalSize = checked(layout.TreeletDispatchBuffer + 3);
                return layout;
            }
        }
    }

    /// <summary>Builds the top-level hierarchy over the instances' bounding boxes.</summary>
    public static class HlbvhTopLevelBuilder
    {
        public struct ScratchBufferLayout
        {
            public uint Aabb;
            public uint MortonCodes;
            public uint PrimitiveRefs;
            public uint SortedMortonCodes;
            public uint SortedPrimitiveRefs;
            public uint SortMemory;
            public uint TotalSize;

            public static ScratchBufferLayout Create(uint instanceCount)
            {
                var layout = new ScratchBufferLayout();
                layout.Aabb = 0;
                layout.MortonCodes = 6;
                layout.PrimitiveRefs = checked(layout.MortonCodes + instanceCount);
                layout.SortedMortonCodes = checked(layout.PrimitiveRefs + instanceCount);
                layout.SortedPrimitiveRefs = checked(layout.SortedMortonCodes + instanceCount);
                layout.SortMemory = checked(layout.SortedPrimitiveRefs + instanceCount);
                layout.TotalSize = checked(layout.SortMemory + RadixSortScratch.Words(instanceCount));
                return layout;
            }
        }
    }
}
