/*
 * Captures a biome template's single optional atmosphere authoring component with its skybox
 * material, that material's shader and the fog texture. Each present asset's serialized content is
 * hashed under its own domain string. CreateOptional runs on the template. Validate rechecks
 * ownership, references and hashes, Resolve finds the instance component and returns the captured
 * assets, and WriteManifest serializes the whole contract. ResolvedAtmosphere only carries the two
 * assets onward.
 */
using System;
using System.ComponentModel;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>Component facts and every visible leaf of one sealed atmosphere container.</summary>
    internal sealed class AtmosphereAuthoringContract
    {
        /// <summary>
        /// Each asset kind is hashed under a separate domain string, so a material, a shader and a
        /// texture never share a hash domain.
        /// </summary>
        private const string MaterialDomain = "JALLETIX/Atmosphere/Material/v1";
        private const string ShaderDomain = "JALLETIX/Atmosphere/Shader/v1";
        private const string TextureDomain = "JALLETIX/Atmosphere/Texture/v1";
        private readonly ComponentBinding<JalletixAtmosphereAuthoring> Component;
        private readonly Material SkyboxMaterialValue;
        private readonly Texture2D FogTextureValue;
        private readonly byte[] SkyboxMaterialHash;
        private readonly byte[] SkyboxShaderHash;
        private readonly byte[] FogTextureHash;

        private AtmosphereAuthoringContract(ComponentBinding<JalletixAtmosphereAuthoring> Component, Material SkyboxMaterialValue, Texture2D FogTextureValue)
        {
            this.Component = Component;
            this.SkyboxMaterialValue = SkyboxMaterialValue;
            this.FogTextureValue = FogTextureValue;
            // Hashes exist only for assets present at capture; the shader hash is taken from the
            // skybox material's shader at that moment.
            SkyboxMaterialHash = SkyboxMaterialValue ? VisualFingerprintWriter.HashSerializedObject(SkyboxMaterialValue, MaterialDomain) : null;
            SkyboxShaderHash = SkyboxMaterialValue ? VisualFingerprintWriter.HashSerializedObject(SkyboxMaterialValue.shader, ShaderDomain) : null;
            FogTextureHash = FogTextureValue ? VisualFingerprintWriter.HashSerializedObject(FogTextureValue, TextureDomain) : null;
        }

        /// <summary>Captures the one optional concrete component on the template root.</summary>
        internal static AtmosphereAuthoringContract CreateOptional(Transform Template, AuthoringCandidateGraph Candidates, BiomeId Id)
        {
            // Atmosphere authoring inside any generated candidate fails the biome, even on
            // inactive objects.
            foreach (GameObject Candidate in Candidates.Ordered)
                if (Candidate.GetComponentsInChildren<JalletixAtmosphereAuthoring>(true).Length > 0)
                    throw new ArgumentException($"Biome '{Id}' places atmosphere authoring inside a generated candidate.", nameof(Template));
            JalletixAtmosphereAuthoring[] Components = Template.GetComponentsInChildren<JalletixAtmosphereAuthoring>(true);
            // No component means the biome has no atmosphere, and null is returned.
            if (Components.Length == 0)
                return null;
            // Exactly one component may exist in the subtree, it must be on the root object
            // itself, and the root may hold only one.
            if (Components.Length != 1 || Components[0].gameObject != Template.gameObject || Template.GetComponents<JalletixAtmosphereAuthoring>().Length != 1)
                throw new ArgumentException($"Biome '{Id}' must place at most one atmosphere authoring component directly on its root.", nameof(Template));
            ValidateAssets(Components[0], Id, true);
            return new AtmosphereAuthoringContract(
                ComponentBinding<JalletixAtmosphereAuthoring>.Create(Template, Components[0]),
                Components[0].SkyboxMaterial,
                Components[0].FogTexture);
        }

        /// <summary>Resolves and validates the same current authoring component.</summary>
        internal ResolvedAtmosphere Resolve(Transform Root, BiomeId Id)
        {
            JalletixAtmosphereAuthoring Value = Component.Resolve(Root, Id, "atmosphere authoring");
            // The instance component must sit on the instance root and hold the same asset
            // references that were captured; the captured values are returned.
            if (Value.gameObject != Root.gameObject || !ReferenceEquals(Value.SkyboxMaterial, SkyboxMaterialValue) || !ReferenceEquals(Value.FogTexture, FogTextureValue))
                throw new InvalidOperationException($"Biome '{Id}' changed its atmosphere after sealing.");
            return new ResolvedAtmosphere(SkyboxMaterialValue, FogTextureValue);
        }

        /// <summary>Validates the same authoring component, ownership and assets.</summary>
        internal void Validate(Transform Template, BiomeId Id)
        {
            Component.Validate(Template, Id, "atmosphere authoring");
            // Repeats the ownership rules of CreateOptional, then the asset rules, reference
            // equality and content hashes, in that order.
            if (Component.Source.gameObject != Template.gameObject || Template.GetComponentsInChildren<JalletixAtmosphereAuthoring>(true).Length != 1 || Template.GetComponents<JalletixAtmosphereAuthoring>().Length != 1)
                throw new InvalidOperationException($"Biome '{Id}' changed its atmosphere authoring ownership before sealing.");
            ValidateAssets(Component.Source, Id, false);
            if (!ReferenceEquals(Component.Source.SkyboxMaterial, SkyboxMaterialValue) || !ReferenceEquals(Component.Source.FogTexture, FogTextureValue))
                throw new InvalidOperationException($"Biome '{Id}' changed its atmosphere assets before sealing.");
            ValidateHashes(Id);
        }

        /// <summary>Writes the exact serialized source and derived material topology.</summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Component.WriteManifest(Writer);
            // Assets are written in a fixed order of material, shader and fog texture; the shader
            // slot is written as absent when there is no skybox.
            WriteAsset(Writer, SkyboxMaterialValue, SkyboxMaterialHash);
            WriteAsset(Writer, SkyboxMaterialValue ? SkyboxMaterialValue.shader : null, SkyboxShaderHash);
            WriteAsset(Writer, FogTextureValue, FogTextureHash);
        }

        private void ValidateHashes(BiomeId Id)
        {
            // Each present asset is rehashed and compared with its captured hash. Because the
            // material's current shader is rehashed, swapping shaders also fails.
            if (SkyboxMaterialValue && !DeterministicObjectIdentity.SameHash(VisualFingerprintWriter.HashSerializedObject(SkyboxMaterialValue, MaterialDomain), SkyboxMaterialHash)
                || SkyboxMaterialValue && !DeterministicObjectIdentity.SameHash(VisualFingerprintWriter.HashSerializedObject(SkyboxMaterialValue.shader, ShaderDomain), SkyboxShaderHash)
                || FogTextureValue && !DeterministicObjectIdentity.SameHash(VisualFingerprintWriter.HashSerializedObject(FogTextureValue, TextureDomain), FogTextureHash))
                throw new InvalidOperationException($"Biome '{Id}' changed its atmosphere asset content before sealing.");
        }

        private static void ValidateAssets(JalletixAtmosphereAuthoring Source, BiomeId Id, bool Argument)
        {
            Material Skybox = Source.SkyboxMaterial;
            Texture2D Fog = Source.FogTexture;
            // Fails on a destroyed reference, on neither asset being set, or on a skybox with no
            // shader. Argument selects ArgumentException at capture and InvalidOperationException
            // at validation.
            if (JalletixAuthoringValueContract.DestroyedReference(Skybox) || JalletixAuthoringValueContract.DestroyedReference(Fog) || (!Skybox && !Fog) || (Skybox && !Skybox.shader))
            {
                if (Argument)
                    throw new ArgumentException($"Biome '{Id}' atmosphere requires a live skybox material or fog texture, and every material requires a live shader.", "template");
                throw new InvalidOperationException($"Biome '{Id}' changed its atmosphere assets before sealing.");
            }
        }

        private static void WriteAsset(BinaryWriter Writer, UnityEngine.Object Value, byte[] Hash)
        {
            // A presence flag comes first; an absent asset writes only false. A present one adds
            // its type name, name, and the hash length followed by its bytes.
            Writer.Write(Value ? true : false);
            if (!Value)
                return;
            Writer.Write(DeterministicObjectIdentity.StableTypeName(Value.GetType()));
            Writer.Write(Value.name ?? string.Empty);
            Writer.Write(Hash.Length);
            Writer.Write(Hash);
        }
    }

    /// <summary>Serialized atmosphere assets resolved from one current instance.</summary>
    internal sealed class ResolvedAtmosphere
    {
        internal ResolvedAtmosphere(Material SkyboxMaterial, Texture2D FogTexture)
        {
            this.SkyboxMaterial = SkyboxMaterial;
            this.FogTexture = FogTexture;
        }

        /// <summary>Gets the serialized skybox material, if present.</summary>
        internal Material SkyboxMaterial { get; }

        /// <summary>Gets the serialized fog texture, if present.</summary>
        internal Texture2D FogTexture { get; }
    }
}
