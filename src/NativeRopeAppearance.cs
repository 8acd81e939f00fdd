using System;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// A hanging rope's authored look on the game's native rope. NativeRole keeps the native rope mesh and
/// only ties the rope to the native rig it was authored against. CustomMesh replaces the rope
/// renderer's mesh with an authored mesh that is already skinned to native rope bones (found by
/// path). AutomaticSkin skins an unskinned rest mesh, laid along RopeRestStart to RopeRestEnd, onto
/// the native bone chain: the rest axis is mapped onto the chain from its first to its last bone,
/// keeping the mesh's thickness, and each vertex follows the two bones of the chain link nearest
/// to it. CustomMesh and AutomaticSkin also use the authored rope and ghost materials.
/// </summary>
internal sealed class NativeRopeAppearance
{
    private readonly JalletixRopeAppearance Mode;
    private readonly Mesh Mesh;
    private readonly Material RopeMaterial;
    private readonly Material GhostMaterial;
    private readonly string RendererPath;
    private readonly string[] BonePaths;
    private readonly string RigFingerprint;
    private readonly Vector3 RestStart;
    private readonly Vector3 RestEnd;
    private readonly Bounds Bounds;
    private NativeHangingRopeSource Native;
    private TransformBinding Renderer;
    private TransformBinding[] Bones;
    private Mesh SkinnedMesh;

    private NativeRopeAppearance(JalletixHangingRopeAuthoring Source)
    {
        Mode = Source.RopeAppearance;
        Mesh = Mode switch
        {
            JalletixRopeAppearance.AutomaticSkin => Source.RopeRestMesh,
            JalletixRopeAppearance.CustomMesh => Source.RopeMesh,
            _ => null
        };
        RopeMaterial = Source.RopeMaterial;
        GhostMaterial = Source.RopeGhostMaterial;
        RendererPath = Source.RopeRendererPath ?? string.Empty;
        BonePaths = (string[])(Source.RopeBonePaths ?? Array.Empty<string>()).Clone();
        RigFingerprint = Source.RopeNativeRigFingerprint ?? string.Empty;
        RestStart = Source.RopeRestStart;
        RestEnd = Source.RopeRestEnd;
        Bounds = Source.RopeBounds;
    }

    /// <summary>
    /// Null for the default appearance, which leaves the native rope untouched.
    /// </summary>
    internal static NativeRopeAppearance Create(JalletixHangingRopeAuthoring Source)
    {
        if (!Source) throw new ArgumentNullException(nameof(Source));
        if (Source.RopeAppearance == JalletixRopeAppearance.Default) return null;
        return new NativeRopeAppearance(Source);
    }

    /// <summary>
    /// Binds the appearance to the captured native rope: its rig fingerprint (when authored), its
    /// rope renderer and, for the meshes, the bones they follow.
    /// </summary>
    internal void Seal(NativeHangingRopeSource Source)
    {
        if (Source == null) throw new ArgumentNullException(nameof(Source));
        Clear();
        NativeEntitySkinDescriptor Descriptor = Source.SkinDescriptor;
        if (RigFingerprint.Length != 0 && RigFingerprint != Descriptor.DescriptorFingerprint)
            throw new ArgumentException("The hanging rope appearance does not match the game's native rope rig.");
        string Path = RendererPath.Length != 0 ? RendererPath : FirstSkinPath(Source.Prefab);
        NativeEntitySkinDescriptor.Skin Skin = Descriptor.Require(Path);
        TransformBinding[] SealedBones;
        Mesh Sealed = null;
        switch (Mode)
        {
            case JalletixRopeAppearance.NativeRole:
                SealedBones = null;
                break;
            case JalletixRopeAppearance.CustomMesh:
                SealedBones = BindBones(Skin, Mesh.bindposes);
                Sealed = Mesh;
                break;
            case JalletixRopeAppearance.AutomaticSkin:
                SealedBones = Skin.Bones;
                Sealed = SkinAlongChain(Skin.Bindposes);
                break;
            default:
                throw new InvalidOperationException("The hanging rope appearance is not supported.");
        }
        Native = Source;
        Renderer = Skin.Renderer;
        Bones = SealedBones;
        SkinnedMesh = Sealed;
    }

    internal void Clear()
    {
        // Only a mesh built by AutomaticSkin is owned here.
        if (Mode == JalletixRopeAppearance.AutomaticSkin && SkinnedMesh) UnityEngine.Object.Destroy(SkinnedMesh);
        Native = null;
        Renderer = null;
        Bones = null;
        SkinnedMesh = null;
    }

