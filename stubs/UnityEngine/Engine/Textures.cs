// Stand-in for Unity's textures (Texture, Texture2D, Texture3D, Cubemap, arrays, RenderTexture), Sprite and
// ImageConversion: pixels held as bytes in the texture's format (block-compressed formats keep their block
// bytes and cannot be read as colors); ImageConversion reads a PNG's size from its IHDR chunk and writes
// PNG files (zlib-compressed RGBA rows).
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D and Texture3D keep the mip-0 pixels of each slice as bytes in PixelTexture, and
    /// PixelFormat converts between those bytes and Color for each format. RenderTexture and the
    /// cube and array kinds hold settings only. ImageConversion builds PNG files from RGBA bytes.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, RG16 = 62, R8 = 63
    }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20
    }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        TextureWrapMode WrapU, WrapV, WrapW;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public virtual bool isReadable => false;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.None;
        public TextureWrapMode wrapMode { get => WrapU; set { WrapU = WrapV = WrapW = value; } }
        public TextureWrapMode wrapModeU { get => WrapU; set => WrapU = value; }
        public TextureWrapMode wrapModeV { get => WrapV; set => WrapV = value; }
        public TextureWrapMode wrapModeW { get => WrapW; set => WrapW = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;

        internal static int MipCount(bool mipChain, int width, int height, int depth = 1)
        {
            if (!mipChain) return 1;
            int count = 1, size = Math.Max(width, Math.Max(height, depth));
            while (size > 1) { size >>= 1; count++; }
            return count;
        }
    }

    // How each supported format stores a pixel.
    internal static class PixelFormat
    {
        internal static bool IsBlock(TextureFormat format) =>
            format is TextureFormat.DXT1 or TextureFormat.DXT5 or TextureFormat.BC4 or TextureFormat.BC5 or TextureFormat.BC6H or TextureFormat.BC7;
        internal static int BlockBytes(TextureFormat format) => format is TextureFormat.DXT1 or TextureFormat.BC4 ? 8 : 16;
        internal static int PixelBytes(TextureFormat format) => format switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.R16 or TextureFormat.RG16 or TextureFormat.RHalf or TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 => 2,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.RGHalf or TextureFormat.RFloat => 4,
            TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8,
            TextureFormat.RGBAFloat => 16,
            _ => throw new ArgumentException($"Texture format {format} is not supported."),
        };
        internal static long SliceBytes(TextureFormat format, int width, int height) => IsBlock(format)
            ? (long)((width + 3) / 4) * ((height + 3) / 4) * BlockBytes(format)
            : (long)width * height * PixelBytes(format);

        static float Half(byte[] b, int at) => (float)BitConverter.ToHalf(b, at);
        static void Half(byte[] b, int at, float v) => BitConverter.TryWriteBytes(new Span<byte>(b, at, 2), (Half)v);
        static float Single(byte[] b, int at) => BitConverter.ToSingle(b, at);
        static void Single(byte[] b, int at, float v) => BitConverter.TryWriteBytes(new Span<byte>(b, at, 4), v);
        static byte Byte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);

        internal static Color Read(TextureFormat format, byte[] b, int at) => format switch
        {
            TextureFormat.Alpha8 => new Color(1, 1, 1, b[at] / 255f),
            TextureFormat.R8 => new Color(b[at] / 255f, 0, 0, 1),
            TextureFormat.R16 => new Color(BitConverter.ToUInt16(b, at) / 65535f, 0, 0, 1),
            TextureFormat.RG16 => new Color(b[at] / 255f, b[at + 1] / 255f, 0, 1),
            TextureFormat.RGB24 => new Color(b[at] / 255f, b[at + 1] / 255f, b[at + 2] / 255f, 1),
            TextureFormat.RGBA32 => new Color(b[at] / 255f, b[at + 1] / 255f, b[at + 2] / 255f, b[at + 3] / 255f),
            TextureFormat.ARGB32 => new Color(b[at + 1] / 255f, b[at + 2] / 255f, b[at + 3] / 255f, b[at] / 255f),
            TextureFormat.BGRA32 => new Color(b[at + 2] / 255f, b[at + 1] / 255f, b[at] / 255f, b[at + 3] / 255f),
            TextureFormat.RHalf => new Color(Half(b, at), 0, 0, 1),
            TextureFormat.RGHalf => new Color(Half(b, at), Half(b, at + 2), 0, 1),
            TextureFormat.RGBAHalf => new Color(Half(b, at), Half(b, at + 2), Half(b, at + 4), Half(b, at + 6)),
            TextureFormat.RFloat => new Color(Single(b, at), 0, 0, 1),
            TextureFormat.RGFloat => new Color(Single(b, at), Single(b, at + 4), 0, 1),
            TextureFormat.RGBAFloat => new Color(Single(b, at), Single(b, at + 4), Single(b, at + 8), Single(b, at + 12)),
            _ => throw new InvalidOperationException($"The stand-in cannot read pixels of format {format}."),
        };

        internal static void Write(TextureFormat format, byte[] b, int at, Color c)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: b[at] = Byte(c.a); break;
                case TextureFormat.R8: b[at] = Byte(c.r); break;
                case TextureFormat.R16: BitConverter.TryWriteBytes(new Span<byte>(b, at, 2), (ushort)Math.Clamp((int)Math.Round(c.r * 65535f), 0, 65535)); break;
                case TextureFormat.RG16: b[at] = Byte(c.r); b[at + 1] = Byte(c.g); break;
                case TextureFormat.RGB24: b[at] = Byte(c.r); b[at + 1] = Byte(c.g); b[at + 2] = Byte(c.b); break;
                case TextureFormat.RGBA32: b[at] = Byte(c.r); b[at + 1] = Byte(c.g); b[at + 2] = Byte(c.b); b[at + 3] = Byte(c.a); break;
                case TextureFormat.ARGB32: b[at] = Byte(c.a); b[at + 1] = Byte(c.r); b[at + 2] = Byte(c.g); b[at + 3] = Byte(c.b); break;
                case TextureFormat.BGRA32: b[at] = Byte(c.b); b[at + 1] = Byte(c.g); b[at + 2] = Byte(c.r); b[at + 3] = Byte(c.a); break;
                case TextureFormat.RHalf: Half(b, at, c.r); break;
                case TextureFormat.RGHalf: Half(b, at, c.r); Half(b, at + 2, c.g); break;
                case TextureFormat.RGBAHalf: Half(b, at, c.r); Half(b, at + 2, c.g); Half(b, at + 4, c.b); Half(b, at + 6, c.a); break;
                case TextureFormat.RFloat: Single(b, at, c.r); break;
                case TextureFormat.RGFloat: Single(b, at, c.r); Single(b, at + 4, c.g); break;
                case TextureFormat.RGBAFloat: Single(b, at, c.r); Single(b, at + 4, c.g); Single(b, at + 8, c.b); Single(b, at + 12, c.a); break;
                default: throw new InvalidOperationException($"The stand-in cannot write pixels of format {format}.");
            }
        }

        internal static GraphicsFormat Graphics(TextureFormat format, bool linear) => format switch
        {
            TextureFormat.RGBA32 => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
            TextureFormat.ARGB32 or TextureFormat.BGRA32 => linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB,
            TextureFormat.RGB24 => linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB,
            TextureFormat.R8 => linear ? GraphicsFormat.R8_UNorm : GraphicsFormat.R8_SRGB,
            TextureFormat.RGBAHalf => GraphicsFormat.R16G16B16A16_SFloat,
            TextureFormat.RGBAFloat => GraphicsFormat.R32G32B32A32_SFloat,
            TextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            TextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            TextureFormat.BC6H => GraphicsFormat.RGB_BC6H_UFloat,
            TextureFormat.BC4 => GraphicsFormat.R_BC4_UNorm,
            TextureFormat.BC7 => linear ? GraphicsFormat.RGBA_BC7_UNorm : GraphicsFormat.RGBA_BC7_SRGB,
            TextureFormat.DXT1 => linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB,
            TextureFormat.DXT5 => linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB,
            _ => GraphicsFormat.None,
        };
    }

    // Pixel storage shared by the CPU-side texture kinds: one byte array per slice of mip 0.
    public abstract class PixelTexture : Texture
    {
        internal byte[] Bytes = Array.Empty<byte>();
        internal int Depth = 1;
        internal int Mips = 1;
        internal bool Linear;
        internal bool Readable = true;
        TextureFormat FormatValue;

        internal void Allocate(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            base.width = width;
            base.height = height;
            Depth = depth;
            FormatValue = format;
            Linear = linear;
            Mips = MipCount(mipChain, width, height, depth);
            Bytes = new byte[checked(PixelFormat.SliceBytes(format, width, height) * depth)];
        }

        public TextureFormat format => FormatValue;
        public override bool isReadable => Readable;
        public override GraphicsFormat graphicsFormat => PixelFormat.Graphics(FormatValue, Linear);
        public override int mipmapCount => Mips;

        internal void RequireReadable()
        {
            if (!Readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            RequireReadable();
            if (mipLevel != 0) throw new ArgumentException("The stand-in holds mip level 0 only.", nameof(mipLevel));
            return new NativeArray<T>(Bytes, 0, Bytes.Length / System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
        }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            RequireReadable();
            // Other mip levels are ignored without error, while Unity writes the data into the
            // requested mip.
            if (mipLevel != 0) return;
            var source = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            if (source.Length < Bytes.Length) throw new ArgumentException("SetPixelData: not enough data provided.");
            source.Slice(0, Bytes.Length).CopyTo(Bytes);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only readability changes here; Unity also uploads the pixels to the GPU and, when asked,
        /// rebuilds the mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            RequireReadable();
            if (makeNoLongerReadable) Readable = false;
        }

        internal Color Pixel(int x, int y, int z)
        {
            int at = checked(((z * height + y) * width + x) * PixelFormat.PixelBytes(FormatValue));
            return PixelFormat.Read(FormatValue, Bytes, at);
        }
        internal void Pixel(int x, int y, int z, Color color)
        {
            int at = checked(((z * height + y) * width + x) * PixelFormat.PixelBytes(FormatValue));
            PixelFormat.Write(FormatValue, Bytes, at, color);
        }
        internal Color[] Block(int x, int y, int z, int blockWidth, int blockHeight)
        {
            RequireReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture rectangle is out of bounds.");
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int column = 0; column < blockWidth; column++)
                    result[row * blockWidth + column] = Pixel(x + column, y + row, z);
            return result;
        }
        internal void SetBlock(int x, int y, int z, int blockWidth, int blockHeight, Color[] colors)
        {
            RequireReadable();
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height.");
            for (int row = 0; row < blockHeight; row++)
                for (int column = 0; column < blockWidth; column++)
                    Pixel(x + column, y + row, z, colors[row * blockWidth + column]);
        }
    }

    public class Texture2D : PixelTexture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain, linear, false) { }
        /// <summary>
        /// createUninitialized is ignored: the pixel bytes always start as zeros.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            Allocate(width, height, 1, textureFormat, mipChain, linear);
            dimension = TextureDimension.Tex2D;
        }
        // Resizes the pixel store (ImageConversion.LoadImage uses it).
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Allocate(width, height, 1, format, hasMipMap, Linear);
            return true;
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them according
        /// to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { RequireReadable(); return Pixel(Math.Clamp(x, 0, width - 1), Math.Clamp(y, 0, height - 1), 0); }
        public void SetPixel(int x, int y, Color color) { RequireReadable(); Pixel(x, y, 0, color); }
        public Color[] GetPixels() => Block(0, 0, 0, width, height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => Block(x, y, 0, blockWidth, blockHeight);
        public void SetPixels(Color[] colors) => SetBlock(0, 0, 0, width, height, colors);
    }

    public class Texture3D : PixelTexture
    {
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool createUninitialized)
        {
            Allocate(width, height, depth, textureFormat, mipChain, true);
            dimension = TextureDimension.Tex3D;
        }
        public int depth => Depth;
        /// <summary>
        /// This clamps every axis whatever the wrap mode, as Texture2D.GetPixel does here.
        /// </summary>
        public Color GetPixel(int x, int y, int z)
        {
            RequireReadable();
            return Pixel(Math.Clamp(x, 0, width - 1), Math.Clamp(y, 0, height - 1), Math.Clamp(z, 0, Depth - 1));
        }
        public void SetPixels(Color[] colors)
        {
            for (int z = 0; z < Depth; z++) SetBlock(0, 0, z, width, height, colors.AsSpan(z * width * height, width * height).ToArray());
        }
    }

    /// <summary>
    /// Cubemap and the two array kinds carry only Texture's settings: width and height stay 0 and
    /// dimension stays Tex2D, where Unity reports Cube, Tex2DArray and CubeArray.
    /// </summary>
    public class Cubemap : Texture { }

    public class Texture2DArray : Texture { }

    public class CubemapArray : Texture { }

    // A render target: it holds no pixels here, since nothing is rendered.
    public class RenderTexture : Texture
    {
        bool Created;
        GraphicsFormat Format;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(width, height, depth, Graphics(format, readWrite)) => this.format = format;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// Built this way, the format property keeps its ARGB32 default whatever graphicsFormat is
        /// given, while Unity reports the matching RenderTextureFormat.
        /// </summary>
        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            Format = format;
            dimension = TextureDimension.Tex2D;
        }
        /// <summary>
        /// Formats not listed, such as RGHalf, RGFloat, ARGB64 or Depth, fall to 8-bit RGBA here,
        /// and Default read/write always gives sRGB; Unity keeps the requested format and picks
        /// Default by the project's color space.
        /// </summary>
        static GraphicsFormat Graphics(RenderTextureFormat format, RenderTextureReadWrite readWrite) => format switch
        {
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => GraphicsFormat.R16G16B16A16_SFloat,
            RenderTextureFormat.ARGBFloat => GraphicsFormat.R32G32B32A32_SFloat,
            RenderTextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            RenderTextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            RenderTextureFormat.R8 => GraphicsFormat.R8_UNorm,
            _ => readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
        };

        public RenderTextureFormat format { get; set; } = RenderTextureFormat.ARGB32;
        public override GraphicsFormat graphicsFormat => Format;
        public int depth { get; set; }
        public int volumeDepth { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB => GraphicsFormatUtility.IsSRGBFormat(Format);
        public override int mipmapCount => useMipMap ? MipCount(true, width, height) : 1;

        /// <summary>
        /// Only a flag is set here; Unity allocates the render target's GPU memory.
        /// </summary>
        public bool Create()
        {
            if (width <= 0 || height <= 0 || volumeDepth <= 0) return false;
            Created = true;
            return true;
        }
        public bool IsCreated() => Created;
        public void Release() => Created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        // A full-rect sprite: two triangles over its rectangle, in local units around the pivot.
        public Vector2[] vertices
        {
            get
            {
                float left = -pivot.x / pixelsPerUnit, bottom = -pivot.y / pixelsPerUnit;
                float right = (rect.width - pivot.x) / pixelsPerUnit, top = (rect.height - pivot.y) / pixelsPerUnit;
                return new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom), new Vector2(left, bottom) };
            }
        }
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// extrude and meshType are ignored: vertices always cover the full rectangle, where
        /// Unity's Tight mesh follows the sprite's outline.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle is outside the texture.");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the image size from the PNG's IHDR chunk; anything that is no PNG is refused.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            if (BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(8)) != 13 || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return false;
            int width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            int height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (width <= 0 || height <= 0) return false;
            // The pixels are not decoded, so Reinitialize leaves them zeroed where Unity fills
            // them with the image's colors. JPEG data, which Unity also loads, is refused.
            tex.Reinitialize(width, height, TextureFormat.RGBA32, tex.mipmapCount > 1);
            if (markNonReadable) tex.Readable = false;
            return true;
        }

        // Writes the texture's pixels as 8-bit RGBA.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var pixels = tex.GetPixels();
            var bytes = new byte[pixels.Length * 4];
            for (int index = 0; index < pixels.Length; index++) PixelFormat.Write(TextureFormat.RGBA32, bytes, index * 4, pixels[index]);
            return Png(bytes, tex.width, tex.height, tex.width * 4);
        }

        public static NativeArray<byte> EncodeNativeArrayToPNG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height, uint rowBytes = 0) where T : struct
        {
            var source = System.Runtime.InteropServices.MemoryMarshal.AsBytes(input.AsReadOnlySpan());
            int w = (int)width, h = (int)height;
            // Only 8-bit RGBA formats are accepted, whereas Unity encodes other graphics formats
            // too.
            if (format != GraphicsFormat.R8G8B8A8_UNorm && format != GraphicsFormat.R8G8B8A8_SRGB)
                throw new ArgumentException($"EncodeNativeArrayToPNG: format {format} is not supported.");
            int stride = rowBytes == 0 ? w * 4 : (int)rowBytes;
            if (source.Length < (long)stride * h) throw new ArgumentException("EncodeNativeArrayToPNG: not enough data provided.");
            return new NativeArray<byte>(Png(source.ToArray(), w, h, stride), Allocator.Temp);
        }

        // 8-bit RGBA rows, bottom row first in the data (as textures hold them); PNG stores the top row first.
        static byte[] Png(byte[] source, int w, int h, int stride)
        {
            var raw = new byte[(w * 4 + 1) * h];
            for (int row = 0; row < h; row++)
                source.AsSpan((h - 1 - row) * stride, w * 4).CopyTo(raw.AsSpan(row * (w * 4 + 1) + 1));
            using var output = new MemoryStream();
            output.Write(Signature);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; header[9] = 6;
            Chunk(output, "IHDR", header);
            using (var packed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(raw);
                Chunk(output, "IDAT", packed.ToArray());
            }
            Chunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }
        static void Chunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            output.Write(length);
            var typed = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
            data.CopyTo(typed, 4);
            output.Write(typed);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typed));
            output.Write(crc);
        }
        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }
}
