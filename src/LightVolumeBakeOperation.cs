/*
 * Drives one light-volume bake for a target map slot: it checks device and grid support, plans
 * memory, runs the game's bake, and then either stages the baked map or rolls everything back.
 * Callers use it in this order: UnsupportedDeviceOrPipelineReason, UnsupportedGridReason,
 * StartBake, and then Stage or Rollback. During the bake, outside hooks call the Try/Track
 * methods, and each is accepted only when the matching one-shot expectation flag is set. Those
 * flags follow the bake's resource order: authorization, context, acceleration structure, build
 * scratch, trace scratch. Every accepted step passes its byte count and the plan's peak to
 * Owner.RequireAdditionalAllocation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.UnifiedRayTracing;
using Zorro.Core;

namespace JALLETIX.Library;

/// <summary>
/// The class carries the Harmony attribute so the reverse-patch declaration for NativeRunBake
/// inside it is picked up.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal sealed class LightVolumeBakeOperation
{
    readonly LightVolumeRun Owner;
    readonly MapRun Run;
    readonly LightVolume Volume;
    readonly MapSlot TargetSlot;
    /// <summary>
    /// Called at checkpoints before and after each await. Any exception it throws means this
    /// operation has lost the right to continue.
    /// </summary>
    readonly Action RequireCurrent;
    /// <summary>
    /// Holds the render textures accepted by TrackVolumeTexture. Stage or Rollback destroys them
    /// and then clears the list.
    /// </summary>
    readonly List<UnityEngine.Object> CreatedResources = new(2);
    RayTracingContext? Context;
    ComputeRayTracingAccelStruct? Acceleration;
    CommandBuffer? PendingCommandBuffer;
    GraphicsFence? SubmittedFence;
    LightVolumeBakeInventory? Inventory;
    LightVolumeBakePlan? Plan;
    LightVolumeVisualMap? StagedMap;
    PhotonLoadKeepAliveLease? KeepAlive;
    /// <summary>
    /// Each *Expected flag is one-shot: the method that accepts a step clears its own flag and arms
    /// the next one, so a repeated or out-of-order call returns false.
    /// </summary>
    bool ComputeBackend, BakeAuthorized, ContextExpected, AccelerationExpected, BuildScratchExpected;
    bool TraceScratchExpected, TopLevelExpected, ReadableMapExpected;
    bool PendingCommandBufferRequiresFence, BakeStarted, BakeResourcesDisposed, Settled;
    int VolumeTextureCount;

    internal LightVolumeBakeOperation(
        LightVolumeRun Owner,
        MapRun Run,
        LightVolume Volume,
        LightVolumeVisualMap Previous,
        MapSlot TargetSlot,
        Action RequireCurrent)
    {
        this.Owner = Owner;
        this.Run = Run;
        this.Volume = Volume;
        this.Previous = Previous;
        this.TargetSlot = TargetSlot;
        this.RequireCurrent =
            RequireCurrent ?? throw new ArgumentNullException(nameof(RequireCurrent));
    }

    internal LightVolumeVisualMap Previous { get; }
    internal bool NeedsComputeResources => ComputeBackend;

    /// <summary>
    /// Clears any light map data already on the volume and keeps the previous map's globals visible
    /// while the new bake is pending.
    /// </summary>
    internal void Begin()
    {
        Volume.lightMapData = default;
        PublishPreviousGlobals();
    }

    /// <summary>
    /// Returns null when the device can bake, and otherwise returns a readable reason. Hardware ray
    /// tracing is preferred, so ComputeBackend becomes true only when hardware is unsupported. This
    /// must run before UnsupportedGridReason, which reads ComputeBackend.
    /// </summary>
    internal string? UnsupportedDeviceOrPipelineReason()
    {
        if (!SystemInfo.supports3DTextures)
            return "the graphics device does not support 3D textures";
        if (!SystemInfo.supportsGraphicsFence)
            return "the graphics device does not support graphics fences";
        if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) ||
            !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf) ||
            !SystemInfo.SupportsTextureFormat(TextureFormat.R8))
            return "the graphics device lacks a required light-volume texture format";

        bool hardware =
            RayTracingContext.IsBackendSupported(RayTracingBackend.Hardware);
        bool compute =
            RayTracingContext.IsBackendSupported(RayTracingBackend.Compute);
        if (!hardware && !compute)
            return "the graphics device has no supported ray-tracing backend";
        ComputeBackend = !hardware;
        // The compute backend needs its resources either from the render pipeline settings or from
        // a successful TryPrepare. If both fail, TryPrepare's reason is returned.
        if (ComputeBackend &&
            !UnityEngine.Rendering.GraphicsSettings.TryGetRenderPipelineSettings<
                RayTracingRenderPipelineResources>(out _) &&
            !UnifiedRayTracingResources.TryPrepare(out string? resourceReason))
        {
            return resourceReason;
        }
        // A missing shader for the chosen backend throws instead of returning a reason, so the
        // caller cannot treat it as a plain unsupported device.
        if ((hardware && !Volume.rayTracingShaderHardware) ||
            (ComputeBackend && !Volume.rayTracingShaderCompute))
        {
            throw new InvalidOperationException(
                "PEAK's selected light-volume ray-tracing shader is unavailable.");
        }
        return null;
    }

    /// <summary>
    /// Captures the renderer and light inventory, then asks Owner for a bake plan. On success it
    /// stores both, which later makes InventoryValue and PlanValue usable. On failure it returns
    /// the first reason and leaves any later field unset.
    /// </summary>
    internal string? UnsupportedGridReason()
    {
        if (!LightVolumeBakeInventory.TryCapture(
            Volume,
            TargetSlot,
            ComputeBackend,
            out var inventory,
            out string? reason))
        {
            return reason;
        }
        Inventory = inventory;
        if (!Owner.TryPrepareBake(
            Volume,
            ComputeBackend,
            inventory,
            out var plan,
            out string? gridReason))
        {
            return gridReason;
        }
        Plan = plan;
        return null;
    }

    internal void PublishPreviousGlobals() =>
        Owner.PublishVisualGlobals(Previous, TargetSlot);

    /// <summary>
    /// Charges the plan's peak working set before anything is created. Only after that does it mark
    /// the bake as started, so a failed charge leaves DisposeBakeResources as a no-op.
    /// </summary>
    internal Awaitable StartBake()
    {
        if (BakeStarted)
            throw new InvalidOperationException(
                "A light-volume operation started its bake twice.");
        var plannedPlan = PlanValue;
        Owner.RequireAdditionalAllocation(
            plannedPlan.PeakAdditionalBytes,
            plannedPlan.PeakAdditionalBytes,
            "bake working set");
        BakeStarted = true;
        KeepAlive = PhotonLoadKeepAliveLease.Acquire();
        ReadableMapExpected = true;
        // The authorization holds only while Volume.Bake runs synchronously up to its first await.
        // The finally block clears it even when Bake throws or ConsumeBakeAuthorization was never
        // called.
        BakeAuthorized = true;
        try
        {
            return Volume.Bake(true);
        }
        finally
        {
            BakeAuthorized = false;
        }
    }

    /// <summary>
    /// Accepts exactly one authorization, and only for this volume. Consuming it arms context
    /// tracking.
    /// </summary>
    internal bool ConsumeBakeAuthorization(LightVolume Candidate)
    {
        if (Candidate != Volume || !BakeAuthorized)
            return false;
        BakeAuthorized = false;
        ContextExpected = true;
        return true;
    }

    internal bool TryTrackContext(RayTracingContext Candidate)
    {
        if (!ContextExpected)
            return false;
        if (Context is not null)
        {
            throw new InvalidOperationException(
                "The light-volume bake constructed two ray-tracing contexts.");
        }
        ContextExpected = false;
        // Throws if the backend of the constructed context differs from the plan's choice.
        // Example: a plan made with Compute true that receives a Hardware context throws here.
        if ((Candidate.BackendType == RayTracingBackend.Compute) != PlanValue.Compute)
        {
            throw new InvalidOperationException(
                "PEAK selected a ray-tracing backend outside its bake plan.");
        }
        Context = Candidate;
        // Only a compute plan expects a separately created acceleration structure. For a hardware
        // plan the chain stops here.
        AccelerationExpected = PlanValue.Compute;
        return true;
    }

    internal bool TryCreateComputeAcceleration(
        ComputeRayTracingBackend Backend,
        AccelerationStructureOptions Options,
        ReferenceCounter Counter,
        out IRayTracingAccelStruct? Result)
    {
        Result = null;
        var plan = PlanValue;
        if (!plan.Compute || !AccelerationExpected)
            return false;
        // The peak-working-set check runs before the flags change, so a refused allocation leaves
        // AccelerationExpected set and no structure created.
        Owner.RequireAdditionalAllocation(
            plan.AccelerationPeakBytes,
            plan.PeakAdditionalBytes,
            "compute acceleration structure");
        AccelerationExpected = false;
        BuildScratchExpected = true;
        var accelerationStructure = new ComputeRayTracingAccelStruct(
            Options,
            Backend.m_Resources,
            Counter,
            plan.BlasInitialBytes);
        Acceleration = accelerationStructure;
        TopLevelExpected = true;
        Result = accelerationStructure;
        return true;
    }

    /// <summary>
    /// Accepted once, and only for the acceleration structure this operation created. It charges
    /// the plan's top-level size.
    /// </summary>
    internal bool TryRequireTopLevelAllocation(
        ComputeRayTracingAccelStruct Candidate)
    {
        if (!TopLevelExpected || !ReferenceEquals(Acceleration, Candidate))
            return false;
        TopLevelExpected = false;
        var topLevelPlan = PlanValue;
        Owner.RequireAdditionalAllocation(
            topLevelPlan.TopLevelBytes,
            topLevelPlan.PeakAdditionalBytes,
            "top-level acceleration structure");
        return true;
    }

    internal bool OwnsAcceleration(ComputeRayTracingAccelStruct Candidate) =>
        ReferenceEquals(Acceleration, Candidate);

    internal bool OwnsContext(RayTracingContext Candidate) =>
        Context is not null && ReferenceEquals(Context, Candidate);

    internal void RequireVolumeTextureAllocation()
    {
        var plan = PlanValue;
        Owner.RequireAdditionalAllocation(
            plan.MapBytes,
            plan.PeakAdditionalBytes,
            "3D render texture");
    }

    /// <summary>
    /// Null or destroyed textures are ignored. The limit is two textures when blurRadius is above
    /// zero and one otherwise, so with blurRadius 0 a second texture throws.
    /// </summary>
    internal void TrackVolumeTexture(RenderTexture? Resource)
    {
        if (!Resource)
            return;
        int created = Volume.blurRadius > 0 ? 2 : 1;
        if (VolumeTextureCount >= created)
        {
            throw new InvalidOperationException(
                "PEAK created an unexpected light-volume render texture.");
        }
        VolumeTextureCount++;
        CreatedResources.Add(Resource);
    }

    internal bool TryRequireBuildScratchAllocation()
    {
        if (!BuildScratchExpected)
            return false;
        BuildScratchExpected = false;
        TraceScratchExpected = true;
        var plan = PlanValue;
        Owner.RequireAdditionalAllocation(
            plan.BuildScratchBytes,
            plan.PeakAdditionalBytes,
            "acceleration-structure scratch buffer");
        return true;
    }

    /// <summary>
    /// The compute backend charges Width·Height·Depth·256 bytes and the hardware backend charges 0.
    /// Example: 64×64×32 gives 33,554,432 bytes, which throws if it exceeds the plan's
    /// TraceScratchBytes. The checked multiplication throws on long overflow.
    /// </summary>
    internal bool TryRequireTraceScratchAllocation(
        uint Width,
        uint Height,
        uint Depth)
    {
        if (!TraceScratchExpected)
            return false;
        TraceScratchExpected = false;
        var plan = PlanValue;
        long actual = plan.Compute
            ? checked((long)Width * Height * Depth * 256L)
            : 0L;
        if (actual > plan.TraceScratchBytes)
        {
            throw new InvalidOperationException(
                "PEAK exceeded the planned trace-scratch slice limit.");
        }
        Owner.RequireAdditionalAllocation(
            actual,
            plan.PeakAdditionalBytes,
            "trace scratch buffer");
        return true;
    }

    /// <summary>
    /// Serves the renderers captured by UnsupportedGridReason instead of a fresh scene query, and
    /// refuses requests made for any other volume.
    /// </summary>
    internal void IterateRenderers(LightVolume Candidate, Action<MeshRenderer> Action)
    {
        if (Candidate != Volume)
            throw new InvalidOperationException(
                "PEAK requested a foreign light-volume renderer inventory.");
        InventoryValue.IterateRenderers(Action);
    }

    internal void IterateLights(
        LightVolume Candidate,
        Func<BakedVolumeLight, bool> IsValid,
        Action<BakedVolumeLight> Action)
    {
        if (Candidate != Volume)
            throw new InvalidOperationException(
                "PEAK requested a foreign light-volume light inventory.");
        InventoryValue.IterateLights(IsValid, Action);
    }

    /// <summary>
    /// Only one command buffer may be pending at a time. The fence requirement recorded here must
    /// match the value passed later to ExecuteCommandBuffer.
    /// </summary>
    internal CommandBuffer TrackCommandBuffer(
        CommandBuffer Buffer,
        bool RequiresFence)
    {
        if (PendingCommandBuffer is not null)
        {
            throw new InvalidOperationException(
                "PEAK constructed overlapping light-volume command buffers.");
        }
        PendingCommandBuffer = Buffer;
        PendingCommandBufferRequiresFence = RequiresFence;
        return Buffer;
    }

    internal void ExecuteCommandBuffer(
        CommandBuffer Buffer,
        bool RequiresFence)
    {
        if (!ReferenceEquals(PendingCommandBuffer, Buffer) ||
            PendingCommandBufferRequiresFence != RequiresFence)
        {
            throw new InvalidOperationException(
                "PEAK submitted an unowned light-volume command buffer.");
        }
        // At most one fenced slice can be in flight. RunBake's SettleSubmittedFence clears it
        // before another may be submitted.
        if (RequiresFence && SubmittedFence is not null)
        {
            throw new InvalidOperationException(
                "PEAK submitted another light-volume slice before its fence passed.");
        }

        GraphicsFence? fence = null;
        try
        {
            if (RequiresFence)
            {
                fence = Buffer.CreateGraphicsFence(
                    GraphicsFenceType.CPUSynchronisation,
                    SynchronisationStageFlags.ComputeProcessing);
            }
            // SubmittedFence is recorded only after execution returns. The finally block disposes
            // the buffer and clears the pending state whether or not execution succeeded.
            Graphics.ExecuteCommandBuffer(Buffer);
            SubmittedFence = fence;
        }
        finally
        {
            Buffer.Dispose();
            PendingCommandBuffer = null;
            PendingCommandBufferRequiresFence = false;
        }
    }

    internal async Awaitable SaveTex(RenderTexture Texture)
    {
        // The buffer holds width·height·depth times UncompressedBytesPerPixel bytes. The checked
        // multiplication throws on int overflow before anything is allocated.
        var data = new NativeArray<byte>(
            checked(Texture.width * Texture.height * Texture.volumeDepth *
            CompressableLightMap.UncompressedBytesPerPixel),
            Allocator.Persistent,
            NativeArrayOptions.ClearMemory);
        try
        {
            var request = AsyncGPUReadback.RequestIntoNativeArray(
                ref data,
                Texture);
            request.forcePlayerLoopUpdate = true;
            await AwaitReadback(request);
            // The map is built from data before the finally block disposes the native array.
            Volume.lightMapData = new CompressableLightMap(
                data,
                Texture.format,
                (int3)Volume.gridRes,
                Volume.gridOffset,
                Volume.gridCenter);
        }
        finally
        {
            data.Dispose();
        }
    }

    /// <summary>
    /// Without async readback support, or outside play mode, the wait blocks at once. Otherwise it
    /// polls each frame, or at about 30 Hz in the editor.
    /// </summary>
    internal async Awaitable AwaitReadback(AsyncGPUReadbackRequest Request)
    {
        Exception? bakeFailure = null;
        if (!SystemInfo.supportsAsyncGPUReadback || !Application.isPlaying)
        {
            Request.WaitForCompletion();
        }

        while (!Request.done)
        {
            if (Application.isPlaying)
                await Awaitable.NextFrameAsync();
            else
                await Awaitable.WaitForSecondsAsync(1f / 30f);

            // Only the first RequireCurrent failure is recorded, and polling continues until the
            // request is done. This keeps the caller's destination buffer from being released
            // while the readback is still writing.
            if (bakeFailure is null)
            {
                try
                {
                    RequireCurrent();
                }
                catch (Exception ex)
                {
                    bakeFailure = ex;
                }
            }
        }

        // When both the readback and ownership fail, the result is an AggregateException. A
        // GPU-only failure throws its own exception, and an ownership-only failure is rethrown as
        // is. A final RequireCurrent check follows a clean readback.
        if (Request.hasError)
        {
            var gpuFailure = new InvalidOperationException(
                "The asynchronous light-volume GPU readback failed.");
            if (bakeFailure is not null)
            {
                throw new AggregateException(
                    "Light-volume ownership and GPU readback both failed.",
                    bakeFailure,
                    gpuFailure);
            }
            throw gpuFailure;
        }
        if (bakeFailure is not null)
            ExceptionPropagation.Throw(bakeFailure);
        RequireCurrent();
    }

    /// <summary>
    /// Stands in for the game's RunBake on the bound volume: the game's own body runs, with its command
    /// buffers owned through the patches, and a fenced slice must pass before the result is read.
    /// </summary>
    internal async Awaitable RunBake(RayTracingContext Context, RenderTexture Target)
    {
        RequireCurrent();
        await NativeRunBake(Volume, Context, Target);
        await SettleSubmittedFence();
        RequireCurrent();
    }

    /// <summary>
    /// Harmony replaces this body with the original RunBake. The throw is reached only if that
    /// patch was not applied.
    /// </summary>
    [HarmonyLib.HarmonyReversePatch(HarmonyLib.HarmonyReversePatchType.Original)]
    [HarmonyLib.HarmonyPatch(typeof(LightVolume), "RunBake")]
    static Awaitable NativeRunBake(LightVolume Instance, RayTracingContext Context, RenderTexture Target)
        => throw new InvalidOperationException("The game's native light-volume bake is unavailable.");

    /// <summary>
    /// Waits until the last fenced command buffer has passed on the GPU, then forgets it. With no
    /// fence pending it returns immediately.
    /// </summary>
    async Awaitable SettleSubmittedFence()
    {
        if (SubmittedFence is not GraphicsFence fence)
            return;
        while (!fence.passed)
        {
            if (Application.isPlaying)
                await Awaitable.NextFrameAsync();
            else
                await Awaitable.WaitForSecondsAsync(1f / 30f);
        }
        SubmittedFence = null;
    }

    /// <summary>
    /// Accepted once, and only when the requested grid equals the volume's grid resolution. It
    /// charges twice the map size: an 8 MiB map is charged 16 MiB.
    /// </summary>
    internal bool TryRequireReadableMapAllocation(int3 Grid)
    {
        if (!ReadableMapExpected || !Grid.Equals((int3)Volume.gridRes))
            return false;
        ReadableMapExpected = false;
        var plan = PlanValue;
        Owner.RequireAdditionalAllocation(
            checked(plan.MapBytes * 2L),
            plan.PeakAdditionalBytes,
            "readable staged texture");
        return true;
    }

    /// <summary>
    /// The new map is captured first. The live volume then returns to the previous map until
    /// Owner.PrepareVisual takes the captured one. StagedMap stays set until PrepareVisual returns,
    /// so Rollback can destroy the capture if a step before that throws.
    /// </summary>
    internal void Stage()
    {
        RequireCurrent();
        if (Settled)
            throw new InvalidOperationException(
                "The light-volume operation was already settled.");
        LightVolumeVisualMap.ValidateNewMap(Volume);
        var map = LightVolumeVisualMap.Capture(Volume, false);
        StagedMap = map;
        Previous.RestoreLive(Volume);
        PublishPreviousGlobals();

        DisposeBakeResources();
        Owner.PrepareVisual(Run, Previous, map, TargetSlot);
        StagedMap = null;
        Settled = true;
        // Finish runs before the leftover textures are destroyed. DestroyResources receives the
        // canonical, current and new maps so that textures those maps still use can be told apart
        // from the tracked ones.
        Finish();
        try
        {
            LightVolumeVisualMap.DestroyResources(
                default,
                CreatedResources,
                Owner.CanonicalMap,
                Owner.CurrentMap,
                map);
        }
        finally
        {
            CreatedResources.Clear();
        }
        Owner.PublishCompletedCurrent(Run, TargetSlot);
    }

    /// <summary>
    /// Does nothing once settled. Otherwise each cleanup step runs through the local Run, so one
    /// failure does not skip later steps. The collected failures are rethrown afterwards: a single
    /// one as is, several as an aggregate.
    /// </summary>
    internal void Rollback()
    {
        if (Settled)
            return;
        // The volume's partial light map data is read before the previous map is restored over it,
        // so its resources are still reachable for destruction below.
        var partial = Volume ? Volume.lightMapData : default;
        List<Exception>? failures = null;
        if (Volume)
        {
            Run(() =>
            {
                Previous.RestoreLive(Volume);
                PublishPreviousGlobals();
            });
        }
        Run(DisposeBakeResources);
        var staged = StagedMap;
        StagedMap = null;
        // A staged map that Owner already treats as current is left alone.
        if (staged is not null && !ReferenceEquals(staged, Owner.CurrentMap))
        {
            Run(() => LightVolumeVisualMap.Destroy(
                staged,
                Owner.CanonicalMap,
                Owner.CurrentMap,
                Previous));
        }
        Run(() => LightVolumeVisualMap.DestroyResources(
            partial,
            CreatedResources,
            Owner.CanonicalMap,
            Owner.CurrentMap,
            Previous));
        CreatedResources.Clear();
        Settled = true;
        Finish();
        if (failures is not null)
        {
            if (failures.Count == 1)
                ExceptionPropagation.Throw(failures[0]);
            throw new AggregateException(
                "Light-volume rollback failed.",
                failures);
        }

        void Run(Action Action)
        {
            try
            {
                Action();
            }
            catch (Exception ex)
            {
                (failures ??= new(3)).Add(ex);
            }
        }
    }

    /// <summary>
    /// Does nothing before StartBake and after the first run. The fields are cleared before any
    /// Dispose call, so a throwing disposal cannot lead to a second release. Disposal then runs in
    /// order: pending buffer, volume, acceleration structure, context, keep-alive lease.
    /// </summary>
    void DisposeBakeResources()
    {
        if (!BakeStarted || BakeResourcesDisposed)
            return;
        var pending = PendingCommandBuffer;
        var acceleration = Acceleration;
        var context = Context;
        PendingCommandBuffer = null;
        PendingCommandBufferRequiresFence = false;
        SubmittedFence = null;
        Acceleration = null;
        TopLevelExpected = false;
        Context = null;
        BakeResourcesDisposed = true;
        List<Exception>? failures = null;
        if (pending is not null)
            CleanupOperations.Capture(ref failures, pending.Dispose);
        CleanupOperations.Capture(ref failures, Volume.Dispose);
        if (acceleration is not null)
            CleanupOperations.Capture(ref failures, acceleration.Dispose);
        if (context is not null)
            CleanupOperations.Capture(ref failures, context.Dispose);
        if (KeepAlive is not null)
            CleanupOperations.Capture(ref failures, KeepAlive.Dispose);
        KeepAlive = null;
        if (failures is not null)
        {
            if (failures.Count == 1)
                ExceptionPropagation.Throw(failures[0]);
            throw new AggregateException(
                "Light-volume bake resource cleanup failed.",
                failures);
        }
    }

    /// <summary>
    /// Valid only after a successful UnsupportedGridReason. Before that, any use throws.
    /// </summary>
    LightVolumeBakeInventory InventoryValue =>
        Inventory ?? throw new InvalidOperationException(
            "The light-volume bake has no occurrence inventory.");
    LightVolumeBakePlan PlanValue =>
        Plan ?? throw new InvalidOperationException(
            "The light-volume bake has no allocation plan.");

    /// <summary>
    /// Reports the slot's occurrence as complete to Owner and unbinds this operation from the
    /// adapter. Stage and Rollback each call it once, after setting Settled.
    /// </summary>
    void Finish()
    {
        Owner.CompleteBake(TargetSlot.Occurrence);
        LightVolumeHarmonyAdapter.UnbindBake(this);
    }
}
