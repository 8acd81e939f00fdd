/*
 * Harmony prefix on AchievementManager.InitRunBasedValues that stores the passed
 * SerializableRunBasedValues in runBasedValueData before the original method body runs.
 */
using HarmonyLib;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(AchievementManager), "InitRunBasedValues",
    new System.Type[] { typeof(SerializableRunBasedValues) })]
internal static class AchievementManagerInitRunBasedValuesPatch
{
    [HarmonyPrefix]
    private static void Prefix(
        AchievementManager __instance, SerializableRunBasedValues initialValues) =>
        __instance.runBasedValueData = initialValues;
}
