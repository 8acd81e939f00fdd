/*
 * Validation checks for effect appearance settings, each throwing InvalidOperationException at the
 * first broken rule. Validate checks in order that the root is present, then the native particle
 * choice, the particle color and the material color. It returns the material whose color will be
 * set, or null when there is none. ValidateMaterialColor goes on to ValidateRendererOwner and
 * ValidateRenderer. Those find the shared material in a renderer slot, confirm that its shader
 * declares the chosen property as a color, and reject a renderer already used by a shader-property
 * visual under the owner root.
 */
namespace JALLETIX.Library;

using System;
using UnityEngine;

public static class JalletixEffectAppearanceValueContract
{
    public static void ValidateNativeVisual(JALLETIXNativeVisualResolver Source)
    {
        // Particles count as present only when native particles are not suppressed, so Override
        // mode with suppression throws.
        ValidateParticleColor(
            Source.ParticleColorMode, Source.ParticleColor, !Source.SuppressNativeParticles);
        ValidateColor(Source.MaterialColor, "Material color");
        JalletixEffectMaterialColorChannel Channel = Source.MaterialColorChannel;
        if (Channel != JalletixEffectMaterialColorChannel.None &&
            Channel != JalletixEffectMaterialColorChannel.Color)
        {
            throw new InvalidOperationException("Native ambient particles support only the Color material channel.");
        }
        // Any non-default appearance, meaning a particle color mode other than Original or any
        // material channel, needs unsuppressed particles and a Roots or Caldera preset; with
        // Original and no channel, preset and suppression are not checked.
        if ((Source.ParticleColorMode != JalletixEffectParticleColorMode.Original ||
             Source.MaterialColorChannel != JalletixEffectMaterialColorChannel.None) &&
            (Source.SuppressNativeParticles ||
             (Source.Preset != JalletixNativeVisualPreset.Roots &&
              Source.Preset != JalletixNativeVisualPreset.Caldera)))
        {
            throw new InvalidOperationException(
                "Ambient particle appearance requires unsuppressed Roots or Caldera particles.");
        }
    }

    public static Material? Validate(JalletixEffectAuthoring Source,
                                     Transform OwnerRoot)
    {
        if (!Source.Root)
        {
            throw new InvalidOperationException("The effect root is missing.");
        }
        // && binds tighter than ||, so authored particles are reported when the list is non-empty
        // or when a native choice is set and the root already holds any ParticleSystem, inactive
        // ones included; a set PresentationRoot counts as a presentation graph.
        ValidateNativeParticles(
            Source.NativeParticles,
            Source.Particles.Count > 0 || Source.NativeParticles != JalletixNativeEffectParticles.None &&
            Source.Root!.GetComponentInChildren<ParticleSystem>(true),
            Source.PresentationRoot);
        // Native particles count as owned particles here, so Override is accepted with either
        // authored or native particles.
        ValidateParticleColor(
            Source.ParticleColorMode,
            Source.ParticleColor,
            Source.Particles.Count > 0 || Source.NativeParticles != JalletixNativeEffectParticles.None);
        return ValidateMaterialColor(
            Source.Root, OwnerRoot, Source.NativeParticles,
            Source.MaterialColorChannel,
            Source.ColorRenderer, Source.ColorMaterialSlot, Source.MaterialColor);
    }

    public static void ValidateNativeParticles(JalletixNativeEffectParticles Choice,
                                               bool HasAuthoredParticles,
                                               bool HasPresentation)
    {
        if (Choice != JalletixNativeEffectParticles.None &&
            Choice != JalletixNativeEffectParticles.Fire &&
            Choice != JalletixNativeEffectParticles.SmokeOff &&
            Choice != JalletixNativeEffectParticles.SmokeLit)
        {
            throw new InvalidOperationException("Native effect particles are unsupported.");
        }
        // A native choice must stand alone; None accepts any mix of authored particles and
        // presentation.
        if (Choice != JalletixNativeEffectParticles.None && (HasAuthoredParticles || HasPresentation))
        {
            throw new InvalidOperationException(
                "Native effect particles cannot share an authored particle or presentation graph.");
        }
    }

    public static void ValidateParticleColor(JalletixEffectParticleColorMode Mode,
                                             Color Color,
                                             bool HasParticles)
    {
        if (Mode != JalletixEffectParticleColorMode.Original && Mode != JalletixEffectParticleColorMode.Override)
        {
            throw new InvalidOperationException("Particle color mode is unsupported.");
        }
        // The color is checked in both modes.
        ValidateColor(Color, "Particle color");
        if (Mode == JalletixEffectParticleColorMode.Override && !HasParticles)
        {
            throw new InvalidOperationException("Particle color override requires owned effect particles.");
        }
    }

