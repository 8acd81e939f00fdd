// Stands in for the game's class PSC_RequiredMaterial: keeps points whose hit renderer uses one of the listed materials.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_RequiredMaterial : PropSpawnerConstraint
{
    public Material[] RequiredMaterial = Array.Empty<Material>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        Collider collider = spawnData.hit.collider;
        if (collider == null)
            return false;
        Renderer renderer = collider.GetComponent<Renderer>();
        if (renderer == null)
            return false;
        foreach (Material required in RequiredMaterial)
        {
            if (renderer.sharedMaterial == required)
                return true;
        }
        return false;
    }
}
