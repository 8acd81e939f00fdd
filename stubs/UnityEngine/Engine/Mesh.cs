// Stand-in for Unity's Mesh: vertex attributes, submeshes, skinning and blend shapes held as data,
// with the vertex and index bytes laid out on request (all attributes interleaved in stream 0 as
// 32-bit values, in VertexAttribute order; indices 16 or 32 bits by indexFormat).
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] Positions = Array.Empty<Vector3>();
        Vector3[] NormalValues = Array.Empty<Vector3>();
        Vector4[] TangentValues = Array.Empty<Vector4>();
        Color[] ColorValues = Array.Empty<Color>();
        Vector4[][] UVs = new Vector4[8][];
        int[] UVDimensions = new int[8];
        List<int[]> Indices = new List<int[]> { Array.Empty<int>() };
        List<MeshTopology> Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        List<int> BaseVertices = new List<int> { 0 };
        Matrix4x4[] Bindposes = Array.Empty<Matrix4x4>();
        byte[] BonesPerVertex = Array.Empty<byte>();
        BoneWeight1[] Weights = Array.Empty<BoneWeight1>();
        List<string> ShapeNames = new List<string>();
        List<List<float>> ShapeFrames = new List<List<float>>();
        Bounds BoundsValue;
        bool Readable = true;

        public Mesh() { }

        /// <summary>
        /// No member here ever clears Readable, so isReadable stays true and the read checks never
        /// throw; in Unity, UploadMeshData(true) makes a mesh unreadable.
        /// </summary>
        public bool isReadable => Readable;
        // The mesh's own arrays, for queries that only read them.
        internal Vector3[] RawVertices => Positions;
        internal IEnumerable<(int[] Indices, int BaseVertex)> RawTriangleLists()
        {
            for (int submesh = 0; submesh < Indices.Count; submesh++)
                if (Topologies[submesh] == MeshTopology.Triangles) yield return (Indices[submesh], BaseVertices[submesh]);
        }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => Positions.Length;
        public Bounds bounds { get => BoundsValue; set => BoundsValue = value; }

        void RequireReadable()
        {
            if (!Readable) throw new InvalidOperationException($"Not allowed to access vertices on mesh '{name}' (isReadable is false)");
        }

        public Vector3[] vertices
        {
            get { RequireReadable(); return (Vector3[])Positions.Clone(); }
            set
            {
                Positions = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get { RequireReadable(); return (Vector3[])NormalValues.Clone(); } set => NormalValues = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        Vector2[] UV2(int channel)
        {
            RequireReadable();
            var source = UVs[channel];
            if (source == null) return Array.Empty<Vector2>();
            var result = new Vector2[source.Length];
            for (int index = 0; index < source.Length; index++) result[index] = new Vector2(source[index].x, source[index].y);
            return result;
        }
        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs, 2, v => new Vector4(v.x, v.y, 0, 0));
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray(), 2, v => new Vector4(v.x, v.y, 0, 0));
        void SetUVs<T>(int channel, T[] values, int dimension, Func<T, Vector4> widen)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            if (values == null || values.Length == 0) { UVs[channel] = null; UVDimensions[channel] = 0; return; }
            // A length mismatch throws here, whereas Unity logs this message as an error instead
            // of throwing.
            if (values.Length != Positions.Length) throw new ArgumentException("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            UVs[channel] = Array.ConvertAll(values, v => widen(v));
            UVDimensions[channel] = dimension;
        }

        // ---- submeshes and indices ----
        public int subMeshCount
        {
            get => Indices.Count;
            set
            {
                while (Indices.Count > value) { Indices.RemoveAt(Indices.Count - 1); Topologies.RemoveAt(Topologies.Count - 1); BaseVertices.RemoveAt(BaseVertices.Count - 1); }
                while (Indices.Count < value) { Indices.Add(Array.Empty<int>()); Topologies.Add(MeshTopology.Triangles); BaseVertices.Add(0); }
            }
        }
        void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= Indices.Count) throw new IndexOutOfRangeException($"Specified sub mesh ({submesh}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({Indices.Count}).");
        }
        public int[] triangles
        {
            get
            {
                RequireReadable();
                var all = new List<int>();
                for (int submesh = 0; submesh < Indices.Count; submesh++)
                    if (Topologies[submesh] == MeshTopology.Triangles) all.AddRange(GetTriangles(submesh));
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }
        public int[] GetTriangles(int submesh)
        {
            CheckSubmesh(submesh);
            if (Topologies[submesh] != MeshTopology.Triangles) return Array.Empty<int>();
            return GetIndices(submesh);
        }
        public int[] GetIndices(int submesh)
        {
            CheckSubmesh(submesh);
            var result = (int[])Indices[submesh].Clone();
            for (int index = 0; index < result.Length; index++) result[index] += BaseVertices[submesh];
            return result;
        }
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            CheckSubmesh(submesh);
            foreach (var index in indices)
                if (index < 0 || index >= Positions.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            Indices[submesh] = (int[])indices.Clone();
            Topologies[submesh] = topology;
            BaseVertices[submesh] = 0;
            // The switch to 32-bit indices happens by itself here once there are more than 65535
            // vertices; Unity never changes indexFormat on its own, so a caller there must set it
            // first.
            if (Positions.Length > 65535) indexFormat = IndexFormat.UInt32;
            RecalculateBounds();
        }
        public MeshTopology GetTopology(int submesh) { CheckSubmesh(submesh); return Topologies[submesh]; }
        public uint GetIndexCount(int submesh) { CheckSubmesh(submesh); return (uint)Indices[submesh].Length; }
        public uint GetIndexStart(int submesh)
        {
            CheckSubmesh(submesh);
            uint start = 0;
            for (int index = 0; index < submesh; index++) start += (uint)Indices[index].Length;
            return start;
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            CheckSubmesh(index);
            var indices = Indices[index];
            int first = int.MaxValue, last = -1;
            Bounds box = default;
            foreach (var i in indices)
            {
                int vertex = i + BaseVertices[index];
                if (vertex < first) first = vertex;
                if (vertex > last) last = vertex;
                if (vertex < Positions.Length)
                {
                    if (last == vertex && first == vertex) box = new Bounds(Positions[vertex], Vector3.zero);
                    else box.Encapsulate(Positions[vertex]);
                }
            }
            return new SubMeshDescriptor((int)GetIndexStart(index), indices.Length, Topologies[index])
            {
                baseVertex = BaseVertices[index],
                firstVertex = last < 0 ? 0 : first,
                vertexCount = last < 0 ? 0 : last - first + 1,
                bounds = box,
            };
        }

        public void RecalculateBounds()
        {
            if (Positions.Length == 0) { BoundsValue = default; return; }
            var box = new Bounds(Positions[0], Vector3.zero);
            foreach (var point in Positions) box.Encapsulate(point);
            BoundsValue = box;
        }
        public void RecalculateNormals()
        {
            var result = new Vector3[Positions.Length];
            for (int submesh = 0; submesh < Indices.Count; submesh++)
            {
                if (Topologies[submesh] != MeshTopology.Triangles) continue;
                var tris = GetIndices(submesh);
                for (int index = 0; index + 2 < tris.Length; index += 3)
                {
                    var normal = Vector3.Cross(Positions[tris[index + 1]] - Positions[tris[index]], Positions[tris[index + 2]] - Positions[tris[index]]);
                    result[tris[index]] += normal; result[tris[index + 1]] += normal; result[tris[index + 2]] += normal;
                }
            }
            for (int index = 0; index < result.Length; index++) result[index] = result[index].normalized;
            NormalValues = result;
        }
        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored. The layout here is derived from the data held, so after
        /// either overload it is empty, whereas Unity keeps the vertex layout when the argument is
        /// true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            Positions = Array.Empty<Vector3>(); NormalValues = Array.Empty<Vector3>(); TangentValues = Array.Empty<Vector4>();
            ColorValues = Array.Empty<Color>(); UVs = new Vector4[8][]; UVDimensions = new int[8];
            Indices = new List<int[]> { Array.Empty<int>() }; Topologies = new List<MeshTopology> { MeshTopology.Triangles }; BaseVertices = new List<int> { 0 };
            BonesPerVertex = Array.Empty<byte>(); Weights = Array.Empty<BoneWeight1>();
            ShapeNames.Clear(); ShapeFrames.Clear();
            BoundsValue = default;
        }
        internal void CopyFrom(Mesh source)
        {
            Positions = (Vector3[])source.Positions.Clone(); NormalValues = (Vector3[])source.NormalValues.Clone();
            TangentValues = (Vector4[])source.TangentValues.Clone(); ColorValues = (Color[])source.ColorValues.Clone();
            UVs = new Vector4[8][];
            for (int channel = 0; channel < 8; channel++) UVs[channel] = (Vector4[])source.UVs[channel]?.Clone();
            UVDimensions = (int[])source.UVDimensions.Clone();
            Indices = source.Indices.ConvertAll(i => (int[])i.Clone()); Topologies = new List<MeshTopology>(source.Topologies); BaseVertices = new List<int>(source.BaseVertices);
            indexFormat = source.indexFormat;
            BoundsValue = source.BoundsValue;
        }

        // ---- skinning ----
        public Matrix4x4[] bindposes { get => (Matrix4x4[])Bindposes.Clone(); set => Bindposes = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone(); }
        public NativeArray<byte> GetBonesPerVertex() => new NativeArray<byte>(BonesPerVertex, Allocator.Temp);
        public NativeArray<BoneWeight1> GetAllBoneWeights() => new NativeArray<BoneWeight1>(Weights, Allocator.Temp);
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            BonesPerVertex = bonesPerVertex.ToArray();
            Weights = weights.ToArray();
        }

        // ---- blend shapes ----
        public int blendShapeCount => ShapeNames.Count;
        public string GetBlendShapeName(int shapeIndex) => ShapeNames[shapeIndex];
        public int GetBlendShapeFrameCount(int shapeIndex) => ShapeFrames[shapeIndex].Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => ShapeFrames[shapeIndex][frameIndex];

        // ---- layout and raw buffers ----
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var result = new List<VertexAttributeDescriptor>();
            if (Positions.Length > 0) result.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (NormalValues.Length > 0) result.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (TangentValues.Length > 0) result.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (ColorValues.Length > 0) result.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int channel = 0; channel < 8; channel++)
                if (UVs[channel] != null) result.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + channel, VertexAttributeFormat.Float32, UVDimensions[channel]));
            if (Weights.Length > 0)
            {
                result.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4));
                result.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4));
            }
            return result.ToArray();
        }
        public bool HasVertexAttribute(VertexAttribute attr) => Array.Exists(GetVertexAttributes(), a => a.attribute == attr);
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Find(attr)?.format ?? VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Find(attr)?.dimension ?? 0;
        public int GetVertexAttributeStream(VertexAttribute attr) => Find(attr)?.stream ?? -1;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset = 0;
            foreach (var attribute in GetVertexAttributes())
            {
                if (attribute.attribute == attr) return offset;
                offset += 4 * attribute.dimension;
            }
            return -1;
        }
        VertexAttributeDescriptor? Find(VertexAttribute attr)
        {
            foreach (var attribute in GetVertexAttributes()) if (attribute.attribute == attr) return attribute;
            return null;
        }
        public int vertexBufferCount => Positions.Length > 0 ? 1 : 0;
        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int stride = 0;
            foreach (var attribute in GetVertexAttributes()) stride += 4 * attribute.dimension;
            return stride;
        }

        internal byte[] VertexBytes()
        {
            var attributes = GetVertexAttributes();
            int stride = GetVertexBufferStride(0);
            var bytes = new byte[Positions.Length * stride];
            var skin = SkinTable();
            for (int vertex = 0; vertex < Positions.Length; vertex++)
            {
                int at = vertex * stride;
                foreach (var attribute in attributes)
                {
                    Vector4 value = attribute.attribute switch
                    {
                        VertexAttribute.Position => (Vector4)Positions[vertex],
                        VertexAttribute.Normal => vertex < NormalValues.Length ? (Vector4)NormalValues[vertex] : default,
                        VertexAttribute.Tangent => vertex < TangentValues.Length ? TangentValues[vertex] : default,
                        VertexAttribute.Color => vertex < ColorValues.Length ? (Vector4)ColorValues[vertex] : default,
                        VertexAttribute.BlendWeight => skin[vertex].Weights,
                        VertexAttribute.BlendIndices => skin[vertex].Bones,
                        _ => UVs[attribute.attribute - VertexAttribute.TexCoord0] is { } uvs && vertex < uvs.Length ? uvs[vertex] : default,
                    };
                    for (int component = 0; component < attribute.dimension; component++)
                    {
                        if (attribute.format == VertexAttributeFormat.UInt32)
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 4), (uint)value[component]);
                        else
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 4), value[component]);
                        at += 4;
                    }
                }
            }
            return bytes;
        }
        (Vector4 Weights, Vector4 Bones)[] SkinTable()
        {
            var table = new (Vector4, Vector4)[Positions.Length];
            int next = 0;
            for (int vertex = 0; vertex < Positions.Length && vertex < BonesPerVertex.Length; vertex++)
            {
                Vector4 weights = default, bones = default;
                for (int slot = 0; slot < BonesPerVertex[vertex] && next < Weights.Length; slot++, next++)
                    if (slot < 4) { weights[slot] = Weights[next].weight; bones[slot] = Weights[next].boneIndex; }
                table[vertex] = (weights, bones);
            }
            return table;
        }
        internal byte[] IndexBytes()
        {
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            int count = 0;
            foreach (var indices in Indices) count += indices.Length;
            var bytes = new byte[count * size];
            int at = 0;
            foreach (var indices in Indices)
                foreach (var index in indices)
                {
                    if (size == 2) BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 2), (ushort)index);
                    else BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 4), index);
                    at += size;
                }
            return bytes;
        }
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(index));
            // Each call builds the buffer from bytes laid out at that moment, so later changes to
            // the mesh do not show in it; Unity hands out a buffer backed by the mesh's own GPU
            // vertex data.
            return GraphicsBuffer.FromBytes(GraphicsBuffer.Target.Vertex, VertexBytes(), GetVertexBufferStride(index));
        }
        public GraphicsBuffer GetIndexBuffer() =>
            GraphicsBuffer.FromBytes(GraphicsBuffer.Target.Index, IndexBytes(), indexFormat == IndexFormat.UInt16 ? 2 : 4);
        // Zero when the mesh holds no index; otherwise a handle unique to this mesh.
        public IntPtr GetNativeIndexBufferPtr()
        {
            // The value is the instance ID, not a graphics-API buffer pointer as in Unity, so it
            // can be compared but not passed to native rendering code.
            foreach (var indices in Indices) if (indices.Length > 0) return new IntPtr(GetInstanceID());
            return IntPtr.Zero;
        }

        // ---- read-only mesh data ----
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh });

        public struct MeshDataArray : IDisposable
        {
            MeshData[] Items;
            internal MeshDataArray(Mesh[] meshes)
            {
                Items = new MeshData[meshes.Length];
                for (int index = 0; index < meshes.Length; index++)
                {
                    meshes[index].RequireReadable();
                    Items[index] = new MeshData(meshes[index]);
                }
            }
            public MeshData this[int index] => Items[index];
            public void Dispose() => Items = null;
        }

        public struct MeshData
        {
            readonly byte[] Vertices;
            readonly byte[] IndexData;
            readonly SubMeshDescriptor[] SubMeshes;
            internal MeshData(Mesh mesh)
            {
                Vertices = mesh.VertexBytes();
                IndexData = mesh.IndexBytes();
                vertexBufferCount = mesh.vertexBufferCount;
                vertexCount = mesh.vertexCount;
                indexFormat = mesh.indexFormat;
                SubMeshes = new SubMeshDescriptor[mesh.subMeshCount];
                for (int index = 0; index < SubMeshes.Length; index++) SubMeshes[index] = mesh.GetSubMesh(index);
            }
            public int vertexBufferCount { get; }
            public int vertexCount { get; }
            public IndexFormat indexFormat { get; }
            public int subMeshCount => SubMeshes.Length;
            public SubMeshDescriptor GetSubMesh(int index) => SubMeshes[index];
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                if (stream < 0 || stream >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(stream));
                return new NativeArray<T>(Vertices, 0, Vertices.Length / System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
            }
            public NativeArray<T> GetIndexData<T>() where T : struct =>
                new NativeArray<T>(IndexData, 0, IndexData.Length / System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
        }
    }
}
