/*
 * Ties game campfires to map slots and points each one's advanceToSegment at the next slot's
 * navigation role, the last slot pointing at its own. An optional transaction records each
 * campfire's first original target so a rollback can restore it. The Harmony patches keep slotted
 * campfires from reporting a mini-run ending while the map is active, and rebind campfires spawned
 * by Campfire_Set_Segment. Light_Rpc is rewritten so its quicksave goes through
 * SaveOrDeferTransition. Its prefix sorts each light into native, immediate or deferred and passes
 * that to the postfix and finalizer, which hand off to the lazy generator and slot retirement.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal static class Campfire
{
    /// <summary>
    /// Campfire to slot index. Full Bind, commit and rollback clear it, so lookups afterwards rely
    /// on TryGetSlot's fallback or a later bind.
    /// </summary>
    private static readonly Dictionary<global::Campfire, int> Slots = new();
    /// <summary>
    /// Holds each campfire's advanceToSegment from before its first bind in the open transaction,
    /// for RollbackTransaction to restore.
    /// </summary>
    private static readonly Dictionary<global::Campfire, Segment> OriginalTargets = new();
    private static bool transactionActive;

    internal static void BeginTransaction()
    {
        // Drops records from any earlier transaction so only binds made from here on are
        // restorable.
        OriginalTargets.Clear();
        transactionActive = true;
    }

    internal static void CommitTransaction()
    {
        OriginalTargets.Clear();
        Slots.Clear();
        transactionActive = false;
    }

    internal static void RollbackTransaction()
    {
        foreach (var KeyValue in OriginalTargets)
            if (KeyValue.Key) KeyValue.Key.advanceToSegment = KeyValue.Value;
        OriginalTargets.Clear();
        Slots.Clear();
        transactionActive = false;
    }

    /// <summary>
    /// Rebinds every slot in two passes. The first pass covers campfires under each segmentCampfire
    /// root; when one campfire sits under several roots, the highest index wins. The second pass
    /// covers segmentParent roots, binding only campfires still missing from Slots, so
    /// campfire-root bindings are never overwritten. Released slots and NadirLayoutSegmentSource
    /// slots are skipped in both passes.
    /// </summary>
    internal static void Bind()
    {
        Slots.Clear();
        for (var Index = 0; Index < Map.Slots.Length; Index++)
        {
            if (Map.Slots[Index].Released || Map.Slots[Index].Source is NadirLayoutSegmentSource) continue;
            var Root = Map.Slots[Index].Segment.segmentCampfire;
            if (Root) Bind(Root, Index);
        }
        for (var Index = 0; Index < Map.Slots.Length; Index++)
        {
            if (Map.Slots[Index].Released || Map.Slots[Index].Source is NadirLayoutSegmentSource) continue;
            var Root = Map.Slots[Index].Segment.segmentParent;
            if (Root) BindMissing(Root, Index);
        }
        Map.CurrentRun?.Peak.Campfire.Bind();
    }

    /// <summary>
    /// Single-slot form. An out-of-range, released or Nadir-sourced index returns without touching
    /// anything, and the peak campfire is then left unbound as well.
    /// </summary>
    internal static void Bind(int index)
    {
        if (index < 0 || index >= Map.Slots.Length || Map.Slots[index].Released ||
            Map.Slots[index].Source is NadirLayoutSegmentSource) return;
        var segment = Map.Slots[index].Segment;
        if (segment.segmentCampfire) Bind(segment.segmentCampfire, index);
        // Runs after the campfire-root bind so that only campfires absent from Slots pick up this
        // index.
        if (segment.segmentParent) BindMissing(segment.segmentParent, index);
        Map.CurrentRun?.Peak.Campfire.Bind(index);
    }

    private static void Bind(GameObject root, int index)
    {
        foreach (var Campfire in root.GetComponentsInChildren<global::Campfire>(true)) Bind(Campfire, index);
    }

    private static void BindMissing(GameObject root, int index)
    {
        foreach (var Campfire in root.GetComponentsInChildren<global::Campfire>(true))
            if (!Slots.ContainsKey(Campfire)) Bind(Campfire, index);
    }

    /// <summary>
    /// Example: with 5 slots, index 2 gets Slots[3].NavigationRole, while index 4, the last, gets
    /// its own role.
    /// </summary>
    internal static void Bind(global::Campfire campfire, int index)
    {
        // Only the first bind inside a transaction is recorded, so repeated rebinds keep the true
        // original target.
        if (transactionActive && !OriginalTargets.ContainsKey(campfire))
            OriginalTargets.Add(campfire, campfire.advanceToSegment);
        Slots[campfire] = index;
        campfire.advanceToSegment = index + 1 < Map.Slots.Length
            ? Map.Slots[index + 1].NavigationRole
            : Map.Slots[index].NavigationRole;
    }

    internal static void Unbind(global::Campfire Campfire)
    {
        Slots.Remove(Campfire);
    }

    internal static bool TryGetSlot(global::Campfire campfire, out int index)
    {
        // On a miss, asks ReleasedSlotRetirement and rebinds the campfire it finds, which also
        // rewrites its target.
        if (Slots.TryGetValue(campfire, out index)) return true;
        if (!ReleasedSlotRetirement.TryGetSlot(campfire, out index)) return false;
        Bind(campfire, index);
        return true;
    }

    /// <summary>
    /// Replaces Light_Rpc's native SaveNow/Quicksave pair. No save happens when the map is active
    /// and the campfire's slot directly precedes Map.Index, e.g. slot 3 with Map.Index 4. An active
    /// run defers to its hooked generation; otherwise the native pair runs.
    /// </summary>
    internal static void SaveOrDeferTransition(global::Campfire campfire)
    {
        if (Map.Active && TryGetSlot(campfire, out var Source) && Source + 1 == Map.Index) return;
        var Run = Map.CurrentRun;
        if (Run is { Active: true })
        {
            Run.HookedGeneration.SaveOrDefer(campfire);
            return;
        }
        Peak.Quicksave.SaveNow();
        GUIManager.instance.Quicksave();
    }

    [HarmonyPatch(typeof(global::Campfire), nameof(global::Campfire.IsMiniRunEndingCampfire))]
    private static class MiniRunPatch
    {
        [HarmonyPostfix]
        private static void Postfix(global::Campfire __instance, ref bool __result)
        {
            // Slotted campfires never end a mini run while the map is active; others keep the
            // native result.
            if (Map.Active && TryGetSlot(__instance, out _)) __result = false;
        }
    }

    /// <summary>
    /// Carried from Prefix to Postfix and Finalizer through Harmony's __state; the default is
    /// Native with CompletedIndex 0.
    /// </summary>
    private readonly struct LightInvocation
    {
        internal enum Kind
        {
            Native,
            ImmediateTransition,
            DeferredTransition
        }

        private LightInvocation(Kind current, int completedIndex)
        {
            Current = current;
            CompletedIndex = completedIndex;
        }

        internal Kind Current { get; }
        internal int CompletedIndex { get; }
        internal static LightInvocation Native => default;

        internal static LightInvocation Immediate(int completedIndex) =>
            new(Kind.ImmediateTransition, completedIndex);

        internal static LightInvocation Deferred(int completedIndex) =>
            new LightInvocation(Kind.DeferredTransition, completedIndex);
    }

    [HarmonyPatch(typeof(global::Campfire), nameof(global::Campfire.Light_Rpc))]
    private static class LightPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var Instructions = new List<CodeInstruction>(instructions);
            var ImmediateSave = (Action)Peak.Quicksave.SaveNow;
            var SaveMethod = ImmediateSave.Method;
            var GuiField = AccessTools.DeclaredField(typeof(GUIManager), nameof(GUIManager.instance)) ??
                           throw new MissingFieldException("GUIManager.instance was not found.");
            var QuicksaveMethod = AccessTools.DeclaredMethod(typeof(GUIManager), nameof(GUIManager.Quicksave), Type.EmptyTypes) ??
                                  throw new MissingMethodException("GUIManager.Quicksave was not found.");
            var defer = (Action<global::Campfire>)SaveOrDeferTransition;
            var DeferMethod = defer.Method;
            var patched = false;
            for (var Index = 0; Index + 2 < Instructions.Count; Index++)
            {
                if (!Instructions[Index].Calls(SaveMethod)) continue;
                if (patched) throw new AmbiguousMatchException("Campfire.Light_Rpc's quicksave pair was ambiguous.");
                if (!Instructions[Index + 1].LoadsField(GuiField) || !Instructions[Index + 2].Calls(QuicksaveMethod))
                    throw new MissingMethodException("Campfire.Light_Rpc's quicksave notification was not found.");
                // Argument 0 is the Campfire instance, which becomes the parameter of
                // SaveOrDeferTransition.
                Instructions[Index].opcode = OpCodes.Ldarg_0;
                Instructions[Index].operand = null;
                Instructions[Index + 1].opcode = OpCodes.Call;
                Instructions[Index + 1].operand = DeferMethod;
                Instructions[Index + 2].opcode = OpCodes.Nop;
                Instructions[Index + 2].operand = null;
                patched = true;
            }
            if (!patched) throw new MissingMethodException("Campfire.Light_Rpc's quicksave pair was not found.");
            return Instructions;
        }

        [HarmonyPrefix]
        private static bool Prefix(global::Campfire __instance, ref bool updateSegment, out LightInvocation __state)
        {
            __state = LightInvocation.Native;
            if (!updateSegment || !Map.Active) return true;
            if (!TryGetSlot(__instance, out var Source))
            {
                LazySlotGenerator.AbortLazyGeneration(Map.Index,
                    "Campfire progression lost its owning map slot");
                return false;
            }
            switch (LazySlotGenerator.AdmitCampfireTransition(Source))
            {
                case LazySlotGenerator.CampfireTransitionAdmission.Native:
                    __state = LightInvocation.Immediate(Source);
                    Bind(__instance, Source);
                    // Terminal or peak-attached slots still count as an immediate transition but
                    // must not advance the native segment.
                    if (ReleasedSlotRetirement.IsRunTerminal(Source) || Map.Slots[Source].PeakAttachment != null)
                        updateSegment = false;
                    break;

                case LazySlotGenerator.CampfireTransitionAdmission.Deferred:
                    __state = LightInvocation.Deferred(Source);
                    // The original still runs, but without a segment update; the postfix queues
                    // the transition instead.
                    updateSegment = false;
                    break;

                case LazySlotGenerator.CampfireTransitionAdmission.Stale:
                    // Only stale lights at or beyond the current index abort generation; older
                    // slots are skipped quietly.
                    if (Source >= Map.Index)
                        LazySlotGenerator.AbortLazyGeneration(Map.Index,
                            "Campfire progression came from a map slot that does not own the active transition");
                    return false;
                default:
                    throw new InvalidOperationException("A campfire transition has an unknown admission result.");
            }
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(global::Campfire __instance, LightInvocation __state)
        {
            // The peak campfire handler gets the first chance; if it claims the light, nothing
            // below runs.
            if (Map.CurrentRun?.Peak.Campfire.OnCampfireLight(__instance) == true) return;
            var Invocation = __state;
            var Source = Invocation.CompletedIndex;
            if (Invocation.Current == LightInvocation.Kind.Native || !Map.Active) return;
            if (Invocation.Current == LightInvocation.Kind.DeferredTransition)
            {
                if (Map.Slots[Source].PeakAttachment == null) LazySlotGenerator.QueueCampfireTransition(Source);
                return;
            }
            if (ReleasedSlotRetirement.IsRunTerminal(Source))
            {
                LazySlotGenerator.OnFinalCampfireLit(Source);
                return;
            }
            if (Map.Slots[Source].PeakAttachment != null) return;
            // An immediate light from slot 2 should leave Map.Index at 3. Anything else means the
            // advance didn't land, so the transition and its quicksave are cancelled.
            if (Map.Index != Source + 1)
            {
                LazySlotGenerator.CancelCampfireTransition(Source);
                MapQuicksave.CancelCampfireQuicksave(Source);
                return;
            }
            ReleasedSlotRetirement.OnCampfireTransition(Source);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, LightInvocation __state)
        {
            var Invocation = __state;
            if (__exception != null && Invocation.Current == LightInvocation.Kind.ImmediateTransition)
            {
                LazySlotGenerator.CancelCampfireTransition(Invocation.CompletedIndex);
                MapQuicksave.CancelCampfireQuicksave(Invocation.CompletedIndex);
            }
            return __exception;
        }
    }

    /// <summary>
    /// Spawned campfires that already resolve to a slot are rebound, so their target follows the
    /// map rather than the spawner's value.
    /// </summary>
    [HarmonyPatch(typeof(Campfire_Set_Segment), nameof(Campfire_Set_Segment.ModifyObject))]
    private static class GeneratedCampfirePatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameObject spawned)
        {
            if (!Map.Active || !spawned) return;
            foreach (var Campfire in spawned.GetComponentsInChildren<global::Campfire>(true))
                if (TryGetSlot(Campfire, out var Index)) Bind(Campfire, Index);
        }
    }
}
