/*
 * Replaces PEAK's native night-cold block in CharacterAfflictions.UpdateNormalStatuses with a call
 * to Apply, which decides on each update whether the body gets night cold, sun heat or both. Each
 * slot's NativeModifierRuntime carries the two flags and a heat timer. Outside a run, or on native
 * slots, cold instead follows the native segment or mountain progress. A prefix on HotSun.Update
 * skips the native sun component on custom or not-yet-ready slots.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Restores exactly PEAK's two native gates: high places that are not disabled by
    /// mountain progress cool a body at night, and HotSun heats a body on sunlit days.
    /// </summary>
    internal sealed class NativeModifierRuntime
    {
        /// <summary>
        /// Flags for one slot; ColdSpot is read only for custom slots, because native slots derive
        /// cold from their segment or from progress.
        /// </summary>
        private readonly (bool ColdSpot, bool HotSun) Settings;
        /// <summary>
        /// Seconds of unshaded sun since the last heat tick; there is one timer per runtime, not
        /// per character.
        /// </summary>
        private float HeatElapsedSeconds;
        internal NativeModifierRuntime((bool ColdSpot, bool HotSun) Settings) => this.Settings = Settings;

        /// <summary>
        /// Receives the body whose UpdateNormalStatuses is running, in place of the removed native
        /// gate, and returns early wherever neither effect applies.
        /// </summary>
        private static void Apply(CharacterAfflictions Afflictions)
        {
            MapRun Run = Map.CurrentRun;
            MapSlot Slot = Run?.ReadyCurrentSlot;
            // A run without a ready slot gets nothing; with no run at all, Slot stays null and the
            // progress rule below applies.
            if (Run != null && Slot == null) return;
            bool Custom = !ReferenceEquals(Slot?.CustomResolved, null);
            NativeModifierRuntime Runtime = Slot?.Modifiers;
            if (Custom && Runtime == null) return;
            bool ColdSpot = Runtime != null && Runtime.Settings.ColdSpot;
            if (!Custom)
            {
                // Native slots are cold up to and including Alpine; outside a run, cold lasts
                // until progress point 3 is reached, and a missing handler means no cold.
                if (Slot != null)
                    ColdSpot = Slot.NativeRole is Segment Native && Native <= Segment.Alpine;
                else
                {
                    MountainProgressHandler Progress = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
                    ColdSpot = Progress && Progress.maxProgressPointReached < 3;
                }
            }
            bool HotSun = Runtime?.Settings.HotSun ?? false;
            if (!ColdSpot && !HotSun) return;
            DayNightManager EnvironmentClock = DayNightManager.instance;
            if (!EnvironmentClock) return;
            if (ColdSpot && Ascents.isNightCold)
            {
                float Day = EnvironmentClock.isDay;
                // Below half daylight, cold scales with darkness: isDay 0.2 adds deltaTime × 0.8 ×
                // nightColdRate.
                if (Day < 0.5f)
                {
                    Afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold,
                        Time.deltaTime * (1f - Day) * Ascents.nightColdRate, false, true, true, false, false);
                    // Before heating, re-checks that the run, slot, local character and clock
                    // captured above are unchanged after the cold status was added; if any of them
                    // moved, heat is skipped this update.
                    if (HotSun
                        && (!ReferenceEquals(Map.CurrentRun, Run) || !ReferenceEquals(Run.ReadyCurrentSlot, Slot)
                            || !Afflictions.character.IsLocal || !EnvironmentClock
                            || DayNightManager.instance != EnvironmentClock)) return;
                }
            }
            if (!HotSun) return;
            Light SunLight = EnvironmentClock.sun;
            // A missing sun, or one weaker than intensity 5, gives no heat.
            if (!SunLight || SunLight.intensity < 5f) return;
            Vector3 Center = Afflictions.character.Center;
            // Casts from 1000 units back along the sun direction to the body centre; a hit outside
            // the character's own hierarchy means the body is shaded.
            RaycastHit Hit = HelperFunctions.LineCheck(Center - SunLight.transform.forward * 1000f, Center,
                HelperFunctions.LayerType.AllPhysical, 0f, QueryTriggerInteraction.Ignore);
            if (Hit.transform && Hit.transform.root != Afflictions.character.transform.root) return;
            // Runtime is non-null here, since HotSun is true only when it was found. At 60 fps
            // about 31 frames pass before the timer exceeds 0.5 and 0.01 heat is added.
            Runtime.HeatElapsedSeconds += Time.deltaTime;
            if (Runtime.HeatElapsedSeconds <= 0.5f) return;
            Runtime.HeatElapsedSeconds = 0;
            Afflictions.AddSunHeat(0.01f);
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
        private static class NightColdPatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
            {
                List<CodeInstruction> Code = new(Instructions);
                var Getter = AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.isNightCold));
                // Requires exactly one isNightCold call, directly followed by a brfalse whose
                // label ends the native block; any other shape throws, so the patch fails loudly.
                int Gate = Code.FindIndex(Instruction => Instruction.Calls(Getter));
                if (Gate < 0 || Gate + 1 >= Code.Count
                    || Code.FindIndex(Gate + 1, Instruction => Instruction.Calls(Getter)) >= 0
                    || (Code[Gate + 1].opcode != OpCodes.Brfalse_S && Code[Gate + 1].opcode != OpCodes.Brfalse)
                    || Code[Gate + 1].operand is not Label Exit)
                    throw new InvalidOperationException("The native night cold branch is unsupported.");
                // The block must end, just before the exit label, with an AddStatus call whose
                // result is popped.
                int Effect = Code.FindIndex(Gate + 2, Instruction => Instruction.labels.Contains(Exit));
                if (Effect <= Gate + 2 || Code[Effect - 1].opcode != OpCodes.Pop || !Code[Effect - 2].Calls(SymbolExtensions.GetMethodInfo((CharacterAfflictions Body) =>
                        Body.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0f, false, false, false, false, false))))
                    throw new InvalidOperationException("The native night cold effect is unsupported.");
                // Reuses the getter instruction so any labels targeting it stay attached; it now
                // loads this as Apply's argument.
                Code[Gate].opcode = OpCodes.Ldarg_0;
                Code[Gate].operand = null;
                // Removes the branch and the whole native effect; the exit-labelled instruction
                // now follows the inserted call, so the method continues as before.
                Code.RemoveRange(Gate + 1, Effect - Gate - 1);
                Code.Insert(Gate + 1, new CodeInstruction(OpCodes.Call,
                    SymbolExtensions.GetMethodInfo(() => Apply(null!))));
                return Code;
            }
        }

        [HarmonyPatch(typeof(HotSun), "Update")]
        private static class HotSunPatch
        {
            // Native HotSun runs outside a run and on ready native slots only.
            [HarmonyPrefix]
            private static bool Prefix()
            {
                MapRun Run = Map.CurrentRun;
                // Returning false skips the native Update on custom slots and while a run's slot
                // is not yet ready.
                if (Run is null) return true;
                MapSlot Slot = Run.ReadyCurrentSlot;
                return Slot != null && Slot.CustomResolved == null;
            }
        }
    }
}
