/*
 * Captures each hooked-prop component found in a biome template's candidate graph as a contract
 * that records its owner, a component binding, and the hook string seen at creation. CreateAll
 * validates every source as caller input and builds the contracts. Validate later rechecks the
 * same source before sealing and raises InvalidOperationException on any drift. At runtime, stable
 * props resolve through ResolveStable and generated ones through TryResolveGenerated; both recheck
 * the resolved component against the recorded hook. WriteManifest serializes the owner, the
 * binding and the hook, in that order.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class HookedPropContract
{
    private readonly AuthoringBindingOwner owner;
    private readonly ComponentBinding<JALLETIXHookedProp> component;
    /// <summary>
    /// Hook value copied at creation. Validate and ValidateResolved compare against it ordinally,
    /// so a later edit to the component's Hook is detected.
    /// </summary>
    private readonly string hook;

    private HookedPropContract(
        AuthoringBindingOwner owner,
        ComponentBinding<JALLETIXHookedProp> component,
        string hook)
    {
        this.owner = owner;
        this.component = component;
        this.hook = hook;
    }

    internal bool Generated => owner.Generated;

    internal static HookedPropContract[] CreateAll(
        Transform Template,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        List<(AuthoringBindingOwner Owner, string Path, JALLETIXHookedProp Value)> found =
            AuthoringBindingOwner.GraphComponents<JALLETIXHookedProp>(
                Template,
                Id,
                Graph,
                "hooked prop");
        // One contract per found component, in the order GraphComponents returned them, so
        // manifest order follows that list.
        HookedPropContract[] contracts = new HookedPropContract[found.Count];
        for (int index = 0; index < contracts.Length; index++)
        {
            (AuthoringBindingOwner hookedOwner, _, JALLETIXHookedProp source) = found[index];
            // Passing true makes failures ArgumentException, because at creation the template is
            // still caller input; Validate passes false instead.
            ValidateSource(hookedOwner.BindingRoot, source, Id, true);
            contracts[index] = new HookedPropContract(
                hookedOwner,
                ComponentBinding<JALLETIXHookedProp>.Create(hookedOwner.BindingRoot, source),
                source.Hook);
        }
        return contracts;
    }

    internal JALLETIXHookedProp ResolveStable(Transform runtimeRoot, BiomeId id)
    {
        // Generated owners have no stable authored instance, so they must be matched through
        // TryResolveGenerated.
        if (Generated)
        {
            throw new InvalidOperationException(
                $"Biome '{id}' cannot resolve a generated hooked prop as stable authoring.");
        }
        JALLETIXHookedProp resolved = component.Resolve(runtimeRoot, id, "hooked prop");
        ValidateResolved(resolved, id);
        return resolved;
    }

    internal bool TryResolveGenerated(
        JALLETIXHookedProp Source,
        BiomeId Id,
        out Transform GeneratedRoot)
    {
        // Only a matched source is validated; an unmatched one returns false, leaving
        // GeneratedRoot as TryMatchGenerated set it.
        if (!component.TryMatchGenerated(
            owner,
            Source,
            Id,
            "generated hooked prop",
            out GeneratedRoot))
        {
            return false;
        }
        ValidateResolved(Source, Id);
        return true;
    }

    internal void Validate(
        Transform template,
        BiomeId id,
        AuthoringCandidateGraph graph)
    {
        owner.Validate(
            template,
            graph,
            component.Source.transform,
            id,
            "hooked prop");
        component.Validate(owner.BindingRoot, id, "hooked prop");
        // The live hook is compared with the recorded one before full source validation, so an
        // edited hook is reported as a change before sealing rather than as an invalid hook.
        if (!string.Equals(component.Source.Hook, hook, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Biome '{id}' changed a hooked-prop hook before sealing.");
        }
        ValidateSource(owner.BindingRoot, component.Source, id, false);
    }

    internal void WriteManifest(BinaryWriter writer)
    {
        owner.WriteManifest(writer);
        component.WriteManifest(writer);
        // The hook is written last, after the owner and binding data; any reader must follow this
        // order.
        writer.Write(hook);
    }

    private void ValidateResolved(JALLETIXHookedProp value, BiomeId id)
    {
        // The duplicate check counts JALLETIXHookedProp components on the same GameObject. More than
        // one, a disabled component, or a different hook rejects the resolved prop.
        if (!value.enabled
            || value.GetComponents<JALLETIXHookedProp>().Length != 1
            || !string.Equals(value.Hook, hook, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Biome '{id}' changed a hooked prop after sealing.");
        }
        // This runs after the equality check, so the recorded hook must also pass ValidateHook; an
        // ArgumentException from it propagates unwrapped.
        HookedPropRuntime.ValidateHook(value.Hook, "Hook");
    }

    private static void ValidateSource(
        Transform bindingRoot,
        JALLETIXHookedProp value,
        BiomeId id,
        bool argument)
    {
        // Rejects sources that are disabled, that share their GameObject with another hooked prop,
        // or that sit under a transform owned by another authoring system.
        if (!value.enabled
            || value.GetComponents<JALLETIXHookedProp>().Length != 1
            || InsideManagedRoot(bindingRoot, value.transform))
        {
            throw Failure(
                id,
                value,
                "is disabled, duplicated, or inside a managed authoring root",
                argument);
        }
        try
        {
            HookedPropRuntime.ValidateHook(value.Hook, "Hook");
        }
        catch (ArgumentException exception)
        {
            // During pre-seal validation, an invalid hook can only come from an edit made since
            // creation, so it is reported as a state change rather than as bad input.
            if (!argument)
            {
                throw new InvalidOperationException(
                    $"Biome '{id}' changed a hooked-prop hook before sealing.",
                    exception);
            }
            throw new ArgumentException(
                $"Biome '{id}' hooked prop '{value.name}' has an invalid hook.",
                "source",
                exception);
        }
    }

    /// <summary>
    /// Returns true when value lies under a managed hook ancestor, or under a root owned by any
    /// effect, visual, sound emitter, stinger or native resolver beneath owner, inactive ones
    /// included. Destroyed components and unset roots are skipped.
    /// </summary>
    private static bool InsideManagedRoot(Transform owner, Transform value)
    {
        if (TransformOwnership.HasManagedHookAncestor(owner, value))
        {
            return true;
        }
        foreach (JalletixEffectAuthoring effect in owner.GetComponentsInChildren<JalletixEffectAuthoring>(true))
        {
            if (effect)
            {
                if ((effect.Root && TransformOwnership.Contains(effect.Root.transform, value))
                    || (effect.PresentationRoot
                        && TransformOwnership.Contains(effect.PresentationRoot.transform, value)))
                {
                    return true;
                }
            }
        }
        foreach (JalletixVisualAuthoring visual in owner.GetComponentsInChildren<JalletixVisualAuthoring>(true))
        {
            if (visual
                && visual.Root
                && TransformOwnership.Contains(visual.Root.transform, value))
            {
                return true;
            }
        }
        foreach (JalletixSoundEmitterAuthoring emitter
            in owner.GetComponentsInChildren<JalletixSoundEmitterAuthoring>(true))
        {
            if (emitter
                && emitter.Root
                && TransformOwnership.Contains(emitter.Root.transform, value))
            {
                return true;
            }
        }
        foreach (JalletixBiomeStingerAuthoring stinger
            in owner.GetComponentsInChildren<JalletixBiomeStingerAuthoring>(true))
        {
            // Stingers are checked by their own transform rather than by a Root field.
            if (stinger
                && TransformOwnership.Contains(stinger.transform, value))
            {
                return true;
            }
        }
        foreach (JALLETIXNativeResolver resolver
            in owner.GetComponentsInChildren<JALLETIXNativeResolver>(true))
        {
            if (resolver
                && resolver.Root
                && TransformOwnership.Contains(resolver.Root.transform, value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the exception instead of throwing it, so ValidateSource throws the result. When
    /// argument is true it returns ArgumentException with parameter name source; otherwise it
    /// returns InvalidOperationException.
    /// </summary>
    private static Exception Failure(BiomeId id, JALLETIXHookedProp source, string reason, bool argument)
    {
        if (!argument)
        {
            return new InvalidOperationException(
                $"Biome '{id}' hooked prop '{source.name}' {reason}.");
        }
        return new ArgumentException(
            $"Biome '{id}' hooked prop '{source.name}' {reason}.",
            nameof(source));
    }
}
