/*
 * Spawner modifier that, in one call, moves each spawned object to the spawn data position and
 * gives it the spawner transform's rotation.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [Serializable]
    public sealed class JalletixSocketTransformModifier : PropSpawnerMod
    {
        public override void ModifyObject(GameObject value, PropSpawner.SpawnData data) =>
            value.transform.SetPositionAndRotation(data.pos, data.spawnerTransform.rotation);
    }
}