    public static Material? ValidateMaterialColor(GameObject Root,
                                                  Transform OwnerRoot,
                                                  JalletixNativeEffectParticles NativeParticles,
                                                  JalletixEffectMaterialColorChannel Channel,
                                                  Renderer? Renderer,
                                                  int MaterialSlot,
                                                  Color Color)
    {
        // MaterialProperty runs first, so an unsupported channel throws before the color is
        // checked.
        string Property = MaterialProperty(Channel);
        ValidateColor(Color, "Material color");
        // No channel means no color target: a renderer or a nonzero slot set anyway is an error,
        // and otherwise the result is null.
        if (Property.Length == 0)
        {
            if (Renderer || MaterialSlot != 0)
            {
                throw new InvalidOperationException("Material color target requires a color channel.");
            }
            return null;
        }
        // With native fire or smoke, only the Color channel is allowed, the renderer must be empty
        // and the slot 0, and null is returned because no authored renderer is involved.
        if (NativeParticles != JalletixNativeEffectParticles.None)
        {
            if (Renderer || MaterialSlot != 0 || Channel != JalletixEffectMaterialColorChannel.Color)
            {
                throw new InvalidOperationException(
                    "Native fire and smoke use their owned renderer's Color channel in slot zero.");
            }
            return null;
        }
        return ValidateRendererOwner(Root, OwnerRoot, Renderer, MaterialSlot, Channel);
    }

    public static string MaterialProperty(JalletixEffectMaterialColorChannel Channel)
    {
        // None maps to the empty string, which callers test by its length.
        return Channel switch
        {
            JalletixEffectMaterialColorChannel.None => "",
            JalletixEffectMaterialColorChannel.Color => "_Color",
            JalletixEffectMaterialColorChannel.Tint => "_Tint",
            JalletixEffectMaterialColorChannel.BaseColor => "_BaseColor",
            _ => throw new InvalidOperationException("Material color channel is unsupported.")
        };
    }

    private static Material ValidateRendererOwner(GameObject Root,
                                                  Transform OwnerRoot,
                                                  Renderer? Renderer,
                                                  int MaterialSlot,
                                                  JalletixEffectMaterialColorChannel Channel)
    {
        // The renderer must be the root itself or one of its descendants.
        if (!Renderer || !Renderer!.transform.IsChildOf(Root.transform) && Renderer.gameObject != Root)
        {
            throw new InvalidOperationException("Material color requires a renderer owned by the effect root.");
        }
        Material Material = ValidateRenderer(Renderer, MaterialSlot, Channel);
        // Every JalletixVisualAuthoring under the owner, inactive ones included, is checked; one
        // with no root, an empty property name, or a root that does not contain this renderer is
        // skipped.
        foreach (JalletixVisualAuthoring Visual in OwnerRoot.GetComponentsInChildren<JalletixVisualAuthoring>(true))
        {
            if (!Visual.Root || Visual.PropertyName.Length == 0 ||
                !Renderer.transform.IsChildOf(Visual.Root!.transform) && Renderer.gameObject != Visual.Root)
            {
                continue;
            }
            // A visual with a material conflicts only when it is this exact material instance; one
            // without a material conflicts when its shader is this material's shader.
            if (Visual.Material ? ReferenceEquals(Visual.Material, Material)
                                : ReferenceEquals(Visual.Shader, Material.shader))
            {
                throw new InvalidOperationException("The color renderer already belongs to a shader-property visual.");
            }
        }
        return Material;
    }

    public static Material ValidateRenderer(Renderer Renderer,
                                            int MaterialSlot,
                                            JalletixEffectMaterialColorChannel Channel)
    {
        string Property = MaterialProperty(Channel);
        Material[] Materials = Renderer.sharedMaterials;
        // The slot must index sharedMaterials and hold a material that has a shader; for example,
        // slot 2 on a renderer with two materials throws.
        if (Property.Length == 0 || MaterialSlot < 0 || MaterialSlot >= Materials.Length ||
            !Materials[MaterialSlot] || !Materials[MaterialSlot].shader)
        {
            throw new InvalidOperationException("Choose an existing material slot and a supported color channel.");
        }
        Material Material = Materials[MaterialSlot];
        Shader Shader = Material.shader;
        int Index = Shader.FindPropertyIndex(Property);
        // The property must exist with Color type; a property of the same name declared as a
        // vector or texture still throws.
        if (Index < 0 || Shader.GetPropertyType(Index) != UnityEngine.Rendering.ShaderPropertyType.Color)
        {
            throw new InvalidOperationException($"The selected material shader does not declare '{Property}' as a color.");
        }
        return Material;
    }

    public static void ValidateColor(Color Color, string Label)
    {
        // Only alpha is range-checked; red, green and blue need only pass CanEncode here.
        if (!JalletixAuthoringValueContract.CanEncode(Color.r) ||
            !JalletixAuthoringValueContract.CanEncode(Color.g) ||
            !JalletixAuthoringValueContract.CanEncode(Color.b) ||
            !JalletixAuthoringValueContract.CanEncode(Color.a) ||
            Color.a < 0f || Color.a > 1f)
        {
            throw new InvalidOperationException(Label + " must be finite with alpha from zero to one.");
        }
    }
}
