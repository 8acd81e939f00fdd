// Stands in for the game's struct CompressableLightMap: a baked 3D light map kept as per-slice colour and alpha textures, and decompressed into a 3D texture for the shaders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using Unity.Collections;
using Unity.Mathematics;

public struct CompressableLightMap
{
    // The raw bake is RGBA half floats: 4 channels of 2 bytes.
    public const int UncompressedBytesPerPixel = 8;

    public int3 gridRes;
    public Vector3 gridOffset;
    public Vector3 gridCenter;
    public Texture2D[] rgbMapSlices;
    public Texture2D[] alphaChannelSlices;
    public float hdrDecompressScalar;
    public Texture3D Uncompressed;

    public bool HasCompressedData => rgbMapSlices != null && rgbMapSlices.Length > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CompressableLightMap(NativeArray<byte> data, RenderTextureFormat format, int3 gridRes, Vector3 gridOffset, Vector3 gridCenter)
    {
        this.gridRes = gridRes;
        this.gridOffset = gridOffset;
        this.gridCenter = gridCenter;
        Uncompressed = null;
        int pixels = gridRes.x * gridRes.y * gridRes.z;
        Color[] colors = new Color[pixels];
        float max = 1f;
        for (int index = 0; index < pixels; index++)
        {
            int offset = index * UncompressedBytesPerPixel;
            Color color = new Color(Half(data, offset), Half(data, offset + 2), Half(data, offset + 4), Half(data, offset + 6));
            colors[index] = color;
            max = Mathf.Max(max, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
        }
        hdrDecompressScalar = max;
        rgbMapSlices = new Texture2D[gridRes.z];
        alphaChannelSlices = new Texture2D[gridRes.z];
        int slice = gridRes.x * gridRes.y;
        for (int z = 0; z < gridRes.z; z++)
        {
            Texture2D rgb = new Texture2D(gridRes.x, gridRes.y, TextureFormat.RGBA32, false);
            Texture2D alpha = new Texture2D(gridRes.x, gridRes.y, TextureFormat.RGBA32, false);
            for (int y = 0; y < gridRes.y; y++)
            {
                for (int x = 0; x < gridRes.x; x++)
                {
                    Color color = colors[z * slice + y * gridRes.x + x];
                    rgb.SetPixel(x, y, new Color(color.r / max, color.g / max, color.b / max, 1f));
                    alpha.SetPixel(x, y, new Color(color.a, color.a, color.a, color.a));
                }
            }
            rgb.Apply();
            alpha.Apply();
            rgbMapSlices[z] = rgb;
            alphaChannelSlices[z] = alpha;
        }
    }

    private static float Half(NativeArray<byte> data, int offset)
    {
        ushort bits = (ushort)(data[offset] | (data[offset + 1] << 8));
        return (float)BitConverter.UInt16BitsToHalf(bits);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Decompress()
    {
        DestroyLastLightMap();
        if (!HasCompressedData) return;
        Texture3D texture = new Texture3D(gridRes.x, gridRes.y, gridRes.z, TextureFormat.RGBAHalf, false);
        Color[] colors = new Color[gridRes.x * gridRes.y * gridRes.z];
        int slice = gridRes.x * gridRes.y;
        for (int z = 0; z < gridRes.z; z++)
        {
            for (int y = 0; y < gridRes.y; y++)
            {
                for (int x = 0; x < gridRes.x; x++)
                {
                    Color rgb = rgbMapSlices[z].GetPixel(x, y);
                    Color alpha = alphaChannelSlices[z].GetPixel(x, y);
                    colors[z * slice + y * gridRes.x + x] = new Color(rgb.r * hdrDecompressScalar, rgb.g * hdrDecompressScalar, rgb.b * hdrDecompressScalar, alpha.a);
                }
            }
        }
        texture.SetPixels(colors);
        texture.Apply();
        Uncompressed = texture;
    }

    public void DestroyLastLightMap()
    {
        if (Uncompressed != null) UnityEngine.Object.Destroy(Uncompressed);
        Uncompressed = null;
    }
}
