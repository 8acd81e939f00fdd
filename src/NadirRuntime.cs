/*
 * Redirects PEAK's Void handling onto a published custom layout through Harmony patches. It adds
 * prefixes on VoidBiome spawn and activation and on PeakGatePortal interaction members, plus IL
 * rewrites of MapHandler's jump guard and GoToVoidRoutine's jump target. All state is read from
 * Map (HasPublishedLayout, Active, Slots, Index, CurrentRun); helpers map a gate, segment or index
 * to a slot whose source is NadirLayoutSegmentSource. Using a Nadir gate never jumps directly but
 * queues a deferred direct advance. A Nadir slot that is being left has its peak moved into its
 * slot container and its gate silenced before its segment parent is hidden.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace JALLETIX.Library {
    internal static class NadirRuntime {
        /// <summary>
        /// VoidNavigationRole and VoidNavigationRoleValue hold the same number, one typed and one
        /// raw; the raw form is what the IL scans compare constant loads against, so the two must
        /// stay equal.
        /// </summary>
        private const Segment VoidNavigationRole = (Segment)6;
        private const int VoidNavigationRoleValue = 6;
        /// <summary>
        /// Only used to hide the native segment at this index in Handler.segments when no layout is
        /// published.
        /// </summary>
        private const int VoidSegmentIndex = 3;

        internal static void RestoreSoulFreedStatus(VoidBiome Controller, int Status) {
            Controller.SetSoulState(Status);
        }

        /// <summary>
        /// Returns null when VoidBiome.instance is missing or destroyed, since the Unity object
        /// check fails for both.
        /// </summary>
        private static MapHandler.MapSegment VoidControllerSegment() {
            return VoidBiome.instance ? VoidBiome.instance.segment : null;
        }

        /// <summary>
        /// Rejects a null handler or an index outside Handler.segments, then compares the segment
        /// at that index with the controller's segment by reference.
        /// </summary>
        internal static bool IsVoidControllerIndex(MapHandler Handler, int Index) {
            if (!Handler || Index < 0 || Index >= Handler.segments.Length) {
                return false;
            }

            MapHandler.MapSegment Segment = VoidControllerSegment();
            return Segment != null && Handler.segments[Index] == Segment;
        }

        internal static bool CurrentSegmentIsVoidController(MapHandler Handler) {
            return Map.HasPublishedLayout && Handler && IsVoidControllerIndex(Handler, Handler.currentSegment);
        }

        /// <summary>
        /// Scans every published slot rather than stopping at the first hit, so a controller
        /// segment shared by two slots throws instead of silently picking one. Index stays -1
        /// whenever this returns false.
        /// </summary>
        internal static bool TryGetVoidControllerSlot(out int Index) {
            Index = -1;
            MapHandler.MapSegment Segment = VoidControllerSegment();
            if (!Map.HasPublishedLayout || Segment == null) {
                return false;
            }

            for (int Cursor = 0; Cursor < Map.Slots.Length; Cursor++) {
                if (Map.Slots[Cursor].Segment == Segment) {
                    if (Index >= 0) {
                        throw new InvalidOperationException("The VOID controller segment belongs to multiple published slots.");
                    }

                    Index = Cursor;
                }
            }

            return Index >= 0;
        }

        internal static void ReconcileVoidController(MapRun Run, int Index) {
            // Does nothing when the run has no PublicationOwner.
            Run.PublicationOwner?.Originals.ReconcileVoidController(Run.Slots, Index);
        }

        /// <summary>
        /// Out-of-range indices and a missing DayNightManager return without touching the shader
        /// global.
        /// </summary>
        internal static void PublishInSpace(MapRun Run, int Index) {
            if (Index < 0 || Index >= Run.Slots.Length || !DayNightManager.instance) {
                return;
            }

            DayNightProfile Profile = Run.Slots[Index].Segment._dayNightProfile;
            // Stays 0 when the profile or its float list is missing or lacks
            // EdgeFogBrightnessUnlit; if the parameter appears more than once, the last entry
            // wins.
            float BackgroundAlpha = 0f;
            if (Profile && Profile.globalStaticShaderFloats != null) {
                foreach (ShaderParameters Parameter in Profile.globalStaticShaderFloats) {
                    if (Parameter != null && Parameter.parameter == DayNightManager.ShaderParams.EdgeFogBrightnessUnlit) {
                        BackgroundAlpha = Parameter.paramValue;
                    }
                }
            }

            Shader.SetGlobalFloat(DayNightManager.instance.getShaderValue(DayNightManager.ShaderParams.EdgeFogBrightnessUnlit), BackgroundAlpha);
        }

        /// <summary>
        /// Inside Map.Slots the answer comes from the slot's source type; an index beyond the slots
        /// falls back to the void-controller comparison against the handler's own segments.
        /// </summary>
        internal static bool CurrentSegmentIsNadir(MapHandler Handler) {
            if (!Map.HasPublishedLayout || !Handler) {
                return false;
            }

            int Current = Handler.currentSegment;
            return Current >= 0 && Current < Map.Slots.Length
                ? Map.Slots[Current].Source is NadirLayoutSegmentSource
                : IsVoidControllerIndex(Handler, Current);
        }

        /// <summary>
        /// Injected as the branch condition of the jump guard. It is true for the raw Void role,
        /// and for any role that NavigationRoles maps to an in-range slot whose source is Nadir.
        /// </summary>
        private static bool IsNadirJump(Segment Requested) {
            return Requested == VoidNavigationRole
                || (Map.HasPublishedLayout && NavigationRoles.TryTargetSlot(Requested, out int Target)
                    && Target >= 0 && Target < Map.Slots.Length
                    && Map.Slots[Target].Source is NadirLayoutSegmentSource);
        }

        /// <summary>
        /// Finds ldarg.0, a constant load of the Void role value, a not-equal branch, a load of
        /// VoidBiome.instance, any instruction, then a call to GetSpawnPosition. The constant load
        /// becomes a call to IsNadirJump, which consumes the Segment argument and pushes a bool,
        /// and the branch becomes brfalse. The guard then skips the spawn block whenever
        /// IsNadirJump is false, just as it skipped when the role was not equal. A second match
        /// throws; no match returns false.
        /// </summary>
        internal static bool ReplaceNadirJumpGuard(List<CodeInstruction> Codes) {
            FieldInfo VoidInstance = AccessTools.DeclaredField(typeof(VoidBiome), "instance")
                ?? throw new MissingFieldException(typeof(VoidBiome).FullName, "instance");
            MethodInfo GetSpawnPosition = AccessTools.DeclaredMethod(typeof(VoidBiome), "GetSpawnPosition", new[] { typeof(int) })
                ?? throw new MissingMethodException(typeof(VoidBiome).FullName, "GetSpawnPosition");
            MethodInfo Branch = new Func<Segment, bool>(IsNadirJump).Method;
            bool Replaced = false;

            // Index + 5 < Count keeps the whole six-instruction window inside the list.
            for (int Index = 0; Index + 5 < Codes.Count; Index++) {
                if (Codes[Index].opcode != OpCodes.Ldarg_0
                    || !MapTransitionAdapter.LoadsInt(Codes[Index + 1], VoidNavigationRoleValue)
                    || !MapTransitionAdapter.IsNotEqualBranch(Codes[Index + 2].opcode)
                    || !Codes[Index + 3].LoadsField(VoidInstance)
                    || !Codes[Index + 5].Calls(GetSpawnPosition)) {
                    continue;
                }

                if (Replaced) {
                    throw new AmbiguousMatchException("MapHandler.JumpToSegmentLogic's Nadir player formation was ambiguous.");
                }

                Codes[Index + 1].opcode = OpCodes.Call;
                Codes[Index + 1].operand = Branch;
                // The branch target is left unchanged; only the short or long encoding of the
                // original is carried over.
                Codes[Index + 2].opcode = Codes[Index + 2].opcode == OpCodes.Bne_Un_S ? OpCodes.Brfalse_S : OpCodes.Brfalse;
                Replaced = true;
            }

            return Replaced;
        }

        /// <summary>
        /// Ownership holds only while a layout is published, and only for the very object that is
        /// VoidBiome.instance, compared by instance ID.
        /// </summary>
        private static bool OwnsVoidController(VoidBiome Controller) {
            VoidBiome Published = VoidBiome.instance;
            return Map.HasPublishedLayout && Controller && Published && Controller.GetInstanceID() == Published.GetInstanceID();
        }

        /// <summary>
        /// Replaces the native hiding of segment containers when the Void activates. Without a
        /// layout it hides the native Void segment's grandparent object; with a layout it hides the
        /// container of every unreleased slot.
        /// </summary>
        private static void SuppressPublishedLayoutForVoid() {
            MapHandler Handler = Zorro.Core.Singleton<MapHandler>.Instance;
            if (!Handler) {
                throw new InvalidOperationException("PEAK's map handler is unavailable during Void activation.");
            }

            if (!Map.HasPublishedLayout) {
                Handler.segments[VoidSegmentIndex].segmentParent.transform.parent.gameObject.SetActive(false);
                return;
            }

            foreach (MapSlot Slot in Map.Slots) {
                if (!Slot.Released && Slot.Container) {
                    Slot.Container.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Hands the IL and SuppressPublishedLayoutForVoid to the shared container-activation
        /// rewriter and returns whatever it reports.
        /// </summary>
        internal static bool ReplaceVoidSuppression(List<CodeInstruction> Codes) {
            return PeakLifecycle.ReplaceNativeContainerActivation(Codes, false, new Action(SuppressPublishedLayoutForVoid).Method);
        }

        /// <summary>
        /// Matches only an unreleased Nadir slot whose segmentParent is the very object being
        /// deactivated, so other segments fall through to native handling.
        /// </summary>
        private static bool TryGetTransitionNadirSlot(GameObject SegmentParent, int SlotIndex, out MapSlot NadirSlot) {
            NadirSlot = null;
            if (!Map.HasPublishedLayout || !SegmentParent || SlotIndex < 0 || SlotIndex >= Map.Slots.Length) {
                return false;
            }

            MapSlot Slot = Map.Slots[SlotIndex];
            if (Slot.Released || Slot.Source is not NadirLayoutSegmentSource || Slot.Segment.segmentParent != SegmentParent) {
                return false;
            }

            NadirSlot = Slot;
            return true;
        }

        private static void DisableWarpVolume(Volume Volume) {
            if (!Volume) {
                return;
            }

            // Weight is zeroed before disabling so that the volume no longer contributes to the
            // blend.
            Volume.weight = 0f;
            Volume.enabled = false;
        }

        /// <summary>
        /// Throws if the gate has no PeakGatePortal. The true flag also reaches inactive children,
        /// so every AudioLoop is disabled, together with the source it loops, and every AudioSource
        /// under the gate is stopped.
        /// </summary>
        private static void QuiesceNadirGate(Transform Gate) {
            PeakGatePortal Portal = Gate.GetComponent<PeakGatePortal>()
                ?? throw new InvalidOperationException("The transitioning Nadir gate lost its portal.");

            Portal.enabled = false;
            DisableWarpVolume(Portal.warpPost);
            DisableWarpVolume(Portal.warpPost2);

            foreach (AudioLoop Loop in Gate.GetComponentsInChildren<AudioLoop>(true)) {
                if (Loop) {
                    Loop.enabled = false;
                    if (Loop.loop) {
                        Loop.loop.Stop();
                    }
                }
            }

            foreach (AudioSource Source in Gate.GetComponentsInChildren<AudioSource>(true)) {
                if (Source) {
                    Source.Stop();
                }
            }
        }

        private static bool TryDeactivateNadir(GameObject Value, int SlotIndex) {
            if (!TryGetTransitionNadirSlot(Value, SlotIndex, out MapSlot NadirSlot)) {
                return false;
            }

            // A Nadir slot in transition must have its placed fixture and container; losing either
            // throws rather than leaving half-parked state.
            MapSlot.NadirFacet.Placed Placed = NadirSlot.PlacedNadir
                ?? throw new InvalidOperationException("The transitioning Nadir slot lost its placed fixture.");
            Transform Gate = Placed.Gate;
            Transform Peak = Placed.Peak;
            Transform Ambience = Placed.Ambience;
            if (!NadirSlot.Container) {
                throw new InvalidOperationException("The transitioning Nadir slot lost its container.");
            }

            // The corresponding segment parent is being hidden immediately after this branch. Park
            // its already-active, independently dynamic parts in their own stable container first.
            NadirSlot.Container.gameObject.SetActive(true);
            // worldPositionStays keeps the peak's world pose while it moves under the slot
            // container.
            Peak.SetParent(NadirSlot.Container, true);
            Peak.gameObject.SetActive(true);
            QuiesceNadirGate(Gate);
            SpecialDayProjection.DeactivatePreservingGlobals(Value);

            // Physics.SyncTransforms pushes the reparented transforms to the physics engine now
            // rather than at the next simulation step.
            Physics.SyncTransforms();
            Ambience.gameObject.SetActive(false);
            return true;
        }

        internal static bool TryDeactivateOutgoingTransition(GameObject Value) {
            // The outgoing slot is taken as the one before Map.Index; at index 0 this gives -1,
            // which TryGetTransitionNadirSlot rejects.
            return TryDeactivateNadir(Value, Map.Index - 1);
        }

        /// <summary>
        /// Skips an inactive map, an out-of-range index and the current slot. A non-Nadir slot
        /// makes TryDeactivateNadir return false, which is ignored here.
        /// </summary>
        internal static void RetainJumpedNadir(int OutgoingIndex) {
            if (!Map.Active || OutgoingIndex < 0 || OutgoingIndex >= Map.Slots.Length || OutgoingIndex == Map.Index) {
                return;
            }

            TryDeactivateNadir(Map.Slots[OutgoingIndex].Segment.segmentParent, OutgoingIndex);
        }

        /// <summary>
        /// Looks for the unreleased Nadir slot whose placed gate transform is this portal's; a gate
        /// found in two slots throws.
        /// </summary>
        private static bool TryGetNadirSlot(PeakGatePortal Gate, out int Index) {
            Index = -1;
            if (!Map.Active || !Gate) {
                return false;
            }

            for (int Cursor = 0; Cursor < Map.Slots.Length; Cursor++) {
                MapSlot Slot = Map.Slots[Cursor];
                if (Slot.Released || Slot.Source is not NadirLayoutSegmentSource || Slot.NadirGate != Gate.transform) {
                    continue;
                }

                if (Index >= 0) {
                    throw new InvalidOperationException("The active Nadir gate belongs to multiple layout slots.");
                }

                Index = Cursor;
            }

            return Index >= 0;
        }

        /// <summary>
        /// Returns the run's configured campfire only for a usable, non-terminal Nadir gate, and
        /// null otherwise or when there is no current run. Index is still filled whenever the gate
        /// maps to a slot.
        /// </summary>
        private static NativeCampfireCheckpoint NadirCheckpoint(PeakGatePortal Gate, out int Index) {
            return TryGetNadirSlot(Gate, out Index)
                && CanUseNadirGate(Index)
                && !ReleasedSlotRetirement.IsRunTerminal(Index)
                    ? Map.CurrentRun?.Peak.Checkpoints.ConfiguredCampfire
                    : null;
        }

        /// <summary>
        /// A gate works only in the current slot and only with no PeakAttachment. A non-terminal
        /// slot also needs IsNadirAdvance, while the terminal slot depends on whether the run's
        /// terminal is winnable. Callers pass an index already validated by TryGetNadirSlot.
        /// </summary>
        private static bool CanUseNadirGate(int SlotIndex) {
            return SlotIndex == Map.Index && Map.Slots[SlotIndex].PeakAttachment == null
                && (!ReleasedSlotRetirement.IsRunTerminal(SlotIndex)
                    ? ReleasedSlotRetirement.IsNadirAdvance(SlotIndex)
                    : (Map.CurrentRun.Configuration.Terminal.Winnable));
        }

        internal static bool EveryoneAtNadirGate(MapSlot NadirSlot) {
            NativeCampfireCheckpoint Checkpoint = Map.CurrentRun.Peak.Checkpoints.RequireCampfire();
            Transform Gate = NadirSlot.NadirGate
                ?? throw new InvalidOperationException("The active Nadir segment lost its placed gate.");
            // Uses the gate's position with the campfire's radius, so the gate acts as the
            // checkpoint's centre.
            return ProgressProjection.EveryoneAtCheckpoint(Gate.position, Checkpoint.Radius);
        }

        /// <summary>
        /// Supplies the target for GoToVoidRoutine's jump. If the peak checkpoint's successor of
        /// the current slot is an in-range Nadir slot, that slot's role is used; otherwise the
        /// native Void role is kept.
        /// </summary>
        private static Segment PeakSuccessorNavigationRole() {
            if (Map.Active) {
                int Current = Map.Index;
                PeakCheckpointRuntime Checkpoints = Map.CurrentRun.Peak.Checkpoints;
                if (Checkpoints.TryGetSuccessorIndex(Current, out int Successor) && Successor < Map.Slots.Length
                    && Map.Slots[Successor].Source is NadirLayoutSegmentSource) {
                    return Map.Slots[Successor].NavigationRole;
                }
            }

            return VoidNavigationRole;
        }

        /// <summary>
        /// Returning false skips the native lookup. Spawn points wrap by modulo; for example player
        /// 5 with 4 placed points gets point 1. Any other case, such as a released slot or no
        /// placed Nadir, falls back to the native method.
        /// </summary>
        [HarmonyPatch(typeof(VoidBiome), "GetSpawnPoint", new Type[] { typeof(int) })]
        private static class NadirSpawnPointPatch {
            [HarmonyPrefix]
            private static bool Prefix(VoidBiome __instance, int __0, ref Transform __result) {
                MapHandler Handler = Map.Owner;
                if (!Map.Active || !Handler || !OwnsVoidController(__instance)) {
                    return true;
                }

                int Current = Handler.currentSegment;
                if (Current < 0 || Current >= Map.Slots.Length) {
                    return true;
                }

                MapSlot Slot = Map.Slots[Current];
                if (Slot.Released || Slot.PlacedNadir is not MapSlot.NadirFacet.Placed Placed) {
                    return true;
                }

                __result = Placed.SpawnPoints[__0 % Placed.SpawnPoints.Length];
                return false;
            }
        }

        [HarmonyPatch(typeof(VoidBiome), "Activate")]
        private static class VoidActivationPatch {
            [HarmonyPrefix]
            private static bool Prefix(VoidBiome __instance) {
                // Blocks only a repeat activation of the owned controller while it is already
                // active; every other call runs natively.
                return !OwnsVoidController(__instance) || !__instance.isActive;
            }
        }

        [HarmonyPatch]
        private static class NadirWarpPatch {
            /// <summary>
            /// Prefers the overload with a bool parameter, then the parameterless one, and throws
            /// when neither exists.
            /// </summary>
            private static readonly MethodInfo Factory = AccessTools.DeclaredMethod(typeof(MapHandler), "GoToVoidRoutine", new[] { typeof(bool) })
                ?? AccessTools.DeclaredMethod(typeof(MapHandler), "GoToVoidRoutine", Type.EmptyTypes)
                ?? throw new MissingMethodException(typeof(MapHandler).FullName, "GoToVoidRoutine");

            /// <summary>
            /// The coroutine body lives in the iterator's MoveNext, so that is what gets patched.
            /// </summary>
            private static MethodBase TargetMethod() {
                return AccessTools.EnumeratorMoveNext(Factory)
                    ?? throw new MissingMethodException("MapHandler.GoToVoidRoutine iterator was not found.");
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions) {
                List<CodeInstruction> Codes = new List<CodeInstruction>(Instructions);
                MethodInfo Jump = AccessTools.DeclaredMethod(typeof(MapHandler), "JumpToSegment", new[] { typeof(Segment) })
                    ?? throw new MissingMethodException(typeof(MapHandler).FullName, "JumpToSegment");
                MethodInfo Successor = new Func<Segment>(PeakSuccessorNavigationRole).Method;
                bool Replaced = false;
                for (int Index = 1; Index < Codes.Count; Index++) {
                    if (!Codes[Index].Calls(Jump) || !MapTransitionAdapter.LoadsInt(Codes[Index - 1], VoidNavigationRoleValue)) {
                        continue;
                    }

                    if (Replaced) {
                        throw new AmbiguousMatchException("MapHandler.GoToVoidRoutine's Nadir jump target was ambiguous.");
                    }

                    Codes[Index - 1].opcode = OpCodes.Call;
                    Codes[Index - 1].operand = Successor;
                    Replaced = true;
                }

                return Replaced
                    ? Codes
                    : throw new MissingMethodException("MapHandler.GoToVoidRoutine's Nadir jump target was not found.");
            }
        }

        [HarmonyPatch(typeof(PeakGatePortal), nameof(PeakGatePortal.Interact_CastFinished))]
        private static class NadirGatePatch {
            [HarmonyPrefix]
            private static bool Prefix(PeakGatePortal __instance, Character interactor) {
                if (!TryGetNadirSlot(__instance, out int Slot)) {
                    return true;
                }

                if (!CanUseNadirGate(Slot)) {
                    return false;
                }

                if (ReleasedSlotRetirement.IsRunTerminal(Slot)) {
                    return true;
                }

                if (Map.CurrentRun.Transitions.RequestedDirectAdvance == Slot) {
                    return false;
                }

                NativeCampfireCheckpoint Checkpoint = Map.CurrentRun.Peak.Checkpoints.RequireCampfire();
                if (!ProgressProjection.EveryoneAtCheckpoint(__instance.transform.position, Checkpoint.Radius)) {
                    __instance.CancelCast(interactor);
                    return false;
                }

                __instance.teleportInstance.Play(Vector3.zero);
                __instance.CancelCast(interactor);
                Map.CurrentRun.Network.DeferredOperations.RequestDirectAdvance(Slot);
                return false;
            }
        }

        [HarmonyPatch(typeof(PeakGatePortal), nameof(PeakGatePortal.IsInteractible))]
        private static class NadirGateInteractiblePatch {
            [HarmonyPrefix]
            private static bool Prefix(PeakGatePortal __instance, ref bool __result) {
                if (!TryGetNadirSlot(__instance, out int Slot)) {
                    return true;
                }

                __result = CanUseNadirGate(Slot);
                return false;
            }
        }

        [HarmonyPatch(typeof(PeakGatePortal), nameof(PeakGatePortal.GetInteractionText))]
        private static class NadirGateInteractionTextPatch {
            [HarmonyPrefix]
            private static bool Prefix(PeakGatePortal __instance, ref string __result) {
                // Terminal or unusable Nadir gates keep the native text; usable ones show
                // checkpoint progress within the campfire radius.
                if (NadirCheckpoint(__instance, out _) is not NativeCampfireCheckpoint Checkpoint) {
                    return true;
                }

                __result = ProgressProjection.CheckpointInteractionText(__instance.transform.position, Checkpoint.Radius);
                return false;
            }
        }

        [HarmonyPatch(typeof(PeakGatePortal), nameof(PeakGatePortal.GetName))]
        private static class NadirGateNamePatch {
            [HarmonyPrefix]
            private static bool Prefix(PeakGatePortal __instance, ref string __result) {
                // Usable non-terminal Nadir gates are presented as a campfire.
                if (NadirCheckpoint(__instance, out _) is null) {
                    return true;
                }

                __result = LocalizedText.GetText("CAMPFIRE", true);
                return false;
            }
        }

        [HarmonyPatch(typeof(PeakGatePortal), nameof(PeakGatePortal.GetInteractTime))]
        private static class NadirGateInteractTimePatch {
            [HarmonyPrefix]
            private static bool Prefix(PeakGatePortal __instance, ref float __result) {
                // Uses the campfire's interact time so that the gate's cast matches a checkpoint.
                if (NadirCheckpoint(__instance, out _) is not NativeCampfireCheckpoint Checkpoint) {
                    return true;
                }

                __result = Checkpoint.InteractTime;
                return false;
            }
        }
    }
}
