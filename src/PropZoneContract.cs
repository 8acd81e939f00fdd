/*
 * Builds and re-checks one contract per prop-zone authoring component found in a template's
 * candidate graph. Each contract ties that component to its root object, its ordered spawners and,
 * for each spawner, the single constraint whose root, volume and inversion match the zone.
 * CreateAll creates and immediately validates every contract while sharing one claimed-spawner set
 * across all zones. Validate, ValidateStableRuntime and TryValidateGenerated re-run the same
 * checks against the template, a runtime copy or a generated copy. WriteManifest serializes the
 * bindings plus each spawner's constraint index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// One validated translated owner of exactly one exported volume, root, and
/// Spawner set.
/// </summary>
internal sealed class PropZoneContract
{
    private readonly AuthoringBindingOwner Owner;
    private readonly ComponentBinding<JalletixPropZoneAuthoring> Component;
    private readonly ObjectBinding Root;
    /// <summary>
    /// Spawners, Constraints and ConstraintIndices are parallel arrays: entry i of each describes
    /// the same spawner, in the order of the authoring component's Spawners list.
    /// </summary>
    private readonly ComponentBinding<PropSpawner>[] Spawners;
    private readonly JalletixPropZoneConstraint[] Constraints;
    private readonly int[] ConstraintIndices;
    /// <summary>
    /// Volume and Inverted are captured at creation, and ValidateResolved rejects any source or
    /// constraint that no longer equals them.
    /// </summary>
    private readonly JalletixZoneVolume Volume;
    private readonly bool Inverted;

    private PropZoneContract(
        AuthoringBindingOwner Owner,
        ComponentBinding<JalletixPropZoneAuthoring> Component,
        ObjectBinding Root,
        ComponentBinding<PropSpawner>[] Spawners,
        JalletixPropZoneConstraint[] Constraints,
        int[] ConstraintIndices,
        JalletixZoneVolume Volume,
        bool Inverted)
    {
        this.Owner = Owner;
        this.Component = Component;
        this.Root = Root;
        this.Spawners = Spawners;
        this.Constraints = Constraints;
        this.ConstraintIndices = ConstraintIndices;
        this.Volume = Volume;
        this.Inverted = Inverted;
    }

    /// <summary>
    /// Forwarded from the owner. ValidateResolved also uses it to make the owner's binding root the
    /// feature owner.
    /// </summary>
    internal bool Generated => Owner.Generated;

    /// <summary>
    /// Throws ArgumentException naming Template on the first invalid zone, so either a contract is
    /// returned for every graph component or the call fails.
    /// </summary>
    internal static PropZoneContract[] CreateAll(
        Transform Template,
        Transform? Floor,
        Transform? Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph,
        out HashSet<PropSpawner> Claimed)
    {
        var components = AuthoringBindingOwner.GraphComponents<
            JalletixPropZoneAuthoring>(Template, Id, Graph, "prop-zone authoring");
        PropZoneContract[] results = new PropZoneContract[components.Count];
        // Shared across all zones, so a spawner listed by two zones, or twice by one zone, fails
        // the Add and throws.
        Claimed = [];
        for (int index = 0; index < results.Length; index++)
        {
            var component = components[index];
            var item = component.Source;
            // A game object carrying more than one authoring component, a missing root, or an
            // empty spawner list is rejected before any spawner is examined.
            if (item.GetComponents<JalletixPropZoneAuthoring>().Length != 1 ||
                !item.Root ||
                item.Spawners.Count == 0)
            {
                throw Invalid(Id, item, true, "an invalid root or empty spawner set");
            }
            var spawners = new ComponentBinding<PropSpawner>[item.Spawners.Count];
            var constraints = new JalletixPropZoneConstraint[spawners.Length];
            var constraintIndices = new int[spawners.Length];
            for (int spawnerRead = 0; spawnerRead < spawners.Length; spawnerRead++)
            {
                var spawner = item.Spawners[spawnerRead];
                // Unity's bool conversion treats destroyed spawners as missing. The spawner must
                // also sit under the owner's binding root.
                if (!spawner ||
                    !Claimed.Add(spawner) ||
                    !TransformOwnership.Contains(
                        component.Owner.BindingRoot, spawner.transform))
                {
                    throw Invalid(Id, item, true,
                        "a missing, foreign, or multiply-owned spawner");
                }
                int count = 0;
                JalletixPropZoneConstraint? translated = null;
                // A spawner with a null constraints list counts zero matches and throws below.
                if (spawner.constraints is { } source)
                {
                    for (int read = 0; read < source.Count; read++)
                    {
                        // Non-prop-zone entries and prop-zone constraints for other roots, volumes
                        // or inversions are skipped. For example, a list of [other, match, other]
                        // gives count 1 and index 1.
                        if (source[read] is not JalletixPropZoneConstraint
                                candidate ||
                            !Matches(
                                candidate,
                                item.transform,
                                item.Volume,
                                item.Inverted))
                        {
                            continue;
                        }
                        count++;
                        translated = candidate;
                        // Records the latest match. With two matches the second index is kept, but
                        // count 2 throws below.
                        constraintIndices[spawnerRead] = read;
                    }
                }
                // Exactly one matching constraint per spawner is required, so the stored index
                // points at an unambiguous entry.
                if (count != 1 || translated == null)
                {
                    throw Invalid(Id, item, true,
                        "an invalid translated constraint");
                }
                spawners[spawnerRead] = ComponentBinding<
                    PropSpawner>.Create(
                        component.Owner.BindingRoot, spawner);
                constraints[spawnerRead] = translated;
            }
            // item.Root was already checked for a missing root at the top of this iteration.
            var contract = new PropZoneContract(
                component.Owner,
                ComponentBinding<JalletixPropZoneAuthoring>.Create(
                    component.Owner.BindingRoot, item),
                ObjectBinding.Create(component.Owner.BindingRoot, item.Root!),
                spawners,
                constraints,
                constraintIndices,
                item.Volume,
                item.Inverted);
            // Passes ResolveBindings false and Argument true, so the stored spawner and constraint
            // instances are compared directly, muted constraints are rejected, and failures
            // surface as ArgumentException.
            contract.ValidateResolved(component.Owner.BindingRoot, item,
                item.Root!, false, Floor, Campfire, Id, true);
            results[index] = contract;
        }
        return results;
    }

    /// <summary>
    /// Re-checks a contract against the current template. It validates each binding first, then
    /// runs the same resolved checks as CreateAll, but failures raise InvalidOperationException.
    /// </summary>
    internal void Validate(
        Transform Template,
        Transform? Floor,
        Transform? Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        Owner.Validate(Template, Graph, Component.Source.transform, Id,
            "prop-zone authoring");
        Component.Validate(Owner.BindingRoot, Id, "prop-zone authoring");
        Root.Validate(Owner.BindingRoot, Id, "prop-zone root");
        foreach (var spawner in Spawners)
        {
            spawner.Validate(Owner.BindingRoot, Id, "prop-zone Spawner");
        }
        // Uses the bound sources directly rather than resolving them, so the stored constraint
        // instances must still be the ones in each spawner's list.
        ValidateResolved(Owner.BindingRoot, Component.Source, Root.Source, false,
            Floor, Campfire, Id, false);
    }

    /// <summary>
    /// Checks a runtime copy. Bindings are resolved under RuntimeRoot, feature ownership is skipped
    /// because Floor and Campfire are null, and constraint identity is not compared. The stored
    /// indices and matching rules still apply.
    /// </summary>
    internal void ValidateStableRuntime(Transform RuntimeRoot, BiomeId Id)
    {
        var source = Component.Resolve(RuntimeRoot, Id, "prop-zone authoring");
        var root = Root.Resolve(RuntimeRoot, Id, "prop-zone root");
        ValidateResolved(RuntimeRoot, source, root, true, null, null, Id,
            false);
    }

    /// <summary>
    /// Returns false without throwing when the component binding does not match the generated
    /// source. Once it matches, any later mismatch throws InvalidOperationException.
    /// </summary>
    internal bool TryValidateGenerated(
        JalletixPropZoneAuthoring Source,
        BiomeId Id)
    {
        if (!Component.TryMatchGenerated(Owner, Source, Id,
                "generated prop-zone authoring", out var generatedRoot))
        {
            return false;
        }
        var root = Root.Resolve(generatedRoot, Id, "prop-zone root");
        ValidateResolved(generatedRoot, Source, root, true, null, null, Id,
            false);
        return true;
    }

    /// <summary>
    /// Write order is owner, component, root, volume, inversion flag, spawner count, then one
    /// binding and one constraint index per spawner. The constraint objects themselves are not
    /// written, only their positions.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Owner.WriteManifest(Writer);
        Component.WriteManifest(Writer);
        Root.WriteManifest(Writer);
        ZoneVolumeContract.WriteManifest(Writer, Volume);
        Writer.Write(Inverted);
        Writer.Write(Spawners.Length);
        for (int read = 0; read < Spawners.Length; read++)
        {
            Spawners[read].WriteManifest(Writer);
            Writer.Write(ConstraintIndices[read]);
        }
    }

    /// <summary>
    /// Argument chooses the exception type through Invalid and is also passed to the volume check.
    /// ResolveBindings chooses between resolving each spawner binding under BindingRoot and reusing
    /// the stored source.
    /// </summary>
    private void ValidateResolved(
        Transform BindingRoot,
        JalletixPropZoneAuthoring Source,
        GameObject ResolvedRoot,
        bool ResolveBindings,
        Transform? Floor,
        Transform? Campfire,
        BiomeId Id,
        bool Argument)
    {
        ZoneVolumeContract.Validate(Source.Volume, Id,
            $"prop zone '{Source.name}'", Argument);
        // Feature ownership is checked only when both Floor and Campfire are supplied, which the
        // template paths do.
        Transform? featureOwner = null;
        if (Floor is not null && Campfire is not null)
        {
            // A Generated owner is its own feature owner. Otherwise the zone must sit under Floor,
            // checked first, or else under Campfire; nesting in neither throws.
            featureOwner = Owner.Generated
                ? Owner.BindingRoot
                : TransformOwnership.Contains(Floor, Source.transform)
                    ? Floor
                    : TransformOwnership.Contains(Campfire, Source.transform)
                        ? Campfire
                        : null;
            if (!featureOwner)
            {
                throw Invalid(Id, Source, Argument, "an invalid feature owner");
            }
        }
        // The authoring must be enabled, be its own root, and match the resolved root. It must
        // have no PropSpawner on its path from BindingRoot and still match the captured volume,
        // inversion and spawner count.
        if (!Source.enabled ||
            Source.Root != Source.gameObject ||
            Source.Root != ResolvedRoot ||
            TransformOwnership.HasPropSpawnerInPath(
                BindingRoot, Source.transform) ||
            !Source.Volume.Equals(Volume) ||
            Source.Inverted != Inverted ||
            Source.Spawners.Count != Spawners.Length)
        {
            throw Invalid(Id, Source, Argument,
                "an invalid root, volume, or spawner set");
        }
        // Each spawner is checked in list order against the index it had at creation, so
        // reordering the authoring list fails.
        for (int index = 0; index < Spawners.Length; index++)
        {
            var spawner = ResolveBindings
                ? Spawners[index].Resolve(BindingRoot, Id,
                    "prop-zone Spawner")
                : Spawners[index].Source;
            // The stored index must still be in range and hold a prop-zone constraint that is not
            // muted and matches this zone. For example, index 2 with a two-entry list fails the
            // range test before indexing.
            if (Source.Spawners[index] != spawner ||
                (featureOwner is not null &&
                    !TransformOwnership.Contains(featureOwner,
                        spawner.transform)) ||
                spawner.constraints is not { } spawnerConstraints ||
                ConstraintIndices[index] >= spawnerConstraints.Count ||
                spawnerConstraints[ConstraintIndices[index]]
                    is not JalletixPropZoneConstraint constraint ||
                (!ResolveBindings && constraint != Constraints[index]) ||
                constraint.mute ||
                !Matches(constraint, Source.transform, Volume, Inverted))
            {
                throw Invalid(Id, Source, Argument,
                    "an invalid translated constraint");
            }
        }
    }

    /// <summary>
    /// A constraint belongs to a zone only when it points at the zone's own transform and carries
    /// an equal volume and inversion.
    /// </summary>
    private static bool Matches(
        JalletixPropZoneConstraint Constraint,
        Transform Root,
        JalletixZoneVolume Volume,
        bool Inverted)
    {
        return Constraint.Root == Root &&
            Constraint.Volume.Equals(Volume) &&
            Constraint.Inverted == Inverted;
    }

    private static Exception Invalid(
        BiomeId Id,
        JalletixPropZoneAuthoring Source,
        bool Argument,
        string Reason)
    {
        string message = $"Biome '{Id}' prop zone '{Source.name}' has " +
            $"{Reason}.";
        // ArgumentException names Template as the parameter, matching CreateAll's input. The other
        // paths get InvalidOperationException.
        return Argument
            ? new ArgumentException(message, "Template")
            : new InvalidOperationException(message);
    }
}
