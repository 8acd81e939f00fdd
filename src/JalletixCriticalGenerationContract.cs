/*
 * Validates a Critical Generation scope inside a biome prefab and returns the generation
 * components found in it, throwing InvalidOperationException with Context prefixed at the first
 * rule broken. ValidateScope checks where the scope sits, walks its ancestors up to the prefab
 * root, then gathers admitted components, each of which must also pass RequireEarly.
 * ValidateMarker is a separate check on the marker component itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal static class JalletixCriticalGenerationContract
{
    /// <summary>
    /// The returned order is LevelGenStep components in GetComponentsInChildren order, then, only
    /// when SourceAuthoring is true, amulet spawner authorings and then child prop authorings; an
    /// empty result is never returned.
    /// </summary>
    internal static Component[] ValidateScope(JalletixBiomePrefabAnchors Anchors, Transform Scope, string Context, bool SourceAuthoring)
    {
        Transform Root = Anchors.transform,
                  Floor = Anchors.FloorRoot.transform,
                  Campfire = Anchors.CampfireRoot.transform;
        // The equality test rejects a scope contained by both roots or by neither, so exactly one
        // Contains call must be true; being one of the two roots itself is also rejected.
        if ((Scope == Floor) ||
            (Scope == Campfire) ||
            (TransformOwnership.Contains(Floor, Scope) == TransformOwnership.Contains(Campfire, Scope)))
            throw new InvalidOperationException(Context + " must be a strict descendant of exactly one FloorRoot or CampfireRoot.");
        if (!Scope.gameObject.activeSelf)
            throw new InvalidOperationException(Context + " must be active in the source prefab.");
        // GetComponentsInChildren includes Scope itself, so a marker on Scope is allowed while any
        // marker on a descendant, active or not, counts as an overlap.
        foreach (JALLETIXCriticalGeneration Marker in Scope.GetComponentsInChildren<JALLETIXCriticalGeneration>(true))
            if (Marker.transform != Scope)
                throw new InvalidOperationException(Context + " overlaps another Critical Generation block.");
        if (Scope.GetComponentInChildren<JALLETIXFinalGeneration>(true))
            throw new InvalidOperationException(Context + " overlaps a Final Generation block.");
        // Walks ancestors from the parent up to, but not including, Root; if Root is not above
        // Scope, the walk runs to the top of the hierarchy.
        for (Transform Cursor = Scope.parent; Cursor && Cursor != Root; Cursor = Cursor.parent)
        {
            if (Cursor.GetComponent<JALLETIXCriticalGeneration>())
                throw new InvalidOperationException(Context + " overlaps another Critical Generation block.");
            if (Cursor.GetComponent<JALLETIXFinalGeneration>())
                throw new InvalidOperationException(Context + " overlaps a Final Generation block.");
            if (Cursor.GetComponent<PropSpawner>())
                throw new InvalidOperationException(Context + " belongs to a PropSpawner's generated-child storage.");
            // An inactive ancestor is allowed only when some JalletixVariationAuthoring on its own
            // parent lists it as an entry Root, so a variation entry may be switched off but any
            // other disabled container may not.
            if (!Cursor.gameObject.activeSelf)
            {
                bool CheckpointOwned = false;
                foreach (JalletixVariationAuthoring Variation in Cursor.parent.GetComponents<JalletixVariationAuthoring>())
                    foreach (JalletixVariationEntry Entry in Variation.Entries)
                        if (Entry?.Root && Entry.Root.transform == Cursor)
                            CheckpointOwned = true;
                if (!CheckpointOwned)
                    throw new InvalidOperationException(Context + " has an inactive non-variation ancestor.");
            }
        }
        List<Component> Speculative = new();
        foreach (LevelGenStep Step in Scope.GetComponentsInChildren<LevelGenStep>(true))
        {
            // The exact type comparison rejects PropSpawner subclasses. The amulet statue subclass
            // is admitted only beneath a JalletixAmuletSpawnerAuthoring.
            if (Step.GetType() != typeof(PropSpawner)
                && Step is not JalletixEntityZoneAuthoring and not JalletixHazardZoneAuthoring
                && (Step is not Peak.PropSpawner_AmuletStatues || !Step.GetComponentInParent<JalletixAmuletSpawnerAuthoring>(true)))
                throw new InvalidOperationException(Context + " contains unsupported primary step '" + Step.GetType().FullName + "'. Use an admitted PropSpawner source.");
            RequireEarly(Step.transform, Root, Context);
            // A step on Scope itself is exempt; deeper steps are tested from Scope to their
            // parent, so this covers a spawner above the step inside the scope.
            if (Step.transform != Scope && Step.transform.parent && TransformOwnership.HasPropSpawnerInPath(Scope, Step.transform.parent))
                throw new InvalidOperationException(Context + " contains a primary step in a PropSpawner's generated-child storage.");
            Speculative.Add(Step);
        }
        // Amulet spawner and child prop authorings are gathered only for source authoring; they
        // must pass the Early check but not the LevelGenStep admission test.
        if (SourceAuthoring)
        {
            foreach (JalletixAmuletSpawnerAuthoring Spawner in Scope.GetComponentsInChildren<JalletixAmuletSpawnerAuthoring>(true))
            {
                RequireEarly(Spawner.transform, Root, Context);
                Speculative.Add(Spawner);
            }
            foreach (JalletixChildPropAuthoring Child in Scope.GetComponentsInChildren<JalletixChildPropAuthoring>(true))
            {
                // Child props must use Immediate timing and have at least one point and one prop,
                // so zero Points with three Props still fails.
                if (Child.Timing != JalletixChildPropTiming.Immediate)
                    throw new InvalidOperationException(Context + " contains child props whose timing is not Immediate.");
                if (Child.Points.Count == 0 || Child.Props.Count == 0)
                    throw new InvalidOperationException(Context + " contains child props without Points or Props.");
                RequireEarly(Child.transform, Root, Context);
                Speculative.Add(Child);
            }
        }
        if (Speculative.Count == 0)
            throw new InvalidOperationException(Context + " contains no supported primary generation step.");
        return Speculative.ToArray();
    }
    
    /// <summary>
    /// All four must hold: activeSelf on the marker's object, the component enabled, exactly one
    /// marker component there, and no PropSpawner on the same object; activeInHierarchy is not
    /// checked.
    /// </summary>
    internal static void ValidateMarker(JALLETIXCriticalGeneration Marker, string Context)
    {
        if (!Marker.enabled || !Marker.gameObject.activeSelf
            || Marker.GetComponents<JALLETIXCriticalGeneration>().Length != 1
            || Marker.GetComponent<PropSpawner>())
            throw new InvalidOperationException(Context + " must be an active, enabled, non-spawner container with exactly one marker.");
    }
    
    /// <summary>
    /// Every PropGrouper on Value and on each ancestor through Root inclusive must use Early
    /// timing; the Root check runs before the break, so groupers on the prefab root count too.
    /// </summary>
    private static void RequireEarly(Transform Value, Transform Root, string Context)
    {
        for (Transform Cursor = Value; Cursor; Cursor = Cursor.parent)
        {
            foreach (PropGrouper Grouper in Cursor.GetComponents<PropGrouper>())
                if (Grouper.timing != PropGrouper.PropGrouperTiming.Early)
                    throw new InvalidOperationException(Context + " contains a step with a non-Early PropGrouper ancestor.");
            if (Cursor == Root)
                break;
        }
    }
}
