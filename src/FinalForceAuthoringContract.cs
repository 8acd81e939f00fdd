/*
 * Builds and checks the layout of final-generation and force-spawn markers in one prefab template,
 * split between a floor feature root (index 0) and a campfire feature root (index 1). Create walks
 * the template, applies the authoring rules, sorts markers by feature and then by key, links each
 * force marker to the one final root that contains it, and groups everything into two
 * FeatureContract objects. Validate rebuilds the contract from the current template and compares
 * the binary manifests byte for byte. SealExternal must supply a catalog resolution for every
 * force marker name before Resolve, ValidateResolved or WriteExternalFingerprint will run. Resolve
 * maps the stored bindings onto a clone root, and ValidateResolved checks a clone against an
 * earlier result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Photon.Pun;
using Peak;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

/// <summary>
/// The source-only final-generation and force-spawn topology of one catalog
/// prefab.
/// </summary>
internal sealed class FinalForceAuthoringContract
{
    readonly Transform template;
    readonly string segmentId;
    readonly BiomeId biomeId;
    readonly FeatureContract[] features;
    readonly ForceMarkerContract[] forceMarkers;
    /// <summary>
    /// True when the contract has no force markers or after SealExternal succeeds, and reset by
    /// ClearExternal. Resolve, ValidateResolved and WriteExternalFingerprint refuse to run while it
    /// is false.
    /// </summary>
    bool externalSealed;

    private FinalForceAuthoringContract(Transform template, string segmentId,
        BiomeId biomeId, FeatureContract[] features,
        ForceMarkerContract[] forceMarkers)
    {
        this.template = template;
        this.segmentId = segmentId;
        this.biomeId = biomeId;
        this.features = features;
        this.forceMarkers = forceMarkers;
        // Several markers can share a name, so ForceNames keeps each distinct name once, in
        // ordinal order. For example, markers named "B", "A", "B" give ["A", "B"].
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var marker in forceMarkers) {
            if (seen.Add(marker.Name)) names.Add(marker.Name);
        }
        names.Sort(StringComparer.Ordinal);
        ForceNames = names.ToArray();
        // With no force markers there is nothing to resolve against the catalog, so the contract
        // starts sealed.
        externalSealed = forceMarkers.Length == 0;
    }

    internal IReadOnlyList<string> ForceNames { get; }
    /// <summary>
    /// Collects the key of every force marker whose name matches exactly (ordinal comparison) and
    /// lists them in one diagnostic string. It throws if no marker has that name.
    /// </summary>
    internal string DescribeForceName(string name)
    {
        var paths = new List<string>();
        foreach (var marker in forceMarkers)
            if (string.Equals(marker.Name, name, StringComparison.Ordinal))
                paths.Add(marker.Key);
        if (paths.Count == 0) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' has no force marker named '" + name + "'.");
        }
        return "Biome '" + biomeId + "' segment '" + segmentId +
               "' force marker paths [" + string.Join(", ", paths) +
               "] exact name '" + name + "'";
    }

    /// <summary>
    /// Unity's bool conversion of a destroyed object is false, so this rejects both null and
    /// destroyed roots before any traversal starts.
    /// </summary>
    internal static FinalForceAuthoringContract Create(Transform template,
        Transform floorRoot, Transform campfireRoot, string segmentId,
        BiomeId biomeId)
    {
        if (!template || !floorRoot || !campfireRoot) {
            throw new ArgumentException(
                "Final/force authoring requires live template and feature roots.",
                nameof(template));
        }
        // Inactive children are included because every final root must be inactive in the
        // template, as FinalMarkerContract.Create requires.
        var finals = template.GetComponentsInChildren<JALLETIXFinalGeneration>(true);
        var finalContracts = new List<FinalMarkerContract>(finals.Length);
        foreach (var final in finals) {
            if (!final) {
                throw Invalid(segmentId,
                    "contains a destroyed final-generation marker");
            }
            // FeatureIndex picks which root the marker's key is relative to: 0 means the floor
            // root and 1 means the campfire root.
            var feature = FeatureIndex(floorRoot, campfireRoot,
                final.transform, segmentId, "final-generation marker");
            finalContracts.Add(FinalMarkerContract.Create(template,
                feature == 0 ? floorRoot : campfireRoot, final, feature,
                segmentId, biomeId));
        }
        // Keys are fixed-width hex paths, so an ordinal sort gives a stable tree order. A parent's
        // key such as "00000001/#00000000" sorts before a child's "00000001/00000000/#..." because
        // '#' sorts before '0'.
        finalContracts.Sort((left, right) => {
            var compared = left.Feature.CompareTo(right.Feature);
            if (compared != 0) return compared;
            return StringComparer.Ordinal.Compare(left.Key, right.Key);
        });
        // Every pair of final roots is tested once. Two overlapping roots would give a force
        // marker more than one owning final, so the whole template is rejected.
        for (var left = 0; left < finalContracts.Count; left++) {
            for (var right = left + 1; right < finalContracts.Count; right++) {
                if (TransformOwnership.Overlaps(finalContracts[left].Source.transform,
                        finalContracts[right].Source.transform)) {
                    throw Invalid(segmentId,
                        "has overlapping final-generation roots '" +
                        finalContracts[left].Key + "' and '" +
                        finalContracts[right].Key + "'");
                }
            }
        }

        var forces = template.GetComponentsInChildren<JALLETIXForceSpawner>(true);
        var forceContracts = new List<ForceMarkerContract>(forces.Length);
        foreach (var force in forces) {
            if (!force) {
                throw Invalid(segmentId, "contains a destroyed force-spawn marker");
            }
            var feature = FeatureIndex(floorRoot, campfireRoot, force.transform,
                segmentId, "force-spawn marker");
            // Searches the sorted finals for the one whose source transform contains this force
            // marker. The result stays null when no final root contains it, and a second match
            // throws.
            FinalMarkerContract? final = null;
            for (var index = 0; index < finalContracts.Count; index++) {
                if (TransformOwnership.Contains(finalContracts[index].Source.transform,
                        force.transform)) {
                    if (final != null) {
                        throw Invalid(segmentId,
                            "has a force-spawn marker beneath overlapping final roots");
                    }
                    final = finalContracts[index];
                }
            }
            forceContracts.Add(ForceMarkerContract.Create(template,
                feature == 0 ? floorRoot : campfireRoot, force, feature, final,
                segmentId, biomeId));
        }
        forceContracts.Sort((left, right) => {
            var compared = left.Feature.CompareTo(right.Feature);
            if (compared != 0) return compared;
            return StringComparer.Ordinal.Compare(left.Key, right.Key);
        });
        // The result always has exactly two features, floor at index 0 and campfire at index 1.
        // The Select helpers keep the sorted order within each feature.
        var featureContracts = new[] {
            new FeatureContract(template, 0, floorRoot,
                SelectFinals(finalContracts, 0), SelectForces(forceContracts, 0)),
            new FeatureContract(template, 1, campfireRoot,
                SelectFinals(finalContracts, 1), SelectForces(forceContracts, 1))
        };
        return new FinalForceAuthoringContract(template, segmentId, biomeId,
            featureContracts, forceContracts.ToArray());
    }

    /// <summary>
    /// First requires the same live template object. It then rebuilds a contract from the current
    /// hierarchy and requires an identical manifest, so any change to markers, keys, counts or
    /// links is caught as a changed topology.
    /// </summary>
    internal void Validate(Transform currentTemplate, Transform floorRoot,
        Transform campfireRoot)
    {
        if (!template || currentTemplate != template) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' changed its final/force template owner.");
        }
        var current = Create(currentTemplate, floorRoot, campfireRoot,
            segmentId, biomeId);
        using var left = new MemoryStream();
        using var right = new MemoryStream();
        // The writer is created with leaveOpen set to true, so disposing it flushes the data
        // without closing the stream that is compared next.
        using (var writer = new BinaryWriter(left, Encoding.UTF8, true))
            WriteManifest(writer);
        using (var writer = new BinaryWriter(right, Encoding.UTF8, true))
            current.WriteManifest(writer);
        // GetBuffer returns the whole backing array, which can be longer than the written data, so
        // each span is cut to Length. The checked cast throws if a stream ever exceeds int range.
        if (!left.GetBuffer().AsSpan(0, checked((int)left.Length))
                .SequenceEqual(right.GetBuffer().AsSpan(0, checked((int)right.Length)))) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' changed its final/force authoring topology.");
        }
        // Once the manifests match, each feature checks its stored bindings and source objects
        // against the template.
        foreach (var feature in features) feature.Validate(template, segmentId);
    }

    /// <summary>
    /// Resolutions are looked up by marker name, not by key, so markers that share a name receive
    /// the same resolution. A missing name throws before externalSealed is set.
    /// </summary>
    internal void SealExternal(
        IReadOnlyDictionary<string, NativeSpawnResolution> resolutions)
    {
        foreach (var marker in forceMarkers) {
            if (!resolutions.TryGetValue(marker.Name, out var resolution)) {
                throw new InvalidOperationException(
                    "Registered segment '" + segmentId + "' force marker '" +
                    marker.Key + "' was not resolved by the live catalog.");
            }
            marker.Seal(resolution);
        }
        externalSealed = true;
    }

    /// <summary>
    /// Returns the contract to its state after construction: unsealed unless it has no force
    /// markers.
    /// </summary>
    internal void ClearExternal()
    {
        foreach (var marker in forceMarkers) marker.ClearExternal();
        externalSealed = forceMarkers.Length == 0;
    }

    /// <summary>
    /// The transform passed here is the clone root, and every binding is resolved relative to it.
    /// Features are resolved in stored order, so entry i of the occurrence belongs to feature index
    /// i.
    /// </summary>
    internal FinalForceOccurrence Resolve(Transform root)
    {
        if (!root) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId + "' clone was destroyed.");
        }
        if (!externalSealed) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' final/force plan was not sealed against the live catalog.");
        }
        var resolved = new FinalForceFeature[features.Length];
        for (var index = 0; index < features.Length; index++)
            resolved[index] = features[index].Resolve(root, segmentId);
        return new FinalForceOccurrence(resolved);
    }

    /// <summary>
    /// Requires the same preconditions as Resolve. It then checks each feature against the matching
    /// entry of a previously resolved occurrence, after first requiring the feature counts to be
    /// equal.
    /// </summary>
    internal void ValidateResolved(Transform Root, FinalForceOccurrence Expected)
    {
        if (!Root) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId + "' clone was destroyed.");
        }
        if (!externalSealed) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' final/force plan was not sealed against the live catalog.");
        }
        if (Expected.FeatureCount != features.Length) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' changed its resolved final/force feature count.");
        }
        for (var index = 0; index < features.Length; index++) {
            features[index].ValidateResolved(Root, segmentId,
                Expected.FeatureAt(index));
        }
    }

    /// <summary>
    /// Layout: the feature count (2 for any contract built by Create), then each feature's manifest
    /// in index order. Validate compares these bytes, so changing the layout changes what counts as
    /// a topology change.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer)
    {
        writer.Write(features.Length);
        foreach (var feature in features) feature.WriteManifest(writer);
    }

    /// <summary>
    /// Writes the marker count, then each marker's fingerprint in sorted force order. It throws
    /// while the contract is unsealed.
    /// </summary>
    internal void WriteExternalFingerprint(BinaryWriter writer)
    {
        if (!externalSealed) {
            throw new InvalidOperationException(
                "Registered segment '" + segmentId +
                "' final/force plan has no live compatibility seal.");
        }
        writer.Write(forceMarkers.Length);
        foreach (var marker in forceMarkers) marker.WriteExternalFingerprint(writer);
    }

    /// <summary>
    /// Filters by feature index while keeping the input order, which is already sorted by feature
    /// and key.
    /// </summary>
    private static FinalMarkerContract[] SelectFinals(
        List<FinalMarkerContract> values, int feature)
    {
        var selected = new List<FinalMarkerContract>();
        foreach (var value in values) if (value.Feature == feature) selected.Add(value);
        return selected.ToArray();
    }

    private static ForceMarkerContract[] SelectForces(
        List<ForceMarkerContract> values, int feature)
    {
        var selected = new List<ForceMarkerContract>();
        foreach (var value in values) if (value.Feature == feature) selected.Add(value);
        return selected.ToArray();
    }

    /// <summary>
    /// Requires the transform to be strictly inside exactly one root. A marker only under the floor
    /// root gives floor true and campfire false, which returns 0. A marker that is the floor root
    /// itself and not under the campfire root gives false and false, which throws. A marker under
    /// both roots also throws.
    /// </summary>
    private static int FeatureIndex(Transform floorRoot, Transform campfireRoot,
        Transform value, string id, string kind)
    {
        var floor = value != floorRoot && TransformOwnership.Contains(floorRoot, value);
        var campfire = value != campfireRoot &&
                       TransformOwnership.Contains(campfireRoot, value);
        if (floor == campfire) {
            throw Invalid(id, kind + " '" + value.name +
                "' must belong to exactly one feature root and not be the feature root");
        }
        return floor ? 0 : 1;
    }

    /// <summary>
    /// Walks from value up to root, excluding root and the optional ignored transform, and fails on
    /// any transform whose own activeSelf is false, including value itself. The final Contains call
    /// also requires value to lie under root.
    /// </summary>
    internal static bool ActiveBelow(Transform value, Transform root,
        Transform? ignored = null)
    {
        for (var transform = value; transform && transform != root;
            transform = transform.parent) {
            if (transform != ignored && !transform.gameObject.activeSelf) return false;
        }
        return TransformOwnership.Contains(root, value);
    }

    /// <summary>
    /// Builds a path of sibling indexes from root down to the component's transform, each as eight
    /// hex digits followed by '/', then '#' and the component's index on its GameObject. For
    /// example, the third component on child 1 of child 0 of root gives
    /// "00000000/00000001/#00000002". Reordering siblings or components changes the key.
    /// </summary>
    internal static string Key(Transform root, Component component)
    {
        var path = new List<int>();
        for (var cursor = component.transform; cursor != root; cursor = cursor.parent) {
            // Reaching a destroyed transform or a top-level transform without meeting root means
            // the component is not under root, so no key can be formed.
            if (!cursor || !cursor.parent) {
                throw new ArgumentException(
                    "An authoring component is outside its feature root.",
                    nameof(component));
            }
            path.Add(cursor.GetSiblingIndex());
        }
        var key = new StringBuilder();
        for (var index = path.Count - 1; index >= 0; index--)
            key.Append(path[index].ToString("X8", CultureInfo.InvariantCulture)).Append('/');
        var components = component.GetComponents<Component>();
        var componentIndex = Array.IndexOf(components, component);
        if (componentIndex < 0) {
            throw new ArgumentException("An authoring component is detached.",
                nameof(component));
        }
        return key.Append('#')
            .Append(componentIndex.ToString("X8", CultureInfo.InvariantCulture)).ToString();
    }

    /// <summary>
    /// Builds the common "Registered segment ... ." message used by every authoring-rule failure.
    /// </summary>
    internal static InvalidOperationException Invalid(string id, string invariant) =>
        new("Registered segment '" + id + "' " + invariant + ".");
}

/// <summary>
/// Holds one feature root with its final and force markers. The root is stored as a binding
/// relative to the template, so it can be looked up again under the template or under a clone.
/// </summary>
internal sealed class FeatureContract
{
    readonly int index;
    readonly TransformBinding root;
    readonly FinalMarkerContract[] finals;
    readonly ForceMarkerContract[] forces;
    /// <summary>
    /// For each force marker, the result of FinalIndex against this feature's finals array. It is
    /// computed once so that Resolve, ValidateResolved and WriteManifest all use the same value.
    /// </summary>
    readonly int[] forceFinals;

    internal FeatureContract(Transform template, int index, Transform sourceRoot,
        FinalMarkerContract[] finals, ForceMarkerContract[] forces)
    {
        this.index = index;
        root = TransformBinding.Create(template, sourceRoot);
        SourceRoot = sourceRoot;
        this.finals = finals;
        this.forces = forces;
        forceFinals = new int[forces.Length];
        for (var marker = 0; marker < forces.Length; marker++)
            forceFinals[marker] = forces[marker].FinalIndex(finals);
    }

    internal Transform SourceRoot { get; }

    /// <summary>
    /// The stored source root must still be live and inside the template before its binding and the
    /// markers are checked.
    /// </summary>
    internal void Validate(Transform template, string id)
    {
        if (!SourceRoot || !TransformOwnership.Contains(template, SourceRoot)) {
            throw new InvalidOperationException(
                "Registered segment '" + id + "' lost a final/force feature root.");
        }
        root.Validate(template, id, "final/force feature root");
        foreach (var value in finals) value.Validate(template, SourceRoot, id);
        foreach (var value in forces) value.Validate(template, SourceRoot, id);
    }

    /// <summary>
    /// The template argument is whatever root the owning contract passes, which is the clone root
    /// when called from FinalForceAuthoringContract.Resolve. Finals and forces are resolved in
    /// stored order under the resolved feature root.
    /// </summary>
    internal FinalForceFeature Resolve(Transform template, string id)
    {
        var resolvedRoot = root.ResolveValidated(template, id, "final/force feature root");
        var resolvedFinals = new FinalGenerationTarget[finals.Length];
        for (var index = 0; index < finals.Length; index++)
            resolvedFinals[index] = finals[index].Resolve(template, resolvedRoot, id);
        var resolvedForces = new ForceSpawnTarget[forces.Length];
        for (var index = 0; index < forces.Length; index++) {
            resolvedForces[index] = forces[index].Resolve(template, resolvedRoot,
                id, forceFinals[index]);
        }
        return new FinalForceFeature(index, resolvedRoot, resolvedFinals, resolvedForces);
    }

    /// <summary>
    /// The resolved root must be the same object as the one recorded in Expected, and the index and
    /// both counts must match. Only then are the markers checked one by one in stored order.
    /// </summary>
    internal void ValidateResolved(Transform Template, string Id,
        FinalForceFeature Expected)
    {
        var Root = root.ResolveValidated(Template, Id,
            "final/force feature root");
        if (Expected.Index != index || !ReferenceEquals(Expected.Root, Root) ||
            Expected.FinalCount != finals.Length ||
            Expected.ForceCount != forces.Length) {
            throw new InvalidOperationException(
                "Registered segment '" + Id +
                "' changed a resolved final/force feature contract.");
        }
        for (var marker = 0; marker < finals.Length; marker++) {
            finals[marker].ValidateResolved(Template, Root, Id,
                Expected.FinalAt(marker));
        }
        for (var marker = 0; marker < forces.Length; marker++) {
            forces[marker].ValidateResolved(Template, Root, Id,
                forceFinals[marker], Expected.ForceAt(marker));
        }
    }

    /// <summary>
    /// Layout: feature index, final count, finals, force count, then each force with its cached
    /// final index. Inside the loop, index is the loop variable and not the feature index field.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer)
    {
        writer.Write(index);
        writer.Write(finals.Length);
        foreach (var value in finals) value.WriteManifest(writer);
        writer.Write(forces.Length);
        for (var index = 0; index < forces.Length; index++)
            forces[index].WriteManifest(writer, forceFinals[index]);
    }
}

/// <summary>
/// Holds one inactive final-generation root: a binding to its marker, the LevelGenSteps beneath it
/// sorted by key, and any amulet-statue finalizers it contains.
/// </summary>
internal sealed class FinalMarkerContract
{
    readonly ComponentBinding<JALLETIXFinalGeneration> marker;
    readonly BiomeId biomeId;
    readonly StepBinding[] steps;
    readonly ComponentBinding<Peak.PropSpawner_AmuletStatues>[] Amulets;

    private FinalMarkerContract(JALLETIXFinalGeneration source,
        ComponentBinding<JALLETIXFinalGeneration> marker, BiomeId biomeId,
        int feature, string key, StepBinding[] steps,
        ComponentBinding<Peak.PropSpawner_AmuletStatues>[] Amulets)
    {
        Source = source;
        this.marker = marker;
        this.biomeId = biomeId;
        Feature = feature;
        Key = key;
        this.steps = steps;
        this.Amulets = Amulets;
    }

    internal JALLETIXFinalGeneration Source { get; }
    internal int Feature { get; }
    internal string Key { get; }

    /// <summary>
    /// Enforces the authoring rules for a final root in order. The rules are: it is inactive; it
    /// has no PropSpawner in its path from the feature root; it is the only final marker on itself
    /// and in its subtree; it has no PropGrouper; its only finalizers are amulet ones; child props
    /// use Immediate timing; it is not itself a VariationSwapper alternative; and every component
    /// passes ValidateReserved.
    /// </summary>
    internal static FinalMarkerContract Create(Transform template,
        Transform featureRoot, JALLETIXFinalGeneration source, int feature, string id,
        BiomeId biomeId)
    {
        var marked = source.transform;
        var key = FinalForceAuthoringContract.Key(featureRoot, source);
        if (marked.gameObject.activeSelf) {
            throw FinalForceAuthoringContract.Invalid(id,
                "final root '" + key + "' must be inactive in the staged prefab");
        }
        if (TransformOwnership.HasPropSpawnerInPath(featureRoot, marked)) {
            throw FinalForceAuthoringContract.Invalid(id,
                "final root '" + key + "' is beneath a PropSpawner");
        }
        // The child count includes the marker itself, so any second final marker on the object or
        // anywhere below it makes a count other than 1.
        if (marked.GetComponents<JALLETIXFinalGeneration>().Length != 1 ||
            marked.GetComponentsInChildren<JALLETIXFinalGeneration>(true).Length != 1) {
            throw FinalForceAuthoringContract.Invalid(id,
                "final root '" + key + "' has an overlapping final marker");
        }
        if (marked.GetComponentInChildren<PropGrouper>(true)) {
            throw FinalForceAuthoringContract.Invalid(id,
                "final root '" + key + "' contains a nested PropGrouper");
        }
        var Amulets = new List<ComponentBinding<Peak.PropSpawner_AmuletStatues>>();
        foreach (var Finalizer in marked.GetComponentsInChildren<ILevelGenFinalizer>(true)) {
            if (IsAmuletFinalizer(Finalizer)) {
                Amulets.Add(ComponentBinding<Peak.PropSpawner_AmuletStatues>.Create(
                    template, (Peak.PropSpawner_AmuletStatues)Finalizer));
            } else {
                throw FinalForceAuthoringContract.Invalid(id,
                    "final root '" + key + "' contains an unsupported authored ILevelGenFinalizer");
            }
        }
        foreach (var childProp in marked.GetComponentsInChildren<JalletixChildPropAuthoring>(true)) {
            // Destroyed entries are skipped, and only live sources with a timing other than
            // Immediate are rejected.
            if (childProp && childProp.Timing != JalletixChildPropTiming.Immediate) {
                throw FinalForceAuthoringContract.Invalid(id,
                    "final root '" + key + "' contains a child-prop source whose timing is not Immediate");
            }
        }
        // Every VariationSwapper under the whole feature root is searched, not only those under
        // this final root. Swappers with a null Variations list and null alternatives are skipped.
        foreach (var parent in featureRoot.GetComponentsInChildren<VariationSwapper>(true)) {
            if (!parent || parent.Variations == null) continue;
            foreach (var alternative in parent.Variations) {
                if (alternative != null && alternative.parent &&
                    alternative.parent.transform == marked) {
                    throw FinalForceAuthoringContract.Invalid(id,
                        "final root '" + key + "' must be nested beneath, not equal to, a VariationSwapper alternative");
                }
            }
        }
        ValidateReserved(marked, id, key);
        // Steps on inactive objects are included. Each must be live, and no transform between it
        // and the marker may be inactive. The marker itself is skipped because ActiveBelow stops
        // at its root.
        var steps = marked.GetComponentsInChildren<LevelGenStep>(true);
        var bindings = new List<StepBinding>(steps.Length);
        foreach (var step in steps) {
            if (!step || !FinalForceAuthoringContract.ActiveBelow(
                    step.transform, marked)) {
                throw FinalForceAuthoringContract.Invalid(id,
                    "final root '" + key + "' contains a step beneath an inactive descendant");
            }
            bindings.Add(StepBinding.Create(template, marked, step, id));
        }
        // Steps are ordered by key so the manifest and resolution order do not depend on traversal
        // order.
        bindings.Sort((left, right) =>
            StringComparer.Ordinal.Compare(left.Key, right.Key));
        return new FinalMarkerContract(source, ComponentBinding<JALLETIXFinalGeneration>.Create(
            template, source), biomeId, feature, key, bindings.ToArray(), Amulets.ToArray());
    }

    /// <summary>
    /// Checks the marker binding, recomputes the key from the live source and requires it to match
    /// the stored key, then checks every step and amulet binding.
    /// </summary>
    internal void Validate(Transform template, Transform featureRoot, string id)
    {
        marker.Validate(template, biomeId, "final-generation marker");
        if (!Source || Key != FinalForceAuthoringContract.Key(featureRoot, Source)) {
            throw new InvalidOperationException(
                "Registered segment '" + id + "' changed a final marker path.");
        }
        foreach (var value in steps) {
            value.Validate(template, Source.transform, id);
        }
        foreach (var binding in Amulets) binding.Validate(template, biomeId, "Final amulet callback");
    }

    /// <summary>
    /// Here template is the clone root. The resolved marker must stay under the resolved feature
    /// root and still be inactive, because final preparation has not run yet.
    /// </summary>
    internal FinalGenerationTarget Resolve(Transform template,
        Transform featureRoot, string id)
    {
        var marker = this.marker.Resolve(template, biomeId, "final-generation marker");
        if (!TransformOwnership.Contains(featureRoot, marker.transform)) {
            throw new InvalidOperationException(
                "Registered segment '" + id + "' final marker '" + Key +
                "' escaped its feature root.");
        }
        if (marker.transform.gameObject.activeSelf) {
            throw new InvalidOperationException(
                "Registered segment '" + id + "' final marker '" + Key +
                "' is active before final preparation.");
        }
        var resolvedSteps = new LevelGenStep[steps.Length];
        for (var index = 0; index < steps.Length; index++) {
            resolvedSteps[index] = steps[index].Resolve(template,
                marker.transform, id);
        }
        var resolvedAmulets = new Peak.PropSpawner_AmuletStatues[Amulets.Length];
        for (var index = 0; index < resolvedAmulets.Length; index++) {
            resolvedAmulets[index] = Amulets[index].Resolve(template, biomeId,
                "Final amulet callback");
        }
        return new FinalGenerationTarget(marker, Key, resolvedSteps, resolvedAmulets);
    }

    /// <summary>
    /// The marker resolved from the clone must be the same object recorded in Expected and must lie
    /// under the feature root, and the step counts must match. Only then do the marker's own
    /// contract check and the per-step checks run.
    /// </summary>
    internal void ValidateResolved(Transform Template, Transform FeatureRoot,
        string Id, FinalGenerationTarget Expected)
    {
        var Marker = marker.Resolve(Template, biomeId, "final-generation marker");
        if (!ReferenceEquals(Expected.Marker, Marker) ||
            !TransformOwnership.Contains(FeatureRoot, Marker.transform) ||
            Expected.SourceStepCount != steps.Length) {
            throw new InvalidOperationException(
                "Registered segment '" + Id +
                "' changed a resolved final marker contract.");
        }
        Expected.ValidateContract(Marker.gameObject, Key);
        for (var step = 0; step < steps.Length; step++) {
            steps[step].ValidateResolved(Template, Marker.transform, Id,
                Expected.SourceStepAt(step));
        }
    }

    /// <summary>
    /// The amulet block is written only when at least one amulet binding exists, after a fixed tag
    /// string. A marker with no amulets adds no bytes for it.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer)
    {
        writer.Write(Key);
        marker.WriteManifest(writer);
        writer.Write(steps.Length);
        foreach (var value in steps) value.WriteManifest(writer);
        if (Amulets.Length != 0) {
            writer.Write("JALLETIX/FinalAmulet/v1");
            writer.Write(Amulets.Length);
            foreach (var binding in Amulets) binding.WriteManifest(writer);
        }
    }

    /// <summary>
    /// Accepts only the exact PropSpawner_AmuletStatues type, not subclasses. It also requires a
    /// JalletixAmuletSpawnerAuthoring on the same object or an ancestor, searched even when
    /// inactive.
    /// </summary>
    internal static bool IsAmuletFinalizer(ILevelGenFinalizer Value) =>
        Value is Peak.PropSpawner_AmuletStatues Typed &&
        Typed.GetType() == typeof(Peak.PropSpawner_AmuletStatues) &&
        Typed.GetComponentInParent<JalletixAmuletSpawnerAuthoring>(true);

    /// <summary>
    /// Checks every component on every transform in the final root's subtree, including the root
    /// and inactive objects. A component is accepted only if its type comes from the assembly that
    /// defines LevelGenStep, the Photon assembly, a UnityEngine.* or Unity.TextMeshPro* assembly,
    /// or is one of the listed JALLETIX authoring types.
    /// </summary>
    private static void ValidateReserved(Transform root, string id, string key)
    {
        var levelAssembly = typeof(LevelGenStep).Assembly;
        var jalletixAssembly = typeof(JALLETIXFinalGeneration).Assembly;
        var photonAssembly = typeof(PhotonView).Assembly;
        foreach (var transform in root.GetComponentsInChildren<Transform>(true)) {
            foreach (var component in transform.GetComponents<Component>()) {
                // A null entry from GetComponents is a missing script, and it is rejected because
                // its type cannot be checked.
                if (!component) {
                    throw FinalForceAuthoringContract.Invalid(id,
                        "final root '" + key + "' contains a missing script at '" +
                        transform.name + "'");
                }
                if (component is ILevelGenFinalizer Finalizer &&
                    !IsAmuletFinalizer(Finalizer)) {
                    throw FinalForceAuthoringContract.Invalid(id,
                        "final root '" + key +
                        "' contains an authored ILevelGenFinalizer");
                }
                var type = component.GetType();
                var assembly = type.Assembly;
                // The prefix includes the dot, so it matches assembly names such as
                // UnityEngine.CoreModule, where Transform is defined.
                var assemblyName = assembly.GetName().Name ?? "";
                // && binds tighter than ||, so the JALLETIX assembly only counts when the component is
                // one of the listed authoring types. Other types from that assembly are rejected.
                var supported = assembly == levelAssembly || assembly == photonAssembly ||
                                assemblyName.StartsWith("UnityEngine.", StringComparison.Ordinal) ||
                                assemblyName.StartsWith("Unity.TextMeshPro", StringComparison.Ordinal) ||
                                assembly == jalletixAssembly &&
                                (component is JALLETIXFinalGeneration or JALLETIXForceSpawner or
                                 JalletixItemSpawnerAuthoring or JalletixChildPropAuthoring or
                                 JALLETIXNoPropSpawn or JALLETIXHookedProp or
                                 JalletixPropZoneAuthoring or JalletixAmuletSpawnerAuthoring);
                if (!supported) {
                    throw FinalForceAuthoringContract.Invalid(id,
                        "final root '" + key + "' contains foreign or unsupported component '" +
                        type.FullName + "'");
                }
            }
            // These components are handled by their own runtime code, so none of them may appear
            // anywhere in a final root's subtree.
            if (transform.GetComponent<global::Campfire>() || transform.GetComponent<Luggage>() ||
                transform.GetComponent<RespawnChest>() || transform.GetComponent<SegmentPort>() ||
                transform.GetComponent<CustomSegmentRuntime>() ||
                transform.GetComponent<JalletixBiomePrefabAnchors>() ||
                transform.GetComponent<JalletixBiomeRoot>() || transform.GetComponent<JalletixLuggageAuthoring>() ||
                transform.GetComponent<JalletixStatueAuthoring>() || transform.GetComponent<JalletixCampfireAuthoring>() ||
                transform.GetComponent<JALLETIXNativeResolver>() || transform.GetComponent<JalletixEffectZoneAuthoring>() ||
                transform.GetComponent<JalletixEffectAuthoring>() || transform.GetComponent<JalletixVisualAuthoring>() ||
                transform.GetComponent<JalletixSoundEmitterAuthoring>() || transform.GetComponent<JalletixBiomeStingerAuthoring>()) {
                throw FinalForceAuthoringContract.Invalid(id,
                    "final root '" + key + "' overlaps a component with a separate runtime owner");
            }
        }
    }

}