    /// <summary>
    /// True while the authoring still describes this appearance. Objects compare by reference.
    /// </summary>
    internal bool Matches(JalletixHangingRopeAuthoring Source)
    {
        if (!Source || Source.RopeAppearance != Mode || Source.RopeMaterial != RopeMaterial ||
            Source.RopeGhostMaterial != GhostMaterial || (Source.RopeRendererPath ?? string.Empty) != RendererPath ||
            (Source.RopeNativeRigFingerprint ?? string.Empty) != RigFingerprint ||
            Source.RopeRestStart != RestStart || Source.RopeRestEnd != RestEnd || !Source.RopeBounds.Equals(Bounds))
            return false;
        Mesh Current = Mode == JalletixRopeAppearance.AutomaticSkin ? Source.RopeRestMesh
            : Mode == JalletixRopeAppearance.CustomMesh ? Source.RopeMesh : null;
        if (Current != Mesh) return false;
        string[] Paths = Source.RopeBonePaths ?? Array.Empty<string>();
        if (Paths.Length != BonePaths.Length) return false;
        for (int Index = 0; Index < Paths.Length; Index++)
            if (Paths[Index] != BonePaths[Index]) return false;
        return true;
    }

    /// <summary>
    /// Applies the sealed appearance to one spawned native rope.
    /// </summary>
    internal void Apply(GameObject RopeRoot)
    {
        if (!RopeRoot) throw new ArgumentNullException(nameof(RopeRoot));
        if (Native == null) throw new InvalidOperationException("The hanging rope appearance was not sealed.");
        if (Mode == JalletixRopeAppearance.NativeRole) return;
        Transform RendererTransform = Renderer.Resolve(RopeRoot.transform);
        SkinnedMeshRenderer Target = RendererTransform ? RendererTransform.GetComponent<SkinnedMeshRenderer>() : null;
        if (!Target) throw new InvalidOperationException("The spawned hanging rope lost its skinned renderer.");
        var Resolved = new Transform[Bones.Length];
        for (int Index = 0; Index < Resolved.Length; Index++) Resolved[Index] = Bones[Index].Resolve(RopeRoot.transform);
        Target.sharedMesh = SkinnedMesh;
        Target.bones = Resolved;
        Target.sharedMaterials = new[] { RopeMaterial };
        Target.localBounds = Bounds;
        RopeBoneVisualizer Visual = RopeRoot.GetComponent<RopeBoneVisualizer>();
        if (Visual)
        {
            Visual.ropeMaterial = RopeMaterial;
            Visual.ghostMaterial = GhostMaterial;
        }
    }

