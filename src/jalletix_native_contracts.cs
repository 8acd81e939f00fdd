/*
 * Resolves and checks the appearance data for native entities, builds slash-separated reference
 * paths from transforms, and captures a per-renderer native material choice for writing into a
 * binary manifest. Appearance picks the appearance object for a zone source. Failure then checks
 * it and returns the first error message, or null when it passes. CompatibleBindpose and
 * ReferencePath compare or name rig parts against a native actor root. The material authoring
 * component rebuilds its texture references from a flat string array after deserialization.
 * Capture validates them and returns a read-only selection, which can compare itself with another
 * selection and serialize itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library
{
    internal static class JalletixNativeEntityAppearanceValueContract
    {
        /// <summary>
        /// Beetle and condor sources carry an appearance directly; an authored source uses the
        /// appearance of its prefab's beetle or condor behavior. An authored source with no prefab,
        /// no authoring component or another behavior falls through to the null branch, as do the
        /// other listed source types. A null Source matches no pattern and throws.
        /// </summary>
        internal static JalletixNativeEntityAppearance Appearance(
            JalletixEntityZoneSource Source
        )
        {
            return Source is JalletixBeetleZoneSource beetle
                ? beetle.Appearance
                : Source is JalletixCondorZoneSource condor
                ? condor.Appearance
                : Source is JalletixAuthoredEntityZoneSource authored
                    && authored.Prefab
                    && authored.Prefab.TryGetComponent(out JalletixEntityAuthoring authoring)
                ? authoring.Behavior is JalletixBeetleBehavior authoredBeetle
                    ? authoredBeetle.Appearance
                    : authoring.Behavior is JalletixCondorBehavior authoredCondor
                    ? authoredCondor.Appearance
                    : null
                : Source is JalletixAuthoredEntityZoneSource or JalletixMushroomZombieZoneSource or JalletixPluginEntityZoneSource or JalletixNativeActorZoneSource
                ? null
                : throw new ArgumentException("The Entity Zone source is unsupported.", nameof(Source));
        }

        /// <summary>
        /// Returns null when the appearance is null or passes every check, otherwise the message
        /// for the first rule broken, checking renderer by renderer in array order.
        /// </summary>
        internal static string Failure(
            JalletixNativeEntityAppearance Appearance
        )
        {
            if (Appearance == null) return null;
            string Fingerprint = Appearance.NativeDescriptorFingerprint;
            // An empty fingerprint is accepted; otherwise it must be exactly 64 characters, the
            // hex length of a SHA-256 digest.
            if (Fingerprint == null || (Fingerprint.Length != 0 && Fingerprint.Length != 64)) return "Entity appearance requires an empty or uppercase SHA-256 native rig fingerprint.";
            // Only digits and uppercase A to F pass, so lowercase hex is rejected.
            foreach (char Value in Fingerprint) if (Value is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) return "Entity appearance requires an empty or uppercase SHA-256 native rig fingerprint.";
            if (Appearance.Renderers == null || Appearance.Renderers.Length == 0) return "Entity appearance requires an explicit renderer binding.";
            // Ordinal set shared across all renderers, so a renderer path repeated anywhere in the
            // array fails.
            HashSet<string> RendererPaths = new(StringComparer.Ordinal);
            foreach (JalletixNativeEntityRenderer Renderer in Appearance.Renderers)
            {
                if (Renderer == null || !IsPath(Renderer.RendererPath) || !RendererPaths.Add(Renderer.RendererPath)) return "Entity appearance renderer paths must be distinct and explicit.";
                Mesh Mesh = Renderer.Mesh;
                // Read/Write is required because vertices, bindposes and bone weights are read
                // from the mesh below.
                if (!Mesh || !Mesh.isReadable || Mesh.vertexCount == 0 || Mesh.subMeshCount == 0) return "Entity appearance requires a nonempty mesh with Read/Write enabled.";
                if (Mesh.blendShapeCount != 0) return "Entity appearance does not support replacement blend shapes.";
                if (Renderer.Materials == null || Renderer.Materials.Length != Mesh.subMeshCount) return "Entity appearance requires one material per submesh.";
                foreach (Material Material in Renderer.Materials) if (!Material || !Material.shader) return "Entity appearance materials require a shader.";
                Matrix4x4[] BonePoses = Mesh.bindposes;
                // Bone paths are matched to bindposes by index, and the bindpose count also bounds
                // the bone indices checked in the weight loop.
                if (Renderer.BonePaths == null || Renderer.BonePaths.Length == 0 || Renderer.BonePaths.Length != BonePoses.Length) return "Entity appearance requires one explicit native bone path per mesh bindpose.";
                HashSet<string> BonePaths = new(StringComparer.Ordinal);
                foreach (string BonePath in Renderer.BonePaths) if (!IsPath(BonePath) || !BonePaths.Add(BonePath)) return "Entity appearance bone paths must be distinct and explicit.";
                foreach (Matrix4x4 Pose in BonePoses) for (int Step = 0; Step < 16; Step++) if (!Finite(Pose[Step])) return "Entity appearance bindposes must be finite.";
                Bounds Bounds = Renderer.LocalBounds;
                // A negative extent on any axis, or a NaN or infinite component, fails.
                if (!(Finite(Bounds.center) && Finite(Bounds.extents) && Bounds.extents.x >= 0 && Bounds.extents.y >= 0 && Bounds.extents.z >= 0)) return "Entity appearance bounds must be finite with nonnegative extents.";
                Vector3[] Vertices = Mesh.vertices;
                foreach (Vector3 Vertex in Vertices) if (!(Finite(Vertex) && Bounds.Contains(Vertex))) return "Entity appearance bounds must contain every finite rest-pose vertex.";
                // GetBonesPerVertex gives an influence count per vertex, and GetAllBoneWeights
                // gives the weights flattened in vertex order, so Count walks the flat array
                // vertex by vertex.
                Unity.Collections.NativeArray<byte> PerVertex = Mesh.GetBonesPerVertex();
                Unity.Collections.NativeArray<BoneWeight1> Weights = Mesh.GetAllBoneWeights();
                if (PerVertex.Length != Mesh.vertexCount) return "Entity appearance requires bone weights for every vertex.";
                int Count = 0;
                foreach (byte InfluenceCount in PerVertex)
                {
                    // Guards against reading past the weight array: with counts [2, 1] and 3
                    // weights, the first vertex uses indices 0 to 1 and the second index 2; with
                    // only 2 weights the second check sees 1 > 0 and fails.
                    if (InfluenceCount == 0 || InfluenceCount > Weights.Length - Count) return "Entity appearance has an unweighted vertex or incomplete bone weights.";
                    float TotalWeight = 0f;
                    for (int Offset = 0; Offset < InfluenceCount; Offset++)
                    {
                        BoneWeight1 Weight = Weights[Count++];
                        if (Weight.boneIndex < 0 || Weight.boneIndex >= BonePoses.Length || !Finite(Weight.weight) || Weight.weight <= 0 || Weight.weight > 1) return "Entity appearance bone weights must reference explicit bones with positive finite weights.";
                        TotalWeight += Weight.weight;
                    }
                    // Tolerance is 0.0001, so weights 0.5 and 0.49995 pass while 0.5 and 0.4998 do
                    // not.
                    if (Mathf.Abs(TotalWeight - 1f) > .0001f) return "Entity appearance vertex bone weights must sum to one.";
                }
                // Every weight must be consumed; leftover entries past the last vertex's
                // influences are rejected.
                if (Count != Weights.Length) return "Entity appearance contains unused bone weights.";
            }
            return null;
        }

        internal static bool CompatibleBindpose(
            Matrix4x4 Actual,
            Matrix4x4 Expected
        )
        {
            // Each of the 16 elements may differ by 1e-5 times the larger of 1 and the expected
            // magnitude: expected 200 allows 0.002, expected 0.5 allows 0.00001. A non-finite
            // value on either side fails.
            for (int Step = 0; Step < 16; Step++) if (!Finite(Actual[Step]) || !Finite(Expected[Step]) || Mathf.Abs(Actual[Step] - Expected[Step]) > 1e-5f * Mathf.Max(1f, Mathf.Abs(Expected[Step]))) return false;
            return true;
        }

        /// <summary>
        /// Builds the path from Root down to Target in the form IsPath accepts, throwing instead of
        /// returning on an invalid hierarchy.
        /// </summary>
        internal static string ReferencePath(
            Transform Root,
            Transform Target
        )
        {
            if (!Root) throw new ArgumentException("The entity reference actor root is missing.", nameof(Root));
            // The root itself is named ".", which IsPath treats as a valid path.
            if (Target == Root) return ".";
            if (!Target || !Target.IsChildOf(Root)) throw new ArgumentException("The entity reference binding leaves its actor root.", nameof(Target));
            List<string> Segments = new();
            // Walks upward from the target, collecting names, then reverses them: for
            // Root/Body/Arm with Target Arm the result is "Body/Arm".
            for (Transform Current = Target; Current != Root; Current = Current.parent)
            {
                // These names would form empty, "." or ".." segments or split into extra segments,
                // which IsPath rejects.
                if (Current.name.Length == 0 || Current.name is "." or ".." || Current.name.Contains('/')) throw new ArgumentException("Entity reference names cannot be empty, dots or contain a slash.", nameof(Target));
                // Two siblings with the same name would produce the same path, so the path could
                // not identify a single transform.
                foreach (Transform Sibling in Current.parent) if (Sibling != Current && Sibling.name == Current.name) throw new ArgumentException("Entity reference paths cannot contain duplicate sibling names.", nameof(Target));
                Segments.Add(Current.name);
            }
            Segments.Reverse();
            return string.Join("/", Segments);
        }

        /// <summary>
        /// Accepts "." alone, or slash-separated segments none of which are empty, "." or "..":
        /// "a/b" passes, while "a//b", "/a", "a/" and "a/../b" fail.
        /// </summary>
        private static bool IsPath(
            string Path
        )
        {
            if (string.IsNullOrEmpty(Path)) return false;
            if (Path == ".") return true;
            ReadOnlySpan<char> Rest = Path.AsSpan();
            while (true)
            {
                int Separator = Rest.IndexOf('/');
                ReadOnlySpan<char> Segment = Separator < 0 ? Rest : Rest[..Separator];
                if (Segment.IsEmpty || Segment.SequenceEqual(".") || Segment.SequenceEqual("..")) return false;
                if (Separator < 0) return true;
                Rest = Rest[(Separator + 1)..];
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(
            float Value
        ) => !float.IsNaN(Value) && !float.IsInfinity(Value);

        private static bool Finite(
            Vector3 Value
        ) => Finite(Value.x) && Finite(Value.y) && Finite(Value.z);
    }
    /// <summary>
    /// Editor-facing component that names a native material and texture mappings for one material
    /// slot of its GameObject's renderer.
    /// </summary>
    [AddComponentMenu("JALLETIX/Visuals/Native Material")]
    public sealed class JalletixNativeMaterialAuthoring : MonoBehaviour, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Each texture reference is flattened into three strings: target property, source material
        /// and source property.
        /// </summary>
        private const int TextureReferenceWidth = 3;

        public string NativeMaterial = "";
        public JalletixNativeTextureReference[] Textures = Array.Empty<JalletixNativeTextureReference>();
        public int MaterialSlot;
        public bool UsePreviewProperties;
        /// <summary>
        /// Hidden flat form of the texture references; when present it replaces Textures after
        /// deserialization.
        /// </summary>
        [SerializeField, HideInInspector]
        private string[] BundleTextureReferences;

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Six strings, for example, become two references, and a length that is not a multiple of
        /// three throws. An empty or null array leaves Textures unchanged.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if (BundleTextureReferences == null || BundleTextureReferences.Length == 0) return;
            if (BundleTextureReferences.Length % TextureReferenceWidth != 0) throw new InvalidOperationException("Compiled native texture references contain an incomplete entry.");
            JalletixNativeTextureReference[] References = new JalletixNativeTextureReference[BundleTextureReferences.Length / TextureReferenceWidth];
            for (int Index = 0; Index < References.Length; Index++) References[Index] = new()
            {
                Property = BundleTextureReferences[Index * TextureReferenceWidth],
                SourceMaterial = BundleTextureReferences[(Index * TextureReferenceWidth) + 1],
                SourceProperty = BundleTextureReferences[(Index * TextureReferenceWidth) + 2]
            };
            Textures = References;
        }

        /// <summary>
        /// Validates the authoring fields against the single renderer here and returns a snapshot;
        /// any failure throws ArgumentException.
        /// </summary>
        public JalletixNativeMaterialSelection Capture()
        {
            Renderer[] Renderers = GetComponents<Renderer>();
            if (Renderers.Length != 1) throw new ArgumentException("Native Material needs one renderer on its GameObject.");
            Material[] Materials = Renderers[0].sharedMaterials;
            if (MaterialSlot < 0 || MaterialSlot >= Materials.Length || !Materials[MaterialSlot]) throw new ArgumentException("Native Material needs an existing material slot.");
            // At least one of a native material name or texture references must be given; both may
            // be present.
            if (NativeMaterial == null || Textures == null || (NativeMaterial.Length == 0 && Textures.Length == 0)) throw new ArgumentException("Native Material '" + name + "' needs a native material name or texture references.");
            // Leading or trailing whitespace fails, while an empty name passes because trimming it
            // changes nothing.
            if (!string.Equals(NativeMaterial, NativeMaterial.Trim(), StringComparison.Ordinal)) throw new ArgumentException("Native material names must not have surrounding whitespace.");
            HashSet<string> TargetProperties = new(StringComparer.Ordinal);
            foreach (JalletixNativeTextureReference Reference in Textures)
            {
                if (
                    string.IsNullOrWhiteSpace(Reference.Property)
                    || string.IsNullOrWhiteSpace(Reference.SourceMaterial)
                    || string.IsNullOrWhiteSpace(Reference.SourceProperty)
                    || Reference.Property != Reference.Property.Trim()
                    || Reference.SourceMaterial != Reference.SourceMaterial.Trim()
                    || Reference.SourceProperty != Reference.SourceProperty.Trim()
                ) throw new ArgumentException("Native texture references need exact property and material names.");
                if (!TargetProperties.Add(Reference.Property)) throw new ArgumentException("Native texture target properties must be unique.");
                // Only when no native material name is set are target properties checked against
                // the slot material's shader, which must expose each one as a texture.
                if (NativeMaterial.Length == 0) JalletixNativeMaterialSelection.RequireTextureProperty(Materials[MaterialSlot].shader, Reference.Property);
            }
            // Textures is cloned, so replacing or reordering entries on the component afterwards
            // does not change the returned selection.
            return new(
                Renderers[0],
                MaterialSlot,
                Materials[MaterialSlot],
                NativeMaterial,
                (JalletixNativeTextureReference[])Textures.Clone(),
                UsePreviewProperties
            );
        }
    }
    /// <summary>
    /// Snapshot produced by Capture; its texture list is exposed through a read-only wrapper.
    /// </summary>
    public sealed class JalletixNativeMaterialSelection
    {
        internal JalletixNativeMaterialSelection(
            Renderer Renderer,
            int Slot,
            Material Preview,
            string NativeMaterial,
            JalletixNativeTextureReference[] Textures,
            bool UsePreviewProperties
        )
        {
            this.Renderer = Renderer;
            this.Slot = Slot;
            this.Preview = Preview;
            this.NativeMaterial = NativeMaterial;
            this.Textures = Array.AsReadOnly(Textures);
            this.UsePreviewProperties = UsePreviewProperties;
        }

        public Renderer Renderer
        {
            get;
        }

        public int Slot
        {
            get;
        }

        public Material Preview
        {
            get;
        }

        public string NativeMaterial
        {
            get;
        }

        public bool UsePreviewProperties
        {
            get;
        }

        public IReadOnlyList<JalletixNativeTextureReference> Textures
        {
            get;
        }

        /// <summary>
        /// Compares slot, native name, preview flag and texture references in order, so the same
        /// references in a different order count as different. Renderer and Preview are not
        /// compared.
        /// </summary>
        public bool HasSameReferences(
            JalletixNativeMaterialSelection Other
        )
        {
            if (Slot != Other.Slot || NativeMaterial != Other.NativeMaterial || UsePreviewProperties != Other.UsePreviewProperties || Textures.Count != Other.Textures.Count) return false;
            for (int Index = 0; Index < Textures.Count; Index++)
            {
                JalletixNativeTextureReference Current = Textures[Index];
                JalletixNativeTextureReference Next = Other.Textures[Index];
                if (Current.Property != Next.Property || Current.SourceMaterial != Next.SourceMaterial || Current.SourceProperty != Next.SourceProperty) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the shader property index, throwing if the property is missing or is not a
        /// texture.
        /// </summary>
        public static int RequireTextureProperty(
            Shader Shader,
            string Property
        )
        {
            int Index = Shader.FindPropertyIndex(Property);
            if (Index < 0 || Shader.GetPropertyType(Index) != ShaderPropertyType.Texture) throw new ArgumentException("Shader '" + Shader.name + "' has no texture property '" + Property + "'.");
            return Index;
        }

        /// <summary>
        /// Writes, in order, the slot, native name, preview flag, reference count and then three
        /// strings per reference; a reader must follow the same order. Renderer and Preview are not
        /// written.
        /// </summary>
        public void WriteManifest(
            BinaryWriter Writer
        )
        {
            Writer.Write(Slot);
            Writer.Write(NativeMaterial);
            Writer.Write(UsePreviewProperties);
            Writer.Write(Textures.Count);
            foreach (JalletixNativeTextureReference Reference in Textures)
            {
                Writer.Write(Reference.Property);
                Writer.Write(Reference.SourceMaterial);
                Writer.Write(Reference.SourceProperty);
            }
        }
    }
}
