/*
 * Applies a resolver root and its zone volume to the game's water, weather and spore-cloud
 * components, then checks conditions those components rely on. The weather and spore-cloud paths
 * clear runtime state afterwards, so values copied from the source catalog or left over from
 * earlier use do not carry over. A Harmony patch on WindChillZone.Awake stops translated weather
 * zones from replacing the game's WindChillZone singleton.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal static class NativeResolverRuntime
{
    internal static void ConfigureWater(
        GameObject Root,
        JalletixZoneVolume Volume,
        WaterZone Zone,
        MeshRenderer Plane,
        float MovementShallow,
        float MovementDeep,
        float AnimationShallow,
        float AnimationDeep)
    {
        // TransformVector includes the root's rotation and scale. The axis needs a positive,
        // finite length and must lie within 0.01 degrees of world up, so tilted, flipped or
        // collapsed roots are rejected before the bounds height is used as depth.
        Vector3 Axis = Root.transform.TransformVector(Vector3.up);
        if (!PositiveFinite(Axis.magnitude) || Vector3.Angle(Axis, Vector3.up) > 0.01f)
        {
            throw new InvalidOperationException(
                "Water resolver must keep its positive Y axis upright.");
        }

        Bounds Bounds = NativeResolverVolume.WorldBounds(Root.transform, Volume);
        Zone.transform.position = Bounds.center;
        // The depth is the height of the world bounds. For example, a volume spanning world y 2 to
        // 5 gives a depth of 3, with the zone centred at y 3.5.
        Zone.waterDepth = Bounds.size.y;
        Zone.zoneBounds = Bounds;
        Zone.movementModifierShallow = MovementShallow;
        Zone.movementModifierDeep = MovementDeep;
        Zone.animModShallow = AnimationShallow;
        Zone.animModDeep = AnimationDeep;

        // This runs after configuration and requires the zone's plane to still be the renderer
        // that was passed in.
        if (!Zone.waterPlane || Zone.waterPlane != Plane)
        {
            throw new InvalidOperationException(
                "Water resolver lost its authored surface renderer.");
        }
    }

    internal static void ConfigureWeather(
        JALLETIXNativeResolverKind Kind,
        GameObject Root,
        JalletixZoneVolume Volume,
        PhotonView View,
        WindChillZone Zone)
    {
        // The catalog copy comes first, so the bounds written here and the reset that follows
        // override anything it set on the zone.
        NativeResolverSourceCatalog.CopyWeather(Kind, Zone);
        Bounds Bounds = NativeResolverVolume.WorldBounds(Root.transform, Volume);
        Zone.transform.position = Bounds.center;
        Zone.windZoneBounds = Bounds;
        ResetWeather(Zone);
        // The view must have a positive ID and be the exact instance that PhotonNetwork returns
        // for that ID, meaning it is registered before activation.
        if (!View || View.ViewID <= 0 ||
            !ReferenceEquals(PhotonNetwork.GetPhotonView(View.ViewID), View))
        {
            throw new InvalidOperationException(
                "A weather resolver PhotonView was not published before activation.");
        }
    }

    internal static void ConfigureSporeCloud(
        GameObject Root,
        JalletixZoneVolume Volume,
        WindAffectedStatusEmitter Emitter,
        DisableBasedOnRunSettings Setting)
    {
        float Radius = NativeResolverVolume.WorldSphereRadius(Root.transform, Volume);
        float Expected = NativeResolverSourceCatalog.SporeCloudRadius;
        // The tolerance is 0.01 world units. For example, a measured radius 0.02 larger than the
        // catalog radius fails.
        if (Mathf.Abs(Radius - Expected) > 0.01f)
        {
            throw new InvalidOperationException(
                "A SporeCloud resolver has world radius " + Radius +
                ", expected " + Expected + ".");
        }

        NativeResolverSourceCatalog.CopySporeCloud(Emitter, Setting);
        // The emitter sits at the world position of the volume centre and takes the root's
        // rotation.
        Emitter.transform.position = Root.transform.TransformPoint(Volume.Center);
        Emitter.transform.rotation = Root.transform.rotation;
        CleanupSporeCloud(Emitter);
    }

    internal static void ResetWeather(WindChillZone Zone)
    {
        Zone.StormProgress = 0f;
        Zone.timeUntilStorm = 0f;
        Zone.currentWindDirection = Vector3.zero;
        Zone.timeUntilNextWind = 0f;
        Zone.untilSwitch = 0f;
        Zone.hasBeenActiveFor = 0f;
        Zone.localCharacterInsideBounds = false;
        Zone.observedCharacterInsideBounds = false;
        Zone.windActive = false;
        Zone.windPlayerFactor = 0f;
        Zone.windIntensity = 0f;
        Zone.currentForceMult = 0f;
        Zone.hitInfo = default;
    }

    internal static void CleanupSporeCloud(WindAffectedStatusEmitter Emitter)
    {
        // This uses a plain reference check rather than Unity's bool conversion, so a destroyed
        // emitter still gets its registry entry and fields cleared.
        if (ReferenceEquals(Emitter, null))
        {
            return;
        }

        // A null identifier is looked up under the empty-string key.
        string Id = Emitter.overlapIdentifier ?? string.Empty;
        Dictionary<string, StatusEmitter> Emitters =
            StatusEmitter.overlapPreventedStatusEmitters;
        // The shared registry entry is removed only when this emitter is the one registered under
        // its identifier. Another emitter with the same identifier keeps its entry.
        bool Owns = Emitters != null && Emitters.TryGetValue(
            Id, out StatusEmitter Registered) && ReferenceEquals(
            Registered, Emitter);
        // An exception from EndFX is held until the registry entry and fields are reset, then
        // rethrown. A failing warning effect therefore cannot leave stale state behind.
        Exception Meter = null;
        if (Emitter.inZone && Owns && GUIManager.instance &&
            GUIManager.instance.sporesWarning)
        {
            try
            {
                GUIManager.instance.sporesWarning.EndFX();
            }
            catch (Exception Error)
            {
                Meter = Error;
            }
        }
        if (Owns)
        {
            Emitters.Remove(Id);
        }

        Emitter.inZone = false;
        Emitter.isOverlapPriority = false;
        Emitter.emitterDisabledByWind = false;
        Emitter.debug = 0f;
        Emitter.timeSinceLastTick = 0f;
        if (Meter != null)
        {
            ExceptionPropagation.Throw(Meter);
        }
    }

    private static bool IsTranslatedWeather(WindChillZone Value)
    {
        // A zone counts as translated only if it has the exact name, a parent with a resolver
        // whose Root is its own GameObject, and a Rain, Wind or Snow kind.
        if (!Value || !Value.transform.parent ||
            !string.Equals(Value.name, "__JALLETIX_NativeWeather", StringComparison.Ordinal))
        {
            return false;
        }

        JALLETIXNativeResolver Resolver =
            Value.transform.parent.GetComponent<JALLETIXNativeResolver>();
        return Resolver && Resolver.Root == Resolver.gameObject &&
                Resolver.Kind is JALLETIXNativeResolverKind.Rain or
                JALLETIXNativeResolverKind.Wind or
                JALLETIXNativeResolverKind.Snow;
    }

    private static bool PositiveFinite(float Value)
    {
        return Value > 0f && !float.IsInfinity(Value) && !float.IsNaN(Value);
    }

    [HarmonyPatch(typeof(WindChillZone), "Awake")]
    private static class PreserveWeatherSingletonPatch
    {
        /// <summary>
        /// This captures the singleton before Awake can overwrite it.
        /// </summary>
        private static void Prefix(out WindChillZone __state)
        {
            __state = WindChillZone.instance;
        }

        private static void Postfix(WindChillZone __instance, WindChillZone __state)
        {
            // If Awake made a translated zone the singleton, the previous value is put back, even
            // when that value was null.
            if (IsTranslatedWeather(__instance) &&
                ReferenceEquals(WindChillZone.instance, __instance))
            {
                WindChillZone.instance = __state;
            }
        }
    }
}
