/*
 * Checks that authored Unity prefab hierarchies for level features have the shape the native
 * spawning code expects, throwing ArgumentException with parameter name "definition" at the first
 * rule broken. A campfire root must hold either one staged authored Campfire or one PropSpawner
 * factory whose props can yield a Campfire, and such a factory must match a fixed single-spawn
 * setup. An optional RespawnChest must be placed directly rather than generated. Ownership,
 * reachability and spawner-path questions all go through TransformOwnership. Alongside these,
 * RegisteredBiomeGroup checks that its segments connect in order and writes them to a binary
 * manifest, and CleanupOperations gathers exceptions from several steps to rethrow once.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace JALLETIX.Library
{
internal static class NativePrefabContracts
{
    /// <summary>
    /// Returns the spawner's own list field by reference, so a caller can read it or assign a
    /// different list through the ref.
    /// </summary>
    internal static ref List<IValidationConstraint> ValidationConstraints(PropSpawner Spawner)
    {
        return ref Spawner.validationConstraints;
    }

    /// <summary>
    /// Decides between the authored and generated campfire cases, then hands off to
    /// ValidateCampfire or ValidateCampfireFactory. Passing true to GetComponentsInChildren counts
    /// inactive children too, so a hidden second Campfire still fails.
    /// </summary>
    internal static void ValidateCampfireRoot(UnityEngine.Transform segmentRoot, UnityEngine.Transform campfireRoot, string name, bool requireUnassignedView = true)
    {
        if (segmentRoot == null || campfireRoot == null)
        {
            throw new ArgumentException("The " + name + " must have valid feature roots.", "definition");
        }
        var authored = campfireRoot.GetComponentsInChildren<global::Campfire>(true);
        if (authored.Length > 1) throw new ArgumentException("The " + name + " contains more than one authored Campfire.", "definition");
        // The factory found under segmentRoot is passed into the second scan, so a factory found
        // by both scans, or one in each, throws as a duplicate.
        var factory = FindCampfireFactory(segmentRoot, campfireRoot, null, name);
        if (segmentRoot != campfireRoot) factory = FindCampfireFactory(campfireRoot, campfireRoot, factory, name);
        // With no authored Campfire, a factory is the only way to get one, so its absence is an
        // error.
        if (authored.Length == 0)
        {
            if (factory == null) throw new ArgumentException("The " + name + " must contain one authored Campfire or one generated Campfire factory.", "definition");
            ValidateCampfireFactory(factory, campfireRoot, name, requireUnassignedView);
            return;
        }
        // Both an authored Campfire and a factory would give two campfires, so this mix is
        // rejected.
        if (factory != null) throw new ArgumentException("The " + name + " cannot contain both an authored Campfire and a Campfire factory.", "definition");
        var authorings = campfireRoot.GetComponentsInChildren<JalletixCampfireAuthoring>(true);
        // The single JalletixCampfireAuthoring must sit on the Campfire's own GameObject and name
        // that GameObject as its Root.
        if (
            authorings.Length != 1 ||
            authorings[0] == null ||
            authorings[0].gameObject != authored[0].gameObject ||
            authorings[0].Root != authored[0].gameObject)
        {
            throw new ArgumentException("The " + name + " authored Campfire must be the staged model-first campfire root.", "definition");
        }
        ValidateCampfire(authored[0], campfireRoot, name, requireUnassignedView);
    }

    /// <summary>
    /// Shared by authored campfires, with the campfire root as owner, and by factory candidates,
    /// with the candidate prefab as owner. Checks placement first, then networking, then morale
    /// values, then presentation references.
    /// </summary>
    internal static void ValidateCampfire(global::Campfire campfire, UnityEngine.Transform owner, string name, bool requireUnassignedView)
    {
        if (
            campfire == null ||
            campfire.enabled == false ||
            TransformOwnership.Contains(owner, campfire.transform) == false ||
            TransformOwnership.DiscoverableWhenActivated(owner, campfire.transform) == false ||
            TransformOwnership.HasPropSpawnerInPath(owner, campfire.transform))
        {
            throw new ArgumentException("The " + name + " Campfire must be enabled, active when its root is activated, and outside every PropSpawner hierarchy.", "definition");
        }
        // GetComponents looks only at the Campfire's own GameObject, so a PhotonView on a child
        // does not count.
        var views = campfire.GetComponents<Photon.Pun.PhotonView>();
        if (
            views.Length != 1 ||
            views[0] == null ||
            views[0].enabled == false ||
            (requireUnassignedView && views[0].ViewID != 0))
        {
            throw new ArgumentException("The " + name + " Campfire must own one enabled PhotonView on the same GameObject, unassigned in source assets.", "definition");
        }
        // A NaN radius passes the <= 0 test because NaN comparisons are false; the IsFinite check
        // is what rejects NaN and infinity.
        if (campfire.moraleBoostRadius <= 0f ||
            float.IsFinite(campfire.moraleBoostRadius) == false ||
            float.IsFinite(campfire.moraleBoostBaseline) == false ||
            float.IsFinite(campfire.moraleBoostPerAdditionalScout) == false)
        {
            throw new ArgumentException("The " + name + " Campfire must use a positive finite morale radius and finite morale values.", "definition");
        }
        var presentation = false;
        // One enabled, reachable renderer outside any spawner path is enough, so the loop stops at
        // the first.
        foreach (var renderer in campfire.GetComponentsInChildren<UnityEngine.Renderer>(true))
        {
            if (renderer != null && renderer.enabled && TransformOwnership.DiscoverableWhenActivated(owner, renderer.transform) && TransformOwnership.HasPropSpawnerInPath(owner, renderer.transform) == false) { presentation = true; break; }
        }
        if (
            campfire.fireParticles == null ||
            campfire.smokeParticlesOff == null ||
            campfire.smokeParticlesLit == null ||
            campfire.logRoot == null ||
            TransformOwnership.Contains(owner, campfire.fireParticles.transform) == false ||
            TransformOwnership.Contains(owner, campfire.smokeParticlesOff.transform) == false ||
            TransformOwnership.Contains(owner, campfire.smokeParticlesLit.transform) == false ||
            TransformOwnership.Contains(owner, campfire.logRoot) == false ||
            TransformOwnership.HasPropSpawnerInPath(owner, campfire.fireParticles.transform) ||
            TransformOwnership.HasPropSpawnerInPath(owner, campfire.smokeParticlesOff.transform) ||
            TransformOwnership.HasPropSpawnerInPath(owner, campfire.smokeParticlesLit.transform) ||
            TransformOwnership.HasPropSpawnerInPath(owner, campfire.logRoot) ||
            presentation == false)
        {
            throw new ArgumentException("The " + name + " Campfire is missing a stable renderer, particle systems, or log root outside every PropSpawner hierarchy.", "definition");
        }
    }

    /// <summary>
    /// Returns the single active PropSpawner under featureRoot that can produce a Campfire, or the
    /// factory passed in if none is found.
    /// </summary>
    private static PropSpawner FindCampfireFactory(UnityEngine.Transform featureRoot, UnityEngine.Transform campfireRoot, PropSpawner factory, string name)
    {
        foreach (var spawner in featureRoot.GetComponentsInChildren<PropSpawner>(true))
        {
            // Disabled spawners, spawners not reachable when the root activates, and spawners that
            // cannot yield a Campfire are ignored.
            if (spawner != null && spawner.enabled && TransformOwnership.DiscoverableWhenActivated(featureRoot, spawner.transform) && CanCreateCampfire(spawner))
            {
                // Placement is checked before the duplicate test, so a second factory outside the
                // campfire root reports the placement error.
                if (TransformOwnership.Contains(campfireRoot, spawner.transform) == false) throw new ArgumentException("The " + name + " Campfire factory must be under the Campfire root.", "definition");
                if (factory != null) throw new ArgumentException("The " + name + " contains more than one active Campfire factory.", "definition");
                factory = spawner;
            }
        }
        return factory;
    }

    /// <summary>
    /// Each top-level check starts with a fresh visited set, so results do not leak between
    /// spawners.
    /// </summary>
    private static bool CanCreateCampfire(PropSpawner spawner)
    {
        return ContainsCampfire(EffectiveProps(spawner), new HashSet<UnityEngine.GameObject>());
    }

    private static bool ContainsCampfire(UnityEngine.GameObject[] candidates, HashSet<UnityEngine.GameObject> visited)
    {
        if (candidates == null) return false;
        foreach (var candidate in candidates) if (ContainsCampfire(candidate, visited)) return true;
        return false;
    }

    private static bool ContainsCampfire(UnityEngine.GameObject candidate, HashSet<UnityEngine.GameObject> visited)
    {
        // visited.Add returns false for a prefab already seen, which stops cycles where spawners'
        // props refer back to each other.
        if (candidate == null || candidate.activeSelf == false || visited.Add(candidate) == false) return false;
        // An enabled Campfire in the candidate, reachable once the candidate activates, answers
        // true without looking at nested spawners.
        foreach (var campfire in candidate.GetComponentsInChildren<global::Campfire>(true)) if (campfire != null && campfire.enabled && TransformOwnership.DiscoverableWhenActivated(candidate.transform, campfire.transform)) return true;
        // Otherwise recurses into nested enabled spawners' effective props, sharing one visited
        // set across the whole search.
        foreach (var spawner in candidate.GetComponentsInChildren<PropSpawner>(true)) if (spawner != null && spawner.enabled && TransformOwnership.DiscoverableWhenActivated(candidate.transform, spawner.transform) && ContainsCampfire(EffectiveProps(spawner), visited)) return true;
        return false;
    }

    private static void ValidateCampfireFactory(PropSpawner factory, UnityEngine.Transform campfireRoot, string name, bool requireUnassignedView)
    {
        // Comparing GetType exactly rejects subclasses of PropSpawner, not just unrelated types.
        if (
            factory.GetType() != typeof(PropSpawner) ||
            factory.enabled == false ||
            TransformOwnership.Contains(campfireRoot, factory.transform) == false ||
            TransformOwnership.DiscoverableWhenActivated(campfireRoot, factory.transform) == false)
        {
            throw new ArgumentException("The " + name + " Campfire factory must be an enabled discoverable native PropSpawner.", "definition");
        }
        // The factory's own component is not counted; only PropSpawners on its parents up to
        // campfireRoot count.
        if (HasPropSpawnerAncestor(campfireRoot, factory.transform))
            throw new ArgumentException("The " + name + " Campfire factory cannot belong to another PropSpawner hierarchy.", "definition");
        if (TransformOwnership.HasConfigurationBranch(campfireRoot, factory.transform))
            throw new ArgumentException("The " + name + " Campfire factory cannot belong to a mutually exclusive configuration branch.", "definition");
        // Pins every setting that could change how many campfires spawn or where: no area, no
        // raycast, exactly one spawn, no random count, full chance, no spawns yet, and no
        // post-spawn steps.
        if (
            factory.area != UnityEngine.Vector2.zero ||
            factory.raycastPosition ||
            factory.nrOfSpawns != 1 ||
            factory.randomSpawns ||
            factory.minSpawnCount != 0 ||
            factory.chanceToUseSpawner.Equals(1f) == false ||
            factory.currentSpawns != 0 ||
            factory.syncTransforms == false ||
            factory.overrideProps ||
            factory.overridePropsList != null ||
            ValidCampfireModifiers(factory.modifiers) == false ||
            ValidCampfireConstraints(factory.constraints) == false ||
            factory.postConstraints == null || factory.postConstraints.Count != 0 ||
            factory.postSpawnBehaviors == null || factory.postSpawnBehaviors.Count != 0)
        {
            throw new ArgumentException("The " + name + " Campfire factory does not match the deterministic native fixture.", "definition");
        }
        // overrideProps was required to be false above, so props is the effective candidate list
        // here.
        var candidates = factory.props;
        if (candidates == null || candidates.Length <= 0)
            throw new ArgumentException("The " + name + " Campfire factory has no prefab candidates.", "definition");
        // Null entries are skipped, but at least one element must exist.
        foreach (var candidate in candidates)
            if (candidate != null)
                ValidateCampfireCandidate(candidate, name, requireUnassignedView);
    }

    /// <summary>
    /// A null or empty list fails. Every modifier must be unmuted and of one of the listed exact
    /// types, with exactly one Campfire_Set_Segment.
    /// </summary>
    private static bool ValidCampfireModifiers(System.Collections.Generic.IReadOnlyList<PropSpawnerMod> modifiers)
    {
        if (modifiers == null) return false;
        var factories = 0;
        foreach (var modifier in modifiers)
        {
            if (modifier == null || modifier.mute) return false;
            var type = modifier.GetType();
            if (type == typeof(Campfire_Set_Segment)) factories++;
            else if (type != typeof(PSM_SetForwardRotationToNormal) &&
                     type != typeof(PSM_SetUpRotationToNormal) &&
                     type != typeof(PSM_SnapPosition) &&
                     type != typeof(PSM_SpecificRotation)) return false;
        }
        // For example, Campfire_Set_Segment plus PSM_SnapPosition gives factories 1 and passes,
        // while two Campfire_Set_Segment entries give 2 and fail.
        return factories == 1;
    }

    private static bool ValidCampfireConstraints(System.Collections.Generic.IReadOnlyList<PropSpawnerConstraint> constraints)
    {
        // An empty list passes. Otherwise the list must hold exactly one unmuted
        // JalletixNoPropSpawnConstraint, and a null list fails.
        if (constraints != null && constraints.Count == 0) return true;
        if (constraints == null || constraints.Count != 1) return false;
        var constraint = constraints[0];
        return constraint is JalletixNoPropSpawnConstraint && constraint.mute == false;
    }

    /// <summary>
    /// Validates one prefab a factory could spawn, treating the prefab itself as the owner root.
    /// </summary>
    private static void ValidateCampfireCandidate(UnityEngine.GameObject candidate, string name, bool requireUnassignedView)
    {
        if (candidate.activeSelf == false) throw new ArgumentException("The " + name + " Campfire factory has an inactive prefab candidate.", "definition");
        // Respawn chests and luggage are not allowed inside a generated campfire candidate.
        if (candidate.GetComponentsInChildren<RespawnChest>(true).Length != 0 || candidate.GetComponentsInChildren<JalletixLuggageAuthoring>(true).Length != 0) throw new ArgumentException("The " + name + " Campfire factory candidate cannot contain RespawnChest or JalletixLuggageAuthoring.", "definition");
        var campfires = candidate.GetComponentsInChildren<global::Campfire>(true);
        if (campfires.Length != 1) throw new ArgumentException("The " + name + " Campfire factory candidate must contain exactly one Campfire.", "definition");
        // The suffix on name marks errors as coming from a candidate rather than from the authored
        // root.
        ValidateCampfire(campfires[0], candidate.transform, name + " generated candidate", requireUnassignedView);
    }

    /// <summary>
    /// Returns the feature's one directly placed RespawnChest, or null if it has none.
    /// </summary>
    internal static RespawnChest ValidateOptionalRespawn(UnityEngine.Transform featureRoot, string name, bool requireUnassignedView = true)
    {
        // Unlike the factory search, disabled spawners are checked too; only reachability filters
        // them.
        foreach (var spawner in featureRoot.GetComponentsInChildren<PropSpawner>(true))
        {
            if (spawner != null && TransformOwnership.DiscoverableWhenActivated(featureRoot, spawner.transform))
            {
                var props = spawner.props;
                // Reads props directly, not EffectiveProps, and stops at the first candidate
                // holding a RespawnChest.
                if (props != null) foreach (var candidate in props) if (candidate != null && candidate.GetComponentInChildren<RespawnChest>(true) != null) throw new ArgumentException("The " + name + " cannot generate RespawnChest from a PropSpawner; its respawn bindings must exist before feature generation.", "definition");
            }
        }
        var chests = featureRoot.GetComponentsInChildren<RespawnChest>(true);
        // Zero chests is allowed because the respawn point is optional.
        if (chests.Length == 0) return null;
        if (chests.Length != 1) throw new ArgumentException("The " + name + " contains more than one RespawnChest.", "definition");
        ValidateRespawn(chests[0], featureRoot, name, requireUnassignedView);
        return chests[0];
    }

    /// <summary>
    /// Requires an enabled, reachable chest with a skeleton it owns, neither under a PropSpawner,
    /// and one enabled PhotonView and Animator on the chest's GameObject.
    /// </summary>
    internal static void ValidateRespawn(RespawnChest chest, UnityEngine.Transform owner, string name, bool requireUnassignedView)
    {
        if (
            chest == null ||
            chest.enabled == false ||
            TransformOwnership.Contains(owner, chest.transform) == false ||
            TransformOwnership.DiscoverableWhenActivated(owner, chest.transform) == false ||
            chest.skeleton == null ||
            TransformOwnership.Contains(owner, chest.skeleton.transform) == false ||
            TransformOwnership.HasPropSpawnerInPath(owner, chest.transform) ||
            TransformOwnership.HasPropSpawnerInPath(owner, chest.skeleton.transform))
        {
            throw new ArgumentException("The " + name + " RespawnChest must be enabled, discoverable, and reference an owned skeleton outside every PropSpawner hierarchy.", "definition");
        }
        var views = chest.GetComponents<Photon.Pun.PhotonView>();
        var animators = chest.GetComponents<UnityEngine.Animator>();
        if (
            views.Length != 1 ||
            views[0] == null ||
            views[0].enabled == false ||
            (requireUnassignedView && views[0].ViewID != 0) ||
            animators.Length != 1 ||
            animators[0] == null ||
            animators[0].enabled == false)
        {
            throw new ArgumentException("The " + name + " RespawnChest must own one enabled PhotonView and Animator on the same GameObject, with its source PhotonView unassigned.", "definition");
        }
    }

    /// <summary>
    /// True only when the model has at least one enabled, reachable MeshRenderer and at least one
    /// enabled, reachable Collider. Renderers are checked first, so a model with colliders but no
    /// mesh returns false.
    /// </summary>
    internal static bool HasPresentation(UnityEngine.GameObject ModelRoot)
    {
        var visual = false;
        foreach (var renderer in ModelRoot.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            if (renderer != null && renderer.enabled && TransformOwnership.DiscoverableWhenActivated(ModelRoot.transform, renderer.transform))
            {
                visual = true;
                break;
            }
        if (visual == false)
            return false;

        foreach (var collider in ModelRoot.GetComponentsInChildren<UnityEngine.Collider>(true))
            if (collider != null && collider.enabled && TransformOwnership.DiscoverableWhenActivated(ModelRoot.transform, collider.transform))
                return true;

        return false;
    }

    /// <summary>
    /// Walks from Value's parent up to and including Root, so a PropSpawner on Root counts but one
    /// on Value itself does not. Value equal to Root, or outside Root, returns false.
    /// </summary>
    internal static bool HasPropSpawnerAncestor(UnityEngine.Transform Root, UnityEngine.Transform Value)
    {
        if (Value == Root ||
            TransformOwnership.Contains(Root, Value) == false)
            return false;

        for (var Ancestor = Value.parent; Ancestor != null; Ancestor = Ancestor.parent)
        {
            if (Ancestor.GetComponent<PropSpawner>() != null)
                return true;
            if (Ancestor == Root)
                return false;
        }
        return false;

    }

    /// <summary>
    /// The override list is used only when the flag is set and the list exists; otherwise props is
    /// returned, which may be null.
    /// </summary>
    internal static UnityEngine.GameObject[] EffectiveProps(PropSpawner Spawner)
    {
        return
            Spawner.overrideProps &&
            Spawner.overridePropsList != null
                ? Spawner.overridePropsList.gameObjects
                : Spawner.props;
    }
}

/// <summary>
/// Ordered chain of prefix segments leading into an owner segment, checked for matching connectors
/// when constructed.
/// </summary>
internal sealed class RegisteredBiomeGroup
{
    private readonly JalletixBiomeGroupContract Contract;

    internal RegisteredBiomeGroup(
        JalletixBiomeGroupContract Contract,
        RegisteredSegment Owner,
        RegisteredSegment[] Prefixes)
    {
        // Connectors are checked before any field is set, so a failed check leaves no partly built
        // group.
        ValidateConnectors(Owner, Prefixes);
        this.Contract = Contract;
        this.Owner = Owner;
        this.Prefixes = new System.Collections.ObjectModel.ReadOnlyCollection<RegisteredSegment>(Prefixes);
    }

    internal RegisteredSegment Owner { get; }
    internal System.Collections.Generic.IReadOnlyList<RegisteredSegment> Prefixes { get; }

    internal void Validate()
    {
        Contract.ValidateSource();
    }

    /// <summary>
    /// Prefixes[0] is read unguarded, so an empty array throws IndexOutOfRangeException.
    /// </summary>
    private static void ValidateConnectors(
        RegisteredSegment Owner,
        RegisteredSegment[] Prefixes)
    {
        var previous = Prefixes[0];
        // The loop runs one extra step to join the last prefix to Owner. With two prefixes it
        // checks P0 to P1, then P1 to Owner.
        for (var Index = 1; Index <= Prefixes.Length; Index++)
        {
            var next = Index == Prefixes.Length ? Owner : Prefixes[Index];
            // Each connector rotation is the segment's template rotation composed with the
            // connector's local rotation, giving the rotation in the template's space.
            JalletixConnectorContract.Require(
                Owner.BiomeId,
                previous.Id,
                previous.Exit.Connector,
                previous.TemplatePose.rotation * previous.Exit.LocalPose.rotation,
                next.Id,
                next.Entry.Connector,
                next.TemplatePose.rotation * next.Entry.LocalPose.rotation);
            previous = next;
        }
    }

    /// <summary>
    /// Writes the owner's BiomeId, then the prefix count as an int, then each prefix's BiomeId in
    /// order; a reader must follow the same order.
    /// </summary>
    internal void WriteManifest(System.IO.BinaryWriter Writer)
    {
        Writer.Write(Owner.BiomeId);
        Writer.Write(Prefixes.Count);
        foreach (var Prefix in Prefixes)
            Writer.Write(Prefix.BiomeId);
    }
}

/// <summary>
/// Holds the segment and group lists as given, with no copying or checks.
/// </summary>
internal sealed class SegmentRegistrySnapshot
{
    internal SegmentRegistrySnapshot(
        System.Collections.Generic.IReadOnlyList<RegisteredSegment> Segments,
        System.Collections.Generic.IReadOnlyList<RegisteredBiomeGroup> Groups)
    {
        this.Segments = Segments;
        this.Groups = Groups;
    }

    internal System.Collections.Generic.IReadOnlyList<RegisteredSegment> Segments { get; }
    internal System.Collections.Generic.IReadOnlyList<RegisteredBiomeGroup> Groups { get; }
}

internal static class CleanupOperations
{
    /// <summary>
    /// Runs Operation and records any exception instead of letting it escape, creating the list
    /// only on the first failure.
    /// </summary>
    internal static void Capture(ref System.Collections.Generic.List<System.Exception> Failures, System.Action Operation)
    {
        try { Operation(); }
        catch (System.Exception Exception) { (Failures ??= new System.Collections.Generic.List<System.Exception>()).Add(Exception); }
    }

    /// <summary>
    /// A null list means nothing failed, and the method returns. One failure goes to
    /// ExceptionPropagation.Throw unwrapped; more than one is wrapped in an AggregateException with
    /// Message.
    /// </summary>
    internal static void Throw(System.Collections.Generic.List<System.Exception> Failures, string Message)
    {
        if (Failures != null && Failures.Count == 1) ExceptionPropagation.Throw(Failures[0]);
        if (Failures != null) throw new System.AggregateException(Message, Failures);
    }
}
}
