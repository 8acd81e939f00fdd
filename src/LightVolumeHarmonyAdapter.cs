/*
 * Harmony patches that route a game's LightVolume baking, sampling and shader-global publishing
 * through one run and one bake held in two static fields. BindRun must come before BindBake,
 * because BindBake only accepts the run that is already bound; the Unbind methods clear a field
 * only for the instance that set it. Most patches run the original code when no bake is bound or
 * the volume belongs to no run. Sampling, decompression and shader globals can also go through
 * LightVolumeVisualMap. Each transpiler counts the call sites it rewrites and throws
 * MissingMethodException when the count differs from what it expects, so patching fails if a
 * target method changes shape.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.UnifiedRayTracing;
using Unity.Mathematics;
using HarmonyLib;
using Peak;

namespace JALLETIX.Library;

internal static class LightVolumeHarmonyAdapter
{
    /// <summary>
    /// The one run that owns the canonical light volume; set only by BindRun and cleared only by
    /// UnbindRun with the same instance.
    /// </summary>
    private static LightVolumeRun ActiveRun;
    /// <summary>
    /// Bake bound to ActiveRun; non-null means the patches below redirect allocation, iteration,
    /// disposal and publishing to it.
    /// </summary>
    private static LightVolumeBakeOperation ActiveBake;

    internal static void Shutdown()
    {
        // Unloading is refused while either field is set, so the caller must unbind both the bake
        // and the run first.
        if (ActiveBake != null || ActiveRun != null)
        {
            throw new InvalidOperationException("The ray-tracing resource bundle cannot unload while a map run is active.");
        }
        UnifiedRayTracingResources.Shutdown();
    }

    internal static void BindRun(LightVolumeRun Run)
    {
        // A second bind throws instead of replacing the run, including a repeat bind of the same
        // instance.
        if (ActiveRun != null)
            throw new InvalidOperationException("Another map run still owns the canonical light volume.");
        ActiveRun = Run;
    }

    internal static void UnbindRun(LightVolumeRun Run)
    {
        // The reference check stops a stale run from clearing a newer run's binding; ActiveBake is
        // left as it is.
        if (ReferenceEquals(ActiveRun, Run))
            ActiveRun = null;
    }

    internal static void BindBake(LightVolumeRun Run, LightVolumeBakeOperation Bake)
    {
        // This check fails when no run is bound, which enforces the BindRun-then-BindBake order.
        if (!ReferenceEquals(ActiveRun, Run))
            throw new InvalidOperationException("The canonical light volume belongs to another map run.");
        if (ActiveBake != null)
            throw new InvalidOperationException("A light-volume bake is already active.");
        ActiveBake = Bake;
    }

    internal static void UnbindBake(LightVolumeBakeOperation Bake)
    {
        // Same reference rule as UnbindRun: only the bake that was bound can clear itself.
        if (ReferenceEquals(ActiveBake, Bake))
            ActiveBake = null;
    }

    /// <summary>
    /// Inserted right after each `new CommandBuffer()` in the patched helpers, it takes the new
    /// buffer off the stack and puts back whatever the bake returns; with no bake it returns the
    /// same buffer, so the stack is unchanged.
    /// </summary>
    static UnityEngine.Rendering.CommandBuffer TrackAuxiliaryCommandBuffer(UnityEngine.Rendering.CommandBuffer Buffer) =>
        ActiveBake?.TrackCommandBuffer(Buffer, false) ?? Buffer;
    /// <summary>
    /// Stands in for Graphics.ExecuteCommandBuffer in those helpers, sending execution to the bake
    /// when one is bound.
    /// </summary>
    static void ExecuteOwnedAuxiliaryCommandBuffer(UnityEngine.Rendering.CommandBuffer Buffer)
    {
        if (ActiveBake is { } Bake)
            Bake.ExecuteCommandBuffer(Buffer, false);
        else
            UnityEngine.Graphics.ExecuteCommandBuffer(Buffer);
    }
    /// <summary>
    /// Static replacement for an instance call: the receiver that was already on the stack becomes
    /// Volume, so the transpiler only has to swap the operand and the opcode.
    /// </summary>
    static void IterateBakeLights(LightVolume Volume, Func<BakedVolumeLight, bool> IsValid, Action<BakedVolumeLight> Action)
    {
        if (ActiveBake is { } Bake)
            Bake.IterateLights(Volume, IsValid, Action);
        else
            Volume.IterateComponents(IsValid, Action);
    }
    /// <summary>
    /// Same receiver-as-first-argument shape as IterateBakeLights, used in BuildMeshes.
    /// </summary>
    static void IterateBakeRenderers(LightVolume Volume, Action<UnityEngine.MeshRenderer> Action)
    {
        if (ActiveBake is { } Bake)
            Bake.IterateRenderers(Volume, Action);
        else
            Volume.IterateRenderers(Action);
    }
    /// <summary>
    /// Replaces Delegate.Combine in BuildMeshes. A handler whose target is an acceleration
    /// structure owned by the bake is dropped, and Existing comes back unchanged (null stays null).
    /// Every other pair is combined normally.
    /// </summary>
    static Delegate CombineMeshCleanup(Delegate Existing, Delegate Added)
    {
        if (ActiveBake is { } Bake && Added?.Target is ComputeRayTracingAccelStruct Acceleration && Bake.OwnsAcceleration(Acceleration))
            return Existing;
        return Delegate.Combine(Existing, Added);
    }

    /// <summary>
    /// Replaces the context Dispose call in Bake; `!= true` also treats a missing bake as not
    /// owning, so the context is disposed as usual.
    /// </summary>
    static void DisposeNativeBakeContext(RayTracingContext Context)
    {
        if (ActiveBake?.OwnsContext(Context) != true)
            Context.Dispose();
    }

    [HarmonyPatch]
    private static class NativeBakeContextDisposePatch
    {
        static readonly MethodBase MoveNext;
        static readonly MethodInfo Dispose;
        static readonly MethodInfo Replacement;

        /// <summary>
        /// Bake is async, so its body runs in the MoveNext of the state-machine type named by
        /// AsyncStateMachineAttribute; patching Bake itself would not reach the Dispose call. Any
        /// member that cannot be resolved throws here and stops the patch.
        /// </summary>
        static NativeBakeContextDisposePatch()
        {
            Replacement = ((Action<RayTracingContext>)DisposeNativeBakeContext).Method;
            MethodInfo Bake = AccessTools.DeclaredMethod(typeof(LightVolume), "Bake", [typeof(bool)], null)
                ?? throw new MissingMethodException(typeof(LightVolume).FullName, "Bake");
            Type StateMachine = Bake.GetCustomAttribute<AsyncStateMachineAttribute>()?.StateMachineType
                ?? throw new MissingMethodException("LightVolume.Bake has no async state machine.");
            MoveNext = AccessTools.DeclaredMethod(StateMachine, "MoveNext", Type.EmptyTypes, null)
                ?? throw new MissingMethodException(StateMachine.FullName, "MoveNext");
            Dispose = AccessTools.DeclaredMethod(typeof(RayTracingContext), "Dispose", Type.EmptyTypes, null)
                ?? throw new MissingMethodException(typeof(RayTracingContext).FullName, "Dispose");
        }

        /// <summary>
        /// Harmony patches the method returned here instead of one named in the attribute.
        /// </summary>
        static MethodBase TargetMethod() => MoveNext;

        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            int Replaced = 0;
            foreach (var Instruction in Instructions)
            {
                // Changing callvirt to call is valid because the replacement is static and takes
                // the context that is already on the stack as its only argument.
                if (Instruction.Calls(Dispose))
                {
                    Instruction.opcode = OpCodes.Call;
                    Instruction.operand = Replacement;
                    Replaced++;
                }
                yield return Instruction;
            }
            // This check runs only after every instruction has been yielded, so the exception
            // comes when Harmony consumes the sequence to the end.
            if (Replaced != 1)
                throw new MissingMethodException($"LightVolume.Bake contained {Replaced} context disposal calls instead of 1.");
        }
    }

    [HarmonyPatch(typeof(LightVolume), "Bake")]
    private static class BakePatch
    {
        [HarmonyPrefix]
        static void Prefix(LightVolume __instance)
        {
            // With no run bound, bakes are unrestricted. During a run, each Bake must consume an
            // authorization from the bound bake for this exact volume; with no bake bound, or a
            // refused authorization, the throw aborts Bake.
            if (ActiveRun is null)
                return;
            if (ActiveBake?.ConsumeBakeAuthorization(__instance) != true)
                throw new InvalidOperationException("Another light-volume bake started during map publication.");
        }
    }

    [HarmonyPatch(typeof(RayTracingResources), "LoadFromRenderPipelineResources")]
    private static class RayTracingResourcesPatch
    {
        [HarmonyPostfix]
        static void Postfix(RayTracingResources __instance, ref bool __result)
        {
            // Acts only when the original load failed and the bake asks for compute resources; it
            // then fills the instance itself and reports success.
            if (__result || ActiveBake?.NeedsComputeResources != true)
                return;
            UnifiedRayTracingResources.Populate(__instance);
            __result = true;
        }
    }

    [HarmonyPatch(typeof(RayTracingContext), MethodType.Constructor,
        typeof(RayTracingBackend), typeof(RayTracingResources))]
    private static class RayTracingContextPatch
    {
        [HarmonyPostfix]
        static void Postfix(RayTracingContext __instance) =>
            ActiveBake?.TryTrackContext(__instance);
    }

    [HarmonyPatch(typeof(ComputeRayTracingBackend), "CreateAccelerationStructure",
        typeof(AccelerationStructureOptions), typeof(ReferenceCounter))]
    private static class ComputeAccelerationPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ComputeRayTracingBackend __instance,
            AccelerationStructureOptions options, ReferenceCounter counter,
            ref IRayTracingAccelStruct __result)
        {
            // When the bake supplies its own acceleration structure, returning false skips the
            // original factory and hands back the bake's object.
            if (ActiveBake is not { } Bake || !Bake.TryCreateComputeAcceleration(__instance, options, counter,
                out IRayTracingAccelStruct Acceleration))
                return true;
            __result = Acceleration;
            return false;
        }
    }

    [HarmonyPatch(typeof(ComputeRayTracingAccelStruct), "Build",
        typeof(CommandBuffer), typeof(GraphicsBuffer))]
    private static class ComputeAccelerationBuildPatch
    {
        [HarmonyPrefix]
        static void Prefix(ComputeRayTracingAccelStruct __instance) =>
            ActiveBake?.TryRequireTopLevelAllocation(__instance);
    }

    [HarmonyPatch(typeof(LightVolume), "Create3DTexture")]
    private static class Create3DTexturePatch
    {
        /// <summary>
        /// Prefix and postfix bracket the allocation: the bake is notified before the texture
        /// exists and then given the created texture.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix() => ActiveBake?.RequireVolumeTextureAllocation();

        [HarmonyPostfix]
        static void Postfix(RenderTexture __result) => ActiveBake?.TrackVolumeTexture(__result);
    }

    [HarmonyPatch(typeof(RayTracingHelper), "CreateScratchBufferForBuild")]
    private static class BuildScratchPatch
    {
        [HarmonyPrefix]
        static void Prefix() => ActiveBake?.TryRequireBuildScratchAllocation();
    }

    [HarmonyPatch(typeof(RayTracingHelper), "CreateScratchBufferForTrace")]
    private static class TraceScratchPatch
    {
        [HarmonyPrefix]
        static void Prefix(uint dispatchWidth, uint dispatchHeight, uint dispatchDepth) =>
            ActiveBake?.TryRequireTraceScratchAllocation(dispatchWidth, dispatchHeight, dispatchDepth);
    }

    [HarmonyPatch(typeof(LightVolume), "BuildLights")]
    private static class BuildLightsInventoryPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            // The generics argument selects the IterateComponents<BakedVolumeLight> instance, the
            // only closed form that is rewritten.
            MethodInfo Iterate =
                AccessTools.DeclaredMethod(typeof(LightVolume), "IterateComponents",
                    generics: [typeof(BakedVolumeLight)])
                ?? throw new MissingMethodException(typeof(LightVolume).FullName, "IterateComponents");
            MethodInfo Replacement = ((Action<LightVolume, Func<BakedVolumeLight, bool>, Action<BakedVolumeLight>>)IterateBakeLights).Method;
            int Replaced = 0;
            foreach (var Instruction in Instructions)
            {
                if (Instruction.Calls(Iterate))
                {
                    Instruction.opcode = OpCodes.Call;
                    Instruction.operand = Replacement;
                    Replaced++;
                }
                yield return Instruction;
            }
            if (Replaced != 1)
                throw new MissingMethodException($"LightVolume.BuildLights contained {Replaced} supported component iterations instead of 1.");
        }
    }

    [HarmonyPatch(typeof(LightVolume), "BuildMeshes")]
    private static class BuildMeshesInventoryPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            MethodInfo Iterate = AccessTools.DeclaredMethod(typeof(LightVolume), "IterateRenderers",
                [typeof(Action<UnityEngine.MeshRenderer>)])
                ?? throw new MissingMethodException(typeof(LightVolume).FullName, "IterateRenderers");
            // The two-argument Delegate.Combine overload is the one that delegate `+=` uses.
            MethodInfo Combine = typeof(Delegate).GetMethod("Combine", [typeof(Delegate), typeof(Delegate)]);
            MethodInfo CombineReplacement = ((Func<Delegate, Delegate, Delegate>)CombineMeshCleanup).Method;
            MethodInfo IterateReplacement = ((Action<LightVolume, Action<UnityEngine.MeshRenderer>>)IterateBakeRenderers).Method;
            int IterateCount = 0, CombineCount = 0;
            foreach (var Instruction in Instructions)
            {
                if (Instruction.Calls(Iterate))
                {
                    Instruction.opcode = OpCodes.Call;
                    Instruction.operand = IterateReplacement;
                    IterateCount++;
                }
                else if (Instruction.Calls(Combine))
                {
                    Instruction.opcode = OpCodes.Call;
                    Instruction.operand = CombineReplacement;
                    CombineCount++;
                }
                yield return Instruction;
            }
            if (IterateCount != 1)
                throw new MissingMethodException($"LightVolume.BuildMeshes contained {IterateCount} supported renderer iterations instead of 1.");
            // Exactly two cleanup combinations are expected; each one passes through
            // CombineMeshCleanup.
            if (CombineCount != 2)
                throw new MissingMethodException($"LightVolume.BuildMeshes contained {CombineCount} supported cleanup combinations instead of 2.");
        }
    }

    [HarmonyPatch(typeof(LightVolume), "RunBake")]
    private static class RunBakePatch
    {
        [HarmonyPrefix]
        static bool Prefix(LightVolume __instance, RayTracingContext context,
            RenderTexture target, ref Awaitable __result)
        {
            // Only volumes owned by the bound run take the bake's path; returning false makes the
            // bake's Awaitable the result and skips the original.
            if (ActiveBake is not { } Bake || ActiveRun?.Owns(__instance) != true)
                return true;
            __result = Bake.RunBake(context, target);
            return false;
        }
    }

    /// <summary>
    /// The argument variations pick the overload whose allocation is passed by ref.
    /// </summary>
    [HarmonyPatch(typeof(BLASPositionsPool), "Add",
        [typeof(VertexBufferChunk), typeof(BlockAllocator.Allocation)],
        [ArgumentType.Normal, ArgumentType.Ref])]
    private static class PositionCopyCommandBufferPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions) =>
            OwnCommandBuffer(Instructions,
                ((Func<CommandBuffer, CommandBuffer>)TrackAuxiliaryCommandBuffer).Method,
                ((Action<CommandBuffer>)ExecuteOwnedAuxiliaryCommandBuffer).Method,
                "BLASPositionsPool.Add");
    }
    [HarmonyPatch(typeof(GraphicsHelpers), "CopyBuffer", typeof(ComputeShader), typeof(GraphicsBuffer),
        typeof(int), typeof(GraphicsBuffer), typeof(int), typeof(int))]
    private static class BufferCopyCommandBufferPatch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions) =>
            OwnCommandBuffer(Instructions,
                ((Func<CommandBuffer, CommandBuffer>)TrackAuxiliaryCommandBuffer).Method,
                ((Action<CommandBuffer>)ExecuteOwnedAuxiliaryCommandBuffer).Method,
                "GraphicsHelpers.CopyBuffer");
    }

    [HarmonyPatch(typeof(LightVolume), "LoadLightMapData")]
    private static class LoadLightMapDataPatch
    {
        [HarmonyPostfix]
        static void Postfix(LightVolume __instance)
        {
            // After loading, an owned volume republishes the bake's previous globals.
            if (ActiveBake is { } Bake && ActiveRun?.Owns(__instance) == true)
                Bake.PublishPreviousGlobals();
        }
    }

    [HarmonyPatch(typeof(CompressableLightMap), MethodType.Constructor,
        typeof(Unity.Collections.NativeArray<byte>), typeof(RenderTextureFormat),
        typeof(int3), typeof(Vector3), typeof(Vector3))]
    private static class ConstructPatch
    {
        /// <summary>
        /// Harmony binds `__2` by position, so this receives the constructor's int3 argument.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(int3 __2) => ActiveBake?.TryRequireReadableMapAllocation(__2);

        [HarmonyPostfix]
        static void Postfix() => ActiveBake?.PublishPreviousGlobals();
    }

    [HarmonyPatch(typeof(LightVolume), "SaveTex")]
    private static class SaveTexPatch
    {
        [HarmonyPrefix]
        static bool Prefix(LightVolume __instance, RenderTexture renderTexture, ref Awaitable __result)
        {
            // Owned volumes have their texture save done by the bake; all other volumes keep the
            // original SaveTex.
            if (ActiveBake is not { } Bake || ActiveRun?.Owns(__instance) != true)
                return true;
            __result = Bake.SaveTex(renderTexture);
            return false;
        }
    }

    [HarmonyPatch(typeof(CompressableLightMap), "Decompress")]
    private static class DecompressPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ref CompressableLightMap __instance) =>
            !LightVolumeVisualMap.TryDecompress(ref __instance);
    }

    [HarmonyPatch(typeof(LightVolume), "SamplePosition")]
    private static class SamplePositionPatch
    {
        [HarmonyPrefix]
        static bool Prefix(LightVolume __instance, Vector3 worldPos, ref Color __result)
        {
            // Reads the field once, so the ownership check and the sample use the same run.
            var Run = ActiveRun;
            if (Run?.Owns(__instance) == true)
            {
                __result = Run.SampleCurrentProjection(worldPos);
                return false;
            }
            // Volumes not owned by the run first try compressed sampling; the original method runs
            // only when that fails.
            return !LightVolumeVisualMap.TrySampleCompressed(__instance, worldPos, out __result);
        }
    }

    [HarmonyPatch(typeof(LightVolume), "SetShaderVars")]
    private static class SetShaderVarsPatch
    {
        [HarmonyPostfix]
        static void Postfix(LightVolume __instance)
        {
            // Order of precedence: a bound bake's previous globals, then the run's projection
            // globals, then compact globals. The last branch also runs for an owned volume when
            // RepublishProjectionGlobals returns false.
            if (ActiveBake is { } Bake && ActiveRun?.Owns(__instance) == true)
            {
                Bake.PublishPreviousGlobals();
                return;
            }
            var Run = ActiveRun;
            if (Run?.Owns(__instance) == true && Run.RepublishProjectionGlobals())
                return;
            LightVolumeVisualMap.RepublishCompactGlobals(__instance);
        }
    }

    /// <summary>
    /// Shared rewrite for helpers that create and run one private command buffer: exactly one
    /// creation is followed by a tracking call and exactly one execution is redirected. Owner is
    /// used only in the error message.
    /// </summary>
    static IEnumerable<CodeInstruction> OwnCommandBuffer(
        IEnumerable<CodeInstruction> Instructions, MethodInfo TrackReplacement,
        MethodInfo ExecuteReplacement, string Owner)
    {
        var Constructor = AccessTools.Constructor(typeof(CommandBuffer), Type.EmptyTypes, false)
            ?? throw new MissingMethodException("CommandBuffer's constructor was not found.");
        MethodInfo Execute = ((Action<CommandBuffer>)UnityEngine.Graphics.ExecuteCommandBuffer).Method;
        int Created = 0, Executed = 0;
        foreach (var Instruction in Instructions)
        {
            if (Instruction.Calls(Execute))
            {
                Instruction.opcode = OpCodes.Call;
                Instruction.operand = ExecuteReplacement;
                Executed++;
            }
            yield return Instruction;
            // The tracking call is yielded after the newobj, so it consumes the constructed buffer
            // and leaves its replacement on the stack.
            if (Instruction.opcode != OpCodes.Newobj || !object.Equals(Instruction.operand, Constructor))
                continue;
            yield return new CodeInstruction(OpCodes.Call, TrackReplacement);
            Created++;
        }
        if (Created != 1 || Executed != 1)
            throw new MissingMethodException($"{Owner} command-buffer shape changed.");
    }
}
