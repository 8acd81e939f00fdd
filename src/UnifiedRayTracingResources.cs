/*
 * Loads the Unified Ray Tracing asset bundle from the plugin folder, checks that it holds the
 * expected compute shaders and kernels, and feeds it to RayTracingResources instances. TryPrepare
 * caches either the loaded bundle or a failure message in static fields, so a failure is sticky
 * and later calls return the same message without retrying. Populate needs TryPrepare to succeed,
 * and Shutdown clears the bundle so the next TryPrepare loads it again.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering.UnifiedRayTracing;

namespace JALLETIX.Library;

internal static class UnifiedRayTracingResources
{
    private const string PackageName = "Unified Ray Tracing";
    private static readonly string BundlePath = Path.Combine(Paths.PluginPath, "LorvalorFoundation-Unified_Ray_Tracing", "unifiedraytracing");
    private static AssetBundle Bundle;
    private static string FailureReason;

    internal static bool TryPrepare(out string Rejection)
    {
        // A stored failure is reported first, so a missing or broken bundle never touches the disk
        // twice.
        Rejection = FailureReason;
        if (Rejection is not null) return false;
        // Unity's object truth test treats a destroyed bundle as false, so it is reloaded.
        if (Bundle) return true;

        if (!File.Exists(BundlePath))
        {
            FailureReason = "Unified Ray Tracing is not installed at '" + BundlePath + "'";
            Rejection = FailureReason;
            return false;
        }

        AssetBundle loaded = null;
        try
        {
            loaded = AssetBundle.LoadFromFile(BundlePath);
            // LoadFromFile yields no bundle on rejection; throwing sends that case through the
            // shared cleanup path.
            if (!loaded) throw new InvalidDataException("Unity rejected the ray-tracing AssetBundle.");
            RayTracingResources resources = new();
            resources.LoadFromAssetBundle(loaded);
            // Any missing shader or kernel throws here, so the catch unloads this bundle before it
            // is ever cached.
            Validate(resources);
            Bundle = loaded;
            loaded = null;
            return true;
        }
        catch (Exception ex)
        {
            Exception cleanupException = null;
            // A failing unload is appended to the message instead of hiding the original error.
            try { if (loaded) loaded.Unload(true); }
            catch (Exception cleanup) { cleanupException = cleanup; }
            FailureReason = cleanupException is null
                ? "Unified Ray Tracing could not load: " + ex.Message
                : "Unified Ray Tracing could not load: " + ex.Message + "; cleanup failed: " + cleanupException.Message;
            Rejection = FailureReason;
            return false;
        }
    }

    internal static void Populate(RayTracingResources Resources)
    {
        if (Resources is null) throw new ArgumentNullException(nameof(Resources));
        if (!TryPrepare(out string rejection)) throw new InvalidOperationException(rejection);
        Resources.LoadFromAssetBundle(Bundle);
    }

    internal static void Shutdown()
    {
        AssetBundle loaded = Bundle;
        // The field is cleared before unloading, so a throwing Unload still leaves no cached
        // bundle.
        Bundle = null;
        if (loaded) loaded.Unload(true);
    }

    private static void Validate(RayTracingResources Resources)
    {
        Require(Resources.geometryPoolKernels, "MainUpdateIndexBuffer16", "MainUpdateIndexBuffer32", "MainUpdateVertexBuffer");
        Require(Resources.copyBuffer, "CopyBuffer");
        Require(Resources.copyPositions, "CopyVertexBuffer");
        Require(Resources.bitHistogram, "BitHistogram");
        Require(Resources.scatter, "Scatter");
        Require(Resources.blockReducePart, "BlockReducePart");
        Require(Resources.blockScan, "BlockScanAdd");
        Require(Resources.buildHlbvh, "Init", "CalculateAabb", "CalculateMortonCodes", "BuildTreeBottomUp");
        Require(Resources.restructureBvh, "InitPrimitiveCounts", "FindTreeletRoots", "PrepareTreeletsDispatchSize", "Restructure");
    }

    /// <summary>
    /// Kernels are checked in order, and the first absent one is named in the error.
    /// </summary>
    private static void Require(ComputeShader Shader, params string[] Kernels)
    {
        if (!Shader) throw new InvalidDataException("The ray-tracing bundle omitted a compute shader.");
        foreach (string kernel in Kernels)
            if (!Shader.HasKernel(kernel)) throw new InvalidDataException("The ray-tracing bundle omitted kernel '" + kernel + "'.");
    }
}
