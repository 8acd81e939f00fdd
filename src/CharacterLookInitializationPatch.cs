/*
 * Recalculates look directions right after each Character runs Awake.
 */
using HarmonyLib;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(Character), "Awake")] internal static class CharacterLookInitializationPatch
{
    [HarmonyPostfix] private static void Postfix(Character __instance) => __instance.RecalculateLookDirections();
}
