/*
 * Captures every skinned renderer of a prefab, including inactive ones, into a path-sorted
 * description of bones, bindposes, root bones and blend-shape counts, plus a hash over all of it.
 * Capture builds the description and Require looks up renderers by path for appearance binding.
 * Project converts it into a serializable rig with flattened bindposes and a path-sorted transform
 * list. The hex form of the hash is what appearances compare with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class NativeEntitySkinDescriptor
{
    private readonly Skin[] Skins;
    private readonly byte[] Fingerprint;

    private NativeEntitySkinDescriptor(GameObject Prefab, Skin[] Skins)
    {
        this.Prefab = Prefab;
        this.Skins = Skins;
        // Computed once. Bindposes pass through WriteMatrix, so a non-finite bindpose throws here
        // and negative zeros are normalized.
        Fingerprint = ManifestEncoding.Hash(Writer =>
        {
            Writer.Write("JALLETIX/NativeEntitySkin/v2");
            Writer.Write(Skins.Length);
            foreach (Skin Skin in Skins)
            {
                Writer.Write(Skin.Path);
                Skin.Renderer.WriteManifest(Writer);
                Writer.Write(Skin.RootBonePath);
                // A presence flag comes before the optional binding, so a missing root bone is
                // hashed differently from any root bone data.
                Writer.Write(Skin.RootBone != null);
                Skin.RootBone?.WriteManifest(Writer);
                Writer.Write(Skin.Bones.Length);
                for (int Index = 0; Index < Skin.Bones.Length; Index++)
                {
                    Writer.Write(Skin.BonePaths[Index]);
                    Skin.Bones[Index].WriteManifest(Writer);
                    NativeEntityAppearance.WriteMatrix(Writer, Skin.Bindposes[Index]);
                }
                Writer.Write(Skin.BlendShapeCount);
            }
        });
    }

    internal GameObject Prefab { get; }
    internal string DescriptorFingerprint => NativeContentArtifact.Hex(Fingerprint);

    /// <summary>
    /// Each renderer's object must have exactly one SkinnedMeshRenderer and a mesh. Its bones must
    /// be non-empty and match the bindpose count.
    /// </summary>
    internal static NativeEntitySkinDescriptor Capture(GameObject Prefab)
    {
        SkinnedMeshRenderer[] Renderers = Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Skin[] Skins = new Skin[Renderers.Length];
        for (int RendererIndex = 0; RendererIndex < Renderers.Length; RendererIndex++)
        {
            SkinnedMeshRenderer Renderer = Renderers[RendererIndex];
            Mesh Mesh = Renderer.sharedMesh;
            if (Renderer.GetComponents<SkinnedMeshRenderer>().Length != 1 || !Mesh) throw new InvalidOperationException("PEAK's native entity skin has an ambiguous renderer or missing mesh.");
            Transform[] Bones = Renderer.bones;
            Matrix4x4[] Bindposes = Mesh.bindposes;
            // For example, 3 bones with 2 bindposes throws, as does a renderer with no bones.
            if (Bones.Length == 0 || Bones.Length != Bindposes.Length) throw new InvalidOperationException("PEAK's native entity skin has incomplete bindposes.");
            string[] Paths = new string[Bones.Length];
            TransformBinding[] BoneBindings = new TransformBinding[Bones.Length];
            for (int BoneIndex = 0; BoneIndex < Bones.Length; BoneIndex++)
            {
                Paths[BoneIndex] = JalletixNativeEntityAppearanceValueContract.ReferencePath(Prefab.transform, Bones[BoneIndex]);
                BoneBindings[BoneIndex] = TransformBinding.Create(Prefab.transform, Bones[BoneIndex]);
            }
            // A missing root bone is stored as an empty path and a null binding.
            Transform RootBone = Renderer.rootBone;
            Skins[RendererIndex] = new Skin(
                JalletixNativeEntityAppearanceValueContract.ReferencePath(Prefab.transform, Renderer.transform), TransformBinding.Create(Prefab.transform, Renderer.transform), Paths, BoneBindings, Bindposes,
                RootBone ? JalletixNativeEntityAppearanceValueContract.ReferencePath(Prefab.transform, RootBone) : "", RootBone ? TransformBinding.Create(Prefab.transform, RootBone) : null, Mesh.blendShapeCount);
        }
        // Sorted ordinally by path, so the fingerprint and projection do not depend on hierarchy
        // order.
        Array.Sort(Skins, (Left, Right) => StringComparer.Ordinal.Compare(Left.Path, Right.Path));
        return new NativeEntitySkinDescriptor(Prefab, Skins);
    }

    /// <summary>
    /// Linear search that returns the first skin with an equal path. An unknown path throws rather
    /// than returning null.
    /// </summary>
    internal Skin Require(string Path)
    {
        foreach (Skin Skin in Skins)
            if (Skin.Path == Path) return Skin;
        throw new ArgumentException("Native entity renderer '" + Path + "' does not exist.", nameof(Path));
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Fingerprint.Length);
        Writer.Write(Fingerprint);
    }

    internal NativeContentRig Project(string Actor)
    {
        NativeContentSkin[] ContentSkins = new NativeContentSkin[Skins.Length];
        // One ordinal path-keyed dictionary is shared by all skins, so bones used by several
        // renderers land under the same key.
        Dictionary<string, NativeContentTransform> Transforms = new(StringComparer.Ordinal);
        for (int Index = 0; Index < Skins.Length; Index++)
        {
            Skin Skin = Skins[Index];
            Skin.Renderer.ProjectPoses(Skin.Path, Transforms);
            for (int BoneIndex = 0; BoneIndex < Skin.Bones.Length; BoneIndex++)
                Skin.Bones[BoneIndex].ProjectPoses(Skin.BonePaths[BoneIndex], Transforms);
            Skin.RootBone?.ProjectPoses(Skin.RootBonePath, Transforms);
            // Flattens the bindposes 16 floats per matrix: two bindposes give 32 floats, and
            // matrix 1's component 0 sits at index 16.
            float[] Floats = new float[Skin.Bindposes.Length * 16];
            for (int MatrixIndex = 0; MatrixIndex < Skin.Bindposes.Length; MatrixIndex++)
                for (int ComponentIndex = 0; ComponentIndex < 16; ComponentIndex++)
                    Floats[MatrixIndex * 16 + ComponentIndex] = Skin.Bindposes[MatrixIndex][ComponentIndex];
            ContentSkins[Index] = new NativeContentSkin
            {
                RendererPath = Skin.Path,
                BonePaths = (string[])Skin.BonePaths.Clone(),
                Bindposes = Floats,
                RootBonePath = Skin.RootBonePath,
                BlendShapeCount = Skin.BlendShapeCount
            };
        }
        NativeContentTransform[] TransformArray = new NativeContentTransform[Transforms.Count];
        Transforms.Values.CopyTo(TransformArray, 0);
        // Dictionary enumeration order is unspecified, so the transforms are sorted by path to
        // give a stable output.
        Array.Sort(TransformArray, (Left, Right) => StringComparer.Ordinal.Compare(Left.Path, Right.Path));
        return new NativeContentRig { Actor = Actor, Fingerprint = DescriptorFingerprint, Skins = ContentSkins, Transforms = TransformArray };
    }

    /// <summary>
    /// Describes one captured renderer: BonePaths, Bones and Bindposes are parallel arrays indexed
    /// by bone.
    /// </summary>
    internal sealed class Skin
    {
        internal Skin(string Path, TransformBinding Renderer, string[] BonePaths, TransformBinding[] Bones, Matrix4x4[] Bindposes, string RootBonePath, TransformBinding RootBone, int BlendShapeCount)
        {
            this.Path = Path;
            this.Renderer = Renderer;
            this.BonePaths = BonePaths;
            this.Bones = Bones;
            this.Bindposes = Bindposes;
            this.RootBone = RootBone;
            this.RootBonePath = RootBonePath;
            this.BlendShapeCount = BlendShapeCount;
        }
        internal readonly string Path;
        internal readonly TransformBinding Renderer;
        internal readonly string[] BonePaths;
        internal readonly TransformBinding[] Bones;
        internal readonly Matrix4x4[] Bindposes;
        internal readonly TransformBinding RootBone;
        internal readonly string RootBonePath;
        internal readonly int BlendShapeCount;
    }
}
