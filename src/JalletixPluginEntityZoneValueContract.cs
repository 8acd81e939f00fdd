/*
 * Validates plugin-backed entity zones and entity prototypes, returning the first failure message
 * or null. MetadataFailure checks the provider IDs, requires a prefab asset whose entity or hazard
 * definition names the same plugin, factory and revision, and then defers to the ground settings
 * checks. PrefabFailure and DefinitionFailure send prototypes to their definition contracts and to
 * CodefreeFailure, which limits the hierarchy to transforms, mesh renderers, primitive or mesh
 * colliders and rigidbodies.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class JalletixPluginEntityZoneValueContract
    {
        internal static string MetadataFailure(JalletixPluginEntityZoneSource Source)
        {
            string Failure=ProviderFailure(Source.PluginGuid,Source.FactoryId,Source.Revision);
            if(Failure!=null)return Failure;
            // A prefab asset's GameObject has no valid scene, so scene objects fail here.
            if(!Source.Prefab||Source.Prefab.scene.IsValid())return "Entity prototype must be a prefab asset.";
            JalletixEntityAuthoring Entity;
            JalletixPluginEntityBehavior EntityBehavior;
            // A prefab may carry both an entity and a hazard definition; each one present must
            // match all three zone IDs.
            if(Source.Prefab.TryGetComponent(out Entity)){EntityBehavior=Entity.Behavior as JalletixPluginEntityBehavior;if(EntityBehavior==null||EntityBehavior.PluginGuid!=Source.PluginGuid||EntityBehavior.FactoryId!=Source.FactoryId||EntityBehavior.Revision!=Source.Revision)return "Entity prototype definition must select the zone's installed factory.";}
            JalletixHazardAuthoring Hazard;
            JalletixPluginHazardBehavior HazardBehavior;
            if(Source.Prefab.TryGetComponent(out Hazard)){HazardBehavior=Hazard.Behavior as JalletixPluginHazardBehavior;if(HazardBehavior==null||HazardBehavior.PluginGuid!=Source.PluginGuid||HazardBehavior.FactoryId!=Source.FactoryId||HazardBehavior.Revision!=Source.Revision)return "Hazard prototype definition must select the zone's installed factory.";}
            return JalletixEntityZoneValueContract.GroundFailure(Source.MaximumInitialCount,Source.SpawnChance,Source.MaximumSlope,Source.MinimumSpacing);
        }
        internal static string ProviderFailure(string PluginGuid,string FactoryId,string Revision)
        {
            if(!JalletixAuthoringValueContract.IsLocalId(PluginGuid)||!JalletixAuthoringValueContract.IsLocalId(FactoryId)||!JalletixAuthoringValueContract.IsLocalId(Revision))return "Entity plugin, factory and revision must be stable local IDs.";
            return null;
        }
        internal static string DefinitionFailure(GameObject Root,GameObject Model,bool InitiallyEnabled)
        {
            if(!InitiallyEnabled)return "Installed fixed behavior must be initially enabled.";
            if(Root==Model)return "Installed fixed behavior needs a passive definition root and a separate owned model child.";
            // The root may hold only its Transform and the entity or hazard definition; every
            // other component belongs under Model.
            foreach(Component Component in Root.GetComponents<Component>())if(!(Component is Transform||Component is JalletixEntityAuthoring||Component is JalletixHazardAuthoring))return "Installed fixed behavior needs a passive definition root and a separate owned model child.";
            // Passing no definition and no model root leaves only the allowlist scan over Model.
            return CodefreeFailure(Model,null,null);
        }
        internal static string PrefabFailure(GameObject Prefab)
        {
            if(!Prefab)return "Entity prototype is missing.";
            JalletixEntityAuthoring Definition;
            // Entity prototypes return the entity contract's result alone, without the allowlist
            // scan below.
            if(Prefab.TryGetComponent(out Definition))return JalletixEntityValueContract.Failure(Definition);
            // Hazard prototypes get the allowlist scan only when the hazard contract passes, and
            // the scan skips the hazard component itself.
            JalletixHazardAuthoring Hazard;if(Prefab.TryGetComponent(out Hazard))return JalletixHazardValueContract.Failure(Hazard)??CodefreeFailure(Prefab,Hazard);
            return CodefreeFailure(Prefab,null);
        }
        internal static string CodefreeFailure(GameObject Prefab,Component Definition,GameObject Model=null)
        {
            // Inactive children are included, and a null entry fails as a missing component.
            foreach(Component Component in Prefab.GetComponentsInChildren<Component>(true))
            {
                if(!Component)return "Entity prototype contains a missing component.";
                if(Component==Definition)continue;
                // When Model is given, every non-Transform component must lie inside it.
                if(!(Component is Transform)&&Model&&!TransformOwnership.Contains(Model.transform,Component.transform))return "Entity model components must belong to the selected model root.";
                if(!(Component is Transform||Component is MeshFilter||Component is MeshRenderer||Component is SkinnedMeshRenderer
                    ||Component is BoxCollider||Component is SphereCollider||Component is CapsuleCollider||Component is MeshCollider||Component is Rigidbody))
                    return "Entity prototype contains unsupported component '"+Component.GetType().FullName+"'.";
            }
            return null;
        }
    }
}
