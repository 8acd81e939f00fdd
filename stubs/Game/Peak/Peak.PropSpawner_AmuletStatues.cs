// Stands in for the game's class Peak.PropSpawner_AmuletStatues: places one of the amulet statues and, when generation ends, gives it its material.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Peak
{
    public partial class PropSpawner_AmuletStatues : PropSpawner, ILevelGenFinalizer
    {
        public int statueIndex;
        public bool ReplaceMaterial;
        public Material replaceThis;
        public Material replaceWith;

        public override GameObject GetPropToSpawn()
        {
            if (props == null || props.Length == 0)
                return null;
            return props[Mathf.Clamp(statueIndex, 0, props.Length - 1)];
        }

        // Spawned statues swap the marked material for the terrain's own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLevelGenFinished()
        {
            if (!ReplaceMaterial || replaceWith == null)
                return;
            foreach (GameObject spawned in SpawnedProps)
            {
                if (spawned == null)
                    continue;
                foreach (Renderer renderer in spawned.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.sharedMaterial == replaceThis)
                        renderer.sharedMaterial = replaceWith;
                }
            }
        }
    }
}
