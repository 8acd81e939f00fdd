/*
 * A Harmony prefix on Campfire.Awake gives authored campfires the particle settings of a reference
 * campfire. A campfire is changed only if it has JalletixCampfireAuthoring and at least one of its
 * three particle systems has a renderer with no material. The reference is the first campfire
 * found, inactive ones included, that lacks the authoring component and has all three systems with
 * materials. It is cached in a static field and checked again before each reuse. Module structs,
 * bursts and renderer properties are copied by reflection, and any failure is logged as a warning
 * with the campfire left as authored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Gives campfires carrying JalletixCampfireAuthoring, whose particle renderers have no material, the
/// particle and renderer settings of a game campfire that lacks that component.
/// </summary>
internal static class AuthoredCampfireParticles
{
    /// <summary>
    /// Names of module properties on ParticleSystem, looked up by name; a name the running Unity
    /// build does not expose gives a null PropertyInfo and is skipped.
    /// </summary>
    private static readonly string[] Modules =
    {
        "main", "emission", "shape", "velocityOverLifetime", "limitVelocityOverLifetime", "inheritVelocity",
        "lifetimeByEmitterSpeed", "forceOverLifetime", "colorOverLifetime", "colorBySpeed", "sizeOverLifetime",
        "sizeBySpeed", "rotationOverLifetime", "rotationBySpeed", "noise", "textureSheetAnimation"
    };

    /// <summary>
    /// Property names CopyProperty never writes, on any object, so the target keeps its own values
    /// for these; matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Kept = new(StringComparer.Ordinal)
    {
        "playOnAwake", "customSimulationSpace", "meshRenderer", "skinnedMeshRenderer", "spriteRenderer"
    };

    /// <summary>
    /// Reference campfire from the last search; Unity's bool check turns false once it is
    /// destroyed, which makes FindNative search again.
    /// </summary>
    private static global::Campfire? cachedNative;

    [HarmonyPatch(typeof(global::Campfire), "Awake")]
    private static class CampfireAwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix(global::Campfire __instance)
        {
            // Catching here stops an exception from leaving the prefix, so the game's own Awake
            // still runs afterwards.
            try { AuthoredCampfireParticles.Apply(__instance); }
            catch (Exception exception) { Plugin.JALLETIXLog.LogWarning($"Campfire particles kept as authored: {exception.Message}"); }
        }
    }

    private static void Apply(global::Campfire Campfire)
    {
        if (!Campfire || !Campfire.GetComponent<JalletixCampfireAuthoring>()) { return; }
        // The scene-wide search below runs only when at least one of the three systems actually
        // lacks a material.
        if (!NeedsLook(Campfire.fireParticles) && !NeedsLook(Campfire.smokeParticlesOff) && !NeedsLook(Campfire.smokeParticlesLit)) { return; }
        global::Campfire? native = FindNative();
        if (!native) { return; }
        CopyLook(native!.fireParticles, Campfire.fireParticles);
        CopyLook(native.smokeParticlesOff, Campfire.smokeParticlesOff);
        CopyLook(native.smokeParticlesLit, Campfire.smokeParticlesLit);
    }

    private static bool NeedsLook(ParticleSystem Target)
    {
        // True only when the system exists, has a ParticleSystemRenderer and that renderer's
        // shared material is null or destroyed; a missing system or renderer gives false, so
        // nothing is copied onto it.
        return Target && Target.TryGetComponent(out ParticleSystemRenderer renderer) && !renderer.sharedMaterial;
    }

    private static global::Campfire? FindNative()
    {
        // The cache is reused only while it still exists and all three of its systems still have
        // materials.
        if (cachedNative && HasLook(cachedNative!)) { return cachedNative; }
        cachedNative = null;
        foreach (global::Campfire campfire in UnityEngine.Object.FindObjectsByType<global::Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // The assignment both caches and returns the match; with FindObjectsSortMode.None,
            // which qualifying campfire comes first is not defined.
            if (campfire && !campfire.GetComponent<JalletixCampfireAuthoring>() && HasLook(campfire)) { return cachedNative = campfire; }
        }
        return null;
    }

    private static bool HasLook(global::Campfire Campfire)
    {
        return Campfire.fireParticles && Campfire.smokeParticlesOff && Campfire.smokeParticlesLit &&
            !NeedsLook(Campfire.fireParticles) && !NeedsLook(Campfire.smokeParticlesOff) && !NeedsLook(Campfire.smokeParticlesLit);
    }

    private static void CopyLook(ParticleSystem? Source, ParticleSystem Target)
    {
        // Each system is judged on its own, so a system that already has a material keeps its look
        // even when its siblings are overwritten.
        if (!Source || !NeedsLook(Target)) { return; }
        bool wasPlaying = Target.isPlaying;
        // Some main-module values, such as duration, cannot be set while the system plays, so it
        // is stopped and cleared first and restarted at the end only if it was playing.
        if (wasPlaying) { Target.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        foreach (string moduleName in Modules)
        {
            PropertyInfo? property = typeof(ParticleSystem).GetProperty(moduleName, BindingFlags.Instance | BindingFlags.Public);
            // Module structs are handles onto their ParticleSystem, so writing through the boxed
            // value taken from Target changes Target itself.
            if (property is not null) { CopyProperties(property.GetValue(Source), property.GetValue(Target)); }
        }
        // Bursts are reached through methods rather than properties, so the reflection pass misses
        // them; the array is sized from the source count and SetBursts replaces the target's whole
        // burst list.
        ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[Source!.emission.burstCount];
        Source.emission.GetBursts(bursts);
        Target.emission.SetBursts(bursts);
        ParticleSystemRenderer sourceRenderer = Source.GetComponent<ParticleSystemRenderer>();
        ParticleSystemRenderer targetRenderer = Target.GetComponent<ParticleSystemRenderer>();
        if (sourceRenderer && targetRenderer)
        {
            // DeclaredOnly limits this pass to members declared on ParticleSystemRenderer, so
            // inherited Renderer members are copied by the explicit lines that follow.
            foreach (PropertyInfo property in typeof(ParticleSystemRenderer).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            { CopyProperty(property, sourceRenderer, targetRenderer); }
            // Copying sharedMaterials is what makes NeedsLook false for this target afterwards.
            targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
            targetRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
            targetRenderer.receiveShadows = sourceRenderer.receiveShadows;
            targetRenderer.sortingOrder = sourceRenderer.sortingOrder;
        }
        if (wasPlaying) { Target.Play(true); }
    }

    private static void CopyProperties(object? Source, object? Target)
    {
        if (Source is null || Target is null) { return; }
        foreach (PropertyInfo property in Source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        { CopyProperty(property, Source, Target); }
    }

    private static void CopyProperty(PropertyInfo Property, object Source, object Target)
    {
        // Skips write-only or read-only properties, indexers, Kept names, obsolete members and
        // Component or GameObject references, which would otherwise point the target at the
        // source's objects.
        if (!Property.CanRead || !Property.CanWrite || Property.GetIndexParameters().Length != 0 || Kept.Contains(Property.Name) ||
            typeof(Component).IsAssignableFrom(Property.PropertyType) || typeof(GameObject).IsAssignableFrom(Property.PropertyType) ||
            Property.GetCustomAttribute<ObsoleteAttribute>() is not null) { return; }
        // An exception from one property is swallowed so the remaining properties are still
        // copied.
        try { Property.SetValue(Target, Property.GetValue(Source)); }
        catch (Exception) { }
    }
}
