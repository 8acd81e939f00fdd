/*
 * Writes and checks the shape of a game Luggage spawner built from a JalletixLuggageAuthoring.
 * Configure copies display and timing fields, resets every general Spawner setting through
 * ConfigureNeutral, and fills plain or weighted spawn points from the source's spawn groups,
 * passing each point through MapPoint. Matches compares an existing Luggage against the same
 * neutral values and layout and returns false on the first difference instead of throwing. A
 * setting written in ConfigureNeutral but not checked in MatchesNeutral, or the reverse, makes
 * configured spawners and matching disagree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal static class JalletixStagedLuggageShapeContract
{
    /// <summary>
    /// One spawn group selects plain mode; any other count selects weighted mode with one entry per
    /// group carrying that group's weight. With zero groups, Value ends in weighted mode with both
    /// lists empty.
    /// </summary>
    internal static void Configure(
        Luggage Value,
        JalletixLuggageAuthoring Source,
        GameObject ActivateOnOpen,
        Func<Transform, Transform> MapPoint)
    {
        Value.displayName = Source.DisplayName;
        Value.timeToOpen = Source.OpenTime;
        Value.activateOnOpen = ActivateOnOpen;
        ConfigureNeutral(
            Value,
            Source.RepeatMode == JalletixLuggageRepeatMode.AllowRepeats);
        if (Source.SpawnGroups.Count == 1)
        {
            Value.spawnPointMode = Spawner.SpawnPointMode.plainSpawnPoints;
            Value.spawnSpots = MapPoints(Source.SpawnGroups[0], MapPoint);
            // The unused list is set to an empty one rather than left as is, because Matches
            // rejects null lists and requires the unused list to be empty.
            Value.weightedSpawnSpots = new List<Spawner.WeightedSpawnPointEntry>();
            return;
        }
        Value.spawnPointMode = Spawner.SpawnPointMode.weightedSpawnPoints;
        // Plain spots are cleared in weighted mode for the same reason; Matches requires zero
        // plain spots here.
        Value.spawnSpots = new List<Transform>();
        Value.weightedSpawnSpots = new List<Spawner.WeightedSpawnPointEntry>(
            Source.SpawnGroups.Count);
        foreach (var group in Source.SpawnGroups)
        {
            Value.weightedSpawnSpots.Add(
                new Spawner.WeightedSpawnPointEntry
                {
                    spawnSpots = MapPoints(group, MapPoint),
                    weight = group.Weight
                });
        }
    }

    /// <summary>
    /// Resets a Spawner to fixed values: no room or ascent requirement, immediate spawn, base
    /// chance 1, Supply pool, no prefab, spawns, targets, force, torque, height pools or fallback.
    /// Only repeat behaviour varies, taken from CanRepeat.
    /// </summary>
    internal static void ConfigureNeutral(Spawner Value, bool CanRepeat)
    {
        Value.playersInRoomRequirement = 0;
        Value.belowAscentRequirement = -1;
        Value.normalRunsOnly = false;
        Value.spawnMode = Spawner.SpawnMode.immediate;
        Value.baseSpawnChance = 1f;
        Value.spawnedObjectPrefab = null;
        Value.spawns = null;
        Value.spawnPool = SpawnPool.Supply;
        Value.canRepeatSpawns = CanRepeat;
        Value.spawnUpTowardsTarget = null;
        Value.spawnTransformIsSpawnerTransform = false;
        Value.spawnAwayFromUpTarget = false;
        Value.centerItemsVisually = true;
        Value.spawnOnStart = false;
        Value.isKinematic = true;
        Value.spawnWithForce = false;
        Value.spawnForce = 0f;
        Value.spawnTorque = 0f;
        Value.heightBasedSpawnPools = new List<Spawner.HeightBasedSpawnListEntry>();
        Value.fallbackSpawn = null;
    }

    /// <summary>
    /// Value must be exactly Luggage, not a subclass, and not yet opened. Points and ActivateOnOpen
    /// are compared by reference with the source's own transforms and objects. ReadPercentageOdds
    /// supplies each weighted entry's percentage odds, which must equal exactly 0.
    /// </summary>
    internal static bool Matches(
        Luggage Value,
        JalletixLuggageAuthoring Source,
        Func<Spawner.WeightedSpawnPointEntry, float> ReadPercentageOdds)
    {
        if (!Value ||
            Value.GetType() != typeof(Luggage) ||
            Value.IsOpen ||
            Value.displayName != Source.DisplayName ||
            !Value.timeToOpen.Equals(Source.OpenTime) ||
            !ReferenceEquals(Value.activateOnOpen, Source.ActivateOnOpen) ||
            !MatchesNeutral(
                Value,
                Source.RepeatMode == JalletixLuggageRepeatMode.AllowRepeats))
        {
            return false;
        }

        var plain = Value.spawnSpots;
        var weighted = Value.weightedSpawnSpots;
        // Null lists never match, even when the unused mode would not read them.
        if (plain == null || weighted == null)
        {
            return false;
        }
        if (Source.SpawnGroups.Count == 1)
        {
            return Value.spawnPointMode == Spawner.SpawnPointMode.plainSpawnPoints &&
                   SamePoints(plain, Source.SpawnGroups[0].Points) &&
                   weighted.Count == 0;
        }

        // Since one group returned above, Count <= 1 only catches zero groups, and those never
        // match.
        if (Source.SpawnGroups.Count <= 1 ||
            Value.spawnPointMode != Spawner.SpawnPointMode.weightedSpawnPoints ||
            plain.Count != 0 ||
            weighted.Count != Source.SpawnGroups.Count)
        {
            return false;
        }
        for (var groupIndex = 0; groupIndex < Source.SpawnGroups.Count; groupIndex++)
        {
            var actual = weighted[groupIndex];
            var expected = Source.SpawnGroups[groupIndex];
            // Each entry must line up by index with its group: non-null, zero percentage odds,
            // identical weight and the same point references in order.
            if (actual == null ||
                !ReadPercentageOdds(actual).Equals(0f) ||
                actual.weight != expected.Weight ||
                actual.spawnSpots == null ||
                !SamePoints(actual.spawnSpots, expected.Points))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Mirrors ConfigureNeutral field by field. heightBasedSpawnPools?.Count == 0 is false for a
    /// null list, so only an empty list passes.
    /// </summary>
    internal static bool MatchesNeutral(Spawner Value, bool CanRepeat)
    {
        return Value &&
               Value.playersInRoomRequirement == 0 &&
               Value.belowAscentRequirement == -1 &&
               !Value.normalRunsOnly &&
               Value.spawnMode == Spawner.SpawnMode.immediate &&
               Value.baseSpawnChance.Equals(1f) &&
               !Value.spawnedObjectPrefab &&
               !Value.spawns &&
               Value.spawnPool == SpawnPool.Supply &&
               Value.canRepeatSpawns == CanRepeat &&
               !Value.spawnUpTowardsTarget &&
               !Value.spawnTransformIsSpawnerTransform &&
               !Value.spawnAwayFromUpTarget &&
               Value.centerItemsVisually &&
               !Value.spawnOnStart &&
               Value.isKinematic &&
               !Value.spawnWithForce &&
               Value.spawnForce.Equals(0f) &&
               Value.spawnTorque.Equals(0f) &&
               Value.heightBasedSpawnPools?.Count == 0 &&
               !Value.fallbackSpawn;
    }

    /// <summary>
    /// Keeps the group's point order and count, one mapped transform per source point.
    /// </summary>
    private static List<Transform> MapPoints(
        JalletixLuggageSpawnGroup Group,
        Func<Transform, Transform> MapPoint)
    {
        var result = new List<Transform>(Group.Points.Count);
        foreach (var point in Group.Points)
        {
            result.Add(MapPoint(point));
        }
        return result;
    }

    /// <summary>
    /// Equal only when both lists have the same count and the same object at every index.
    /// </summary>
    private static bool SamePoints(
        IReadOnlyList<Transform> Actual,
        IReadOnlyList<Transform> Expected)
    {
        if (Actual.Count != Expected.Count)
        {
            return false;
        }
        for (var index = 0; index < Actual.Count; index++)
        {
            if (!ReferenceEquals(Actual[index], Expected[index]))
            {
                return false;
            }
        }
        return true;
    }
}
