/*
 * Finds the effects, visuals, effect zones, sound emitters, fog zones and native flow conditions
 * that generation placed under a map slot's terrain and campfire roots, and binds each one to the
 * biome's sealed authoring contracts. Resolve calls Collect once per ready feature root, and both
 * calls fill the same lists and the same set of effect presentation roots. It then sorts each list
 * by feature and key so the order does not depend on hierarchy traversal. Effect positions are
 * assigned after that sort, and visual and zone effect references are remapped to them. Any
 * component that matches no contract, matches several, or fails to resolve aborts the whole call
 * with InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

/// <summary>
/// Immutable result of Resolve; the constructor keeps the array references it is given, so the
/// arrays are shared with the caller rather than copied.
/// </summary>
internal readonly struct ResolvedGeneratedPresentation
{
    internal ResolvedGeneratedPresentation(ResolvedVisual[] visuals, ResolvedEffect[] effects,
        ResolvedEffectZone[] effectZones, ResolvedSoundEmitter[] soundEmitters,
        ResolvedGeneratedFogZone[] FogZones,
        (EffectZoneAuthoringContract Contract,
            ResolvedEffectZone Value)[]
            ZoneMemberships,
        NativeFlowRuntime[] NativeFlows)
    {
        Visuals = visuals;
        Effects = effects;
        EffectZones = effectZones;
        SoundEmitters = soundEmitters;
        this.FogZones = FogZones;
        this.ZoneMemberships = ZoneMemberships;
        this.NativeFlows = NativeFlows;
    }

    internal ResolvedVisual[] Visuals { get; }
    internal ResolvedEffect[] Effects { get; }
    internal ResolvedEffectZone[] EffectZones { get; }
    internal ResolvedSoundEmitter[] SoundEmitters { get; }

    internal ResolvedGeneratedFogZone[] FogZones { get; }
    internal (EffectZoneAuthoringContract Contract, ResolvedEffectZone Value)[] ZoneMemberships { get; }
    internal NativeFlowRuntime[] NativeFlows { get; }
}

/// <summary>
/// A resolved fog zone with the index of its source fog contract and an identity string built in
/// Collect as "feature/contract/key", for example "1/00000003/…".
/// </summary>
internal readonly struct ResolvedGeneratedFogZone
{
    internal ResolvedGeneratedFogZone(ResolvedFogZone Source, int ContractIndex, string StableInstanceIdentity)
    {
        this.Source = Source;
        this.ContractIndex = ContractIndex;
        this.StableInstanceIdentity = StableInstanceIdentity;
    }

    internal ResolvedFogZone Source { get; }
    internal int ContractIndex { get; }
    internal string StableInstanceIdentity { get; }
}

internal static class GeneratedPresentationRuntime
{
    /// <summary>
    /// Shared shape of the four generated wrappers, so one generic Compare can sort every list by
    /// feature and then by key.
    /// </summary>
    private interface IGeneratedPresentation
    {
        int Feature { get; }
        string Key { get; }
    }

    /// <summary>
    /// Feature is 0 for the terrain root and 1 for the campfire root; Contract indexes the biome's
    /// contract list, and Root is the identity root returned by TryMatchGenerated, which later keys
    /// the effect remapping.
    /// </summary>
    private readonly struct GeneratedEffect : IGeneratedPresentation
    {
        internal GeneratedEffect(int feature, int contract, string key, Transform root,
            ResolvedEffect value)
        {
            Feature = feature;
            Contract = contract;
            Key = key;
            Root = root;
            Value = value;
        }

        public int Feature { get; }
        internal int Contract { get; }
        public string Key { get; }
        internal Transform Root { get; }
        internal ResolvedEffect Value { get; }
    }

    private readonly struct GeneratedVisual : IGeneratedPresentation
    {
        internal GeneratedVisual(int feature, int contract, string key, Transform root,
            ResolvedVisual value)
        {
            Feature = feature;
            Contract = contract;
            Key = key;
            Root = root;
            Value = value;
        }

        public int Feature { get; }
        internal int Contract { get; }
        public string Key { get; }
        internal Transform Root { get; }
        internal ResolvedVisual Value { get; }
    }

    private readonly struct GeneratedZone : IGeneratedPresentation
    {
        internal GeneratedZone(int feature, int contract, string key, Transform root,
            ResolvedEffectZone value)
        {
            Feature = feature;
            Contract = contract;
            Key = key;
            Root = root;
            Value = value;
        }

        public int Feature { get; }
        internal int Contract { get; }
        public string Key { get; }
        internal Transform Root { get; }
        internal ResolvedEffectZone Value { get; }
    }

    private readonly struct GeneratedEmitter : IGeneratedPresentation
    {
        internal GeneratedEmitter(int feature, int contract, string key, Transform root,
            ResolvedSoundEmitter value)
        {
            Feature = feature;
            Contract = contract;
            Key = key;
            Root = root;
            Value = value;
        }

        public int Feature { get; }
        internal int Contract { get; }
        public string Key { get; }
        internal Transform Root { get; }
        internal ResolvedSoundEmitter Value { get; }
    }

    /// <summary>
    /// Returns empty arrays when the slot is released or neither root is ready.
    /// </summary>
    internal static ResolvedGeneratedPresentation Resolve(MapSlot Slot,
        BiomeAuthoringContract Contract)
    {
        var effects = new List<GeneratedEffect>();
        var visuals = new List<GeneratedVisual>();
        var zones = new List<GeneratedZone>();
        var emitters = new List<GeneratedEmitter>();
        var fogZones = new List<ResolvedGeneratedFogZone>();
        var nativeFlows = new List<NativeFlowRuntime>();
        var effectPresentationRoots = new HashSet<Transform>();
        if (!Slot.Released && Slot.TerrainReady)
        {
            // Terrain content is collected as feature 0.
            Collect(Slot.Segment.segmentParent, 0, Contract, effects, visuals, zones,
                emitters, fogZones, nativeFlows, effectPresentationRoots);
        }

        if (!Slot.Released && Slot.CampfireReady)
        {
            // Campfire content is feature 1, so after sorting it always follows all terrain
            // content of the same kind.
            Collect(Slot.Segment.segmentCampfire, 1, Contract, effects, visuals, zones, emitters, fogZones, nativeFlows, effectPresentationRoots);
        }

        // Fog zones and native flows are not sorted and keep the order in which Collect found
        // them.
        effects.Sort(Compare);
        visuals.Sort(Compare);
        zones.Sort(Compare);
        emitters.Sort(Compare);
        // Generated effects are numbered after the leading run of non-generated effect contracts;
        // with contracts [stable, stable, generated] the first sorted generated effect gets index
        // 2.
        var stableEffectCount = StableEffectCount(Contract.EffectContracts);
        var resolvedEffects = new ResolvedEffect[effects.Count];
        var effectIndexes = new Dictionary<(int Contract, int RootId), int>();
        for (var index = 0; index < effects.Count; index++)
        {
            var generated = effects[index];
            resolvedEffects[index] = generated.Value;
            // Keyed by contract index and identity root instance, so a visual or zone can find the
            // effect produced by the same generated instance; a second effect with the same pair
            // makes Add throw ArgumentException.
            effectIndexes.Add((generated.Contract, generated.Root.GetInstanceID()), stableEffectCount + index);
        }

        var resolvedVisuals = new ResolvedVisual[visuals.Count];
        for (var index = 0; index < visuals.Count; index++)
        {
            var generated = visuals[index];
            // A non-negative EffectIndex is read as an effect contract index and is replaced with
            // the final position; a negative value means no effect and passes through unchanged.
            var effectIndex = generated.Value.EffectIndex;
            if (effectIndex >= 0)
            {
                // Throws when the matching effect was not collected, for example because it was
                // inactive and skipped while the visual was kept.
                if (!effectIndexes.TryGetValue((effectIndex, generated.Root.GetInstanceID()), out effectIndex))
                {
                    throw new InvalidOperationException(string.Format("Biome '{0}' generated visual lost its same-instance effect binding.", Contract.Id));
                }
            }
            resolvedVisuals[index] = generated.Value.WithEffectIndex(effectIndex);
        }
        var resolvedZones = new ResolvedEffectZone[zones.Count];
        var memberships = new (EffectZoneAuthoringContract Contract, ResolvedEffectZone Value)[zones.Count];
        for (var index = 0; index < zones.Count; index++)
        {
            var generated = zones[index];
            // Every effect contract index listed by the zone is remapped the same way, and each
            // one must resolve from the same identity root.
            var zoneEffectIndexes = new int[generated.Value.EffectIndices.Length];
            for (var nested = 0; nested < zoneEffectIndexes.Length; nested++)
            {
                if (!effectIndexes.TryGetValue((generated.Value.EffectIndices[nested], generated.Root.GetInstanceID()),
                        out zoneEffectIndexes[nested]))
                {
                    throw new InvalidOperationException(string.Format("Biome '{0}' generated effect zone lost a same-instance effect binding.", Contract.Id));
                }
            }

            // The zone is rebuilt with the remapped indices; the fourth constructor argument is
            // always set to an empty string here.
            resolvedZones[index] = new ResolvedEffectZone(generated.Value.Root,
                generated.Value.Volume, zoneEffectIndexes, string.Empty,
                generated.Value.EnvironmentFog, generated.Value.CoverDelaySeconds);
            // Each membership pairs a zone's source contract with its resolved zone, in the same
            // order as resolvedZones.
            memberships[index] = (Contract.EffectZoneContracts[generated.Contract],
                resolvedZones[index]);
        }

        var resolvedEmitters = new ResolvedSoundEmitter[emitters.Count];
        for (var index = 0; index < emitters.Count; index++)
        {
            // Sound emitters carry no effect references, so they are copied without remapping.
            resolvedEmitters[index] = emitters[index].Value;
        }

        return new ResolvedGeneratedPresentation(resolvedVisuals, resolvedEffects, resolvedZones,
            resolvedEmitters, fogZones.ToArray(), memberships, nativeFlows.ToArray());
    }

    /// <summary>
    /// Counts the contracts before the first generated one; [false, false, true, false] for
    /// Generated yields 2, and later non-generated entries are not counted.
    /// </summary>
    private static int StableEffectCount(IReadOnlyList<EffectAuthoringContract> Values)
    {
        var count = 0;
        while (count < Values.Count && !Values[count].Generated) count++;
        return count;
    }

    /// <summary>
    /// Scans one feature root and appends to the shared lists. The effect pass runs before the
    /// visual pass because visuals read the presentation roots that effects record.
    /// </summary>
    private static void Collect(GameObject featureRoot, int feature,
        BiomeAuthoringContract contract, List<GeneratedEffect> effects,
        List<GeneratedVisual> visuals, List<GeneratedZone> zones,
        List<GeneratedEmitter> emitters,
        List<ResolvedGeneratedFogZone> FogZones,
        List<NativeFlowRuntime> NativeFlows,
        HashSet<Transform> EffectPresentationRoots)
    {
        // The Unity null check also covers a destroyed root object.
        if (!featureRoot) return;
        var root = featureRoot.transform;
        var allBehaviours = new List<MonoBehaviour>();
        // Inactive children are included so that activity is judged per generated instance by
        // ActiveForOccurrence rather than by the hierarchy.
        featureRoot.GetComponentsInChildren(true, allBehaviours);
        // In-place compaction keeps only the authoring types handled below, preserves their
        // relative order, and trims the tail.
        var behaviourCount = 0;
        for (var index = 0; index < allBehaviours.Count;
             index++)
        {
            var value = allBehaviours[index];
            if (value is
                JalletixEffectAuthoring or
                JalletixVisualAuthoring or
                JalletixEffectZoneAuthoring or
                JalletixSoundEmitterAuthoring or
                JalletixFogZoneAuthoring or
                JalletixNativeFlowCondition)
                allBehaviours[behaviourCount++] = value;
        }

        if (behaviourCount != allBehaviours.Count)
            allBehaviours.RemoveRange(behaviourCount,
                allBehaviours.Count - behaviourCount);

        foreach (var behaviour in allBehaviours)
        {
            // The Unity null check skips destroyed components, and only components below a prop
            // spawner ancestor of the root are treated as generated.
            if (behaviour is not JalletixEffectAuthoring effect || !effect ||
                !NativePrefabContracts.HasPropSpawnerAncestor(root, effect.transform)) continue;
            var contractIndex = -1;
            Transform identityRoot = null;
            // Every effect contract is tried so that a second match can be detected; a component
            // must bind to exactly one contract.
            for (var index = 0; index < contract.EffectContracts.Count;
                 index++)
            {
                if (!contract.EffectContracts[index].TryMatchGenerated(
                        effect, contract.Id, out var matchRoot)) continue;
                if (contractIndex >= 0)
                {
                    throw new InvalidOperationException(string.Format("Biome '{0}' generated effect matches more than one sealed source contract.", contract.Id));
                }

                contractIndex = index;
                identityRoot = matchRoot;
            }

            if (contractIndex < 0)
                throw Unsealed(contract.Id, "effect", effect);
            // The presentation root is recorded before the activity check, so an inactive effect
            // still registers its root for the visual pass.
            if (effect.PresentationRoot)
                EffectPresentationRoots.Add(effect.PresentationRoot.transform);
            // Matching happens before this check, so an inactive but unsealed effect still throws.
            if (!ActiveForOccurrence(identityRoot, effect.transform))
                continue;
            if (!contract.EffectContracts[contractIndex].TryResolveGenerated(
                    effect, contract.Id, out var resolved))
                throw LostBinding(contract.Id, "effect", effect);
            effects.Add(new GeneratedEffect(feature, contractIndex,
                Key(root, effect, contractIndex), identityRoot, resolved));
        }

        foreach (var behaviour in allBehaviours)
        {
            if (behaviour is not JalletixVisualAuthoring visual || !visual ||
                !NativePrefabContracts.HasPropSpawnerAncestor(root, visual.transform)) continue;
            var contractIndex = -1;
            Transform identityRoot = null;
            for (var index = 0; index < contract.VisualContracts.Count;
                 index++)
            {
                if (!contract.VisualContracts[index].TryMatchGenerated(
                        visual, contract.Id, out var matchRoot)) continue;
                if (contractIndex >= 0)
                {
                    throw new InvalidOperationException(string.Format("Biome '{0}' generated visual matches more than one sealed source contract.", contract.Id));
                }

                contractIndex = index;
                identityRoot = matchRoot;
            }

            if (contractIndex < 0)
                throw Unsealed(contract.Id, "visual", visual);
            // A deactivated effect presentation root between the visual and its identity root is
            // ignored, so toggling that root does not drop the visual.
            if (!ActiveForOccurrence(
                    identityRoot,
                    visual.transform,
                    EffectPresentationRoot(identityRoot, visual.transform,
                        EffectPresentationRoots)))
                continue;
            if (!contract.VisualContracts[contractIndex]
                    .TryResolveGenerated(visual, contract.Id, out var resolved))
                throw LostBinding(contract.Id, "visual", visual);
            visuals.Add(new GeneratedVisual(feature, contractIndex,
                Key(root, visual, contractIndex), identityRoot, resolved));
        }

        foreach (var behaviour in allBehaviours)
        {
            if (behaviour is not JalletixEffectZoneAuthoring
                    zoneAuthoring || !zoneAuthoring ||
                !NativePrefabContracts.HasPropSpawnerAncestor(root, zoneAuthoring.transform)) continue;
            var contractIndex = -1;
            Transform identityRoot = null;
            for (var index = 0;
                 index < contract.EffectZoneContracts.Count;
                 index++)
            {
                if (!contract.EffectZoneContracts[index].TryMatchGenerated(
                        zoneAuthoring, contract.Id, out var matchRoot)) continue;
                if (contractIndex >= 0)
                {
                    throw new InvalidOperationException(string.Format("Biome '{0}' generated effect zone matches more than one sealed source contract.", contract.Id));
                }

                contractIndex = index;
                identityRoot = matchRoot;
            }

            if (contractIndex < 0)
                throw Unsealed(contract.Id, "effect zone", zoneAuthoring);
            if (!ActiveForOccurrence(identityRoot, zoneAuthoring.transform))
                continue;
            // Zones resolve from the identity root and have no Try form, so any failure comes from
            // ResolveGenerated itself.
            var value = contract
                .EffectZoneContracts[contractIndex]
                .ResolveGenerated(identityRoot, contract.Id);
            zones.Add(new GeneratedZone(feature, contractIndex,
                Key(root, zoneAuthoring, contractIndex), identityRoot, value));
        }

        foreach (var behaviour in allBehaviours)
        {
            if (behaviour is not JalletixSoundEmitterAuthoring emitterAuthoring || !emitterAuthoring ||
                !NativePrefabContracts.HasPropSpawnerAncestor(root, emitterAuthoring.transform)) continue;
            var contractIndex = -1;
            Transform identityRoot = null;
            for (var index = 0;
                 index < contract.SoundEmitterContracts.Count;
                 index++)
            {
                if (!contract.SoundEmitterContracts[index].TryMatchGenerated(
                        emitterAuthoring, contract.Id, out var matchRoot)) continue;
                if (contractIndex >= 0)
                {
                    throw new InvalidOperationException(string.Format("Biome '{0}' generated sound emitter matches more than one sealed source contract.", contract.Id));
                }

                contractIndex = index;
                identityRoot = matchRoot;
            }

            if (contractIndex < 0)
                throw Unsealed(contract.Id, "sound emitter", emitterAuthoring);
            if (!ActiveForOccurrence(identityRoot, emitterAuthoring.transform)) continue;
            if (!contract.SoundEmitterContracts[contractIndex]
                    .TryResolveGenerated(emitterAuthoring, contract.Id, out var value))
                throw LostBinding(contract.Id, "sound emitter", emitterAuthoring);
            emitters.Add(new GeneratedEmitter(feature, contractIndex,
                Key(root, emitterAuthoring, contractIndex), identityRoot, value));
        }

        foreach (var behaviour in allBehaviours)
        {
            // Native flow conditions skip the Unity null check and the prop spawner check applied
            // to the other kinds.
            if (behaviour is not JalletixNativeFlowCondition native) continue;
            if (!contract.ContainsGeneratedFlows(native.OwnerPrefab))
                throw Unsealed(contract.Id, "native flow", native);
            // The owning generated root is taken from the run's hooked generation first and from
            // the output capture only when that lookup fails.
            var owner = Map.CurrentRun.HookedGeneration
                .TryGetGeneratedRoot(native.transform, native.OwnerPrefab, out var ownerRoot) ||
                GeneratedPropOutputCapture.TryGetNativeGeneratedRoot(native.transform, native.OwnerPrefab, out ownerRoot);
            // The owner root must be the condition's own transform, not just one of its ancestors.
            if (!owner || ownerRoot != native.transform)
                throw LostBinding(contract.Id, "native flow", native);
            // All sources of the condition are appended, with no activity check.
            foreach (var flow in native.Sources) NativeFlows.Add(flow);
        }

        foreach (var behaviour in allBehaviours)
        {
            if (behaviour is not JalletixFogZoneAuthoring fogAuthoring || !fogAuthoring || !NativePrefabContracts.HasPropSpawnerAncestor(root, fogAuthoring.transform)) continue;
            var resolvedFog = false;
            for (var index = 0; index < contract.FogZoneContracts.Count; index++)
            {
                var source = contract.FogZoneContracts[index];
                // Fog contracts match by stable id and must be generated; the first match wins and
                // later matches are not checked for duplicates.
                if (source.StableSourceId != fogAuthoring.StableId || !source.Generated)
                    continue;
                if (!source.Owner.TryGetAdmittedGeneratedRoot(fogAuthoring.transform, out var generatedRoot))
                    throw LostBinding(contract.Id, "fog zone", fogAuthoring);
                var fog = source.ResolveGenerated(generatedRoot, contract.Id);
                // The resolved fog must point back to this authoring component's GameObject.
                if (fog.Root != fogAuthoring.gameObject)
                    throw LostBinding(contract.Id, "fog zone", fogAuthoring);
                // An inactive fog zone still counts as resolved, so it is skipped without
                // throwing.
                if (ActiveForOccurrence(generatedRoot, fogAuthoring.transform))
                    FogZones.Add(new ResolvedGeneratedFogZone(fog, index,
                        feature.ToString(CultureInfo.InvariantCulture) + "/" + Key(root, fogAuthoring, index)));
                resolvedFog = true;
                break;
            }

            if (!resolvedFog)
                throw Unsealed(contract.Id, "fog zone", fogAuthoring);
        }
    }

    /// <summary>
    /// Walks from value up to, but not including, generatedRoot; any object on the way whose own
    /// activeSelf is false fails, except ignored. The root's own active state is never checked, and
    /// ownership must still hold even when the walk ends at null.
    /// </summary>
    private static bool ActiveForOccurrence(Transform generatedRoot, Transform value, Transform ignored = null)
    {
        for (var transform = value; transform && transform != generatedRoot; transform = transform.parent)
        {
            if (transform != ignored && !transform.gameObject.activeSelf) return false;
        }

        return TransformOwnership.Contains(generatedRoot, value);
    }

    /// <summary>
    /// Returns the nearest transform from Value upward, excluding GeneratedRoot, that an effect
    /// registered as a presentation root, or null when none does.
    /// </summary>
    private static Transform EffectPresentationRoot(Transform GeneratedRoot,
        Transform Value, HashSet<Transform> PresentationRoots)
    {
        for (var transform = Value; transform && transform != GeneratedRoot;
             transform = transform.parent)
        {
            if (PresentationRoots.Contains(transform)) return transform;
        }

        return null;
    }

    /// <summary>
    /// Zero-padding to eight digits makes ordinal comparison agree with numeric order: contract 7
    /// gives "00000007/…", which sorts before "00000012/…" for contract 12.
    /// </summary>
    private static string Key(Transform featureRoot, Component value, int contract)
    {
        return contract.ToString("D8", CultureInfo.InvariantCulture) + "/" +
               FinalForceAuthoringContract.Key(featureRoot, value);
    }

    private static InvalidOperationException Unsealed(BiomeId id, string kind,
        Component value)
    {
        return new InvalidOperationException(string.Format("Biome '{0}' generated an unsealed {1} '{2}'.", id, kind, value.name));
    }

    private static InvalidOperationException LostBinding(BiomeId id, string kind,
        Component value)
    {
        return new InvalidOperationException(string.Format("Biome '{0}' generated {1} '{2}' lost its sealed runtime binding.", id, kind, value.name));
    }

    /// <summary>
    /// Orders by feature first and then by ordinal key, giving a culture-independent, deterministic
    /// sort.
    /// </summary>
    private static int Compare<T>(T left, T right) where T : IGeneratedPresentation
    {
        var feature = left.Feature.CompareTo(right.Feature);
        return feature == 0
            ? StringComparer.Ordinal.Compare(left.Key, right.Key)
            : feature;
    }
}
