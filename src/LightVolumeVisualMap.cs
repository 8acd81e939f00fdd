/*
 * Captures a LightVolume's baked light map as a visual map. It decodes the map's compressed
 * per-slice RGB and alpha textures into one RGBAHalf 3D texture, and publishes that texture and
 * its grid geometry to shader globals. TryDecompress builds the texture at full resolution, or
 * above 8M source cells as a compact texture that averages each 2x2x2 block and is not left
 * readable. Capture checks that the volume and its map agree before wrapping them. For a
 * compressed map, TryBeginPageBuild sizes a clipped sub-volume and returns a PageBuild, whose
 * Advance is called repeatedly until it yields a Page. DestroyResources frees textures that no
 * preserved map still references.
 */
using System;
using System.Collections.Generic;
using Peak;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace JALLETIX.Library
{
    internal sealed partial class LightVolumeVisualMap
    {
        /// <summary>
        /// Equals the TryGetOutputGrid pixel cap (8 x 1024 x 1024) times 8 bytes per RGBAHalf
        /// pixel; here it appears only in the decompression failure message.
        /// </summary>
        private const long MaxReadableTextureBytes = 67_108_864L;
        /// <summary>
        /// Decoded-byte budget for one Advance call; PageBuild divides it by one page slice's bytes
        /// to get SlicesPerAdvance, which is never below one.
        /// </summary>
        private const long MaxPageAdvanceDecodedBytes = 524_288L;
        private const int MaxDecodedColorArrayBytes = 65_536;
        /// <summary>
        /// 65,536 / 16 = 4,096: the most Color values, four floats each, that one GetPixels call
        /// fetches in the decode loops.
        /// </summary>
        private const int MaxDecodedPixelsPerArray = MaxDecodedColorArrayBytes / (4 * sizeof(float));
        internal const long RgbaHalfBytesPerPixel = 8L;
        /// <summary>
        /// Pixel cap for the 2D staging tile a PageBuild decodes into, and for the per-slice decode
        /// buffer counted in TryBeginPageBuild's memory check.
        /// </summary>
        private const int MaxPageTilePixels = 65_536;
        /// <summary>
        /// Every publish path writes these four globals, so a full map, a compact map and a page
        /// each overwrite what the last one published.
        /// </summary>
        private const string GridOffsetGlobal = "_GridOffset";
        private const string GridResolutionGlobal = "_GridRes";
        private const string LightMapGlobal = "_LightMap";
        private const string RaySpacingGlobal = "_RaySpacing";
        /// <summary>
        /// Appended to each paging rejection message.
        /// </summary>
        private const string CanonicalFallback =
            " The smaller light map remains active.";
        /// <summary>
        /// The source map, kept so RestoreLive and ApplyVisual can put it back on a volume and so
        /// Sample, paging and DestroyResources can reach its slices.
        /// </summary>
        private readonly CompressableLightMap CompressedMap;

        private LightVolumeVisualMap(
            CompressableLightMap CompressedMap, uint3 Grid, Vector3 Offset,
            Vector3 Center, float Spacing, Texture3D Texture, bool Compressed,
            bool Compact)
        {
            this.CompressedMap = CompressedMap;
            this.Grid = Grid;
            this.Offset = Offset;
            this.Center = Center;
            this.Spacing = Spacing;
            this.Texture = Texture;
            this.Compressed = Compressed;
            this.Compact = Compact;
            // OwnedBytes is texels times 8 bytes, doubled when the texture is readable so the CPU
            // copy is counted too, plus each slice through OwnedTextureBytes. Example: a readable
            // 128x64x128 texture is 1,048,576 texels, 8,388,608 bytes, 16,777,216 counted. checked
            // makes an overflow throw instead of wrapping.
            long bytes = checked((long)Texture.width * Texture.height * Texture.depth *
                RgbaHalfBytesPerPixel);
            if (Texture.isReadable)
                bytes = checked(bytes * 2L);
            // Slices are added only for a compressed map; TryDescribe accepts an uncompressed map
            // only with empty slice arrays.
            if (Compressed)
            {
                foreach (Texture2D slice in CompressedMap.rgbMapSlices)
                    bytes = checked(bytes + OwnedTextureBytes(slice));
                foreach (Texture2D slice in CompressedMap.alphaChannelSlices)
                    bytes = checked(bytes + OwnedTextureBytes(slice));
            }
            OwnedBytes = bytes;
        }

        /// <summary>
        /// Requires an initialized LightVolume. Captures its exact canonical
        /// CompressableLightMap and geometry.
        /// </summary>
        internal static LightVolumeVisualMap Capture(
            LightVolume Volume, bool RequireSampling)
        {
            var source = Volume.lightMapData;
            var gridRes = Volume.gridRes;
            // Rejects a map TryDescribe cannot classify and any mismatch between the map's own
            // grid, offset and center and those the volume holds. It also rejects zero, negative,
            // NaN or infinite ray spacing, since Spacing later divides world positions.
            if (!TryDescribe(ref source, out var grid, out var output,
                out var compressed, out var compact) ||
                grid.x != (int)gridRes.x || grid.y != (int)gridRes.y ||
                grid.z != (int)gridRes.z || source.gridOffset !=
                    Volume.gridOffset || source.gridCenter !=
                    Volume.gridCenter || Volume.raySpacing <= 0.0f ||
                float.IsNaN(Volume.raySpacing) ||
                float.IsInfinity(Volume.raySpacing))
                throw new InvalidOperationException(
                    "PEAK's published light volume is not coherent.");
            // The decoded texture must match the output grid and, through ValidTexture, be
            // readable exactly when the map is not compact.
            var texture = source.Uncompressed;
            if (!ValidTexture(texture, output, compact))
                throw new InvalidOperationException(
                    "PEAK's published light volume has an invalid visual texture.");
            // With RequireSampling, the _LightMap global must already be this very texture object,
            // compared by reference.
            if (RequireSampling && Shader.GetGlobalTexture(LightMapGlobal) !=
                texture)
                throw new InvalidOperationException(
                    "PEAK's canonical light texture is not globally published.");
            // gridRes is stored as is; for a compact map it stays the full source resolution, and
            // halving happens only when globals are published.
            return new LightVolumeVisualMap(source, gridRes,
                Volume.gridOffset, Volume.gridCenter, Volume.raySpacing,
                texture, compressed, compact);
        }

        /// <summary>
        /// Full source grid resolution, even for a compact map whose Texture is half as large on
        /// each axis.
        /// </summary>
        private uint3 Grid { get; }
        private Vector3 Offset { get; }
        private Vector3 Center { get; }
        private float Spacing { get; }
        /// <summary>
        /// The same object as the captured map's Uncompressed field.
        /// </summary>
        internal Texture3D Texture { get; }
        internal long OwnedBytes { get; }
        private bool Compressed { get; }
        private bool Compact { get; }

        /// <summary>
        /// Returns false with a Rejection message for soft limits (page size, free memory, device
        /// support, texture creation), and throws for calls on an uncompressed map, bad bounds or
        /// bounds outside the grid.
        /// </summary>
        internal bool TryBeginPageBuild(
            Bounds SourceBounds, string OccurrenceId, long PageByteLimit,
            long AllocationByteLimit, out PageBuild Result, out string Rejection)
        {
            Result = null;
            Rejection = null;
            // Paging decodes straight from the compressed slices, so an uncompressed map has
            // nothing to page from.
            if (!Compressed)
                throw new InvalidOperationException(
                    "Only the compressed canonical light volume can build projection pages.");
            // Bounds must be finite and ordered on every axis; a failure here is an exception, not
            // a rejection string.
            var hmin = SourceBounds.min;
            var hmax = SourceBounds.max;
            if (!UnityValueContract.Finite(hmin) || !UnityValueContract.Finite(hmax) ||
                hmin.x > hmax.x || hmin.y > hmax.y || hmin.z > hmax.z)
                throw new InvalidOperationException(
                    $"Native occurrence '{OccurrenceId}' has invalid light-volume bounds.");
            // Preserve PEAK's transform arithmetic and the smallest continuous lookup footprint.
            var lmin = (hmin - Offset) / Spacing + 0.5f * Vector3.one;
            var lmax = (hmax - Offset) / Spacing + 0.5f * Vector3.one;
            // start is one cell below the floored lower coordinate and end two cells past the
            // floored upper one (exclusive), both clamped to the grid. Example: Offset 0, Spacing
            // 2, min.x 10 gives lmin.x 5.5 and start 4; max.x 14 gives lmax.x 7.5 and end 9, five
            // cells.
            var start = new int3(
                Math.Clamp((int)Math.Floor(lmin.x) - 1, 0, (int)Grid.x),
                Math.Clamp((int)Math.Floor(lmin.y) - 1, 0, (int)Grid.y),
                Math.Clamp((int)Math.Floor(lmin.z) - 1, 0, (int)Grid.z));
            var end = new int3(
                Math.Clamp((int)Math.Floor(lmax.x) + 2, 0, (int)Grid.x),
                Math.Clamp((int)Math.Floor(lmax.y) + 2, 0, (int)Grid.y),
                Math.Clamp((int)Math.Floor(lmax.z) + 2, 0, (int)Grid.z));
            // After clamping, an empty extent on any axis means the bounds lie wholly outside the
            // grid.
            var grid = end - start;
            if (grid.x <= 0 || grid.y <= 0 || grid.z <= 0)
                throw new InvalidOperationException(
                    $"Native occurrence '{OccurrenceId}' is outside the canonical light volume.");
            // checked multiplications throw OverflowException rather than wrap for huge extents.
            var pixels = checked((long)grid.x * grid.y * grid.z);
            var pageBytes = checked(pixels * RgbaHalfBytesPerPixel);
            // An over-budget page is a soft rejection: Result stays null and the caller keeps the
            // existing map.
            if (pageBytes > PageByteLimit)
            {
                Rejection =
                    $"Native occurrence '{OccurrenceId}' requires a {pageBytes}-byte light-volume page; " +
                    $"the limit is {PageByteLimit} bytes. Reduce this occurrence's active render bounds" +
                    " to enable exact paging." +
                    CanonicalFallback;
                return false;
            }
            // Bound both the bake page and the transient tile streamed from a
            // compressed canonical source.
            var decodeBufferBytes = checked(Math.Min((long)grid.x * grid.y,
                MaxPageTilePixels) * RgbaHalfBytesPerPixel);
            // The decode buffer is one page z-slice, capped at MaxPageTilePixels, and is counted
            // twice. Example: a 100x100x50 page needs 4,000,000 bytes plus 2 x 80,000, so
            // 4,160,000.
            var requiredBytes = checked(pageBytes + decodeBufferBytes * 2L);
            if (requiredBytes > AllocationByteLimit)
            {
                Rejection =
                    $"Native occurrence '{OccurrenceId}' requires {requiredBytes} bytes of free" +
                    " light-volume paging memory." +
                    CanonicalFallback;
                return false;
            }
            // All four copy capabilities are required together, since Advance copies a 2D tile
            // texture into one depth slice of a 3D render texture.
            if (!SystemInfo.supports3DRenderTextures ||
                !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf) ||
                !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) ||
                (SystemInfo.copyTextureSupport & (CopyTextureSupport.Basic |
                    CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes |
                    CopyTextureSupport.TextureToRT)) !=
                    (CopyTextureSupport.Basic | CopyTextureSupport.Copy3D |
                    CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT))
            {
                Rejection =
                    $"Native occurrence '{OccurrenceId}' cannot use RGBAHalf 3D render-texture paging" +
                    " on this graphics device." + CanonicalFallback;
                return false;
            }
            // Each page axis must fit the device's largest 3D texture size on its own.
            var maxTextureSize = SystemInfo.maxTexture3DSize;
            if (grid.x > maxTextureSize || grid.y > maxTextureSize ||
                grid.z > maxTextureSize)
            {
                Rejection =
                    $"Native occurrence '{OccurrenceId}' requires a" +
                    $" {grid.x}x{grid.y}x{grid.z} light-volume page; this graphics device" +
                    $" supports at most {maxTextureSize} pixels per 3D axis. Reduce this occurrence's" +
                    " active render bounds to enable exact paging." +
                    CanonicalFallback;
                return false;
            }
            // The page origin moves by whole cells from Offset, so page cell i lines up with
            // source cell start + i under the same Spacing.
            var pageOffset = Offset + Spacing * new Vector3(start.x, start.y, start.z);
            // The slice arrays are passed by reference; the build reads them on each Advance until
            // it completes.
            if (!PageBuild.TryCreate(start, grid, pageOffset, Spacing,
                CompressedMap.rgbMapSlices, CompressedMap.alphaChannelSlices, out Result))
            {
                Rejection =
                    $"Native occurrence '{OccurrenceId}' could not create its RGBAHalf" +
                    " light-volume paging resources on this graphics device." +
                    CanonicalFallback;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Message for the caller to use when Advance reports UploadRejected.
        /// </summary>
        internal static string PageUploadRejection(string OccurrenceId) =>
            $"Native occurrence '{OccurrenceId}' could not upload its RGBAHalf light-volume page" +
            " on this graphics device." + CanonicalFallback;

        /// <summary>
        /// Texture is compared by reference and grid, offset, center and spacing exactly, so any
        /// change to the volume's geometry counts as a mismatch.
        /// </summary>
        internal bool MatchesLive(LightVolume Volume) =>
            Volume.lightMapData.Uncompressed == Texture && Volume.gridRes.Equals(Grid) &&
            Volume.gridOffset == Offset && Volume.gridCenter == Center &&
            Volume.raySpacing == Spacing;

        /// <summary>
        /// Writes every captured field back onto the volume and republishes globals with no
        /// translation; unlike ApplyVisual, it does not call Volume.SetShaderVars.
        /// </summary>
        internal void RestoreLive(LightVolume Volume)
        {
            Volume.lightMapData = CompressedMap;
            Volume.gridRes = Grid;
            Volume.gridOffset = Offset;
            Volume.gridCenter = Center;
            Volume.raySpacing = Spacing;
            PublishMapGlobals(default(Vector3));
        }

        /// <summary>
        /// Publishes this map to the shader globals, its offset moved by Translation. A compact map
        /// publishes its halved grid and doubled spacing, as RepublishCompactGlobals does.
        /// </summary>
        internal void PublishMapGlobals(Vector3 Translation)
        {
            Shader.SetGlobalTexture(LightMapGlobal, Texture);
            // A compact texture has half the cells per axis, so its geometry goes through
            // PublishCompactShaderGeometry instead of the full-grid values below.
            if (Compact)
            {
                PublishCompactShaderGeometry(new int3((int)Grid.x, (int)Grid.y, (int)Grid.z),
                    Spacing, Offset, Translation);
                return;
            }
            Shader.SetGlobalVector(GridResolutionGlobal, new Vector4(Grid.x, Grid.y, Grid.z));
            Shader.SetGlobalFloat(RaySpacingGlobal, Spacing);
            Shader.SetGlobalVector(GridOffsetGlobal, Offset + Translation);
        }

        /// <summary>
        /// Samples the nearest source cell of this map, as TrySampleCompressed does: the position is
        /// taken into the full-resolution grid from Offset in Spacing steps, truncated and clamped.
        /// A compact map's texture is not readable, so its compressed slices are read instead.
        /// </summary>
        internal Color Sample(Vector3 WorldPosition)
        {
            Vector3 cell = (WorldPosition - Offset) / Spacing;
            // Casting truncates toward zero, so positions up to a cell below Offset still land in
            // cell 0, and clamping pins far positions to edge cells. Example: Offset 0, Spacing 2,
            // x 7.9 gives 3.95 and cell 3.
            var x = Math.Clamp((int)cell.x, 0, (int)Grid.x - 1);
            var y = Math.Clamp((int)cell.y, 0, (int)Grid.y - 1);
            var z = Math.Clamp((int)cell.z, 0, (int)Grid.z - 1);
            // CompressedPixel rounds the slice values to half, the same precision as the texels a
            // full texture stores.
            if (Compact)
                return CompressedPixel(CompressedMap.rgbMapSlices[z].GetPixel(x, y),
                    CompressedMap.alphaChannelSlices[z].GetPixel(x, y));
            return Texture.GetPixel(x, y, z);
        }

        /// <summary>
        /// Same field writes as RestoreLive, but it publishes only the texture itself and leaves
        /// the other shader variables to Volume.SetShaderVars.
        /// </summary>
        internal void ApplyVisual(LightVolume Volume)
        {
            Volume.lightMapData = CompressedMap;
            Volume.gridRes = Grid;
            Volume.gridOffset = Offset;
            Volume.gridCenter = Center;
            Volume.raySpacing = Spacing;
            Shader.SetGlobalTexture(LightMapGlobal, Texture);
            Volume.SetShaderVars();
        }

        /// <summary>
        /// Accepts only an uncompressed, non-compact staged map whose grid, offset and center match
        /// the volume and whose texture is a readable RGBAHalf texture of that grid; anything else
        /// throws.
        /// </summary>
        internal static void ValidateNewMap(LightVolume Volume)
        {
            ref var map = ref Volume.lightMapData;
            if (!TryDescribe(ref map, out var grid, out var output,
                out var compressed, out var compact) || compressed ||
                compact || (int)Volume.gridRes.x != grid.x ||
                (int)Volume.gridRes.y != grid.y || (int)Volume.gridRes.z != grid.z ||
                Volume.gridOffset != map.gridOffset || Volume.gridCenter != map.gridCenter)
                throw new InvalidOperationException(
                    "PEAK produced an incoherent staged light-volume map.");
            if (!ValidTexture(map.Uncompressed, output, compact))
                throw new InvalidOperationException(
                    "PEAK produced an invalid staged light-volume texture.");
        }

        /// <summary>
        /// Returns false unless the volume holds a compact map that agrees with its published grid
        /// and offset. Otherwise it reads the nearest full-resolution cell from the slices, because
        /// the compact texture is not readable.
        /// </summary>
        internal static bool TrySampleCompressed(
            LightVolume Volume, Vector3 WorldPosition, out Color Sample)
        {
            if (!IsCompact(Volume, out var grid))
            {
                Sample = default;
                return false;
            }

            // Coordinates come from the volume's own mapping and are clamped to the full source
            // grid, not the halved one.
            var pA = Volume.WorldPosToLightmapCoords(WorldPosition);
            var x = Math.Clamp((int)pA.x, 0, grid.x - 1);
            var y = Math.Clamp((int)pA.y, 0, grid.y - 1);
            var z = Math.Clamp((int)pA.z, 0, grid.z - 1);
            ref readonly var map = ref Volume.lightMapData;
            Sample = CompressedPixel(map.rgbMapSlices[z].GetPixel(x, y),
                map.alphaChannelSlices[z].GetPixel(x, y));
            return true;
        }

        /// <summary>
        /// Reapplies compact geometry for a volume whose map is compact; for any other volume it
        /// returns without touching the globals.
        /// </summary>
        internal static void RepublishCompactGlobals(LightVolume Volume)
        {
            if (!IsCompact(Volume, out var grid))
                return;
            PublishCompactShaderGeometry(grid, Volume.raySpacing, Volume.gridOffset,
                Vector3.zero);
        }

        /// <summary>
        /// Returns false and leaves the map untouched when its slices are unsupported; throws when
        /// supported slices are too large for both the full and the compact layout.
        /// </summary>
        internal static bool TryDecompress(ref CompressableLightMap CompressedMap)
        {
            if (!TryGetSupported(ref CompressedMap, out var Grid, out var RgbSlices,
                out var AlphaSlices, out var PixelCount))
                return false;
            if (!TryGetOutputGrid(Grid, PixelCount, out var OutputGrid, out var Compact))
                throw new InvalidOperationException(
                    $"PEAK's {Grid.x}x{Grid.y}x{Grid.z} light-volume dimensions cannot produce an" +
                    $" RGBAHalf visual texture within {MaxReadableTextureBytes} bytes using the supported" +
                    " exact full or 2x compact representation.");
            // Created without mips, in linear color, and readable so GetPixelData can write into
            // it directly.
            var Uncompressed = new Texture3D(OutputGrid.x, OutputGrid.y, OutputGrid.z,
                TextureFormat.RGBAHalf, false, true);
            try
            {
                Uncompressed.name = "LightVolumeBakeTexture";
                Uncompressed.wrapMode = TextureWrapMode.Clamp;
                Uncompressed.filterMode = FilterMode.Bilinear;
                if (Compact)
                    WriteCompact(Uncompressed, Grid, RgbSlices, AlphaSlices);
                else
                    WriteFull(Uncompressed, Grid, RgbSlices, AlphaSlices);
                // Uploads without mips; passing Compact as makeNoLongerReadable drops the CPU copy
                // only for compact textures, which is why ValidTexture expects readability to be
                // the opposite of Compact.
                Uncompressed.Apply(false, Compact);
                // Cleanup of the previous map runs only after the new texture is fully written and
                // uploaded, so an exception before this point leaves the map as it was.
                CompressedMap.DestroyLastLightMap();
                CompressedMap.Uncompressed = Uncompressed;
                // Clearing the local hands ownership to the map, so the finally block destroys the
                // texture only when an exception came first.
                Uncompressed = null;
                return true;
            }
            finally
            {
                if (Uncompressed)
                    Object.DestroyImmediate(Uncompressed);
            }
        }

        /// <summary>
        /// Destroys the map's textures except those that any map in Preserved still uses.
        /// </summary>
        internal static void Destroy(LightVolumeVisualMap Disposed,
            params LightVolumeVisualMap[] Preserved) => DestroyResources(
            Disposed.CompressedMap, Array.Empty<Object>(), Preserved);

        internal static void DestroyResources(CompressableLightMap Disposed,
            IReadOnlyList<Object> Additional, params LightVolumeVisualMap[] Preserved)
        {
            // keep holds instance IDs of textures used by any preserved map; attempted stops the
            // same texture from being queued twice when it appears more than once.
            var keep = new HashSet<int>();
            var attempted = new HashSet<int>();
            var owned = new List<Object>();
            void Keep(Object Asset)
            {
                if (Asset)
                    keep.Add(Asset.GetInstanceID());
            }
            void KeepArray(Texture2D[] Assets)
            {
                if (Assets == null)
                    return;
                foreach (var asset in Assets)
                    Keep(asset);
            }
            // Only live objects that are neither kept nor already queued are collected, so a
            // texture shared with a preserved map survives.
            void own(Object Asset)
            {
                if (Asset && !keep.Contains(Asset.GetInstanceID()) &&
                    attempted.Add(Asset.GetInstanceID()))
                    owned.Add(Asset);
            }
            void ownArray(Texture2D[] Assets)
            {
                if (Assets == null)
                    return;
                foreach (var asset in Assets)
                    own(asset);
            }

            // Preserved maps are recorded before anything is owned, so keep is complete when own
            // checks it.
            foreach (var preserved in Preserved)
            {
                Keep(preserved.Texture);
                KeepArray(preserved.CompressedMap.rgbMapSlices);
                KeepArray(preserved.CompressedMap.alphaChannelSlices);
            }
            own(Disposed.Uncompressed);
            ownArray(Disposed.rgbMapSlices);
            ownArray(Disposed.alphaChannelSlices);
            foreach (var asset in Additional)
                own(asset);

            List<Exception> failures = null;
            // Each queued object is attempted even after an earlier one fails; the exceptions are
            // collected and raised after the loop.
            foreach (var asset in owned)
            {
                try
                {
                    Object.DestroyImmediate(asset);
                }
                catch (Exception failure)
                {
                    (failures ??= new List<Exception>()).Add(failure);
                }
            }
            // A single failure is rethrown on its own through ExceptionPropagation; two or more
            // become one AggregateException.
            if (failures is { Count: 1 })
                ExceptionPropagation.Throw(failures[0]);
            if (failures != null)
                throw new AggregateException(
                    "Light-volume resource cleanup failed.", failures);
        }

        private static bool TryDescribe(
            ref CompressableLightMap Map, out int3 Grid, out int3 OutputGrid,
            out bool Compressed, out bool Compact)
        {
            // A map with supported slices is compressed, and its output grid and compact flag come
            // from TryGetOutputGrid.
            if (TryGetSupported(ref Map, out Grid, out _, out _, out var pixelCount))
            {
                Compressed = true;
                return TryGetOutputGrid(Grid, pixelCount, out OutputGrid, out Compact);
            }
            // Otherwise the map counts as uncompressed only when its grid is positive, it reports
            // no compressed data and both slice arrays exist and are empty.
            Grid = Map.gridRes;
            OutputGrid = Grid;
            Compressed = false;
            Compact = false;
            return Grid.x > 0 && Grid.y > 0 && Grid.z > 0 &&
                !Map.HasCompressedData && Map.rgbMapSlices is { Length: 0 } &&
                Map.alphaChannelSlices is { Length: 0 };
        }

        /// <summary>
        /// Readability must be the opposite of Compact: full textures stay readable, and compact
        /// ones are made unreadable by TryDecompress's Apply call.
        /// </summary>
        private static bool ValidTexture(
            Texture3D Texture, int3 Grid, bool Compact) =>
            Texture != null && Texture.format == TextureFormat.RGBAHalf &&
            Texture.isReadable != Compact && Texture.width == Grid.x &&
            Texture.height == Grid.y && Texture.depth == Grid.z;

        /// <summary>
        /// Doubles a readable slice's bytes, matching how the constructor counts Texture.
        /// </summary>
        private static long OwnedTextureBytes(Texture2D Texture)
        {
            var bytes = TextureStorageBytes(Texture);
            return Texture.isReadable ? checked(bytes * 2L) : bytes;
        }

        private static long TextureStorageBytes(Texture2D Texture)
        {
            // BC6H and BC4 store 4x4 blocks of 16 and 8 bytes, so each side rounds up to whole
            // blocks: a 10x6 BC6H slice is 3x2 blocks, 96 bytes. Any format not listed throws.
            switch (Texture.format)
            {
                case TextureFormat.BC6H:
                    return checked((long)((Texture.width + 3) / 4) *
                        ((Texture.height + 3) / 4) * 16L);
                case TextureFormat.BC4:
                    return checked((long)((Texture.width + 3) / 4) *
                        ((Texture.height + 3) / 4) * 8L);
                case TextureFormat.RGBAHalf:
                    return checked((long)Texture.width * Texture.height *
                        RgbaHalfBytesPerPixel);
                case TextureFormat.R8:
                    return checked((long)Texture.width * Texture.height);
                default:
                    throw new InvalidOperationException(
                        $"Light-volume texture '{Texture.name}' has unsupported format {Texture.format}.");
            }
        }

        private static bool TryGetSupported(
            ref CompressableLightMap CompressedMap, out int3 Grid,
            out Texture2D[] RgbSlices, out Texture2D[] AlphaSlices,
            out long PixelCount)
        {
            // Requires exactly one rgb and one alpha slice per z, each readable, Grid.x by Grid.y,
            // and sharing the first slice's format.
            Grid = CompressedMap.gridRes;
            RgbSlices = CompressedMap.rgbMapSlices;
            AlphaSlices = CompressedMap.alphaChannelSlices;
            PixelCount = 0L;
            if (Grid.x <= 0 || Grid.y <= 0 || Grid.z <= 0 ||
                RgbSlices == null || AlphaSlices == null ||
                RgbSlices.Length != Grid.z || AlphaSlices.Length != Grid.z)
                return false;
            var slicePixels = (long)Grid.x * Grid.y;
            // Rejects grids whose single slice holds more than int.MaxValue pixels.
            if (slicePixels > int.MaxValue)
                return false;
            PixelCount = slicePixels * Grid.z;
            var firstRgb = RgbSlices[0];
            var firstAlpha = AlphaSlices[0];
            if (!firstRgb || !firstAlpha)
                return false;
            var rgbFormat = firstRgb.format;
            var alphaFormat = firstAlpha.format;
            // RGB must be BC6H, or RGBAHalf only when hdrDecompressScalar is exactly 1, since
            // decoding copies values without scaling; alpha must be BC4 or R8, and only its red
            // channel is read.
            if (!(rgbFormat == TextureFormat.BC6H ||
                (rgbFormat == TextureFormat.RGBAHalf &&
                    CompressedMap.hdrDecompressScalar == 1.0f)) ||
                alphaFormat != TextureFormat.BC4 && alphaFormat != TextureFormat.R8)
                return false;
            for (var z = 0; z < Grid.z; z++)
            {
                var rgb = RgbSlices[z];
                var alpha = AlphaSlices[z];
                if (!rgb || !alpha || !rgb.isReadable || !alpha.isReadable ||
                    rgb.width != Grid.x || rgb.height != Grid.y ||
                    alpha.width != Grid.x || alpha.height != Grid.y ||
                    rgb.format != rgbFormat || alpha.format != alphaFormat)
                    return false;
            }
            return true;
        }

        private static bool TryGetOutputGrid(
            int3 Grid, long PixelCount, out int3 OutputGrid, out bool Compact)
        {
            // Grids of up to 8M cells decode at full size. Larger ones halve each axis, which
            // needs even sides and must end at or below 8M cells. Example: 512x256x128 (16,777,216
            // cells) becomes 256x128x64 (2,097,152); an odd side fails instead.
            Compact = PixelCount > 8L * 1024L * 1024L;
            if (!Compact)
            {
                OutputGrid = Grid;
                return true;
            }
            if ((Grid.x & 1) != 0 || (Grid.y & 1) != 0 || (Grid.z & 1) != 0)
            {
                OutputGrid = new int3();
                return false;
            }
            OutputGrid = new int3(Grid.x / 2, Grid.y / 2, Grid.z / 2);
            return (long)OutputGrid.x * OutputGrid.y * OutputGrid.z <= 8L * 1024L * 1024L;
        }

        /// <summary>
        /// Confirms the map is compact by size, matches the published grid and offset, and has an
        /// unreadable RGBAHalf texture of the halved grid; it does not check the slices.
        /// </summary>
        private static bool IsCompact(ref CompressableLightMap CompressedMap,
            uint3 PublishedGrid, Vector3 PublishedOffset, out int3 Grid)
        {
            Grid = CompressedMap.gridRes;
            var slicePixels = (long)Grid.x * Grid.y;
            if (Grid.x <= 0 || Grid.y <= 0 || Grid.z <= 0 ||
                slicePixels > int.MaxValue ||
                !TryGetOutputGrid(Grid, slicePixels * Grid.z, out var outputGrid,
                    out var compact) || !compact ||
                (int)PublishedGrid.x != Grid.x || (int)PublishedGrid.y != Grid.y ||
                (int)PublishedGrid.z != Grid.z || PublishedOffset !=
                    CompressedMap.gridOffset)
                return false;
            var texture = CompressedMap.Uncompressed;
            return texture != null && !texture.isReadable &&
                texture.format == TextureFormat.RGBAHalf &&
                texture.width == outputGrid.x &&
                texture.height == outputGrid.y &&
                texture.depth == outputGrid.z;
        }

        private static bool IsCompact(LightVolume Volume, out int3 Grid)
        {
            ref var map = ref Volume.lightMapData;
            return IsCompact(ref map, Volume.gridRes,
                Volume.gridOffset, out Grid);
        }

        /// <summary>
        /// Halves the grid, doubles the spacing and shifts the offset by one source cell on each
        /// axis. Example: grid 512, spacing 0.5, offset 0 publishes grid 256, spacing 1 and offset
        /// 0.5 per axis.
        /// </summary>
        private static void PublishCompactShaderGeometry(
            int3 Grid, float Spacing, Vector3 Offset, Vector3 Translation)
        {
            Shader.SetGlobalVector(GridResolutionGlobal,
                new Vector4(Grid.x / 2f, Grid.y / 2f, Grid.z / 2f));
            Shader.SetGlobalFloat(RaySpacingGlobal, Spacing * 2.0f);
            Shader.SetGlobalVector(GridOffsetGlobal,
                Offset + Spacing * Vector3.one + Translation);
        }

        /// <summary>
        /// Releases the GPU resource if it was created, then destroys the object, trying both even
        /// if the first throws, and hands any failures to CleanupOperations.Throw.
        /// </summary>
        private static void ReleasePageTexture(RenderTexture Texture)
        {
            if (!Texture || Texture == null)
                return;
            List<Exception> failures = null;
            try
            {
                if (Texture.IsCreated())
                    Texture.Release();
            }
            catch (Exception releaseFailure)
            {
                (failures ??= new List<Exception>(2)).Add(releaseFailure);
            }
            try
            {
                Object.DestroyImmediate(Texture);
            }
            catch (Exception destroyFailure)
            {
                (failures ??= new List<Exception>(2)).Add(destroyFailure);
            }
            CleanupOperations.Throw(failures, "Light-volume page texture cleanup failed.");
        }

        /// <summary>
        /// Packs decoded rgb plus the alpha slice's red channel into one half4 texel.
        /// </summary>
        private static half4 Pixel(Color Rgb, Color Alpha) => new half4(
            (half)Rgb.r, (half)Rgb.g, (half)Rgb.b, (half)Alpha.r);

        // Match the RGBAHalf storage quantization.
        private static Color CompressedPixel(Color Rgb, Color Alpha) => new Color(
            (half)Rgb.r, (half)Rgb.g, (half)Rgb.b, (half)Alpha.r);

        /// <summary>
        /// Rounds each channel to half before adding, so the compact average is taken over the
        /// values a full texture would store; the float sum holds eight maximum half values without
        /// overflow.
        /// </summary>
        private static void AddHalfPixel(ref float4 Sum, Color Rgb, Color Alpha)
        {
            Sum.x += (half)Rgb.r;
            Sum.y += (half)Rgb.g;
            Sum.z += (half)Rgb.b;
            Sum.w += (half)Alpha.r;
        }

        /// <summary>
        /// Decodes Source from both slices into Output, writing row r of Source at offset r times
        /// OutputRowLength; Output must hold Source.height rows of that length.
        /// </summary>
        private static void WriteDecodedRegion(Texture2D RgbTexture,
            Texture2D AlphaTexture, RectInt Source, NativeArray<half4> Output,
            int OutputRowLength)
        {
            // batchColumns is min(width, 4096), and batchRows then fills the rest of the
            // 4,096-pixel budget. Example: width 1000 reads 1000x4 blocks, and width 5000 reads
            // 4096x1 blocks.
            var batchColumns = Math.Min(Source.width, MaxDecodedPixelsPerArray);
            var batchRows = Math.Max(1, MaxDecodedPixelsPerArray / batchColumns);
            for (var localY = 0; localY < Source.height; localY += batchRows)
            {
                // The last row band and column block are trimmed to what remains of Source.
                var sourceRows = Math.Min(batchRows, Source.height - localY);
                for (var localX = 0; localX < Source.width; localX += batchColumns)
                {
                    var columns = Math.Min(batchColumns, Source.width - localX);
                    var rgb = RgbTexture.GetPixels(Source.x + localX,
                        Source.y + localY, columns, sourceRows);
                    var alpha = AlphaTexture.GetPixels(Source.x + localX,
                        Source.y + localY, columns, sourceRows);
                    for (var rowOffset = 0; rowOffset < sourceRows; rowOffset++)
                    {
                        // GetPixels returns the block row-major, so row rowOffset starts at
                        // rowOffset times columns in both arrays.
                        var sourceRow = rowOffset * columns;
                        var output = (localY + rowOffset) * OutputRowLength + localX;
                        for (var column = 0; column < columns; column++)
                            Output[output + column] = Pixel(rgb[sourceRow + column],
                                alpha[sourceRow + column]);
                    }
                }
            }
        }

        /// <summary>
        /// Slice z fills one Grid.x * Grid.y span of the pixel data, so texels run x fastest, then
        /// y, then z.
        /// </summary>
        private static void WriteFull(Texture3D Texture, int3 Grid,
            Texture2D[] RgbSlices, Texture2D[] AlphaSlices)
        {
            var rowLength = Grid.x * Grid.y;
            var region = new RectInt(0, 0, Grid.x, Grid.y);
            var output = Texture.GetPixelData<half4>(0);
            for (var z = 0; z < Grid.z; z++)
            {
                var destination = output.GetSubArray(z * rowLength, rowLength);
                WriteDecodedRegion(RgbSlices[z], AlphaSlices[z], region,
                    destination, region.width);
            }
        }

        /// <summary>
        /// Averages each 2x2x2 block of source cells from slices 2z and 2z+1 into one texel.
        /// Batches count output texels against a quarter of the decode budget, so each GetPixels
        /// call still fetches at most 4,096 source pixels.
        /// </summary>
        private static void WriteCompact(Texture3D Texture, int3 Grid,
            Texture2D[] RgbSlices, Texture2D[] AlphaSlices)
        {
            var outputGridX = Grid.x / 2;
            var outputGridY = Grid.y / 2;
            var rowLength = outputGridX * outputGridY;
            var batchColumns = Math.Min(outputGridX, MaxDecodedPixelsPerArray / 4);
            var batchRows = Math.Max(1, MaxDecodedPixelsPerArray / 4 / batchColumns);
            var output = Texture.GetPixelData<half4>(0);
            for (var outputZ = 0; outputZ < Grid.z / 2; outputZ++)
            {
                var sourceZ = outputZ * 2;
                var destination = output.GetSubArray(outputZ * rowLength, rowLength);
                for (var tileY = 0; tileY < outputGridY; tileY += batchRows)
                {
                    var tileRows = Math.Min(batchRows, outputGridY - tileY);
                    for (var tileX = 0; tileX < outputGridX; tileX += batchColumns)
                    {
                        var tilePixels = Math.Min(batchColumns, outputGridX - tileX);
                        var columns = tilePixels * 2;
                        var sourceRows = tileRows * 2;
                        var sourceX = tileX * 2;
                        var sourceY = tileY * 2;
                        var rgb0 = RgbSlices[sourceZ].GetPixels(
                            sourceX, sourceY, columns, sourceRows);
                        var alpha0 = AlphaSlices[sourceZ].GetPixels(
                            sourceX, sourceY, columns, sourceRows);
                        var rgb1 = RgbSlices[sourceZ + 1].GetPixels(
                            sourceX, sourceY, columns, sourceRows);
                        var alpha1 = AlphaSlices[sourceZ + 1].GetPixels(
                            sourceX, sourceY, columns, sourceRows);
                        for (var tileRow = 0; tileRow < tileRows; tileRow++)
                        {
                            // Source rows 2r and 2r+1 of the fetched block are the block's two
                            // rows; a, b, c and d are its four corners, read from both slices.
                            var sourceRowOffset = tileRow * 2 * columns;
                            var sourceRowOffsetNext = sourceRowOffset + columns;
                            var outputRow = (tileY + tileRow) * outputGridX + tileX;
                            for (var tileColumn = 0; tileColumn < tilePixels; tileColumn++)
                            {
                                var sourceColumn = tileColumn * 2;
                                var a = sourceRowOffset + sourceColumn;
                                var b = a + 1;
                                var c = sourceRowOffsetNext + sourceColumn;
                                var d = c + 1;
                                var sum = new float4();
                                AddHalfPixel(ref sum, rgb0[a], alpha0[a]);
                                AddHalfPixel(ref sum, rgb0[b], alpha0[b]);
                                AddHalfPixel(ref sum, rgb0[c], alpha0[c]);
                                AddHalfPixel(ref sum, rgb0[d], alpha0[d]);
                                AddHalfPixel(ref sum, rgb1[a], alpha1[a]);
                                AddHalfPixel(ref sum, rgb1[b], alpha1[b]);
                                AddHalfPixel(ref sum, rgb1[c], alpha1[c]);
                                AddHalfPixel(ref sum, rgb1[d], alpha1[d]);
                                // Multiplying by 0.125 divides the eight-value sum. Example:
                                // values 1, 1, 1, 1, 3, 3, 3 and 3 sum to 16 and store 2.
                                destination[outputRow + tileColumn] = new half4(
                                    (half)(sum.x * 0.125f), (half)(sum.y * 0.125f),
                                    (half)(sum.z * 0.125f), (half)(sum.w * 0.125f));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Advanced: slices remain; Complete: the page is ready for TakePage; UploadRejected: a
        /// UnityException interrupted the batch, and SliceIndex still points at the failed slice.
        /// </summary>
        internal enum PageAdvance
        {
            Advanced,
            Complete,
            UploadRejected
        }

        /// <summary>
        /// A finished sub-volume: a 3D render texture with its grid, origin and spacing, published
        /// in place of the full map.
        /// </summary>
        internal sealed class Page
        {
            private RenderTexture Texture;

            internal Page(RenderTexture Texture, uint3 Grid, Vector3 Offset, float Spacing)
            {
                this.Texture = Texture;
                this.Grid = Grid;
                this.Offset = Offset;
                this.Spacing = Spacing;
            }

            internal uint3 Grid { get; }
            internal Vector3 Offset { get; }
            internal float Spacing { get; }

            // 3D RGBAHalf storage with a single mip level.
            internal long OwnedBytes =>
                checked((long)Grid.x * Grid.y * Grid.z * RgbaHalfBytesPerPixel);

            /// <summary>
            /// Throws once Release has run, since Texture is then null.
            /// </summary>
            internal void Publish(Vector3 Translation)
            {
                var texture = Texture;
                if (!texture)
                    throw new InvalidOperationException(
                        "The current light-volume page was released.");
                Shader.SetGlobalTexture(LightMapGlobal, texture);
                Shader.SetGlobalVector(GridResolutionGlobal, new Vector4(Grid.x, Grid.y, Grid.z));
                Shader.SetGlobalFloat(RaySpacingGlobal, Spacing);
                Shader.SetGlobalVector(GridOffsetGlobal, Offset + Translation);
            }

            /// <summary>
            /// Clearing the field makes a later Publish throw instead of binding a destroyed
            /// texture.
            /// </summary>
            internal void Release()
            {
                ReleasePageTexture(Texture);
                Texture = null;
            }
        }

        /// <summary>
        /// Copies one page's region of the compressed slices into a 3D render texture in steps.
        /// Advance is called until Complete, TakePage hands the page over, and Dispose frees
        /// whatever the build still holds.
        /// </summary>
        internal sealed class PageBuild : IDisposable
        {
            private readonly Texture2D[] RgbSlices;
            private readonly Texture2D[] AlphaSlices;
            private readonly int3 Start;
            private readonly int3 Grid;
            private readonly int2 TileGrid;
            private readonly int SlicesPerAdvance;
            private readonly Vector3 Offset;
            private readonly float Spacing;
            private RenderTexture Texture;
            private Texture2D TileTexture;
            private Page Result;
            /// <summary>
            /// Next page-local z slice to decode; its source slice is Start.z + SliceIndex.
            /// </summary>
            private int SliceIndex;

            private PageBuild(
                int3 Start, int3 Grid, Vector3 Offset, float Spacing,
                Texture2D[] RgbSlices, Texture2D[] AlphaSlices,
                RenderTexture Texture, Texture2D TileTexture, int2 TileGrid)
            {
                this.Start = Start;
                this.Grid = Grid;
                this.Offset = Offset;
                this.Spacing = Spacing;
                this.RgbSlices = RgbSlices;
                this.AlphaSlices = AlphaSlices;
                this.Texture = Texture;
                this.TileTexture = TileTexture;
                this.TileGrid = TileGrid;
                // Example: a 200x200 slice is 320,000 bytes, so 524,288 / 320,000 gives one slice
                // per Advance; a 64x64 slice of 32,768 bytes gives 16.
                var sliceBytes = checked((long)Grid.x * Grid.y * RgbaHalfBytesPerPixel);
                SlicesPerAdvance = Math.Max(1, (int)(MaxPageAdvanceDecodedBytes / sliceBytes));
            }

            /// <summary>
            /// On success the locals are cleared, so the finally block releases the texture and
            /// tile only when creation failed or threw.
            /// </summary>
            internal static bool TryCreate(
                int3 Start, int3 Grid, Vector3 Offset, float Spacing,
                Texture2D[] RgbSlices, Texture2D[] AlphaSlices, out PageBuild Result)
            {
                Result = null;
                RenderTexture texture = null;
                Texture2D tile = null;
                try
                {
                    // Made as a 2D render texture and switched to Tex3D with Grid.z depth before
                    // Create allocates it.
                    texture = new RenderTexture(Grid.x, Grid.y, 0, RenderTextureFormat.ARGBHalf,
                        RenderTextureReadWrite.Linear);
                    texture.name = "LightVolumeOccurrencePage";
                    texture.dimension = TextureDimension.Tex3D;
                    texture.volumeDepth = Grid.z;
                    texture.useMipMap = false;
                    texture.autoGenerateMips = false;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    // A failed Create returns false, and the finally block releases the texture.
                    if (!texture.Create())
                        return false;
                    // The tile spans the full page width when that fits the budget and takes as
                    // many rows as remain. Example: a 300x400 page gives a 300x218 tile.
                    var tileX = Math.Min(Grid.x, MaxPageTilePixels);
                    var tileGrid = new int2(tileX, Math.Min(Grid.y,
                        Math.Max(1, MaxPageTilePixels / tileX)));
                    tile = new Texture2D(tileGrid.x, tileGrid.y, TextureFormat.RGBAHalf,
                        mipChain: false, linear: true, createUninitialized: true);
                    tile.name = "LightVolumeOccurrenceTile";
                    tile.wrapMode = TextureWrapMode.Clamp;
                    tile.filterMode = FilterMode.Bilinear;
                    Result = new PageBuild(Start, Grid, Offset, Spacing,
                        RgbSlices, AlphaSlices, texture, tile, tileGrid);
                    texture = null;
                    tile = null;
                    return true;
                }
                catch (UnityException)
                {
                    return false;
                }
                finally
                {
                    List<Exception> failures = null;
                    try { ReleasePageTexture(texture); }
                    catch (Exception releaseFailure) { (failures ??= new List<Exception>(2)).Add(releaseFailure); }
                    try
                    {
                        if (tile)
                            Object.DestroyImmediate(tile);
                    }
                    catch (Exception destroyFailure)
                    {
                        (failures ??= new List<Exception>(2)).Add(destroyFailure);
                    }
                    CleanupOperations.Throw(failures, "Light-volume page construction cleanup failed.");
                }
            }

            internal PageAdvance Advance()
            {
                // Once finished, further calls return Complete until TakePage or Dispose clears
                // Result.
                if (Result != null)
                    return PageAdvance.Complete;
                var texture = Texture ?? throw new InvalidOperationException(
                    "The light-volume page build is not active.");
                if (SliceIndex < Grid.z)
                {
                    var tile = TileTexture ?? throw new InvalidOperationException(
                        "The light-volume page tile was released.");
                    // The tile's pixel data is written in place, then uploaded by Apply for each
                    // region.
                    var data = tile.GetPixelData<half4>(0);
                    // Each call processes at most SlicesPerAdvance slices.
                    var end = SliceIndex + Math.Min(Grid.z - SliceIndex, SlicesPerAdvance);
                    try
                    {
                        while (SliceIndex < end)
                        {
                            for (var localY = 0; localY < Grid.y; localY += TileGrid.y)
                            {
                                var tileHeight = Math.Min(TileGrid.y, Grid.y - localY);
                                for (var localX = 0; localX < Grid.x; localX += TileGrid.x)
                                {
                                    var tileWidth = Math.Min(TileGrid.x, Grid.x - localX);
                                    // The source rectangle is offset by Start, while output rows
                                    // use TileGrid.x as their stride to match the tile's width.
                                    WriteDecodedRegion(RgbSlices[Start.z + SliceIndex],
                                        AlphaSlices[Start.z + SliceIndex],
                                        new RectInt(Start.x + localX, Start.y + localY, tileWidth, tileHeight),
                                        data, TileGrid.x);
                                    // Apply must come before CopyTexture so the GPU copy sees the
                                    // new texels; the tile stays readable for the next region.
                                    tile.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                                    // Copies only the filled tileWidth x tileHeight corner into
                                    // depth slice SliceIndex of the page at localX, localY.
                                    Graphics.CopyTexture(tile, 0, 0, 0, 0, tileWidth, tileHeight,
                                        texture, SliceIndex, 0, localX, localY);
                                }
                            }
                            SliceIndex++;
                        }
                    }
                    catch (UnityException)
                    {
                        return PageAdvance.UploadRejected;
                    }
                    // More slices remain, so the next call resumes at SliceIndex.
                    if (SliceIndex < Grid.z)
                        return PageAdvance.Advanced;
                }
                // The render texture moves into the Page; clearing Texture keeps Dispose from
                // releasing it, though Dispose still releases a page nobody took.
                Result = new Page(texture, new uint3((uint)Grid.x, (uint)Grid.y, (uint)Grid.z),
                    Offset, Spacing);
                Texture = null;
                return PageAdvance.Complete;
            }

            internal Page TakePage()
            {
                // Transfers the page to the caller, after which Dispose no longer releases it.
                var result = Result ?? throw new InvalidOperationException(
                    "The light-volume page build is incomplete.");
                Result = null;
                return result;
            }

            public void Dispose()
            {
                // Clears every field before releasing, so a repeated call finds nothing left; then
                // frees the tile, an unfinished texture and any untaken page, trying each even if
                // another throws.
                var tile = TileTexture;
                var texture = Texture;
                var result = Result;
                TileTexture = null;
                Texture = null;
                Result = null;
                List<Exception> failures = null;
                try
                {
                    if (tile)
                        Object.DestroyImmediate(tile);
                }
                catch (Exception failure)
                {
                    (failures ??= new List<Exception>(3)).Add(failure);
                }
                try
                {
                    ReleasePageTexture(texture);
                }
                catch (Exception failure)
                {
                    (failures ??= new List<Exception>(3)).Add(failure);
                }
                try
                {
                    result?.Release();
                }
                catch (Exception failure)
                {
                    (failures ??= new List<Exception>(3)).Add(failure);
                }
                CleanupOperations.Throw(failures, "Light-volume page build cleanup failed.");
            }
        }
    }
}
