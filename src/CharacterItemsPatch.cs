/*
 * Skips pocket behaviour updates for any character whose player reference is null.
 */
using HarmonyLib;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.UpdatePocketBehaviors))]
internal static class CharacterItemsPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character ___character)
    {
        return ___character.player != null;
    }
}
