/*
 * Maps PEAK's byte-sized Segment values onto slots of a published map layout, and patches the
 * game's segment queries so native code sees layout-aware roles. Ordinary slot indices are packed
 * into the byte range around the reserved Peak and Nadir roles by Encode and unpacked by
 * TryDecode. With a published layout, GetCurrentSegment and the CurrentSegmentNumber getter report
 * Map.LogicalSegment. Selected native Update methods are gated by a prefix and rewritten by a
 * transpiler so their segment comparisons read the slot's resolved behavior role. Without a
 * published layout most helpers fall back to plain byte arithmetic or the native result.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JALLETIX.Library;
using Zorro.Core;

namespace JALLETIX.Library
{
    internal static partial class NavigationRoles
    {
        /// <summary>
        /// A byte has 256 values and the two special roles hold two of them, which leaves 254
        /// ordinary indices.
        /// </summary>
        internal static int MaximumOrdinarySegments { get; } = 254;

        /// <summary>
        /// The game's Peak and Nadir roles, in ascending byte order.
        /// </summary>
        private static readonly Segment[] SpecialRoles = { Segment.Peak, Segment.SPECIAL_H };

        /// <summary>
        /// Packs an ordinary index into a Segment byte that skips every special role. An index
        /// below Peak's byte is unchanged; one at or above it moves up by one.
        /// </summary>
        internal static Segment Encode(int Index)
        {
            // Out-of-range indices throw instead of wrapping, because any value past 253 would
            // collide with a special byte or overflow the byte.
            if (Index < 0 || Index >= MaximumOrdinarySegments)
            {
                throw new InvalidOperationException(
                    $"A map layout cannot encode ordinary segment index {Index} around PEAK's special segment roles.");
            }

            int encoded = Index;
            // The ascending order matters: after skipping Peak, the shifted value may newly reach
            // SPECIAL_H's byte and has to skip it too.
            foreach (Segment role in SpecialRoles)
            {
                if (encoded >= (byte)role)
                {
                    ++encoded;
                }
            }

            return (Segment)(byte)encoded;
        }

        /// <summary>
        /// Inverse of Encode. A special-role byte returns false with Index -1. Otherwise Index
        /// drops by one for each special value below the byte, so a byte above both special values
        /// decodes two lower and one between them decodes one lower.
        /// </summary>
        internal static bool TryDecode(Segment Role, out int Index)
        {
            int encoded = (byte)Role;
            Index = encoded;
            foreach (Segment role in SpecialRoles)
            {
                int value = (byte)role;
                if (encoded == value)
                {
                    Index = -1;
                    return false;
                }

                if (encoded > value)
                {
                    --Index;
                }
            }

            // The final range check rejects any result outside 0 to 253.
            return Index >= 0 && Index < MaximumOrdinarySegments;
        }

        /// <summary>
        /// Succeeds only when the role decodes and also names an existing slot of the current
        /// layout; any failure leaves Index at -1.
        /// </summary>
        internal static bool TryTargetSlot(Segment Requested, out int Index)
        {
            if (TryDecode(Requested, out Index) && Index < Map.Slots.Length)
            {
                return true;
            }

            Index = -1;
            return false;
        }

        /// <summary>
        /// With a published layout, the requested navigation role is turned into a slot and
        /// compared by its resolved behavior role. An undecodable role or a slot with no behavior
        /// gives false. Without a layout the roles are compared directly.
        /// </summary>
        internal static bool TargetHasNativeRole(Segment Requested, Segment Role)
        {
            if (Map.HasPublishedLayout)
            {
                return TryTargetSlot(Requested, out int index)
                    && LayoutSegmentBehavior.Resolve(Map.Slots[index].Source)?.Role == Role;
            }

            return Requested == Role;
        }

        /// <summary>
        /// Gives native code the behavior role of the handler's current slot when a layout is
        /// published. Otherwise it gives SPECIAL_H while the void controller runs, or else the
        /// logical segment.
        /// </summary>
        internal static Segment CurrentNativeRole(MapHandler Handler)
        {
            int current = Handler.currentSegment;
            if (Map.HasPublishedLayout && current >= 0 && current < Map.Slots.Length)
            {
                // An authored slot with no native behavior has no role native code could use, so
                // it throws instead of returning a misleading value.
                return LayoutSegmentBehavior.Resolve(Map.Slots[current].Source)?.Role
                    ?? throw new InvalidOperationException(
                        $"Authored segment '{Map.Slots[current].Source.Id}' reached a native-only role consumer.");
            }

            if (NadirRuntime.CurrentSegmentIsVoidController(Handler))
            {
                return Segment.SPECIAL_H;
            }

            return Map.LogicalSegment(Handler);
        }

        /// <summary>
        /// Has no parameters so it can replace calls to the CurrentSegmentNumber getter. When no
        /// MapHandler instance exists it returns default(Segment).
        /// </summary>
        private static Segment CurrentNativeRole()
        {
            var handler = Singleton<MapHandler>.Instance;
            return handler ? CurrentNativeRole(handler) : default;
        }

        /// <summary>
        /// Finds the navigation role of the slot before Role.
        /// </summary>
        internal static Segment Previous(Segment Role)
        {
            if (!Map.HasPublishedLayout)
            {
                // Without a layout this is plain byte subtraction in an unchecked context, so a
                // role of 0 wraps to 255.
                return (Segment)(byte)((byte)Role - 1);
            }

            // Nadir sits after every ordinary slot, so its predecessor is the last published slot;
            // with an empty layout it throws.
            if (Role == Segment.SPECIAL_H)
            {
                return Map.Slots.Length > 0
                    ? Map.Slots[Map.Slots.Length - 1].NavigationRole
                    : throw new InvalidOperationException(
                        "PEAK's special Nadir has no previous published slot.");
            }

            // Slot 0, special bytes and indices past the layout have no predecessor, so each of
            // them throws.
            if (!TryDecode(Role, out int index) || index <= 0 || index >= Map.Slots.Length)
            {
                throw new InvalidOperationException(
                    $"Map segment role {Role} has no previous published slot.");
            }

            return Map.Slots[index - 1].NavigationRole;
        }

        /// <summary>
        /// Maps a native role to the navigation role of the first unreleased slot whose behavior
        /// resolves to it. Released slots are skipped, and a missing match throws rather than
        /// returning a default.
        /// </summary>
        internal static Segment LogicalRole(Segment Role)
        {
            if (!Map.HasPublishedLayout)
            {
                return Role;
            }

            for (int index = 0; index < Map.Slots.Length; ++index)
            {
                if (!Map.Slots[index].Released
                    && LayoutSegmentBehavior.Resolve(Map.Slots[index].Source)?.Role == Role)
                {
                    return Map.Slots[index].NavigationRole;
                }
            }

            throw new InvalidOperationException(
                $"Mini-run segment {Role} is absent from the map layout.");
        }

        /// <summary>
        /// Reads the configured mini-run start.
        /// </summary>
        internal static int MiniRunStart(RunSettings.SETTINGTYPE Setting, bool Local)
        {
            int configured = RunSettings.GetValue(Setting, Local);
            if (!Map.HasPublishedLayout)
            {
                return configured;
            }

            // With a layout, that value is reinterpreted as a native Segment role, and the run
            // jumps to the matching logical slot.
            Segment configuredRole = (Segment)(byte)configured;
            Segment runRole = LogicalRole(configuredRole);
            if (!TryDecode(runRole, out int runIndex))
            {
                throw new InvalidOperationException(
                    $"Mini-run segment {configured} has no logical layout index.");
            }

            // The jump is skipped when the run is already at that slot.
            if (runIndex != Map.Index)
            {
                MapHandler.JumpToSegment(runRole);
            }

            // Returns 0 in every layout case, not the configured value.
            return 0;
        }

        /// <summary>
        /// These static fields bind during type initialization in declaration order. A getter that
        /// cannot be found throws MissingMethodException there, so the type fails to load.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CharacterSpawnerNativeRoleConsumerMethod =
            BindCharacterSpawnerNativeRoleConsumer();

        private static readonly System.Reflection.MethodInfo BaseCampScoutStatueGetter =
            AccessTools.PropertyGetter(typeof(MapHandler), "BaseCampScoutStatue")
                ?? throw new MissingMethodException(
                    typeof(MapHandler).FullName,
                    "BaseCampScoutStatue.get");

        private static readonly System.Reflection.MethodInfo RespawnChestSegmentNumberGetter =
            AccessTools.PropertyGetter(typeof(RespawnChest), "SegmentNumber")
                ?? throw new MissingMethodException(
                    typeof(RespawnChest).FullName,
                    "SegmentNumber.get");

        private static readonly System.Reflection.MethodInfo CurrentSegmentNumberGetter =
            AccessTools.PropertyGetter(typeof(MapHandler), "CurrentSegmentNumber")
                ?? throw new MissingMethodException(
                    typeof(MapHandler).FullName,
                    "CurrentSegmentNumber.get");

        /// <summary>
        /// Rewrites GetCurrentSegment only for the MapHandler that owns the published layout. Other
        /// handlers keep the native answer.
        /// </summary>
        [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GetCurrentSegment))]
        private static class CurrentRolePatch
        {
            [HarmonyPostfix]
            private static void Postfix(MapHandler __instance, ref Segment __result)
            {
                if (Map.HasPublishedLayout && Map.Owner == __instance)
                {
                    __result = Map.LogicalSegment(__instance);
                }
            }
        }

        /// <summary>
        /// The postfix has no instance parameter, so it reads Map.Owner. It overrides the result
        /// only while that owner is still alive by Unity's object test.
        /// </summary>
        [HarmonyPatch(typeof(MapHandler), "CurrentSegmentNumber", MethodType.Getter)]
        private static class CurrentSegmentNumberPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref Segment __result)
            {
                MapHandler handler = Map.Owner;
                if (Map.HasPublishedLayout && handler)
                {
                    __result = Map.LogicalSegment(handler);
                }
            }
        }

        /// <summary>
        /// For a custom layout source, it replaces the getter entirely. The result is
        /// BaseCampHasRevived, and when the source behavior resolves to TheKiln it is also required
        /// that TheKiln's lava is not active.
        /// </summary>
        [HarmonyPatch(typeof(CharacterSpawner), "ScoutsWereRevivedAtCurrentBaseCamp", MethodType.Getter)]
        private static class CustomRevivalBehaviorPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ref bool __result)
            {
                // Any other case returns true, which lets the original getter run.
                if (!Map.HasPublishedLayout || Map.CurrentSource is not CustomLayoutSegmentSource source)
                {
                    return true;
                }

                bool revived = MapHandler.BaseCampHasRevived;
                __result = JalletixBiomeBehaviorCompatibility.Resolve(source.Behavior)?.Role
                               == Segment.TheKiln
                    ? revived && !LavaRising.LavaActive(Segment.TheKiln)
                    : revived;
                // Returning false skips the original getter, so only __result is used.
                return false;
            }
        }

        /// <summary>
        /// Replaces a `GetCurrentSegment() == Expected` comparison inside the CharacterSpawner
        /// consumer.
        /// </summary>
        private static bool CurrentBehaviorMatches(Segment Expected)
        {
            var handler = Singleton<MapHandler>.Instance;
            if (!handler)
            {
                return false;
            }

            // When no layout is published or the handler does not own it, the native query is used
            // unchanged.
            if (!Map.HasPublishedLayout || Map.Owner != handler)
            {
                return handler.GetCurrentSegment() == Expected;
            }

            // Otherwise it compares the current slot's behavior role. An out-of-range slot or an
            // unresolvable behavior gives false.
            int current = handler.currentSegment;
            return current >= 0
                && current < Map.Slots.Length
                && LayoutSegmentBehavior.Resolve(Map.Slots[current].Source)?.Role == Expected;
        }

        /// <summary>
        /// Decides whether a gated native Update may run. Sources other than custom layout sources
        /// always run.
        /// </summary>
        private static bool NativeConsumerMayRun(System.Reflection.MethodBase Method)
        {
            if (Map.CurrentSource is not CustomLayoutSegmentSource source)
            {
                return true;
            }

            // Under a custom source, ForceFogShaderHeight is suppressed without condition.
            if (Method.DeclaringType == typeof(Peak.ForceFogShaderHeight))
            {
                return false;
            }

            // Under a custom source, every other consumer runs only if its behavior resolves to a
            // native role.
            return JalletixBiomeBehaviorCompatibility.Resolve(source.Behavior).HasValue;
        }

        [HarmonyPatch]
        private static class NativeRoleConsumersPatch
        {
            /// <summary>
            /// Each lookup that fails throws here, which aborts the patch instead of silently
            /// patching fewer methods.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(LavaRising), "Update", Type.EmptyTypes)
                    ?? throw new MissingMethodException(typeof(LavaRising).FullName, "Update");
                yield return CharacterSpawnerNativeRoleConsumerMethod;
                yield return AccessTools.DeclaredMethod(typeof(Peak.ForceFogShaderHeight), "Update", Type.EmptyTypes)
                    ?? throw new MissingMethodException(typeof(Peak.ForceFogShaderHeight).FullName, "Update");
                yield return GloomVoiceRuntime.UpdateMethod;
            }

            /// <summary>
            /// The CharacterSpawner consumer is never gated, because its comparisons are rewritten
            /// by the transpiler instead.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(System.Reflection.MethodBase __originalMethod)
            {
                return __originalMethod == CharacterSpawnerNativeRoleConsumerMethod
                    || NativeConsumerMayRun(__originalMethod);
            }

            /// <summary>
            /// Edits instructions in place, so labels and exception blocks attached to them are
            /// kept.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> Instructions, System.Reflection.MethodBase __originalMethod)
            {
                var codes = new List<CodeInstruction>(Instructions);
                if (__originalMethod == CharacterSpawnerNativeRoleConsumerMethod)
                {
                    ReplaceBaseCampSegmentQuery(codes, "CharacterSpawner host update");
                    ReplaceCharacterSpawnerBehaviorMatch(codes);
                    return codes;
                }

                // The static replacement takes the MapHandler as its parameter. The instance that
                // was on the stack for the original call becomes the argument, so the stack shape
                // does not change.
                var current = new Func<MapHandler, Segment>(CurrentNativeRole).Method;
                var queryCurrent = new Func<Segment>(CurrentNativeRole).Method;
                bool queryReplaced = false;
                foreach (var code in codes)
                {
                    // Every matching call in the method is replaced, not just the first one.
                    if (code.Calls(MapTransitionAdapter.Instance.GetCurrentSegment))
                    {
                        code.opcode = System.Reflection.Emit.OpCodes.Call;
                        code.operand = current;
                        queryReplaced = true;
                    }
                    else if (code.Calls(CurrentSegmentNumberGetter))
                    {
                        code.opcode = System.Reflection.Emit.OpCodes.Call;
                        code.operand = queryCurrent;
                        queryReplaced = true;
                    }
                }

                // A target with no replaced query throws, so a game change that removes the query
                // makes patching fail instead of leaving native roles unpatched.
                if (!queryReplaced)
                {
                    throw new MissingMethodException(
                        __originalMethod.DeclaringType?.FullName + "'s native-role query was not found.");
                }

                return codes;
            }
        }

        /// <summary>
        /// Looks for the BaseCampScoutStatue getter followed right after by the SegmentNumber
        /// getter. Only the second call is swapped, for BaseCampSegment, which takes the
        /// RespawnChest the first call left on the stack.
        /// </summary>
        internal static void ReplaceBaseCampSegmentQuery(
            List<CodeInstruction> Codes, string Consumer)
        {
            var query = new Func<RespawnChest, Segment>(SpawnTrackerTransaction.BaseCampSegment).Method;
            bool replaced = false;
            // The loop starts at 1 because each match also checks the instruction before it.
            for (int index = 1; index < Codes.Count; ++index)
            {
                if (Codes[index - 1].Calls(BaseCampScoutStatueGetter) && Codes[index].Calls(RespawnChestSegmentNumberGetter))
                {
                    // Exactly one match is required; a second one throws AmbiguousMatchException,
                    // and none throws MissingMethodException.
                    if (replaced)
                    {
                        throw new System.Reflection.AmbiguousMatchException(
                            Consumer + "'s base-camp segment query was ambiguous.");
                    }

                    Codes[index].opcode = System.Reflection.Emit.OpCodes.Call;
                    Codes[index].operand = query;
                    replaced = true;
                }
            }

            if (!replaced)
            {
                throw new MissingMethodException(Consumer + "'s base-camp segment query was not found.");
            }
        }

        /// <summary>
        /// Rewrites the single `GetCurrentSegment()` comparison that feeds an equality branch, of
        /// the form call, load compared value, beq or bne.un, into a call to CurrentBehaviorMatches
        /// followed by a boolean branch.
        /// </summary>
        private static void ReplaceCharacterSpawnerBehaviorMatch(List<CodeInstruction> Codes)
        {
            var matches = new Func<Segment, bool>(CurrentBehaviorMatches).Method;
            bool replaced = false;
            // The bound keeps index + 2 inside the list.
            for (int index = 1; index + 2 < Codes.Count; ++index)
            {
                if (Codes[index].Calls(MapTransitionAdapter.Instance.GetCurrentSegment)
                    && (MapTransitionAdapter.IsEqualBranch(Codes[index + 2].opcode)
                        || MapTransitionAdapter.IsNotEqualBranch(Codes[index + 2].opcode)))
                {
                    if (replaced)
                    {
                        throw new System.Reflection.AmbiguousMatchException(
                            "CharacterSpawner's mini-run behavior comparison was ambiguous.");
                    }

                    // The call becomes a pop, which drops the MapHandler instance and leaves the
                    // loaded comparison value for CurrentBehaviorMatches.
                    Codes[index].opcode = System.Reflection.Emit.OpCodes.Pop;
                    Codes[index].operand = null;
                    var branch = Codes[index + 2];
                    // The inserted call consumes that value and pushes a bool, which moves the
                    // original branch to index + 3.
                    Codes.Insert(index + 2, new CodeInstruction(
                        System.Reflection.Emit.OpCodes.Call, matches));
                    // Beq becomes brtrue and bne.un becomes brfalse, and the short form is kept
                    // when the original branch was short. The branch object is kept, so its target
                    // and labels are unchanged.
                    if (MapTransitionAdapter.IsEqualBranch(branch.opcode))
                    {
                        branch.opcode = branch.opcode == System.Reflection.Emit.OpCodes.Beq_S
                            ? System.Reflection.Emit.OpCodes.Brtrue_S
                            : System.Reflection.Emit.OpCodes.Brtrue;
                    }
                    else
                    {
                        branch.opcode = branch.opcode == System.Reflection.Emit.OpCodes.Bne_Un_S
                            ? System.Reflection.Emit.OpCodes.Brfalse_S
                            : System.Reflection.Emit.OpCodes.Brfalse;
                    }

                    replaced = true;
                    // Together with the loop increment this resumes at the moved branch, which is
                    // past the inserted call.
                    index += 2;
                }
            }

            if (!replaced)
            {
                throw new MissingMethodException("CharacterSpawner's mini-run behavior comparison was not found.");
            }
        }

        /// <summary>
        /// Reads the original IL of CharacterSpawner.Update. It picks the single call there to a
        /// CharacterSpawner instance method that returns void and takes no parameters, and requires
        /// exactly one such callee.
        /// </summary>
        private static System.Reflection.MethodInfo BindCharacterSpawnerNativeRoleConsumer()
        {
            var host = AccessTools.DeclaredMethod(typeof(CharacterSpawner), "Update", Type.EmptyTypes)
                ?? throw new MissingMethodException(typeof(CharacterSpawner).FullName, "Update");
            System.Reflection.MethodInfo result = null;
            foreach (CodeInstruction code in PatchProcessor.GetOriginalInstructions(host))
            {
                // Calls of any other shape are skipped, whether static, value-returning, taking
                // parameters or declared on another type.
                if ((code.opcode != System.Reflection.Emit.OpCodes.Call
                        && code.opcode != System.Reflection.Emit.OpCodes.Callvirt)
                    || code.operand is not System.Reflection.MethodInfo method
                    || method.DeclaringType != typeof(CharacterSpawner)
                    || method.IsStatic
                    || method.ReturnType != typeof(void)
                    || method.GetParameters().Length != 0)
                {
                    continue;
                }

                if (result != null)
                {
                    throw new System.Reflection.AmbiguousMatchException(
                        "CharacterSpawner.Update calls multiple instance host consumers.");
                }

                result = method;
            }

            return result
                ?? throw new MissingMethodException(
                    "CharacterSpawner.Update has no instance host consumer.");
        }
    }
}
