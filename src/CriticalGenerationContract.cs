/*
 * Builds one contract per Critical Generation marker under a biome's prefab anchors. Each contract
 * pairs a binding to the marker with bindings to each LevelGenStep in the marker's validated
 * scope, and the contracts are ordered by marker Order, then by ordinal key. Validate recomputes
 * that scope from the template and requires the same steps in the same positions before each
 * binding is checked. Resolve assigns one rank to every step in a shared dictionary, and
 * WriteManifest serializes the contract in a fixed sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class CriticalGenerationContract
{
    private readonly ComponentBinding<JALLETIXCriticalGeneration> _marker;
    private readonly ComponentBinding<LevelGenStep>[] _steps;
    private readonly int _order;
    private readonly string _key;

    private CriticalGenerationContract(
        ComponentBinding<JALLETIXCriticalGeneration> marker,
        ComponentBinding<LevelGenStep>[] steps,
        int order,
        string key)
    {
        _marker = marker;
        _steps = steps;
        _order = order;
        _key = key;
    }

    internal static CriticalGenerationContract[] CreateAll(
        JalletixBiomePrefabAnchors Anchors,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        // Markers may appear only under the anchors: a candidate prefab holding one, even on an
        // inactive child, rejects the biome before any contract is built.
        foreach (var candidate in Graph.Ordered)
            if (candidate.GetComponentInChildren<JALLETIXCriticalGeneration>(true))
                throw new ArgumentException(
                    $"Biome '{Id}' Critical Generation cannot occur in a candidate prefab.",
                    nameof(Anchors));
        var markers = Anchors.GetComponentsInChildren<JALLETIXCriticalGeneration>(true);
        var results = new CriticalGenerationContract[markers.Length];
        for (var markerIndex = 0; markerIndex < markers.Length; markerIndex++)
        {
            var marker = markers[markerIndex];
            // The key labels error messages and breaks ties between markers that share an Order
            // value.
            var key = FinalForceAuthoringContract.Key(Anchors.transform, marker);
            var label = $"Biome '{Id}' Critical Generation '{key}'";
            JalletixCriticalGenerationContract.ValidateMarker(marker, label);
            var scope = JalletixCriticalGenerationContract.ValidateScope(Anchors, marker.transform, label, false);
            var steps = new ComponentBinding<LevelGenStep>[scope.Length];
            for (var stepIndex = 0; stepIndex < steps.Length; stepIndex++)
                steps[stepIndex] = ComponentBinding<LevelGenStep>.Create(
                    Anchors.transform, (LevelGenStep)scope[stepIndex]);
            results[markerIndex] = new CriticalGenerationContract(
                ComponentBinding<JALLETIXCriticalGeneration>.Create(Anchors.transform, marker),
                steps,
                marker.Order,
                key);
        }
        // Sorting by Order, then ordinal key, makes the result independent of hierarchy traversal
        // order; for example Order 1 sorts before Order 2 whatever the keys, and two Order 1
        // markers sort by key.
        Array.Sort(results, (left, right) =>
        {
            var order = left._order.CompareTo(right._order);
            return order == 0
                ? StringComparer.Ordinal.Compare(left._key, right._key)
                : order;
        });
        return results;
    }

    internal void Validate(Transform Template, BiomeId Id)
    {
        _marker.Validate(Template, Id, "Critical Generation marker");
        if (_marker.Source.Order != _order)
            throw new InvalidOperationException(
                $"Biome '{Id}' changed its Critical Generation order before sealing.");
        var label = $"Biome '{Id}' Critical Generation '{_key}'";
        JalletixCriticalGenerationContract.ValidateMarker(_marker.Source, label);
        var scope = JalletixCriticalGenerationContract.ValidateScope(
            Template.GetComponent<JalletixBiomePrefabAnchors>(),
            _marker.Source.transform,
            label,
            false);
        // Membership must match by count and by reference at each position, so a reordered scope
        // fails as well as one with added or removed steps.
        if (scope.Length != _steps.Length)
            throw new InvalidOperationException(
                $"Biome '{Id}' changed its Critical Generation step membership before sealing.");
        for (var index = 0; index < _steps.Length; index++)
            if (!ReferenceEquals(scope[index], _steps[index].Source))
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its Critical Generation step membership before sealing.");
        foreach (var step in _steps)
            step.Validate(Template, Id, "Critical Generation step");
    }

    internal void Resolve(
        Transform Root,
        BiomeId Id,
        Dictionary<LevelGenStep, int> Ranks,
        int Rank)
    {
        _marker.Resolve(Root, Id, "Critical Generation marker");
        foreach (var step in _steps)
            Ranks.Add(step.Resolve(Root, Id, "Critical Generation step"), Rank);
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        // This sequence is the manifest layout, so a reader must consume marker, order, key, step
        // count and steps in the same order.
        _marker.WriteManifest(Writer);
        Writer.Write(_order);
        Writer.Write(_key);
        Writer.Write(_steps.Length);
        foreach (var step in _steps)
            step.WriteManifest(Writer);
    }
}
