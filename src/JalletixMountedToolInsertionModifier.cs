/*
 * Spawn modifier that runs the base piton placement for mounted tools on generated terrain, then
 * moves the spawned object along the hit normal by its rest point's insertion offset. Objects
 * without a generated-terrain rest point are left untouched, and a wrong profile or unusable
 * normal throws.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public sealed class JalletixMountedToolInsertionModifier : PSM_PitonNormal
{
    public override void ModifyObject(
        GameObject Spawned, PropSpawner.SpawnData Placement)
    {
        var Rest = Spawned.GetComponent<JalletixRestPointAuthoring>();
        // Any other rest point placement returns before validation, so the base modification does
        // not run for it.
        if (!Rest || Rest.Placement != JalletixRestPointPlacement.GeneratedTerrain)
            return;
        if (Rest.Profile != JalletixRestPointProfile.NativeFragileMountedTool)
        {
            throw new InvalidOperationException(
                "Terrain insertion needs a mounted tool on the selected " +
                "candidate root.");
        }
        // Each normal component must pass CanEncode, and a zero-length normal is rejected because
        // the offset below would then move nothing.
        var Normal = Placement.hit.normal;
        if (!JalletixAuthoringValueContract.CanEncode(Normal.x) ||
            !JalletixAuthoringValueContract.CanEncode(Normal.y) ||
            !JalletixAuthoringValueContract.CanEncode(Normal.z) ||
            Normal.sqrMagnitude == 0f)
        {
            throw new InvalidOperationException(
                "Mounted tool placement has no finite nonzero terrain normal.");
        }
        NativePropSpawnerGeneration.RequireMountedToolHit(
            Placement.spawnerTransform, Placement.hit);
        base.ModifyObject(Spawned, Placement);
        // The shift is applied after the base positioning. Example: normal (0,1,0) and an offset
        // of 0.2 raise the object 0.2 units; a negative offset moves it into the surface.
        Spawned.transform.position += Normal * Rest.InsertionOffset;
    }
}
