/*
 * Checks a visual authoring component under a template and stores it as a fixed contract, then
 * checks that contract again against the live template or against runtime copies, and writes it to
 * a binary manifest. Create checks ownership, activation, PropSpawner exclusion, allowed
 * components, renderers and an optional float shader property, and records every object as a
 * binding relative to the owner's binding root. Validate repeats these checks on the authoring
 * objects before sealing. ResolveStable and TryResolveGenerated both go through Resolve, which
 * maps each binding onto a runtime root, compares it with the stored values and returns a
 * ResolvedVisual. WriteManifest writes the stored values in a fixed order.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library
{
    /// <summary>
    /// Immutable after construction: every field is readonly and is set only by the private
    /// constructor, which only Create calls.
    /// </summary>
    internal sealed class VisualAuthoringContract
    {
        private readonly AuthoringBindingOwner OwnerBinding;
        private readonly ComponentBinding<JalletixVisualAuthoring> AuthoringBinding;
        /// <summary>
        /// RendererBindings and RendererEnabledStates are parallel arrays of the same length. Entry
        /// i of the states holds the enabled flag that renderer i had when Create ran.
        /// </summary>
        private readonly ComponentBinding<Renderer>[] RendererBindings;
        private readonly bool[] RendererEnabledStates;
        /// <summary>
        /// Null when the visual declares no shader property name. In that case TargetMaterial is
        /// null and MaterialIndexValue is -1.
        /// </summary>
        private readonly ComponentBinding<Renderer> PropertyRendererBinding;
        private readonly ObjectBinding StagedActivationRootBinding;
        private readonly Material TargetMaterial;
        /// <summary>
        /// Slot index into the property renderer's sharedMaterials where TargetMaterial was found,
        /// or -1 when there is no property target.
        /// </summary>
        private readonly int MaterialIndexValue;
        private readonly string PropertyName;
        private readonly float TriggerValue;
        private readonly float CoverDelaySeconds;
        private readonly bool EnabledByDefault;
        private readonly Shader ShaderValue;
        private readonly Material MaterialValue;

        /// <summary>
        /// Root and EffectIndex are get-only auto-properties, so they are assigned here from
        /// RootBinding and EffectIndexValue instead of through same-named fields.
        /// </summary>
        private VisualAuthoringContract(AuthoringBindingOwner OwnerBinding, ComponentBinding<JalletixVisualAuthoring> AuthoringBinding,
            ObjectBinding RootBinding, ComponentBinding<Renderer>[] RendererBindings, bool[] RendererEnabledStates,
            ComponentBinding<Renderer> PropertyRendererBinding, ObjectBinding StagedActivationRootBinding, Material TargetMaterial,
            int MaterialIndexValue, string PropertyName, float TriggerValue, bool EnabledByDefault, Shader ShaderValue,
            Material MaterialValue, int EffectIndexValue)
        {
            this.OwnerBinding = OwnerBinding;
            this.AuthoringBinding = AuthoringBinding;
            Root = RootBinding;
            this.RendererBindings = RendererBindings;
            this.RendererEnabledStates = RendererEnabledStates;
            this.PropertyRendererBinding = PropertyRendererBinding;
            this.StagedActivationRootBinding = StagedActivationRootBinding;
            this.TargetMaterial = TargetMaterial;
            this.MaterialIndexValue = MaterialIndexValue;
            this.PropertyName = PropertyName;
            this.TriggerValue = TriggerValue;
            // Unlike the other values, the cover delay is read from the authoring component's
            // Transition when the object is built, not passed in as a parameter.
            CoverDelaySeconds = AuthoringBinding.Source.Transition.CoverDelaySeconds;
            this.EnabledByDefault = EnabledByDefault;
            this.ShaderValue = ShaderValue;
            this.MaterialValue = MaterialValue;
            EffectIndex = EffectIndexValue;
        }

        internal JalletixVisualAuthoring Source { get { return AuthoringBinding.Source; } }
        internal AuthoringBindingOwner Owner { get { return OwnerBinding; } }
        internal bool Generated { get { return OwnerBinding.Generated; } }
        internal ObjectBinding Root { get; }
        internal int EffectIndex { get; }

        /// <summary>
        /// Runs every check in order and throws ArgumentException with parameter name "source" on
        /// the first failure. No contract is built unless all checks pass.
        /// </summary>
        internal static VisualAuthoringContract Create(Transform Template, AuthoringCandidateGraph Graph, BiomeId Biome,
            JalletixVisualAuthoring Source, GameObject StagedActivationRoot, int EffectIndexValue)
        {
            var owner = AuthoringBindingOwner.Create(Template, Graph, Source.transform, Biome, "visual");
            Transform bindingRoot = owner.BindingRoot;
            GameObject visualRoot = Source.Root;
            // The visual root must exist, and both the authoring component and the root must lie
            // under the binding root. The root must not be the binding root itself, must be
            // discoverable, and neither path may pass through a PropSpawner.
            if (!visualRoot || !TransformOwnership.Contains(bindingRoot, Source.transform)
                || !TransformOwnership.Contains(bindingRoot, visualRoot ? visualRoot.transform : null)
                || (visualRoot && visualRoot.transform == bindingRoot)
                || (visualRoot && !Discoverable(bindingRoot, visualRoot.transform, StagedActivationRoot ? StagedActivationRoot.transform : null))
                || TransformOwnership.HasPropSpawnerInPath(bindingRoot, Source.transform)
                || (visualRoot && TransformOwnership.HasPropSpawnerInPath(bindingRoot, visualRoot.transform)))
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                    + "' must own a discoverable non-template child root outside every PropSpawner hierarchy.", "source");
            }
            // A non-null result from TransitionFailure means the cover delay is rejected. Its text
            // is not used here; only the fixed message is thrown.
            if (JalletixAuthoringValueContract.TransitionFailure(Source.Transition.CoverDelaySeconds) != null)
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' has an invalid Cover Delay.", "source");
            }
            // A cover delay of zero needs no property name. Any positive delay requires a scalar
            // shader channel to drive.
            if (Source.Transition.CoverDelaySeconds > 0f && Source.PropertyName.Length == 0)
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' needs a scalar shader channel for Cover Delay.", "source");
            }
            // The last argument is true, so an unsupported component surfaces as
            // ArgumentException, matching the other Create failures.
            ValidateComponents(visualRoot, Source, Biome, true);
            // The true argument includes renderers on inactive objects. Each one must then pass
            // the Discoverable check below or Create throws.
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' root contains no Renderer.", "source");
            }

            var rendererBindings = new ComponentBinding<Renderer>[renderers.Length];
            var rendererStates = new bool[renderers.Length];
            for (int index = 0; index < rendererBindings.Length; index++)
            {
                if (!Discoverable(bindingRoot, renderers[index].transform, StagedActivationRoot ? StagedActivationRoot.transform : null)
                    || TransformOwnership.HasPropSpawnerInPath(bindingRoot, renderers[index].transform))
                {
                    throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                        + "' renderer is inactive or belongs to a PropSpawner hierarchy.", "source");
                }
                rendererBindings[index] = ComponentBinding<Renderer>.Create(bindingRoot, renderers[index]);
                // The enabled flag is recorded here. Validate and Resolve later throw if a
                // renderer's enabled state differs from this value.
                rendererStates[index] = renderers[index].enabled;
            }

            // TriggerValue is written later through ManifestEncoding.WriteScalar, so it must fall
            // in the range ManifestEncoding can encode.
            if (!ManifestEncoding.CanEncode(Source.TriggerValue))
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                    + "' trigger exceeds the synchronized numeric range.", "source");
            }
            if (JalletixAuthoringValueContract.DestroyedReference(Source.Shader) || JalletixAuthoringValueContract.DestroyedReference(Source.Material))
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' references a destroyed shader or material.", "source");
            }
            // The shader and material must agree when both are set. This is why the slot search
            // below compares only the material instance whenever a Material is given.
            if (Source.Shader && Source.Material && Source.Material.shader != Source.Shader)
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                    + "' material does not use its declared shader.", "source");
            }
            // A property name is required exactly when a shader or material is set. For example, a
            // material with an empty name throws here, and a name with neither a shader nor a
            // material throws at the next check.
            if ((Source.Shader || Source.Material) && Source.PropertyName.Length == 0)
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' needs a shader property name.", "source");
            }
            if (!Source.Shader && !Source.Material && Source.PropertyName.Length != 0)
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                    + "' declares a shader property without a shader or material.", "source");
            }
            Renderer propertyRenderer = null;
            Material targetMaterial = null;
            int materialIndex = -1;
            // Scans every slot of every renderer. A slot matches when it holds the declared
            // Material instance or, if no Material is set, a material using the declared Shader.
            // Exactly one match is allowed. The same material in slot 0 and slot 2 of one
            // renderer, or on two renderers, throws the ambiguity error at the second match.
            if (Source.PropertyName.Length != 0)
            {
                foreach (Renderer renderer in renderers)
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int index = 0; index < materials.Length; index++)
                    {
                        Material material = materials[index];
                        if (!material || (Source.Material && material != Source.Material) || (!Source.Material && Source.Shader && material.shader != Source.Shader))
                        {
                            continue;
                        }
                        if (propertyRenderer)
                        {
                            throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                                + "' shader-property target is ambiguous across Renderer material slots.", "source");
                        }
                        propertyRenderer = renderer;
                        targetMaterial = material;
                        materialIndex = index;
                    }
                }
            }
            // No matching slot was found anywhere under the visual root.
            if (Source.PropertyName.Length != 0 && (!propertyRenderer || !targetMaterial))
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name
                    + "' cannot resolve its shader-property target under the visual root.", "source");
            }
            if (targetMaterial && !targetMaterial.HasProperty(Source.PropertyName))
            {
                throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' material has no '"
                    + Source.PropertyName + "' property.", "source");
            }
            // Beyond HasProperty, the shader must expose the name as a Float or Range property.
            // FindPropertyIndex returns -1 when the name is absent, and a Color or Texture
            // property of that name is rejected.
            Shader targetShader = targetMaterial ? targetMaterial.shader : null;
            if (targetShader)
            {
                int property = targetShader.FindPropertyIndex(Source.PropertyName);
                if (property < 0)
                {
                    throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' shader has no '"
                        + Source.PropertyName + "' property.", "source");
                }
                ShaderPropertyType propertyType = targetShader.GetPropertyType(property);
                if (propertyType != ShaderPropertyType.Float && propertyType != ShaderPropertyType.Range)
                {
                    throw new ArgumentException("Biome '" + Biome + "' visual '" + Source.name + "' property '"
                        + Source.PropertyName + "' is not a float or range.", "source");
                }
            }
            BiomeAuthoringContract.RequireToken(Source.PropertyName, Biome, "visual property name", true);
            // Every binding is created against bindingRoot so it can be mapped onto another root
            // later. The property renderer and staged activation root bindings are null when
            // absent.
            return new VisualAuthoringContract(owner, ComponentBinding<JalletixVisualAuthoring>.Create(bindingRoot, Source),
                ObjectBinding.Create(bindingRoot, visualRoot), rendererBindings, rendererStates,
                propertyRenderer ? ComponentBinding<Renderer>.Create(bindingRoot, propertyRenderer) : null,
                StagedActivationRoot ? ObjectBinding.Create(bindingRoot, StagedActivationRoot) : null, targetMaterial,
                materialIndex, Source.PropertyName, Source.TriggerValue, Source.EnabledByDefault, Source.Shader,
                Source.Material, EffectIndexValue);
        }

        /// <summary>
        /// Only contracts whose owner is not generated can be resolved this way. Generated owners
        /// must go through TryResolveGenerated, which first matches a runtime root.
        /// </summary>
        internal ResolvedVisual ResolveStable(Transform RuntimeRoot, BiomeId Biome)
        {
            if (Generated)
            {
                throw new InvalidOperationException("Biome '" + Biome + "' cannot resolve a generated visual as stable authoring.");
            }
            return Resolve(RuntimeRoot, Biome);
        }

        /// <summary>
        /// Returns false with Resolved left at its default when no generated match exists. Resolve
        /// can still throw after a successful match.
        /// </summary>
        internal bool TryResolveGenerated(JalletixVisualAuthoring Source, BiomeId Biome, out ResolvedVisual Resolved)
        {
            Resolved = default(ResolvedVisual);
            if (!TryMatchGenerated(Source, Biome, out Transform runtimeRoot))
            {
                return false;
            }
            Resolved = Resolve(runtimeRoot, Biome);
            return true;
        }

        internal bool TryMatchGenerated(JalletixVisualAuthoring Source, BiomeId Biome, out Transform RuntimeRoot)
        {
            return AuthoringBinding.TryMatchGenerated(OwnerBinding, Source, Biome,
                "generated visual authoring", out RuntimeRoot);
        }

        /// <summary>
        /// Maps every stored binding onto RuntimeRoot and throws InvalidOperationException on any
        /// mismatch. Unlike Create, nothing is searched again: the renderer set and material slot
        /// come from the stored contract.
        /// </summary>
        private ResolvedVisual Resolve(Transform RuntimeRoot, BiomeId Biome)
        {
            JalletixVisualAuthoring source = AuthoringBinding.Resolve(RuntimeRoot, Biome, "visual authoring");
            GameObject visualRoot = Root.Resolve(RuntimeRoot, Biome, "visual root");
            // The return value is discarded. Only the binding's own Resolve call runs for the
            // staged activation root.
            StagedActivationRootBinding?.Resolve(RuntimeRoot, Biome, "effect presentation root");
            // With false as the last argument, an unsupported component surfaces as
            // InvalidOperationException.
            ValidateComponents(visualRoot, source, Biome, false);
            var renderers = new Renderer[RendererBindings.Length];
            for (int index = 0; index < renderers.Length; index++)
            {
                renderers[index] = RendererBindings[index].Resolve(RuntimeRoot, Biome, "visual renderer");
                // For example, a renderer that was enabled at Create but is disabled in this
                // runtime copy fails here.
                if (renderers[index].enabled != RendererEnabledStates[index])
                {
                    throw new InvalidOperationException("Biome '" + Biome + "' runtime visual renderer state does not match its registered contract.");
                }
            }
            Renderer propertyRenderer = PropertyRendererBinding?.Resolve(RuntimeRoot, Biome, "visual property renderer");
            // Float fields use Equals, so values must match exactly: a trigger stored as 0.5 fails
            // against 0.50001. Object fields are compared by reference against the stored shader,
            // material and root.
            if (TransformOwnership.HasPropSpawnerInPath(RuntimeRoot, source.transform)
                || TransformOwnership.HasPropSpawnerInPath(RuntimeRoot, visualRoot.transform)
                || Array.Exists(renderers, delegate(Renderer RendererValue)
                {
                    return TransformOwnership.HasPropSpawnerInPath(RuntimeRoot, RendererValue.transform);
                })
                || JalletixAuthoringValueContract.DestroyedReference(ShaderValue)
                || JalletixAuthoringValueContract.DestroyedReference(MaterialValue)
                || JalletixAuthoringValueContract.DestroyedReference(TargetMaterial)
                || source.Root != visualRoot || source.PropertyName != PropertyName || !source.TriggerValue.Equals(TriggerValue)
                || !source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds)
                || source.EnabledByDefault != EnabledByDefault || source.Shader != ShaderValue || source.Material != MaterialValue)
            {
                throw new InvalidOperationException("Biome '" + Biome + "' runtime visual metadata does not match its registered contract.");
            }
            if (propertyRenderer)
            {
                Material[] materials = propertyRenderer.sharedMaterials;
                // The stored slot index must still be in range for the runtime renderer's
                // sharedMaterials and must hold the same TargetMaterial. For example, with index 2
                // and a renderer that now has two slots, this throws.
                if (MaterialIndexValue < 0 || MaterialIndexValue >= materials.Length
                    || materials[MaterialIndexValue] != TargetMaterial)
                {
                    throw new InvalidOperationException("Biome '" + Biome + "' runtime visual property target changed its material slot.");
                }
            }
            // The effect index always comes from the contract, never from the runtime component.
            return new ResolvedVisual(source, visualRoot, renderers, propertyRenderer, MaterialIndexValue, EffectIndex);
        }

        /// <summary>
        /// Runs the same checks as Create, but on the authoring-time objects held by each binding,
        /// and throws InvalidOperationException if anything changed since Create. The owner is
        /// validated first because bindingRoot is read from it afterward.
        /// </summary>
        internal void Validate(Transform Template, BiomeId Biome, AuthoringCandidateGraph Graph)
        {
            OwnerBinding.Validate(Template, Graph, AuthoringBinding.Source.transform, Biome, "visual");
            Transform bindingRoot = OwnerBinding.BindingRoot;
            AuthoringBinding.Validate(bindingRoot, Biome, "visual authoring");
            Root.Validate(bindingRoot, Biome, "visual root");
            StagedActivationRootBinding?.Validate(bindingRoot, Biome, "effect presentation root");
            for (int index = 0; index < RendererBindings.Length; index++)
            {
                RendererBindings[index].Validate(bindingRoot, Biome, "visual renderer");
                if (RendererBindings[index].Source.enabled != RendererEnabledStates[index])
                {
                    throw new InvalidOperationException("Biome '" + Biome + "' changed a visual renderer state before sealing.");
                }
            }
            PropertyRendererBinding?.Validate(bindingRoot, Biome, "visual property renderer");
            JalletixVisualAuthoring source = Source;
            // Root.Source and the bindings' Source objects are the template objects captured at
            // Create, not runtime copies.
            ValidateComponents(Root.Source, source, Biome, false);
            // Discoverable is passed the staged root's Source transform, or null when there is no
            // staged root, the same choice Create made.
            if (!Discoverable(bindingRoot, Root.Source.transform, StagedActivationRootBinding?.Source.transform)
                || TransformOwnership.HasPropSpawnerInPath(bindingRoot, source.transform)
                || TransformOwnership.HasPropSpawnerInPath(bindingRoot, Root.Source.transform)
                || Array.Exists(RendererBindings, delegate(ComponentBinding<Renderer> RendererValue)
                {
                    return !Discoverable(bindingRoot, RendererValue.Source.transform, StagedActivationRootBinding?.Source.transform)
                        || TransformOwnership.HasPropSpawnerInPath(bindingRoot, RendererValue.Source.transform);
                })
                || JalletixAuthoringValueContract.DestroyedReference(ShaderValue)
                || JalletixAuthoringValueContract.DestroyedReference(MaterialValue)
                || JalletixAuthoringValueContract.DestroyedReference(TargetMaterial)
                || source.Root != Root.Source || source.PropertyName != PropertyName
                || !source.TriggerValue.Equals(TriggerValue) || !source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds)
                || source.EnabledByDefault != EnabledByDefault || source.Shader != ShaderValue || source.Material != MaterialValue)
            {
                throw new InvalidOperationException("Biome '" + Biome + "' changed visual '" + source.name + "' before sealing.");
            }
        }

        /// <summary>
        /// Writes the fields in a fixed order that any reader must follow. Each optional binding is
        /// preceded by a presence flag. The renderer count comes before the pairs of binding and
        /// enabled flag. A missing shader, material or target material is written as an empty name.
        /// The cover delay comes last, after EffectIndex.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            OwnerBinding.WriteManifest(Writer);
            AuthoringBinding.WriteManifest(Writer);
            Root.WriteManifest(Writer);
            Writer.Write(StagedActivationRootBinding != null);
            StagedActivationRootBinding?.WriteManifest(Writer);
            Writer.Write(RendererBindings.Length);
            for (int index = 0; index < RendererBindings.Length; index++)
            {
                RendererBindings[index].WriteManifest(Writer);
                Writer.Write(RendererEnabledStates[index]);
            }
            Writer.Write(PropertyRendererBinding != null);
            PropertyRendererBinding?.WriteManifest(Writer);
            Writer.Write(MaterialIndexValue);
            Writer.Write(PropertyName);
            ManifestEncoding.WriteScalar(Writer, TriggerValue);
            Writer.Write(EnabledByDefault);
            Writer.Write(ShaderValue ? ShaderValue.name : "");
            Writer.Write(MaterialValue ? MaterialValue.name : "");
            Writer.Write(TargetMaterial ? TargetMaterial.name : "");
            Writer.Write(EffectIndex);
            ManifestEncoding.WriteScalar(Writer, CoverDelaySeconds);
        }

        /// <summary>
        /// Without a staged activation root, discoverability is left to
        /// TransformOwnership.DiscoverableWhenActivated. With one,
        /// FinalForceAuthoringContract.ActiveBelow decides, given the value, the binding root and
        /// the staged root.
        /// </summary>
        private static bool Discoverable(Transform BindingRoot, Transform Value, Transform StagedActivationRoot)
        {
            return !StagedActivationRoot
                ? TransformOwnership.DiscoverableWhenActivated(BindingRoot, Value)
                : FinalForceAuthoringContract.ActiveBelow(Value, BindingRoot, StagedActivationRoot);
        }

        /// <summary>
        /// Rejects any component under the visual root, including on inactive children, that is not
        /// a Transform, Renderer, MeshFilter, ParticleSystem or one of the two authoring types. A
        /// null entry from a missing script is rejected too. Argument selects ArgumentException for
        /// Create and InvalidOperationException for Resolve and Validate.
        /// </summary>
        private static void ValidateComponents(GameObject VisualRoot, JalletixVisualAuthoring Source, BiomeId Biome, bool Argument)
        {
            foreach (Component component in VisualRoot.GetComponentsInChildren<Component>(true))
            {
                if (!component || (!(component is Transform) && !(component is Renderer)
                    && !(component is MeshFilter) && !(component is ParticleSystem) && !(component is JalletixVisualAuthoring)
                    && !(component is JalletixEffectAuthoring)))
                {
                    string message = "Biome '" + Biome + "' visual '" + Source.name + "' root contains unsupported component '"
                        + (component ? component.GetType().FullName : "missing script") + "'. Visual roots may contain rendering components and JALLETIX authoring metadata only.";
                    if (Argument)
                    {
                        throw new ArgumentException(message, "source");
                    }
                    throw new InvalidOperationException(message);
                }
            }
        }
    }

    /// <summary>
    /// Result of Resolve, holding the runtime objects that matched the contract. MaterialIndex is
    /// -1 and PropertyRenderer is null when the visual has no shader property.
    /// </summary>
    internal readonly struct ResolvedVisual
    {
        internal ResolvedVisual(JalletixVisualAuthoring Authoring, GameObject Root, Renderer[] Renderers,
            Renderer PropertyRenderer, int MaterialIndex, int EffectIndex)
        {
            this.Authoring = Authoring;
            this.Root = Root;
            this.Renderers = Renderers;
            this.PropertyRenderer = PropertyRenderer;
            this.MaterialIndex = MaterialIndex;
            this.EffectIndex = EffectIndex;
        }

        internal JalletixVisualAuthoring Authoring { get; }
        internal GameObject Root { get; }
        internal Renderer[] Renderers { get; }
        internal Renderer PropertyRenderer { get; }
        internal int MaterialIndex { get; }
        internal int EffectIndex { get; }

        /// <summary>
        /// Returns a copy with only the effect index replaced. The Renderers array reference is
        /// shared with the original, not copied.
        /// </summary>
        internal ResolvedVisual WithEffectIndex(int EffectIndex)
        {
            return new ResolvedVisual(Authoring, Root, Renderers, PropertyRenderer, MaterialIndex, EffectIndex);
        }
    }
}