    /// <summary>
    /// Meshes and materials enter by instance id, like entity appearances, so the manifest holds
    /// within one running session.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write("JALLETIX/HangingRopeAppearance/v1");
        Writer.Write((byte)Mode);
        Writer.Write(Mesh ? Mesh.GetInstanceID() : -1);
        Writer.Write(RopeMaterial ? RopeMaterial.GetInstanceID() : -1);
        Writer.Write(GhostMaterial ? GhostMaterial.GetInstanceID() : -1);
        Writer.Write(RendererPath);
        Writer.Write(BonePaths.Length);
        foreach (string Path in BonePaths) Writer.Write(Path);
        Writer.Write(RigFingerprint);
        ManifestEncoding.WriteVector(Writer, RestStart);
        ManifestEncoding.WriteVector(Writer, RestEnd);
        ManifestEncoding.WriteVector(Writer, Bounds.center);
        ManifestEncoding.WriteVector(Writer, Bounds.extents);
    }

    private static string FirstSkinPath(GameObject Prefab)
    {
        SkinnedMeshRenderer Skin = Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (!Skin) throw new InvalidOperationException("The game's native rope has no skinned renderer.");
        return JalletixNativeEntityAppearanceValueContract.ReferencePath(Prefab.transform, Skin.transform);
    }

    /// <summary>
    /// Bindpose i of the custom mesh belongs to bone path i, which must be a native rope bone with
    /// a compatible bindpose.
    /// </summary>
    private TransformBinding[] BindBones(NativeEntitySkinDescriptor.Skin Skin, Matrix4x4[] Bindposes)
    {
        if (BonePaths.Length == 0 || Bindposes.Length != BonePaths.Length)
            throw new ArgumentException("Custom Rope needs one native bone path per mesh bindpose.");
        var Bound = new TransformBinding[BonePaths.Length];
        for (int Index = 0; Index < Bound.Length; Index++)
        {
            int NativeIndex = Array.IndexOf(Skin.BonePaths, BonePaths[Index]);
            if (NativeIndex < 0 || !JalletixNativeEntityAppearanceValueContract.CompatibleBindpose(
                    Bindposes[Index], Skin.Bindposes[NativeIndex]))
                throw new ArgumentException("Custom Rope bone '" + BonePaths[Index] + "' has no compatible native bindpose.");
            Bound[Index] = Skin.Bones[NativeIndex];
        }
        return Bound;
    }

    private Mesh SkinAlongChain(Matrix4x4[] Bindposes)
    {
        if (Bindposes.Length < 2) throw new ArgumentException("The game's native rope needs at least two bones.");
        // Bone positions in the rope mesh's space.
        var Chain = new Vector3[Bindposes.Length];
        for (int Index = 0; Index < Chain.Length; Index++) Chain[Index] = Bindposes[Index].inverse.MultiplyPoint3x4(Vector3.zero);
        Vector3 RestAxis = RestEnd - RestStart;
        Vector3 ChainAxis = Chain[^1] - Chain[0];
        if (ChainAxis.sqrMagnitude == 0f) throw new ArgumentException("The game's native rope bones have no length.");
        Vector3 Along = RestAxis.normalized;
        float Stretch = ChainAxis.magnitude / RestAxis.magnitude;
        Quaternion Turn = Quaternion.FromToRotation(Along, ChainAxis.normalized);
        Vector3[] Vertices = Mesh.vertices;
        Vector3[] Normals = Mesh.normals;
        var Counts = new byte[Vertices.Length];
        var Weights = new BoneWeight1[Vertices.Length * 2];
        int Written = 0;
        for (int Vertex = 0; Vertex < Vertices.Length; Vertex++)
        {
            Vector3 Offset = Vertices[Vertex] - RestStart;
            float Axial = Vector3.Dot(Offset, Along);
            Vector3 Mapped = Chain[0] + Turn * (Along * (Axial * Stretch) + (Offset - Along * Axial));
            Vertices[Vertex] = Mapped;
            if (Normals.Length == Vertices.Length) Normals[Vertex] = Turn * Normals[Vertex];
            // The nearest chain link decides the two bones, split by where the vertex falls along it.
            int Link = 0;
            float Share = 0f, Nearest = float.PositiveInfinity;
            for (int Index = 0; Index + 1 < Chain.Length; Index++)
            {
                Vector3 Segment = Chain[Index + 1] - Chain[Index];
                float Length = Segment.sqrMagnitude;
                float T = Length == 0f ? 0f : Mathf.Clamp01(Vector3.Dot(Mapped - Chain[Index], Segment) / Length);
                float Distance = (Chain[Index] + Segment * T - Mapped).sqrMagnitude;
                if (Distance < Nearest) { Nearest = Distance; Link = Index; Share = T; }
            }
            // Bone weights are listed heaviest first.
            bool NextHeavier = Share > 0.5f;
            Weights[Written++] = new BoneWeight1 { boneIndex = NextHeavier ? Link + 1 : Link, weight = NextHeavier ? Share : 1f - Share };
            Weights[Written++] = new BoneWeight1 { boneIndex = NextHeavier ? Link : Link + 1, weight = NextHeavier ? 1f - Share : Share };
            Counts[Vertex] = 2;
        }
        var Skinned = new Mesh { name = Mesh.name + " (JALLETIX rope skin)" };
        Skinned.vertices = Vertices;
        if (Normals.Length == Vertices.Length) Skinned.normals = Normals;
        Skinned.uv = Mesh.uv;
        Skinned.triangles = Mesh.triangles;
        Skinned.bindposes = Bindposes;
        var BonesPerVertex = new NativeArray<byte>(Counts, Allocator.Temp);
        var BoneWeights = new NativeArray<BoneWeight1>(Weights, Allocator.Temp);
        try { Skinned.SetBoneWeights(BonesPerVertex, BoneWeights); }
        finally
        {
            BonesPerVertex.Dispose();
            BoneWeights.Dispose();
        }
        Skinned.RecalculateBounds();
        return Skinned;
    }
}
