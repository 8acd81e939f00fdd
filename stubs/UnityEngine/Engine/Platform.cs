// Stand-in for Unity's device and global settings (SystemInfo, Graphics, GL, Screen, ScreenCapture, RenderSettings, Canvas,
// CanvasGroup, CanvasRenderer, LODGroup, TerrainData, TerrainCollider, Gizmos). The stand-in runs without a graphics device: SystemInfo reports a
// null device (no Direct3D 11, no GPU readback, no fences), so code that needs one takes its own fallback.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsDeviceID => 0;
        public static int graphicsMemorySize => 0;
        public static int maxTextureSize => 16384;
        public static int maxTexture3DSize => 2048;
        public static bool supportsAsyncGPUReadback => false;
        public static bool supportsGraphicsFence => false;
        public static bool supports3DTextures => false;
        public static bool supports3DRenderTextures => false;
        public static bool usesReversedZBuffer => false;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.None;
        // Textures are kept in memory in these formats (see Textures.cs); nothing can be rendered.
        public static bool SupportsTextureFormat(TextureFormat format) =>
            PixelFormat.IsBlock(format) || format switch
            {
                TextureFormat.Alpha8 or TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RG16 or TextureFormat.RGB24 or
                TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.RHalf or TextureFormat.RGHalf or
                TextureFormat.RGBAHalf or TextureFormat.RFloat or TextureFormat.RGFloat or TextureFormat.RGBAFloat => true,
                _ => false,
            };
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => false;
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => false;
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();

        // Copies a region of mip 0 between in-memory textures of the same format (2D or a slice of 3D).
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (src is not PixelTexture source || dst is not PixelTexture target)
                throw new ArgumentException("Graphics.CopyTexture: the stand-in copies only between in-memory textures.");
            if (source.format != target.format || PixelFormat.IsBlock(source.format))
                throw new ArgumentException("Graphics.CopyTexture: source and destination formats differ.");
            if (srcMip != 0 || dstMip != 0) return;
            int size = PixelFormat.PixelBytes(source.format);
            for (int row = 0; row < srcHeight; row++)
            {
                int from = ((srcElement * source.height + srcY + row) * source.width + srcX) * size;
                int to = ((dstElement * target.height + dstY + row) * target.width + dstX) * size;
                Array.Copy(source.Bytes, from, target.Bytes, to, srcWidth * size);
            }
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class ScreenCapture
    {
        // Nothing is drawn without a graphics device, so the capture is the screen's size in black.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var black = new Color[Screen.width * Screen.height];
            for (int index = 0; index < black.Length; index++) black[index] = Color.black;
            texture.SetPixels(black);
            texture.Apply();
            return texture;
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }

        // Clip space here is OpenGL's (depth -1..1, not reversed), which is what the projection already gives.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Material skybox { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public class Canvas : Behaviour
    {
        public static event Action willRenderCanvases;
        // Lays out the canvases now: the layout callbacks waiting for the next render run.
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class CanvasRenderer : Component
    {
    }

    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] Lods = Array.Empty<LOD>();
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() => (LOD[])Lods.Clone();
    }

    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public Bounds bounds => new Bounds(size * 0.5f, size);
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override Bounds LocalBounds => terrainData ? terrainData.bounds : base.LocalBounds;
    }

    public static class Gizmos
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        // Editor drawing: nothing is drawn in the stand-in.
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
