// Stand-in for HarmonyX's Harmony.UnpatchSelf(), handed on to Lib.Harmony: removes every patch this instance made.
namespace HarmonyLib
{
    public static class HarmonyUnpatchExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
