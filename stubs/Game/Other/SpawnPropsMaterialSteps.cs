// Stands in for the game's SpawnPropsSystem_Namespace material steps (PSM_ReplaceMaterial, PSM_ReplaceMaterialWithRayTargetMaterial, PSM_MatchMaterial, PSC_BannedMaterial).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SpawnPropsSystem_Namespace
{
    // Swaps one material for another on every renderer of a spawned prop.
    public class PSM_ReplaceMaterial : PropSpawnerMod
    {
        public Material replaceThis;
        public Material replaceWith;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            foreach (Renderer renderer in spawned.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    if (materials[index] == replaceThis)
                    {
                        materials[index] = replaceWith;
                        changed = true;
                    }
                }
                if (changed) renderer.sharedMaterials = materials;
            }
        }
    }

    // Gives a spawned prop the material of the surface its placement ray hit.
    public class PSM_ReplaceMaterialWithRayTargetMaterial : PropSpawnerMod
    {
        public Material replaceThis;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            Collider hitCollider = spawnData.hit.collider;
            Renderer target = hitCollider == null ? null : hitCollider.GetComponentInParent<Renderer>();
            if (target == null || target.sharedMaterial == null) return;
            foreach (Renderer renderer in spawned.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                    if (replaceThis == null || materials[index] == replaceThis) materials[index] = target.sharedMaterial;
                renderer.sharedMaterials = materials;
            }
        }
    }

    // Gives a spawned prop the material of a chosen renderer when it is not already using it.
    public class PSM_MatchMaterial : PropSpawnerMod
    {
        public Renderer matchFrom;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (matchFrom == null) return;
            Material material = matchFrom.sharedMaterial;
            foreach (Renderer renderer in spawned.GetComponentsInChildren<Renderer>(true))
                if (!(renderer.sharedMaterial == material)) renderer.sharedMaterial = material;
        }
    }

    // Refuses a placement whose ray hit a surface with one of the banned materials.
    public class PSC_BannedMaterial : PropSpawnerConstraint
    {
        public List<Material> bannedMaterials = new List<Material>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            Collider hitCollider = spawnData.hit.collider;
            Renderer renderer = hitCollider == null ? null : hitCollider.GetComponentInParent<Renderer>();
            if (renderer == null) return true;
            foreach (Material banned in bannedMaterials)
                if (renderer.sharedMaterial == banned) return false;
            return true;
        }
    }
}
