/*
 * Rewrites game code with Harmony so that biome-dependent decisions follow the biome given by a
 * layout segment's behavior rather than the map's native biome. Static handles to native methods
 * are looked up when the class is initialized and throw MissingMethodException if any is absent.
 * The transpilers find those calls in IL and route them to the private helpers here; the helpers
 * consult Map's current source or published slots, then fall back to the native queries. Each
 * transpiler counts its matches and throws when the count differs. Two prefixes separately
 * suppress stat recording in authored segments and invalidate guidebook pages that have no native
 * compatibility.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library;

/// Projects current-biome, revival and guidebook queries through authored
/// segment behavior.
internal static class BiomeBehaviorProjection
{
    /// The central current-terrain query bound by JALLETIX's transpilers.
    private static readonly MethodInfo GetCurrentBiome = AccessTools.DeclaredMethod(typeof(MapHandler),
            nameof(MapHandler.GetCurrentBiome), Type.EmptyTypes)
        ?? throw new MissingMethodException(typeof(MapHandler).FullName, nameof(MapHandler.GetCurrentBiome));

    /// The revival path's segment-to-biome lookup.
    private static readonly MethodInfo GetBiomeForSegment = AccessTools.DeclaredMethod(typeof(MapHandler),
            nameof(MapHandler.GetBiomeForSegment), new[] { typeof(int) })
        ?? throw new MissingMethodException(typeof(MapHandler).FullName, nameof(MapHandler.GetBiomeForSegment));

    /// Records a biome as skipped.
    private static readonly MethodInfo MarkBiomeSkipped = AccessTools.DeclaredMethod(
            typeof(MountainProgressHandler), nameof(MountainProgressHandler.MarkBiomeSkipped),
            new[] { typeof(Biome.BiomeType) })
        ?? throw new MissingMethodException(typeof(MountainProgressHandler).FullName,
            nameof(MountainProgressHandler.MarkBiomeSkipped));

    /// The closest campfire's next-biome query.
    private static readonly MethodInfo ClosestCampfireBiome = AccessTools.DeclaredMethod(typeof(global::Campfire),
            nameof(global::Campfire.GetClosestCampfireNextBiome), new[] { typeof(Vector3) })
        ?? throw new MissingMethodException(typeof(global::Campfire).FullName,
            nameof(global::Campfire.GetClosestCampfireNextBiome));

    /// True when the instruction loads an integer constant.
    private static bool LoadsInteger(CodeInstruction Instruction) => Instruction.opcode == OpCodes.Ldc_I4
        || Instruction.opcode == OpCodes.Ldc_I4_S || Instruction.opcode == OpCodes.Ldc_I4_0
        || Instruction.opcode == OpCodes.Ldc_I4_1 || Instruction.opcode == OpCodes.Ldc_I4_2
        || Instruction.opcode == OpCodes.Ldc_I4_3 || Instruction.opcode == OpCodes.Ldc_I4_4
        || Instruction.opcode == OpCodes.Ldc_I4_5 || Instruction.opcode == OpCodes.Ldc_I4_6
        || Instruction.opcode == OpCodes.Ldc_I4_7 || Instruction.opcode == OpCodes.Ldc_I4_8
        || Instruction.opcode == OpCodes.Ldc_I4_M1;

    /// True when an authored current segment projects to the expected biome.
    private static bool CurrentBehaviorMatchesBiome(Biome.BiomeType Expected)
    {
        // When a current source exists, only its resolved behavior decides; a null behavior makes
        // the lifted comparison false rather than consulting the native map.
        if (Map.CurrentSource is { } Source)
            return LayoutSegmentBehavior.Resolve(Source)?.Biome == Expected;

        var Handler = Singleton<MapHandler>.Instance;
        // Unity's bool conversion makes this false when the MapHandler singleton is missing or
        // destroyed, so no native biome is read then.
        return Handler && Handler.GetCurrentBiome() == Expected;
    }

    /// Resolves the closest campfire destination's biome through its
    /// published segment behavior.
    private static Biome.BiomeType
        ClosestBehaviorBiome(Vector3 Position)
    {
        // The native next-segment result is cast to Segment so NavigationRoles can map it to a
        // published slot.
        var Role = (Segment)global::Campfire.GetClosestCampfireNextSegment(Position);
        if (Map.HasPublishedLayout && NavigationRoles.TryTargetSlot(Role, out var Slot))
        {
            var Source = Map.Slots[Slot].Source;
            // An authored segment whose behavior resolves to null has no biome to give the
            // guidebook, so this throws instead of returning a default.
            return LayoutSegmentBehavior.Resolve(Source)?.Biome
                ?? throw new InvalidOperationException(
                    $"Authored segment '{Source.Id}' reached a native guidebook biome query.");
        }

        // Without a published layout or a target slot, the native next-biome query answers
        // unchanged.
        return global::Campfire.GetClosestCampfireNextBiome(Position);
    }

    /// Records the skipped biome through the role's published segment
    /// behavior, falling back to the native segment biome.
    private static void MarkRevivalBehaviorSkipped(int RoleValue)
    {
        // RoleValue is the int that the native code passed to GetBiomeForSegment; the revival
        // transpiler leaves it on the stack for this method.
        if (Map.HasPublishedLayout && NavigationRoles.TryTargetSlot((Segment)RoleValue, out var Slot))
        {
            if (LayoutSegmentBehavior.Resolve(Map.Slots[Slot].Source) is { } Behavior)
                MountainProgressHandler.MarkBiomeSkipped(Behavior.Biome);
            // Returning even when the behavior is null means no biome is recorded for a published
            // slot, rather than the native one.
            return;
        }

        // Reproduces the original pair of calls when the layout does not claim the segment.
        MountainProgressHandler.MarkBiomeSkipped(MapHandler.GetBiomeForSegment(RoleValue));
    }

    /// Redirects current-biome comparisons through the current segment's
    /// authored behavior.
    [HarmonyPatch]
    private static class CurrentBiomeComparisonPatch
    {
        /// <summary>
        /// Harmony applies the transpiler below to each method yielded here; a missing target
        /// throws while patching.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(CharacterAfflictions),
                    nameof(CharacterAfflictions.AddStatus), new[]
                    {
                        typeof(CharacterAfflictions.STATUSTYPE), typeof(float),
                        typeof(bool), typeof(bool), typeof(bool),
                        typeof(bool), typeof(bool)
                    })
                ?? throw new MissingMethodException(typeof(CharacterAfflictions).FullName,
                    nameof(CharacterAfflictions.AddStatus));
            yield return AccessTools.DeclaredMethod(typeof(AchievementManager),
                    nameof(AchievementManager.LocalCharacterHitByTrap), Type.EmptyTypes)
                ?? throw new MissingMethodException(typeof(AchievementManager).FullName,
                    nameof(AchievementManager.LocalCharacterHitByTrap));
            yield return AccessTools.DeclaredMethod(typeof(Action_ShowBinocularOverlay),
                    nameof(Action_ShowBinocularOverlay.TestLookAtSun), Type.EmptyTypes)
                ?? throw new MissingMethodException(typeof(Action_ShowBinocularOverlay).FullName,
                    nameof(Action_ShowBinocularOverlay.TestLookAtSun));
        }

        /// Replaces each current-biome comparison with a behavior check. The
        /// comparison count fails loudly if the next game version changes any
        /// of the original sites.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction>
            Transpiler(IEnumerable<CodeInstruction> Instructions,
                MethodBase __originalMethod)
        {
            var Source = new List<CodeInstruction>(Instructions);
            var Behavior = new Func<Biome.BiomeType, bool>(
                CurrentBehaviorMatchesBiome).Method;
            var Count = 0;
            // The I + 2 bound keeps the three-instruction window inside the list.
            for (var I = 0; I + 2 < Source.Count; I++)
            {
                // Matches only a GetCurrentBiome call followed by an integer biome constant and an
                // equal or not-equal branch; other uses of the call stay native.
                if (!Source[I].Calls(GetCurrentBiome) || !LoadsInteger(Source[I + 1])
                    || (!MapTransitionAdapter.IsEqualBranch(Source[I + 2].opcode)
                        && !MapTransitionAdapter.IsNotEqualBranch(Source[I + 2].opcode)))
                    continue;

                // GetCurrentBiome is an instance method, so its MapHandler receiver is already on
                // the stack; Pop discards it, leaving the constant as the helper's only argument.
                Source[I].opcode = OpCodes.Pop;
                Source[I].operand = null;
                // The branch is captured before the insert shifts its index, and it is mutated in
                // place so its target and labels are kept.
                var Branch = Source[I + 2];
                // The inserted call consumes the constant and pushes a bool for the rewritten
                // branch.
                Source.Insert(I + 2, new CodeInstruction(OpCodes.Call, Behavior));
                // Example: "GetCurrentBiome() == X" compiled as beq.s becomes X, call helper,
                // brtrue.s; a bne.un becomes brfalse, because "not equal" is the helper returning
                // false. Short forms map to short forms.
                if (MapTransitionAdapter.IsEqualBranch(Branch.opcode))
                    Branch.opcode = Branch.opcode == OpCodes.Beq_S ? OpCodes.Brtrue_S
                        : OpCodes.Brtrue;
                else
                    Branch.opcode = Branch.opcode == OpCodes.Bne_Un_S ? OpCodes.Brfalse_S
                        : OpCodes.Brfalse;
                Count++;
                // With the loop's increment, scanning resumes at the rewritten branch, which
                // cannot match a GetCurrentBiome call.
                I += 2;
            }

            // AddStatus holds three such comparisons; each of the other two targets holds one.
            var Expected = __originalMethod.DeclaringType == typeof(CharacterAfflictions) ? 3 : 1;
            // Any other count throws, so a target whose comparisons have changed is not patched
            // partway.
            if (Count != Expected)
                throw new MissingMethodException(
                    $"{__originalMethod.DeclaringType?.FullName}.{__originalMethod.Name} has {Count} "
                    + $"current-biome comparisons; expected {Expected}.");
            return Source;
        }
    }

    /// The revival routine looks up a segment's biome and records it as
    /// skipped. Replacing that pair keys the record to the published segment's
    /// behavior.
    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition))]
    private static class RevivalSkipPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            var Source = new List<CodeInstruction>(Instructions);
            var Record = new Action<int>(MarkRevivalBehaviorSkipped).Method;
            var Replaced = false;
            // Starting at 1 lets each step test an adjacent pair of instructions.
            for (var I = 1; I < Source.Count; I++)
            {
                // The lookup's result must go straight into MarkBiomeSkipped; pairs separated by
                // other instructions are not rewritten.
                if (!Source[I - 1].Calls(GetBiomeForSegment)
                    || !Source[I].Calls(MarkBiomeSkipped))
                    continue;
                // The loop keeps scanning after a replacement so a second pair throws instead of
                // being silently rewritten.
                if (Replaced)
                    throw new AmbiguousMatchException(
                        "Character.RPCA_ReviveAtPosition biome skip was ambiguous.");

                // Turning the lookup into Nop leaves its int argument on the stack for the new
                // call, and keeps the instruction and any labels on it in place.
                Source[I - 1].opcode = OpCodes.Nop;
                Source[I - 1].operand = null;
                // The skip call now goes to MarkRevivalBehaviorSkipped, which takes that int and
                // decides the biome itself.
                Source[I].opcode = OpCodes.Call;
                Source[I].operand = Record;
                Replaced = true;
            }

            if (!Replaced)
                throw new MissingMethodException(
                    "Character.RPCA_ReviveAtPosition biome skip was not found.");
            return Source;
        }
    }

    /// Skips stat timeline recording while an authored segment is current,
    /// clearing the pending tick and event flags.
    [HarmonyPatch(typeof(CharacterStats), "Record")]
    private static class AuthoredTimelinePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CharacterStats __instance)
        {
            // Only a custom source whose behavior is Authored skips recording; any other or null
            // current source runs the original Record.
            if (Map.CurrentSource is not CustomLayoutSegmentSource
                { Behavior: JalletixBiomeBehavior.Authored })
                return true;

            // The tick and the just-died, revived and passed-out flags are reset here because the
            // original that would consume them does not run.
            __instance.tick = 0f;
            __instance.justDied = false;
            __instance.justRevived = false;
            __instance.justPassedOut = false;
            // Returning false skips the original Record.
            return false;
        }
    }

    /// Guidebook pages that require a biome resolve the campfire destination
    /// through the published layout. An authored segment without native
    /// compatibility makes such a page invalid; other pages use the
    /// destination's behavior biome.
    [HarmonyPatch(typeof(Guidebook), nameof(Guidebook.GuidebookPageValid))]
    private static class GuidebookBiomePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Guidebook __instance, Vector3 __0, ref bool __result)
        {
            // Pages with no biome requirement, and maps without a published layout, use the native
            // check.
            if (!__instance.requireBiomeType || !Map.HasPublishedLayout)
                return true;

            var Role = (Segment)global::Campfire.GetClosestCampfireNextSegment(__0);
            // The page is invalid only when the destination slot holds a custom source whose
            // behavior has no native compatibility.
            if (NavigationRoles.TryTargetSlot(Role, out var Slot)
                && Map.Slots[Slot].Source is CustomLayoutSegmentSource Source
                && JalletixBiomeBehaviorCompatibility.Resolve(Source.Behavior) is null)
            {
                // Sets the result to invalid and skips the original method.
                __result = false;
                return false;
            }

            // Otherwise the original runs, with its biome query redirected by the transpiler
            // below.
            return true;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            var Source = new List<CodeInstruction>(Instructions);
            var RequiredBiome = AccessTools.DeclaredField(typeof(Guidebook), "requiredBiome")
                ?? throw new MissingFieldException(typeof(Guidebook).FullName, "requiredBiome");
            var Behavior = new Func<Vector3, Biome.BiomeType>(ClosestBehaviorBiome).Method;
            var Count = 0;
            // The four-instruction window matches comparing the closest campfire's next biome with
            // this page's requiredBiome field: call, ldarg.0, ldfld, equal branch.
            for (var I = 0; I + 3 < Source.Count; I++)
            {
                if (!Source[I].Calls(ClosestCampfireBiome) || Source[I + 1].opcode != OpCodes.Ldarg_0
                    || !Source[I + 2].LoadsField(RequiredBiome)
                    || !MapTransitionAdapter.IsEqualBranch(Source[I + 3].opcode))
                    continue;

                // Only the call is swapped; ClosestBehaviorBiome is static with the same
                // Vector3-to-biome signature, so the argument already on the stack feeds it.
                Source[I].opcode = OpCodes.Call;
                Source[I].operand = Behavior;
                Count++;
            }
            // Exactly one site must match; zero or several throws so the guidebook is not left
            // half-patched.
            if (Count != 1)
                throw new MissingMethodException(
                    $"Guidebook.GuidebookPageValid has {Count} result biome calls; expected 1.");
            return Source;
        }
    }
}
