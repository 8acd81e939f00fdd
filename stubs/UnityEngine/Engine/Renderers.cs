// Stand-in for Unity's renderer components (Renderer and its kinds, incl. the Tilemaps, U2D, UIElements and VFX renderers,
// and MeshFilter): materials, property blocks, bounds and settings held as data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps renderer and mesh-filter settings as plain data: material and materials copy each slot
    /// on first access, property blocks are stored as copies, and bounds come from a mesh, line
    /// points or an explicit localBounds, carried through the object's transform.
    /// </summary>
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteTileMode { Continuous = 0, Adaptive = 1 }
    public enum SpriteSortPoint { Center = 0, Pivot = 1 }
    public enum SpriteMaskSource { Sprite = 0, SupportedRenderers = 1 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        Material[] Shared = Array.Empty<Material>();
        // Which slots hold this renderer's own copy; a clone starts with none of its own.
        [NotCloned] bool[] Owned;
        MaterialPropertyBlock WholeBlock;
        readonly Dictionary<int, MaterialPropertyBlock> SlotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? LocalBoundsValue;

        public bool enabled { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public short forceMeshLod { get; set; } = -1;
        public bool forceRenderingOff { get; set; }
        public GameObject lightProbeProxyVolumeOverride { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
        public float meshLodSelectionBias { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Transform probeAnchor { get; set; }
        public RayTracingAccelerationStructureBuildFlags rayTracingAccelerationStructureBuildFlags { get; set; }
        public bool rayTracingAccelerationStructureBuildFlagsOverride { get; set; }
        public RayTracingMode rayTracingMode { get; set; } = RayTracingMode.DynamicTransform;
        public int realtimeLightmapIndex { get; set; } = -1;
        public Vector4 realtimeLightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
        public bool receiveShadows { get; set; } = true;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public bool staticShadowCaster { get; set; }

        // Bounds of what is drawn, in the renderer's own space.
        public Bounds localBounds
        {
            get => LocalBoundsValue ?? DrawnBounds();
            set => LocalBoundsValue = value;
        }
        internal virtual Bounds DrawnBounds() => new Bounds(Vector3.zero, Vector3.zero);

        // World-space axis-aligned box around the local bounds.
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var matrix = transform.localToWorldMatrix;
                var min = local.min; var max = local.max;
                var result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(
                        (corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
                return result;
            }
        }

        public Material sharedMaterial
        {
            get => Shared.Length > 0 ? Shared[0] : null;
            set
            {
                if (Shared.Length == 0) Shared = new[] { value };
                else { Shared[0] = value; OwnedSlots()[0] = false; }
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])Shared.Clone();
            set { Shared = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); Owned = null; }
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (Shared.Length == 0) return null;
                return Instance(0);
            }
            set => sharedMaterial = value;
        }
        // The renderer's own copies of all its materials.
        public Material[] materials
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var result = new Material[Shared.Length];
                for (int index = 0; index < result.Length; index++) result[index] = Instance(index);
                return result;
            }
            set => sharedMaterials = value;
        }
        bool[] OwnedSlots()
        {
            if (Owned == null || Owned.Length != Shared.Length) Array.Resize(ref Owned, Shared.Length);
            return Owned;
        }
        Material Instance(int index)
        {
            var source = Shared[index];
            if (source == null || OwnedSlots()[index]) return source;
            var copy = new Material(source) { name = source.name + " (Instance)" };
            Shared[index] = copy;
            Owned[index] = true;
            return copy;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetMaterials(List<Material> m)
        {
            m.Clear();
            for (int index = 0; index < Shared.Length; index++) m.Add(Instance(index));
        }

        public bool HasPropertyBlock() => WholeBlock != null || SlotBlocks.Count > 0;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { WholeBlock = null; return; }
            WholeBlock = new MaterialPropertyBlock();
            WholeBlock.CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty) { SlotBlocks.Remove(materialIndex); return; }
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            SlotBlocks[materialIndex] = block;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(WholeBlock);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) =>
            dest.CopyFrom(SlotBlocks.TryGetValue(materialIndex, out var block) ? block : null);
    }

    public class MeshFilter : Component
    {
        [NotCloned] Mesh Own;
        public Mesh sharedMesh { get; set; }
        // The filter's own copy of its mesh, made on first use.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) return null;
                if (Own == null || sharedMesh != Own)
                {
                    Own = Object.Instantiate(sharedMesh);
                    sharedMesh = Own;
                }
                return Own;
            }
            set => sharedMesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public Mesh enlightenVertexStream { get; set; }
        internal override Bounds DrawnBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.DrawnBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh MeshValue;
        readonly Dictionary<int, float> Weights = new Dictionary<int, float>();
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get => MeshValue; set => MeshValue = value; }
        public bool forceMatrixRecalculationPerRender { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool updateWhenOffscreen { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        /// <summary>
        /// Nothing in this stub writes Weights, so every index gives 0, whereas Unity returns the
        /// weight the blend shape currently has.
        /// </summary>
        public float GetBlendShapeWeight(int index) => Weights.TryGetValue(index, out var w) ? w : 0f;
        internal override Bounds DrawnBounds() => MeshValue ? MeshValue.bounds : base.DrawnBounds();
    }

    public class LineRenderer : Renderer
    {
        Vector3[] Points = Array.Empty<Vector3>();
        public LineAlignment alignment { get; set; }
        public bool applyActiveColorSpace { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool generateLightingData { get; set; }
        public bool loop { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float shadowBias { get; set; } = 0.5f;
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount
        {
            get => Points.Length;
            set => Array.Resize(ref Points, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position) => Points[index] = position;
        /// <summary>
        /// The points are treated as local even when useWorldSpace is set, so Renderer.bounds runs
        /// them through the transform again; Unity takes world-space positions as already in world
        /// space.
        /// </summary>
        internal override Bounds DrawnBounds()
        {
            if (Points.Length == 0) return base.DrawnBounds();
            var result = new Bounds(Points[0], Vector3.zero);
            foreach (var point in Points) result.Encapsulate(point);
            return result;
        }
    }

    public class TrailRenderer : Renderer
    {
        public LineAlignment alignment { get; set; }
        public bool applyActiveColorSpace { get; set; } = true;
        public bool autodestruct { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool generateLightingData { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float shadowBias { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public float time { get; set; } = 5f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
        public float widthMultiplier { get; set; } = 1f;
    }

    public class SpriteRenderer : Renderer
    {
        public float adaptiveModeThreshold { get; set; } = 0.5f;
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public Sprite sprite { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
        public SpriteTileMode tileMode { get; set; }
    }

    public class SpriteMask : Renderer
    {
        public float alphaCutoff { get; set; } = 0.2f;
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public bool isCustomRangeActive { get; set; }
        public SpriteMaskSource maskSource { get; set; }
        public Sprite sprite { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
    }

    // The data a billboard renderer draws.
    public class BillboardAsset : Object
    {
    }

    public class BillboardRenderer : Renderer
    {
        public BillboardAsset billboard { get; set; }
    }
}

namespace UnityEngine.Tilemaps
{
    public class TilemapRenderer : Renderer
    {
        public enum Mode { Chunk = 0, Individual = 1, SRPBatch = 2 }
        public enum SortOrder { BottomLeft = 0, BottomRight = 1, TopLeft = 2, TopRight = 3 }
        public enum DetectChunkCullingBounds { Auto = 0, Manual = 1 }
        public Vector3 chunkCullingBounds { get; set; }
        public Vector3Int chunkSize { get; set; } = new Vector3Int(32, 32, 32);
        public DetectChunkCullingBounds detectChunkCullingBounds { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public int maxChunkCount { get; set; } = 16;
        public int maxFrameAge { get; set; } = 16;
        public Mode mode { get; set; }
        public SortOrder sortOrder { get; set; }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteShapeRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public SpriteMaskInteraction maskInteraction { get; set; }
    }
}

namespace UnityEngine.UIElements
{
    public class UIRenderer : Renderer { }
}

namespace UnityEngine.VFX
{
    public class VFXRenderer : Renderer { }
}
