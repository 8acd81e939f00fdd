// Stands in for the game's class LightVolume: bakes the scene's lights into a 3D light map over a grid and publishes it to the shaders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine.Rendering.UnifiedRayTracing;

public class LightVolume : MonoBehaviour
{
    public static LightVolume _instance;

    public CompressableLightMap lightMapData;
    public uint3 gridRes = new uint3(32, 32, 32);
    public Vector3 gridOffset;
    public Vector3 gridCenter;
    public Vector3 size = new Vector3(100f, 100f, 100f);
    public float raySpacing = 4f;
    public int blurRadius = 1;
    public RayTracingShader rayTracingShaderHardware;
    public ComputeShader rayTracingShaderCompute;
    public bool Running;
    public readonly List<BakedVolumeLight> bakeLights = new List<BakedVolumeLight>();
    public readonly List<MeshRenderer> bakeRenderers = new List<MeshRenderer>();
    public Action meshCleanup;
    public Color[] bakedPixels = Array.Empty<Color>();

    private void Awake()
    {
        _instance = this;
    }

    public static LightVolume Instance()
    {
        if (_instance == null) _instance = FindAnyObjectByType<LightVolume>();
        return _instance;
    }

    public static uint CeilToMultiple(float value, uint multiple)
    {
        uint steps = (uint)Mathf.CeilToInt(value / multiple);
        return Math.Max(1u, steps) * multiple;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Awaitable Bake(bool saveToDisk)
    {
        Running = true;
        RayTracingBackend backend = RayTracingContext.IsBackendSupported(RayTracingBackend.Hardware) ? RayTracingBackend.Hardware : RayTracingBackend.Compute;
        RayTracingResources resources = new RayTracingResources();
        resources.LoadFromRenderPipelineResources();
        RayTracingContext context = new RayTracingContext(backend, resources);
        try
        {
            gridCenter = transform.position;
            gridOffset = gridCenter - size * 0.5f;
            gridRes = new uint3(CeilToMultiple(size.x / raySpacing, 4), CeilToMultiple(size.y / raySpacing, 4), CeilToMultiple(size.z / raySpacing, 4));
            BuildLights();
            BuildMeshes();
            RenderTexture target = Create3DTexture();
            await RunBake(context, target);
            if (saveToDisk) await SaveTex(target);
            LoadLightMapData();
        }
        finally
        {
            context.Dispose();
            meshCleanup?.Invoke();
            meshCleanup = null;
            Running = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildLights()
    {
        bakeLights.Clear();
        IterateComponents<BakedVolumeLight>(light => light.isActiveAndEnabled, bakeLights.Add);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildMeshes()
    {
        bakeRenderers.Clear();
        IterateRenderers(bakeRenderers.Add);
        Action cleanup = meshCleanup;
        cleanup += ClearBakeRenderers;
        cleanup += ClearBakeLights;
        meshCleanup = cleanup;
    }

    private void ClearBakeRenderers() => bakeRenderers.Clear();

    private void ClearBakeLights() => bakeLights.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RenderTexture Create3DTexture()
    {
        RenderTexture texture = new RenderTexture((int)gridRes.x, (int)gridRes.y, 0, RenderTextureFormat.ARGBHalf);
        texture.dimension = TextureDimension.Tex3D;
        texture.volumeDepth = (int)gridRes.z;
        texture.enableRandomWrite = true;
        texture.Create();
        return texture;
    }

    // Lights every grid cell from the collected lights (distance falloff, spot cones).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Awaitable RunBake(RayTracingContext context, RenderTexture target)
    {
        int width = (int)gridRes.x, height = (int)gridRes.y, depth = (int)gridRes.z;
        bakedPixels = new Color[width * height * depth];
        for (int z = 0; z < depth; z++)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector3 position = LightmapCoordsToWorldPos(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
                    Color sum = new Color(0f, 0f, 0f, 1f);
                    foreach (BakedVolumeLight light in bakeLights)
                    {
                        if (light == null) continue;
                        Vector3 toCell = position - light.transform.position;
                        float distance = toCell.magnitude;
                        if (distance > light.radius) continue;
                        float attenuation = Mathf.Pow(1f - distance / light.radius, light.falloff);
                        if (light.mode == BakedVolumeLight.LightModes.Spot)
                        {
                            float angle = Vector3.Angle(light.transform.forward, toCell);
                            if (angle > light.coneSize) continue;
                            attenuation *= Mathf.Pow(1f - angle / light.coneSize, light.coneFalloff);
                        }
                        sum += light.color * (light.intensity * attenuation);
                    }
                    sum.a = 1f;
                    bakedPixels[(z * height + y) * width + x] = sum;
                }
            }
            await Awaitable.NextFrameAsync();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Awaitable SaveTex(RenderTexture renderTexture)
    {
        NativeArray<byte> data = new NativeArray<byte>(bakedPixels.Length * CompressableLightMap.UncompressedBytesPerPixel, Allocator.Temp, NativeArrayOptions.ClearMemory);
        try
        {
            for (int index = 0; index < bakedPixels.Length; index++)
            {
                Color color = bakedPixels[index];
                WriteHalf(data, index * 8, color.r);
                WriteHalf(data, index * 8 + 2, color.g);
                WriteHalf(data, index * 8 + 4, color.b);
                WriteHalf(data, index * 8 + 6, color.a);
            }
            lightMapData.DestroyLastLightMap();
            lightMapData = new CompressableLightMap(data, renderTexture != null ? renderTexture.format : RenderTextureFormat.ARGBHalf, (int3)gridRes, gridOffset, gridCenter);
        }
        finally
        {
            data.Dispose();
        }
        await Awaitable.NextFrameAsync();
    }

    private static void WriteHalf(NativeArray<byte> data, int offset, float value)
    {
        ushort bits = BitConverter.HalfToUInt16Bits((Half)value);
        data[offset] = (byte)(bits & 0xFF);
        data[offset + 1] = (byte)(bits >> 8);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLightMapData()
    {
        lightMapData.Decompress();
        SetShaderVars();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShaderVars()
    {
        if (lightMapData.Uncompressed != null) Shader.SetGlobalTexture("_LightMap", lightMapData.Uncompressed);
        Shader.SetGlobalVector("_LightMapGridRes", new Vector4(gridRes.x, gridRes.y, gridRes.z, 0f));
        Shader.SetGlobalVector("_LightMapGridOffset", gridOffset);
        Shader.SetGlobalVector("_LightMapGridCenter", gridCenter);
    }

    public Vector3 WorldPosToLightmapCoords(Vector3 worldPos)
    {
        Vector3 local = worldPos - gridOffset;
        return new Vector3(local.x / size.x * gridRes.x, local.y / size.y * gridRes.y, local.z / size.z * gridRes.z);
    }

    public Vector3 LightmapCoordsToWorldPos(Vector3 coords)
    {
        return gridOffset + new Vector3(coords.x / gridRes.x * size.x, coords.y / gridRes.y * size.y, coords.z / gridRes.z * size.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Color SamplePosition(Vector3 worldPos)
    {
        if (!lightMapData.HasCompressedData) return Color.white;
        Vector3 coords = WorldPosToLightmapCoords(worldPos);
        int x = Mathf.Clamp((int)coords.x, 0, lightMapData.gridRes.x - 1);
        int y = Mathf.Clamp((int)coords.y, 0, lightMapData.gridRes.y - 1);
        int z = Mathf.Clamp((int)coords.z, 0, lightMapData.gridRes.z - 1);
        Color rgb = lightMapData.rgbMapSlices[z].GetPixel(x, y);
        Color alpha = lightMapData.alphaChannelSlices[z].GetPixel(x, y);
        float scale = lightMapData.hdrDecompressScalar;
        return new Color(rgb.r * scale, rgb.g * scale, rgb.b * scale, alpha.a);
    }

    public void IterateComponents<T>(Func<T, bool> isValid, Action<T> action) where T : Component
    {
        foreach (T component in FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            if (component != null && isValid(component)) action(component);
    }

    public void IterateRenderers(Action<MeshRenderer> action)
    {
        foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            if (CheckRendererValid(renderer)) action(renderer);
    }

    public bool CheckRendererValid(Renderer renderer)
    {
        if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
        if (renderer.GetComponentInParent<IgnoreRenderersActive>() != null) return false;
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        return filter != null && filter.sharedMesh != null;
    }

    public void Dispose()
    {
        lightMapData.DestroyLastLightMap();
        meshCleanup?.Invoke();
        meshCleanup = null;
        bakedPixels = Array.Empty<Color>();
    }
}
