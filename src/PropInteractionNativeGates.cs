/*
 * Harmony prefixes that suppress native bridge and jungle vine behaviour on objects that carry a
 * JalletixPropInteractionDriver or sit under a JalletixVineAuthoring, and let it run otherwise.
 * Returning false from a prefix skips the original method; for IsInteractible the prefix then
 * supplies the result. Interaction and Interact apply the same ownership rules, so a vine reported
 * as not interactible also ignores Interact.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace JALLETIX.Library;

internal static class PropInteractionNativeGates
{
    [HarmonyPatch(typeof(BreakableBridge))]
    private static class Bridge
    {
        /// <summary>
        /// One prefix guards every method from TargetMethods, so on a driven or vine-authored
        /// bridge all of them, Awake through the RPCs, are skipped; GetComponentInParent with true
        /// also checks the bridge's own object and inactive parents.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(BreakableBridge __instance)
            => !__instance.GetComponent<JalletixPropInteractionDriver>()
               && !__instance.GetComponentInParent<JalletixVineAuthoring>(true);
        
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // GetMethodInfo only reads the lambda's expression tree, so calls on the null default
            // instance never run; the two DeclaredMethod lookups find their methods by name on
            // BreakableBridge itself.
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge).Awake());
            yield return AccessTools.DeclaredMethod(typeof(BreakableBridge), nameof(BreakableBridge.NetworkStart));
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge).Update());
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge).FixedUpdate());
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge)
                .OnBridgeCollision(null, null, null, default(Bodypart)));
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge).ShakeBridge_Rpc());
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge).Fall_Rpc());
            yield return SymbolExtensions.GetMethodInfo(() => default(BreakableBridge).SyncHoldsPeopleRPC(0));
            yield return AccessTools.DeclaredMethod(typeof(BreakableBridge), nameof(BreakableBridge.OnPlayerEnteredRoom));
        }
    }
    
    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.IsInteractible))]
    private static class Interaction
    {
        [HarmonyPrefix]
        private static bool Prefix(JungleVine __instance, ref bool __result)
        {
            // Without a driver, vines outside JalletixVineAuthoring keep native behaviour. Inside it, a
            // vine is interactible only while its interactible binding owns that vine.
            if (!__instance.TryGetComponent(out JalletixPropInteractionDriver Driver))
            {
                JalletixVineAuthoring Visual = __instance.GetComponentInParent<JalletixVineAuthoring>(true);
                if (!Visual)
                    return true;
                PropInteractionRuntime VisualOwner = Visual.Binding;
                if (VisualOwner is not null && VisualOwner.Interactible && VisualOwner.Owns(__instance))
                    return true;
                __result = false;
                return false;
            }
            // With a driver, no vine ownership check is made; only a non-null, interactible owner
            // lets the native result through.
            PropInteractionRuntime Owner = Driver.Owner;
            if (Owner is not null && Owner.Interactible)
                return true;
            __result = false;
            return false;
        }
    }
    
    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.Interact))]
    private static class Interact
    {
        [HarmonyPrefix]
        private static bool Prefix(JungleVine __instance)
        {
            if (__instance.TryGetComponent(out JalletixPropInteractionDriver Driver))
            {
                PropInteractionRuntime Owner = Driver.Owner;
                // Returning false skips native Interact, so a driver with no owner blocks
                // interaction.
                return Owner is not null && Owner.Interactible;
            }
            JalletixVineAuthoring Visual = __instance.GetComponentInParent<JalletixVineAuthoring>(true);
            if (Visual)
            {
                PropInteractionRuntime Owner = Visual.Binding;
                return Owner is not null && Owner.Interactible && Owner.Owns(__instance);
            }
            // Vines with neither component keep native Interact.
            return true;
        }
    }

    /// <summary>
    /// The method is named by string. Unlike Interact, this RPC is skipped for any driven or
    /// vine-authored vine whatever its owner's state.
    /// </summary>
    [HarmonyPatch(typeof(JungleVine), "ForceBuildVine_RPC")]
    private static class BuildRpc
    {
        [HarmonyPrefix]
        private static bool Prefix(JungleVine __instance)
            => !__instance.GetComponent<JalletixPropInteractionDriver>()
               && !__instance.GetComponentInParent<JalletixVineAuthoring>(true);
    }
}
