/*
 * Skips Tornado.TargetSelection when the tornado or its target parent is missing or destroyed.
 */
using HarmonyLib;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(Tornado), nameof(Tornado.TargetSelection))]
internal static class TornadoTargetSelectionPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Tornado __instance)
    {
        return __instance && __instance.targetParent;
    }
}
