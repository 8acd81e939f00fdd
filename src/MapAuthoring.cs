using System;
using UnityEngine;

namespace JALLETIX.Library;

[DisallowMultipleComponent, AddComponentMenu("JALLETIX/Geometry/No Prop Spawn")]
public sealed class JALLETIXNoPropSpawn : MonoBehaviour { }

[Serializable]
public sealed class JalletixNoPropSpawnConstraint : PropSpawnerConstraint
{
    /// <summary>
    /// A hit on a collider marked with JALLETIXNoPropSpawn, or on any child of a marked object, rejects
    /// the spawn. A hit with no collider passes.
    /// </summary>
    public override bool CheckConstraint(PropSpawner.SpawnData data)
    {
        var hit = data.hit.collider;
        return hit == null || hit.GetComponentInParent<JALLETIXNoPropSpawn>() == null;
    }
}

[Serializable]
public sealed class JalletixPluginEntityZoneSource : JalletixEntityZoneSource
{
    public GameObject Prefab;
    public string PluginGuid = string.Empty;
    public string FactoryId = string.Empty;
    public string Revision = string.Empty;
    [Min(0f)] public int MaximumInitialCount = 15;
    [Range(0f, 1f)] public float SpawnChance = 1f;
    [Range(0f, 90f)] public float MaximumSlope = 45f;
    [Min(0f)] public float MinimumSpacing = 10f;
}
