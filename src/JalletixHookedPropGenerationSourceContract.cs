/*
 * Decides whether parts of a biome template may act as sources for hooked prop generation, and
 * turns effect zone triggers into indexed actions. Validate, ValidateMarker and ValidateSelection
 * all end in ValidateRoot, which checks where the source sits, what its ancestors carry, its
 * spawner and grouper shape, and every component beneath it. ValidateCandidate applies a separate
 * component check to a candidate prefab. UnstableRoots gathers the variation roots that
 * ValidateRoot must stay out of. ValidateActions and ValidateActionSelection both parse through
 * ParseActions against a target list and an owner map; ValidateActions also records each claimed
 * target, so a later zone cannot claim it again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal static class JalletixHookedPropGenerationSourceContract {
    /// <summary>
    /// One parsed trigger: an Enter or Exit transition, plus the position of its target in the
    /// Targets list passed to ParseActions.
    /// </summary>
    internal readonly struct Action
    {
        internal Action(JalletixEffectZoneTransition Transition, int TargetIndex)
        {
            this.Transition = Transition;
            this.TargetIndex = TargetIndex;
        }

        internal JalletixEffectZoneTransition Transition { get; }
        internal int TargetIndex { get; }
    }

    /// <summary>
    /// True for visual, particle and effect components that hooked generation does not support. An
    /// effect zone passes only when it has at least one action and no prop triggers. A native
    /// resolver passes only in Source form with the Water, Fog or Particles kind.
    /// </summary>
    internal static bool UnsupportedPresentation(Component Component) {
        return Component is JalletixEffectAuthoring or JalletixCustomVisualAuthoring or JalletixVisualAuthoring
            or JALLETIXNativeVisualResolver or ParticleSystem or ParticleSystemRenderer
            || (Component is JalletixEffectZoneAuthoring Zone &&
                (Zone.ActionCount == 0 || Zone.PropTriggers.Count != 0))
            || (Component is JALLETIXNativeResolver Resolver && (Resolver.Form !=
                JalletixNativeResolverForm.Source || Resolver.Kind is not
                (JALLETIXNativeResolverKind.Water or JALLETIXNativeResolverKind.Fog or
                    JALLETIXNativeResolverKind.Particles)));
    }

    internal static void ValidateCandidate(
        Transform Root,
        Func<Component, bool> UnsupportedConfiguration = null)
    {
        // Includes inactive objects and Root's own components. The content spawner check runs
        // first so that it gets its own message.
        foreach (Component component in Root.GetComponentsInChildren<Component>(true)) {
            if (component is JalletixContentSpawnerAuthoring) {
                throw new ArgumentException(
                    "Content Spawner cannot be replayed by Hooked generation.");
            }

            // A component that tests false is a missing script. Any LevelGenStep other than a
            // PropSpawner whose exact runtime type is the base, line or sphere class is rejected,
            // so subclasses of these fail too.
            if (!component ||
                UnsupportedPresentation(component)
                || component is global::Campfire
                    or JalletixCampfireAuthoring
                    or JalletixHookedPropGenerationAuthoring
                    or JalletixAmuletSpawnerAuthoring
                    or PropGrouper
                    or ILevelGenFinalizer
                    or JALLETIXFinalGeneration
                    or JALLETIXCriticalGeneration
                    or JalletixVariationAuthoring
                    or VariantObjectSelector
                    or VariationSwapper
                    or ChildMaterialSwapper
                || (UnsupportedConfiguration != null
                    && UnsupportedConfiguration(component))
                || (component is LevelGenStep LevelGen
                    && !(LevelGen is PropSpawner Spawner
                        && (Spawner.GetType() == typeof(PropSpawner)
                            || Spawner.GetType() == typeof(PropSpawner_Line)
                            || Spawner.GetType() == typeof(PropSpawner_Sphere)))))
                throw new ArgumentException(
                    "Hooked candidates contain a missing script or an unsupported generation or presentation component.");

            // Null entries in parents are skipped. Each parent that is set must pass
            // TransformOwnership.Contains with Root.
            if (component is RockMaterialSwapper Swapper)
            {
                if (Swapper.parents == null)
                    throw new ArgumentException("Hooked material swapper has no parent list.");
                foreach (Transform parent in Swapper.parents)
                {
                    if (parent &&
                        !TransformOwnership.Contains(Root, parent))
                        throw new ArgumentException(
                            "Hooked material swapper references a transform outside its candidate prefab.");
                }
            }
        }
    }

    internal static (PropSpawner,PropGrouper) Validate(
        JalletixBiomeDefinition Definition,
        JalletixHookedPropGenerationAuthoring Marker,
        bool Compiled,
        IReadOnlyList<Transform> UnstableRoots,
        Func<Component, bool> UnsupportedConfiguration = null)
    {
        // Template, floor and campfire come from the definition's root prefab and anchors; every
        // other argument passes through unchanged.
        return ValidateMarker(
            Definition.RootPrefab.transform,
            Definition.Anchors.FloorRoot.transform,
            Definition.Anchors.CampfireRoot.transform,
            Marker,
            Compiled,
            UnstableRoots,
            UnsupportedConfiguration);
    }

    internal static (PropSpawner, PropGrouper) ValidateMarker(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        JalletixHookedPropGenerationAuthoring Marker,
        bool Compiled,
        IReadOnlyList<Transform> UnstableRoots,
        Func<Component, bool> UnsupportedConfiguration = null)
    {
        // Only an enabled marker counts, and its own transform becomes the source root.
        if (!Marker.enabled)
            throw new ArgumentException("Hooked generation source is disabled.");
        return ValidateRoot(Template, Floor, Campfire, Marker.transform, Marker,
            Compiled, UnstableRoots, UnsupportedConfiguration);
    }

    /// <summary>
    /// With no marker, Root must carry no JalletixHookedPropGenerationAuthoring, and Compiled is false.
    /// </summary>
    internal static (PropSpawner, PropGrouper) ValidateSelection(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        Transform Root,
        IReadOnlyList<Transform> UnstableRoots)
    {
        return ValidateRoot(Template, Floor, Campfire, Root, null, false,
            UnstableRoots, null);
    }

    private static (PropSpawner, PropGrouper) ValidateRoot(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        Transform Root,
        JalletixHookedPropGenerationAuthoring Marker,
        bool Compiled,
        IReadOnlyList<Transform> UnstableRoots,
        Func<Component, bool> UnsupportedConfiguration)
    {
        // The source must pass DiscoverableWhenActivated for Template and lie under Floor or
        // Campfire. It must carry exactly one marker when Marker is given, or none when Marker is
        // null.
        if (!TransformOwnership.DiscoverableWhenActivated(Template, Root) ||
            (!TransformOwnership.Contains(Floor, Root) &&
                !TransformOwnership.Contains(Campfire, Root)) ||
            Root.GetComponents<JalletixHookedPropGenerationAuthoring>().Length != (Marker != null ? 1 : 0))
            throw new ArgumentException("Hooked generation requires one active source under FloorRoot or CampfireRoot.");

        // Walks ancestors up to, but not including, Template. Because && binds tighter than ||, a
        // VariationSwapper ancestor passes only alongside JalletixVariationAuthoring on the same
        // transform.
        for (Transform ancestor = Root.parent; ancestor && ancestor != Template;
            ancestor = ancestor.parent) {
            if (ancestor.GetComponent<PropSpawner>() ||
                ancestor.GetComponent<JALLETIXFinalGeneration>() ||
                ancestor.GetComponent<JalletixHookedPropGenerationAuthoring>() ||
                ancestor.GetComponent<JALLETIXCriticalGeneration>() ||
                ancestor.GetComponent<VariationSwapper>() &&
                    !ancestor.GetComponent<JalletixVariationAuthoring>() ||
                ancestor.GetComponent<VariantObject>()) {
                throw new ArgumentException("Hooked generation belongs to another generator.");
            }
        }
        // Root may not lie under any transform in UnstableRoots, as tested by
        // TransformOwnership.Contains.
        foreach (Transform unstableRoot in UnstableRoots)
        {
            if (TransformOwnership.Contains(unstableRoot, Root))
                throw new ArgumentException("Hooked generation cannot belong to a selectable variation.");
        }

        // Only spawners on Root itself count here, while groupers are searched through the whole
        // subtree, inactive objects included.
        PropSpawner[] roots = Root.GetComponents<PropSpawner>();
        PropGrouper[] explicitGroupers = Root.GetComponentsInChildren<PropGrouper>(true);
        // The conditional binds after ||, so one grouper is required when Compiled is true or Root
        // has no spawner, and none otherwise. A spawner on Root also requires Root to have no
        // children. For example, an uncompiled Root with one spawner and no children passes with
        // zero groupers, while a compiled one needs a grouper on Root itself.
        if (roots.Length > 1 ||
            roots.Length == 1 && Root.childCount != 0 ||
            explicitGroupers.Length != (Compiled || roots.Length == 0 ? 1 : 0) ||
            explicitGroupers.Length == 1 && explicitGroupers[0].transform != Root)
            throw new ArgumentException("Hooked generation requires a source grouper or one spawner leaf.");

        // Besides the kinds listed, any marker other than Marker fails. With ValidateSelection's
        // null Marker, every marker in the subtree is rejected.
        foreach (Component component in Root.GetComponentsInChildren<Component>(true))
        {
            if (!component ||
                component is ILevelGenFinalizer or JALLETIXFinalGeneration
                    or JALLETIXCriticalGeneration
                    or JalletixVariationAuthoring or VariantObjectSelector
                    or VariantObject
                    or VariationSwapper or ChildMaterialSwapper
                    or RockMaterialSwapper
                    or global::Campfire or JalletixCampfireAuthoring or Photon.Pun.PhotonView
                    or JalletixLuggageAuthoring
                    or JalletixItemSpawnerAuthoring
                    or JalletixRestPointAuthoring
                    or JalletixHangingRopeAuthoring
                    or JalletixStatueAuthoring
                    or JalletixAmuletSpawnerAuthoring
                    ||
                    UnsupportedPresentation(component) ||
                    (UnsupportedConfiguration != null &&
                    UnsupportedConfiguration(component)) ||
                    (component is JalletixHookedPropGenerationAuthoring Source &&
                    Source != Marker))
            {
                throw new ArgumentException("Hooked source contains a missing script or another managed generator, fixture, or presentation component.");
            }
        }

        // Every generation step in the subtree, Root included, must be an enabled spawner with no
        // children whose exact type is the base, line or sphere class.
        foreach (LevelGenStep step in Root.GetComponentsInChildren<LevelGenStep>(true))
        {
            if (step is not PropSpawner spawner || !spawner.enabled || spawner.transform.childCount != 0 ||
                spawner.GetType() != typeof(PropSpawner) &&
                    spawner.GetType() != typeof(PropSpawner_Line) &&
                    spawner.GetType() != typeof(PropSpawner_Sphere))
            {
                throw new ArgumentException("Hooked generation supports only enabled base, line, or sphere spawner leaves.");
            }
        }
        // Returns the spawner on Root, or null when Root has none. The grouper is null only for an
        // uncompiled Root that holds a single spawner.
        return (
            roots.Length == 0 ? null : roots[0],
            explicitGroupers.Length == 0 ? null : explicitGroupers[0]);
    }

    internal static IReadOnlyList<Transform> UnstableRoots(
        JalletixBiomeDefinition Definition)
    {
        return UnstableRoots(Definition.RootPrefab.transform);
    }

    /// <summary>
    /// Collects every entry root of every variation authoring under Template, inactive ones
    /// included. A null entry or a missing root throws rather than being skipped.
    /// </summary>
    internal static IReadOnlyList<Transform> UnstableRoots(Transform Template)
    {
        List<Transform> result = new();
        foreach (JalletixVariationAuthoring authoring in
            Template.GetComponentsInChildren<JalletixVariationAuthoring>(true)) {
            foreach (JalletixVariationEntry entry in authoring.Entries) {
                if (entry == null || !entry.Root)
                    throw new ArgumentException("Hooked generation references invalid variation roots.");
                result.Add(entry.Root.transform);
            }
        }

        return result;
    }

    internal static Action[] ValidateActions(
        JalletixEffectZoneAuthoring Zone,
        bool Generated,
        IReadOnlyList<JalletixHookedPropGenerationAuthoring> Targets,
        Dictionary<JalletixHookedPropGenerationAuthoring, JalletixEffectZoneAuthoring> Owners)
    {
        // Rejects zones with more than 256 actions, generated zones with prop triggers, and looped
        // zones with no actions. It also rejects zones that would do nothing: no effects, an empty
        // occupancy hook, no actions and fog left as Preserve.
        long count = Zone.ActionCount;
        if (count > 256 ||
            (Generated && Zone.PropTriggers.Count != 0) ||
            Zone.Looped && count == 0 ||
            Zone.Effects.Count == 0 && Zone.OccupancyHook.Length == 0 && count == 0 &&
            Zone.EnvironmentFog == JalletixEffectZoneEnvironmentFog.Preserve)
        {
            throw new ArgumentException("Effect zone has no configured action or contains unsupported generated actions.");
        }

        // A zone with no prop triggers yields no actions and claims no targets.
        if (Zone.PropTriggers.Count == 0)
            return Array.Empty<Action>();
        // The reader turns a null trigger into an ArgumentException inside the parse loop.
        Action[] result = ParseActions(Zone.transform, Zone.Looped,
            Zone.PropTriggers.Count,
            Index => {
                JalletixEffectZonePropTrigger Trigger = Zone.PropTriggers[Index]
                    ?? throw new ArgumentException("Effect zone has a missing generation action.");
                return (Trigger.Transition, Trigger.Target);
            }, Targets, Owners);
        // Ownership is written only after ParseActions returns, so a failed zone claims nothing. A
        // later zone that names the same target then fails in ParseActions, because the owner's
        // transform differs from its own.
        foreach (JalletixEffectZonePropTrigger Trigger in Zone.PropTriggers)
            Owners[Trigger.Target] = Zone;
        return result;
    }

    /// <summary>
    /// Parses caller-supplied pairs under the same rules, but takes a read-only owner map and
    /// records no ownership.
    /// </summary>
    internal static Action[] ValidateActionSelection(
        Transform Zone,
        bool Looped,
        IReadOnlyList<(JalletixEffectZoneTransition, JalletixHookedPropGenerationAuthoring)> Triggers,
        IReadOnlyList<JalletixHookedPropGenerationAuthoring> Targets,
        IReadOnlyDictionary<JalletixHookedPropGenerationAuthoring, JalletixEffectZoneAuthoring> Owners)
    {
        return ParseActions(Zone, Looped, Triggers.Count, Index => Triggers[Index],
            Targets, Owners);
    }

    private static Action[] ParseActions(
        Transform Zone,
        bool Looped,
        int Count,
        Func<int, (JalletixEffectZoneTransition, JalletixHookedPropGenerationAuthoring)> Read,
        IReadOnlyList<JalletixHookedPropGenerationAuthoring> Targets,
        IReadOnlyDictionary<JalletixHookedPropGenerationAuthoring, JalletixEffectZoneAuthoring> Owners)
    {
        // A looped zone needs at least one action, and no zone may have more than 256.
        if (Looped && Count == 0 || Count > 256)
            throw new ArgumentException("Effect zone generation action count is invalid.");
        Action[] result = new Action[Count];
        HashSet<(JalletixEffectZoneTransition, JalletixHookedPropGenerationAuthoring)> seen = new();
        for (int index = 0; index < Count; index++)
        {
            (JalletixEffectZoneTransition Transition,
                JalletixHookedPropGenerationAuthoring Target) Action = Read(index);
            // Only Enter and Exit are allowed, and the target must exist and must not generate on
            // load. Each transition-target pair may appear once, so the same target can still
            // appear once for Enter and once for Exit.
            if (Action.Transition is not JalletixEffectZoneTransition.Enter
                and not JalletixEffectZoneTransition.Exit ||
                !Action.Target || Action.Target.GenerateOnLoad ||
                !seen.Add(Action))
                throw new ArgumentException("Effect zone contains a missing, duplicate, or invalid generation action.");

            // A linear search takes the first position where Targets holds the same object; with
            // Targets [A, B], an action on B gets index 1.
            int targetIndex = -1;
            for (int candidate = 0; candidate < Targets.Count; candidate++)
                if (Targets[candidate] == Action.Target)
                {
                    targetIndex = candidate;
                    break;
                }
            // The target must be in Targets and either unclaimed or claimed by this same zone's
            // transform. A target claimed by another zone fails.
            if (targetIndex < 0 ||
                Owners.TryGetValue(Action.Target, out JalletixEffectZoneAuthoring Owner) &&
                Owner.transform != Zone)
                throw new ArgumentException("Effect zone generation target is outside this biome or belongs to another zone.");
            result[index] = new Action(Action.Transition, targetIndex);
        }
        return result;
    }
}
