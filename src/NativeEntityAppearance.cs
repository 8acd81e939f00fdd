/*
 * Turns a validated description of replacement skinned renderers into a fixed, path-sorted
 * snapshot with a hashed fingerprint, and ties that snapshot to a captured native rig. Create
 * copies and sorts the source renderers, and Matches compares a later source against that copy.
 * Bind checks each replacement bone against the native rig's bindposes and turns it into a native
 * bone binding. The resulting binding's Apply writes mesh, materials, bones and bounds onto the
 * renderers of an inactive clone. Prototype builds such a clone under an inactive root and
 * destroys it on Dispose.
 */
using System;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class NativeEntityAppearance
{
    /// <summary>
    /// Kept sorted by ordinal path (see Create), so the fingerprint and Bind's output order do not
    /// depend on the source's renderer order.
    /// </summary>
    private readonly Replacement[] Replacements;
    private readonly byte[] Fingerprint;
    private readonly string NativeDescriptorFingerprint;

    private NativeEntityAppearance(Replacement[] Replacements, string NativeDescriptorFingerprint)
    {
        this.Replacements = Replacements;
        this.NativeDescriptorFingerprint = NativeDescriptorFingerprint;
        // Hashed once at construction. Meshes and materials go in by instance ID, so equal-looking
        // assets that are distinct objects give different fingerprints.
        Fingerprint = ManifestEncoding.Hash(Writer =>
        {
            // The tag starts the hashed stream, so any change to it changes every fingerprint.
            Writer.Write("JALLETIX/EntityAppearance/v1");
            Writer.Write(NativeDescriptorFingerprint);
            Writer.Write(Replacements.Length);
            foreach (Replacement Replacement in Replacements)
            {
                Writer.Write(Replacement.Path);
                // Unity's bool conversion treats destroyed objects as null, so both missing and
                // destroyed meshes hash as -1.
                Writer.Write(Replacement.Mesh ? Replacement.Mesh.GetInstanceID() : -1);
                Writer.Write(Replacement.Materials.Length);
                foreach (Material Material in Replacement.Materials) Writer.Write(Material ? Material.GetInstanceID() : -1);
                Writer.Write(Replacement.Bones.Length);
                foreach (string Path in Replacement.Bones) Writer.Write(Path);
                // Only center and extents are hashed. WriteVector throws on NaN or infinity, so
                // non-finite bounds make construction fail.
                WriteVector(Writer, Replacement.Bounds.center);
                WriteVector(Writer, Replacement.Bounds.extents);
            }
        });
    }

    internal static NativeEntityAppearance? Create(JalletixNativeEntityAppearance? Source)
    {
        if (Source == null) return null;
        // The contract returns a message on invalid input and null otherwise; the message becomes
        // the exception text.
        string? Failure = JalletixNativeEntityAppearanceValueContract.Failure(Source);
        if (Failure != null) throw new ArgumentException(Failure, nameof(Source));
        Replacement[] Replacements = new Replacement[Source.Renderers.Length];
        for (int Index = 0; Index < Replacements.Length; Index++)
        {
            JalletixNativeEntityRenderer Renderer = Source.Renderers[Index];
            // Arrays are cloned shallowly: later edits to the source's arrays do not reach the
            // snapshot, but the Mesh and Material objects are shared.
            Replacements[Index] = new Replacement(
                Renderer.RendererPath, Renderer.Mesh, (Material[])Renderer.Materials.Clone(), (string[])Renderer.BonePaths.Clone(), Renderer.LocalBounds);
        }
        // Ordinal order compares char codes, so "Body" (66) sorts before "arm" (97).
        Array.Sort(Replacements, (Left, Right) => StringComparer.Ordinal.Compare(Left.Path, Right.Path));
        return new NativeEntityAppearance(Replacements, Source.NativeDescriptorFingerprint);
    }

    /// <summary>
    /// Compares regardless of renderer order: each stored path must match exactly one non-null
    /// source renderer. Materials and bones are then compared element by element in order, and mesh
    /// and bounds exactly.
    /// </summary>
    internal bool Matches(JalletixNativeEntityAppearance? Source)
    {
        JalletixNativeEntityRenderer[]? Renderers = Source?.Renderers;
        if (Renderers == null || Renderers.Length != Replacements.Length || Source!.NativeDescriptorFingerprint != NativeDescriptorFingerprint) return false;
        foreach (Replacement Replacement in Replacements)
        {
            JalletixNativeEntityRenderer? Match = null;
            foreach (JalletixNativeEntityRenderer Candidate in Renderers)
            {
                if (Candidate == null || Candidate.RendererPath != Replacement.Path) continue;
                // A second renderer with the same path makes the source ambiguous, so it never
                // matches.
                if (Match != null) return false;
                Match = Candidate;
            }
            if (Match == null || Match.Mesh != Replacement.Mesh || !Match.LocalBounds.Equals(Replacement.Bounds) ||
                Match.Materials == null || Match.Materials.Length != Replacement.Materials.Length ||
                Match.BonePaths == null || Match.BonePaths.Length != Replacement.Bones.Length) return false;
            for (int Index = 0; Index < Match.Materials.Length; Index++)
                if (Match.Materials[Index] != Replacement.Materials[Index]) return false;
            for (int Index = 0; Index < Match.BonePaths.Length; Index++)
                if (Match.BonePaths[Index] != Replacement.Bones[Index]) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds one binding per replacement, in path order. Each bone is mapped to the native bone
    /// with the same path; for example, replacement bones [Hips, Spine] against native [Spine,
    /// Hips, Head] give native indices 1 and 0. Any missing renderer, blend-shape renderer, missing
    /// bone or incompatible bindpose throws.
    /// </summary>
    internal NativeEntityAppearanceBinding Bind(NativeEntitySkinDescriptor Native)
    {
        // An empty stored fingerprint skips the rig check, and any native descriptor is accepted.
        if (NativeDescriptorFingerprint.Length != 0 && NativeDescriptorFingerprint != Native.DescriptorFingerprint)
            throw new ArgumentException("The entity appearance does not match the captured native rig fingerprint.");
        var Bindings = new NativeEntityAppearanceBinding.RendererBinding[Replacements.Length];
        for (int RendererIndex = 0; RendererIndex < Replacements.Length; RendererIndex++)
        {
            Replacement Replacement = Replacements[RendererIndex];
            NativeEntitySkinDescriptor.Skin NativeRenderer = Native.Require(Replacement.Path);
            if (NativeRenderer.BlendShapeCount != 0) throw new ArgumentException("Native renderer '" + Replacement.Path + "' requires blend shapes and cannot be replaced.");
            TransformBinding[] Bones = new TransformBinding[Replacement.Bones.Length];
            // Indexed by replacement bone index, in step with Replacement.Bones.
            Matrix4x4[] Bindposes = Replacement.Mesh.bindposes;
            for (int BoneIndex = 0; BoneIndex < Bones.Length; BoneIndex++)
            {
                // IndexOf returns the first native bone with that path.
                int NativeIndex = Array.IndexOf(NativeRenderer.BonePaths, Replacement.Bones[BoneIndex]);
                if (NativeIndex < 0 || !JalletixNativeEntityAppearanceValueContract.CompatibleBindpose(Bindposes[BoneIndex], NativeRenderer.Bindposes[NativeIndex]))
                    throw new ArgumentException("Entity renderer '" + Replacement.Path + "' bone '" + Replacement.Bones[BoneIndex] + "' has no compatible native bindpose.");
                Bones[BoneIndex] = NativeRenderer.Bones[NativeIndex];
            }
            Bindings[RendererIndex] = new NativeEntityAppearanceBinding.RendererBinding(
                NativeRenderer.Renderer, Bones, Replacement.Mesh, Replacement.Materials, Replacement.Bounds);
        }
        return new NativeEntityAppearanceBinding(Native, Bindings);
    }

    /// <summary>
    /// Writes a length prefix and then the hash bytes.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Fingerprint.Length);
        Writer.Write(Fingerprint);
    }

    /// <summary>
    /// Writes all 16 components in the Matrix4x4 indexer's order, with the same finite and zero
    /// handling as WriteFloat.
    /// </summary>
    internal static void WriteMatrix(BinaryWriter Writer, Matrix4x4 Matrix)
    {
        for (int Index = 0; Index < 16; Index++) WriteFloat(Writer, Matrix[Index]);
    }

    private static void WriteVector(BinaryWriter Writer, Vector3 Value)
    {
        WriteFloat(Writer, Value.x);
        WriteFloat(Writer, Value.y);
        WriteFloat(Writer, Value.z);
    }

    private static void WriteFloat(BinaryWriter Writer, float Value)
    {
        if (float.IsNaN(Value) || float.IsInfinity(Value)) throw new ArgumentException("Entity appearance values must be finite.");
        // -0f == 0f is true, so negative zero is written as positive zero and both hash the same.
        Writer.Write(Value == 0f ? 0f : Value);
    }

    /// <summary>
    /// Holds the target state of one renderer: its path, mesh, materials, bone paths and local
    /// bounds.
    /// </summary>
    private sealed class Replacement
    {
        internal Replacement(string Path, Mesh Mesh, Material[] Materials, string[] Bones, Bounds Bounds)
        {
            this.Path = Path;
            this.Mesh = Mesh;
            this.Materials = Materials;
            this.Bones = Bones;
            this.Bounds = Bounds;
        }
        internal readonly string Path;
        internal readonly Mesh Mesh;
        internal readonly Material[] Materials;
        internal readonly string[] Bones;
        internal readonly Bounds Bounds;
    }
}

/// <summary>
/// Pairs a native descriptor with its resolved per-renderer bindings, in the appearance's sorted
/// path order.
/// </summary>
internal sealed class NativeEntityAppearanceBinding
{
    private readonly NativeEntitySkinDescriptor Native;
    private readonly RendererBinding[] Renderers;

    internal NativeEntityAppearanceBinding(NativeEntitySkinDescriptor Native, RendererBinding[] Renderers)
    {
        this.Native = Native;
        this.Renderers = Renderers;
    }

    /// <summary>
    /// Only a detached, inactive clone is accepted, so the shared prefab is never edited and no
    /// active object changes while it renders.
    /// </summary>
    internal void Apply(Transform CloneRoot)
    {
        if (CloneRoot.IsChildOf(Native.Prefab.transform) || CloneRoot.gameObject.activeInHierarchy)
            throw new InvalidOperationException("Entity appearance requires a private inactive native clone.");
        foreach (RendererBinding Replacement in Renderers)
        {
            SkinnedMeshRenderer Renderer = Replacement.Renderer.Resolve(CloneRoot).GetComponent<SkinnedMeshRenderer>();
            Transform[] Bones = new Transform[Replacement.Bones.Length];
            // Bone bindings are resolved against the clone, not the prefab, so the renderer ends
            // up skinned to the clone's own transforms.
            for (int Index = 0; Index < Bones.Length; Index++) Bones[Index] = Replacement.Bones[Index].Resolve(CloneRoot);
            Renderer.sharedMesh = Replacement.Mesh;
            Renderer.sharedMaterials = Replacement.Materials;
            Renderer.bones = Bones;
            Renderer.localBounds = Replacement.Bounds;
        }
    }

    /// <summary>
    /// Writes only the native descriptor's fingerprint.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer) => Native.WriteManifest(Writer);

    /// <summary>
    /// Owns an inactive root holding one clone with the appearance applied. Prefab can serve as an
    /// instantiation source until Dispose destroys the root.
    /// </summary>
    internal sealed class Prototype : IDisposable
    {
        private Prototype(GameObject Root, GameObject Prefab)
        {
            this.Root = Root;
            this.Prefab = Prefab;
        }

        private GameObject? Root;

        internal GameObject Prefab { get; }

        internal static Prototype Create(NativeEntityAppearanceBinding Appearance)
        {
            var Root = new GameObject("__JALLETIX_EntityAppearanceTemplate");
            // The root is deactivated before instantiation, so the clone is inactive in hierarchy:
            // Apply's check passes, and the clone's components are not woken.
            Root.SetActive(false);
            try
            {
                var Clone = UnityEngine.Object.Instantiate(Appearance.Native.Prefab, Root.transform, false);
                // Instantiate appends "(Clone)" to the name; this restores the native prefab's
                // name.
                Clone.name = Appearance.Native.Prefab.name;
                Appearance.Apply(Clone.transform);
                return new Prototype(Root, Clone);
            }
            catch
            {
                // Destroys the partial template on any failure so no stray root is left, then
                // rethrows.
                UnityEngine.Object.DestroyImmediate(Root);
                throw;
            }
        }

        public void Dispose()
        {
            // Root is cleared before it is destroyed, so a second Dispose does nothing.
            GameObject? Root = this.Root;
            this.Root = null;
            if (Root) UnityEngine.Object.DestroyImmediate(Root);
        }
    }

    /// <summary>
    /// Holds one renderer's resolved targets, with Bones in the same order as the replacement
    /// mesh's bindposes.
    /// </summary>
    internal sealed class RendererBinding
    {
        internal RendererBinding(TransformBinding Renderer, TransformBinding[] Bones, Mesh Mesh, Material[] Materials, Bounds Bounds)
        {
            this.Renderer = Renderer;
            this.Bones = Bones;
            this.Mesh = Mesh;
            this.Materials = Materials;
            this.Bounds = Bounds;
        }
        internal readonly TransformBinding Renderer;
        internal readonly TransformBinding[] Bones;
        internal readonly Mesh Mesh;
        internal readonly Material[] Materials;
        internal readonly Bounds Bounds;
    }
}
