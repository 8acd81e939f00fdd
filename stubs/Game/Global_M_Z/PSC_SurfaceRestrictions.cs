// Stands in for the game's class PSC_SurfaceRestrictions: keeps points whose hit surface is not tagged as banned.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_SurfaceRestrictions : PropSpawnerConstraint
{
    public string[] bannedTags = Array.Empty<string>();

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        Collider collider = spawnData.hit.collider;
        if (collider == null)
            return true;
        foreach (string tag in bannedTags)
        {
            if (collider.gameObject.tag == tag)
                return false;
        }
        return true;
    }
}
