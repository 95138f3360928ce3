/*
 * Turns texture payload bytes back into packed four-byte pixels (red, green, blue, alpha), the form
 * BlockCompressor takes. Only level 0 is decoded. LevelSize and MipChainSize give the byte size of a
 * level and of a whole chain in every format TextureFormat lists, decodable or not; Downscale box-filters an
 * image so its longer side fits a limit.
 */
namespace GtaAssistant.Rpf.Textures;

/// <summary>Decoders and size rules for the texture formats of RPF texture dictionaries.</summary>
public static class TextureDecoder
{
    /// <summary>True for every format <see cref="Decode"/> turns into pixels (all but BC7).</summary>
    public static bool CanDecode(TextureFormat format) => format is TextureFormat.A8R8G8B8 or TextureFormat.X8R8G8B8
        or TextureFormat.A8B8G8R8 or TextureFormat.A1R5G5B5 or TextureFormat.A8 or TextureFormat.L8
        or TextureFormat.Dxt1 or TextureFormat.Dxt3 or TextureFormat.Dxt5 or TextureFormat.Ati1 or TextureFormat.Ati2;

    /// <summary>Byte size of one level; 0 for a format this tool doesn't know.</summary>
    public static int LevelSize(TextureFormat format, int width, int height)
    {
        // Block formats round up to whole 4×4 blocks, so a 1×1 level still takes one block.
        var blocks = Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4);
        return format switch
        {
            TextureFormat.Dxt1 or TextureFormat.Ati1 => blocks * 8,
            TextureFormat.Dxt3 or TextureFormat.Dxt5 or TextureFormat.Ati2 or TextureFormat.Bc7 => blocks * 16,
            TextureFormat.A8R8G8B8 or TextureFormat.X8R8G8B8 or TextureFormat.A8B8G8R8 => width * height * 4,
            TextureFormat.A1R5G5B5 => width * height * 2,
            TextureFormat.A8 or TextureFormat.L8 => width * height,
            _ => 0,
        };
    }

    /// <summary>Byte size of <paramref name="levels"/> levels, each half the size of the one before (never below 1×1).</summary>
    public static int MipChainSize(TextureFormat format, int width, int height, int levels)
    {
        var size = 0;
        for (var level = 0; level < levels; level++)
        {
            size += LevelSize(format, Math.Max(1, width >> level), Math.Max(1, height >> level));
        }

        return size;
    }

    /// <summary>Level 0 as RGBA pixels, or null when the format can't be decoded or the data is short.</summary>
    public static byte[]? Decode(GtaTexture texture)
    {
        var (width, height, src) = (texture.Width, texture.Height, texture.Data);
        if (!CanDecode(texture.Format) || width <= 0 || height <= 0 || src.Length < LevelSize(texture.Format, width, height))
        {
            return null;
        }

        var rgba = new byte[width * height * 4];
        var count = width * height;
        switch (texture.Format)
        {
            case TextureFormat.A8B8G8R8:
                Array.Copy(src, rgba, rgba.Length);
                break;
            case TextureFormat.A8R8G8B8:
            case TextureFormat.X8R8G8B8:
                for (var i = 0; i < rgba.Length; i += 4)
                {
                    rgba[i] = src[i + 2];
                    rgba[i + 1] = src[i + 1];
                    rgba[i + 2] = src[i];
                    rgba[i + 3] = texture.Format == TextureFormat.X8R8G8B8 ? (byte)255 : src[i + 3];
                }

                break;
            case TextureFormat.A1R5G5B5:
                for (var i = 0; i < count; i++)
                {
                    var value = src[i * 2] | (src[i * 2 + 1] << 8);
                    rgba[i * 4] = (byte)(((value >> 10) & 31) * 255 / 31);
                    rgba[i * 4 + 1] = (byte)(((value >> 5) & 31) * 255 / 31);
                    rgba[i * 4 + 2] = (byte)((value & 31) * 255 / 31);
                    rgba[i * 4 + 3] = (value & 0x8000) != 0 ? (byte)255 : (byte)0;
                }

                break;
            case TextureFormat.A8:
            case TextureFormat.L8:
                // A8 is black with the stored alpha; L8 is opaque grey.
                for (var i = 0; i < count; i++)
                {
                    var value = src[i];
                    var grey = texture.Format == TextureFormat.L8 ? value : (byte)0;
                    rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = grey;
                    rgba[i * 4 + 3] = texture.Format == TextureFormat.L8 ? (byte)255 : value;
                }

                break;
            default:
                DecodeBlocks(texture.Format, src, width, height, rgba);
                break;
        }

        return rgba;
    }

    /// <summary>
    /// Box-filters the image so its longer side is <paramref name="maxSide"/>, keeping the aspect
    /// ratio (each side at least 1); an image that already fits is returned as it is.
    /// </summary>
    public static (byte[] Rgba, int Width, int Height) Downscale(byte[] rgba, int width, int height, int maxSide)
    {
        var longSide = Math.Max(width, height);
        if (longSide <= maxSide)
        {
            return (rgba, width, height);
        }

        // Rounded half down, so halving an odd side gives what MipChainSize expects (5×4 → 2×2).
        var newWidth = (int)Math.Max(1, (2L * width * maxSide + longSide - 1) / (2L * longSide));
        var newHeight = (int)Math.Max(1, (2L * height * maxSide + longSide - 1) / (2L * longSide));
        return (Resample(rgba, width, height, 0, 0, width, height, newWidth, newHeight), newWidth, newHeight);
    }

    /// <summary>
    /// Scales the region <paramref name="left"/>, <paramref name="top"/>, <paramref name="cropWidth"/> ×
    /// <paramref name="cropHeight"/> of the image to <paramref name="targetWidth"/> × <paramref name="targetHeight"/>,
    /// each pixel the rounded average of the source pixels it covers (the nearest one when enlarging).
    /// </summary>
    internal static byte[] Resample(byte[] rgba, int width, int height, double left, double top, double cropWidth, double cropHeight, int targetWidth, int targetHeight)
    {
        var output = new byte[targetWidth * targetHeight * 4];
        for (var y = 0; y < targetHeight; y++)
        {
            var (y0, y1) = Cover(top, cropHeight, targetHeight, y, height);
            for (var x = 0; x < targetWidth; x++)
            {
                var (x0, x1) = Cover(left, cropWidth, targetWidth, x, width);
                var n = (y1 - y0) * (x1 - x0);
                for (var channel = 0; channel < 4; channel++)
                {
                    long sum = 0;
                    for (var sy = y0; sy < y1; sy++)
                    {
                        for (var sx = x0; sx < x1; sx++)
                            sum += rgba[(sy * width + sx) * 4 + channel];
                    }

                    output[(y * targetWidth + x) * 4 + channel] = (byte)((sum + n / 2) / n);
                }
            }
        }

        return output;
    }

    /// <summary>The source pixels [first, end) that target pixel <paramref name="index"/> covers along one axis, at least one.</summary>
    private static (int First, int End) Cover(double start, double length, int targetSize, int index, int sourceSize)
    {
        var first = Math.Min(sourceSize - 1, (int)(start + index * length / targetSize));
        var end = Math.Min(sourceSize, (int)(start + (index + 1) * length / targetSize));
        return (first, Math.Max(first + 1, end));
    }

    /// <summary>
    /// The four RGB colours a DXT colour block's endpoints give (3 bytes each); with
    /// <paramref name="threeColour"/> and c0 ≤ c1 the third is their average and the fourth is
    /// transparent black.
    /// </summary>
    internal static void ColourPalette(ushort c0, ushort c1, bool threeColour, Span<int> palette)
    {
        for (var i = 0; i < 2; i++)
        {
            var value = i == 0 ? c0 : c1;
            palette[i * 3] = ((value >> 11) & 31) * 255 / 31;
            palette[i * 3 + 1] = ((value >> 5) & 63) * 255 / 63;
            palette[i * 3 + 2] = (value & 31) * 255 / 31;
        }

        for (var c = 0; c < 3; c++)
        {
            if (threeColour && c0 <= c1)
            {
                palette[6 + c] = (palette[c] + palette[3 + c]) / 2;
                palette[9 + c] = 0;
            }
            else
            {
                palette[6 + c] = (2 * palette[c] + palette[3 + c]) / 3;
                palette[9 + c] = (palette[c] + 2 * palette[3 + c]) / 3;
            }
        }
    }

    /// <summary>The eight values a DXT5/ATI alpha block's endpoints give.</summary>
    internal static void AlphaPalette(byte a0, byte a1, Span<int> palette)
    {
        palette[0] = a0;
        palette[1] = a1;
        if (a0 > a1)
        {
            for (var i = 2; i < 8; i++)
            {
                palette[i] = ((8 - i) * a0 + (i - 1) * a1) / 7;
            }
        }
        else
        {
            for (var i = 2; i < 6; i++)
            {
                palette[i] = ((6 - i) * a0 + (i - 1) * a1) / 5;
            }

            palette[6] = 0;
            palette[7] = 255;
        }
    }

    private static void DecodeBlocks(TextureFormat format, byte[] src, int width, int height, byte[] rgba)
    {
        var blockBytes = format is TextureFormat.Dxt1 or TextureFormat.Ati1 ? 8 : 16;
        var blocksX = Math.Max(1, (width + 3) / 4);
        var blocksY = Math.Max(1, (height + 3) / 4);
        Span<byte> pixels = stackalloc byte[16 * 4];
        for (var by = 0; by < blocksY; by++)
        {
            for (var bx = 0; bx < blocksX; bx++)
            {
                var block = src.AsSpan((by * blocksX + bx) * blockBytes, blockBytes);
                switch (format)
                {
                    case TextureFormat.Dxt1:
                        DecodeColour(block, pixels, threeColour: true);
                        break;
                    case TextureFormat.Dxt3:
                        DecodeColour(block.Slice(8), pixels, threeColour: false);
                        for (var i = 0; i < 16; i++)
                        {
                            // Four bits a pixel, the even pixel in the low nibble.
                            var nibble = (block[i / 2] >> (i % 2 * 4)) & 15;
                            pixels[i * 4 + 3] = (byte)(nibble * 17);
                        }

                        break;
                    case TextureFormat.Dxt5:
                        DecodeColour(block.Slice(8), pixels, threeColour: false);
                        DecodeAlpha(block, pixels, 3);
                        break;
                    case TextureFormat.Ati1:
                        DecodeAlpha(block, pixels, 0);
                        for (var i = 0; i < 16; i++)
                        {
                            pixels[i * 4 + 1] = pixels[i * 4 + 2] = pixels[i * 4];
                            pixels[i * 4 + 3] = 255;
                        }

                        break;
                    case TextureFormat.Ati2:
                        // Two channels of a normal map: blue is the normal's z, rebuilt from x and y.
                        DecodeAlpha(block, pixels, 0);
                        DecodeAlpha(block.Slice(8), pixels, 1);
                        for (var i = 0; i < 16; i++)
                        {
                            var nx = pixels[i * 4] / 127.5 - 1;
                            var ny = pixels[i * 4 + 1] / 127.5 - 1;
                            var nz = Math.Sqrt(Math.Max(0, 1 - nx * nx - ny * ny));
                            pixels[i * 4 + 2] = (byte)Math.Round((nz + 1) * 127.5);
                            pixels[i * 4 + 3] = 255;
                        }

                        break;
                }

                // Pixels of a partial block beyond the right or bottom edge are dropped.
                for (var y = 0; y < 4 && by * 4 + y < height; y++)
                {
                    for (var x = 0; x < 4 && bx * 4 + x < width; x++)
                    {
                        pixels.Slice((y * 4 + x) * 4, 4).CopyTo(rgba.AsSpan(((by * 4 + y) * width + bx * 4 + x) * 4, 4));
                    }
                }
            }
        }
    }

    private static void DecodeColour(ReadOnlySpan<byte> block, Span<byte> pixels, bool threeColour)
    {
        var c0 = (ushort)(block[0] | (block[1] << 8));
        var c1 = (ushort)(block[2] | (block[3] << 8));
        Span<int> palette = stackalloc int[12];
        ColourPalette(c0, c1, threeColour, palette);
        var indices = (uint)(block[4] | (block[5] << 8) | (block[6] << 16) | (block[7] << 24));
        for (var i = 0; i < 16; i++)
        {
            var index = (int)(indices >> (i * 2)) & 3;
            pixels[i * 4] = (byte)palette[index * 3];
            pixels[i * 4 + 1] = (byte)palette[index * 3 + 1];
            pixels[i * 4 + 2] = (byte)palette[index * 3 + 2];
            pixels[i * 4 + 3] = threeColour && c0 <= c1 && index == 3 ? (byte)0 : (byte)255;
        }
    }

    private static void DecodeAlpha(ReadOnlySpan<byte> block, Span<byte> pixels, int channel)
    {
        Span<int> palette = stackalloc int[8];
        AlphaPalette(block[0], block[1], palette);
        ulong indices = 0;
        for (var i = 0; i < 6; i++)
        {
            indices |= (ulong)block[2 + i] << (i * 8);
        }

        for (var i = 0; i < 16; i++)
        {
            pixels[i * 4 + channel] = (byte)palette[(int)(indices >> (i * 3)) & 7];
        }
    }
}
