// Stands in for the game's static class HelperFunctions: layer masks, line checks and prefab spawning shared by the game's systems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        AllPhysicalExceptCharacter,
        Terrain,
        Map,
        TerrainMap,
        TerrainMapMovingAndDecor,
        Default
    }

    public static LayerMask terrainMapMask = GetMask(LayerType.TerrainMap);

    public static LayerMask GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.Terrain:
                return LayerMask.GetMask("Terrain");
            case LayerType.Map:
                return LayerMask.GetMask("Map");
            case LayerType.TerrainMap:
                return LayerMask.GetMask("Terrain", "Map");
            case LayerType.TerrainMapMovingAndDecor:
                return LayerMask.GetMask("Terrain", "Map", "Default");
            case LayerType.Default:
                return LayerMask.GetMask("Default");
            case LayerType.AllPhysicalExceptCharacter:
                return LayerMask.GetMask("Terrain", "Map", "Default");
            default:
                return LayerMask.GetMask("Terrain", "Map", "Default", "Character");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        Vector3 direction = to - from;
        float distance = direction.magnitude;
        RaycastHit hit;
        if (distance <= 0f) return default;
        bool found = radius > 0f
            ? Physics.SphereCast(from, radius, direction / distance, out hit, distance, GetMask(layerType).value, triggerInteraction)
            : Physics.Raycast(from, direction / distance, out hit, distance, GetMask(layerType).value, triggerInteraction);
        return found ? hit : default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnPrefab(GameObject gameObject, Vector3 position, Quaternion rotation, Transform transform)
    {
        GameObject spawned = UnityEngine.Object.Instantiate(gameObject, position, rotation, transform);
        spawned.name = gameObject.name;
        return spawned;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject InstantiatePrefab(GameObject gameObject, Transform parent)
    {
        GameObject spawned = UnityEngine.Object.Instantiate(gameObject, parent);
        spawned.name = gameObject.name;
        return spawned;
    }

    public static Quaternion GetRotationWithUp(Vector3 forward, Vector3 up)
    {
        Vector3 flat = Vector3.ProjectOnPlane(forward, up);
        if (flat.sqrMagnitude < 1e-8f) flat = Vector3.ProjectOnPlane(Vector3.forward, up);
        if (flat.sqrMagnitude < 1e-8f) flat = Vector3.ProjectOnPlane(Vector3.right, up);
        return Quaternion.LookRotation(flat, up);
    }

    public static Quaternion GetRandomRotationWithUp(Vector3 up)
    {
        return Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), up) * GetRotationWithUp(Vector3.forward, up);
    }
}
