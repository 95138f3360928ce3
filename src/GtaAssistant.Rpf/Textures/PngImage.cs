/*
 * Reads a PNG file into RGBA pixels: greyscale, RGB, palette, greyscale with alpha and RGBA, at
 * every bit depth the PNG format allows for each, with a tRNS chunk's transparency. Interlaced files
 * are refused. Chunk checksums are not checked; the zlib stream's deflate body is inflated with
 * System.IO.Compression and the five row filters undone.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Textures;

/// <summary>A decoded PNG image.</summary>
public sealed class PngImage
{
    private PngImage(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        Rgba = rgba;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Pixels, four bytes each (red, green, blue, alpha), row by row.</summary>
    public byte[] Rgba { get; }

    /// <summary>Decodes a PNG file.</summary>
    public static PngImage Read(byte[] file)
    {
        if (file.Length < 8 || !file.AsSpan(0, 8).SequenceEqual(Png.Signature))
        {
            throw new GtaAssistantException("Not a PNG file (missing PNG signature).");
        }

        int width = 0, height = 0, depth = 0, colourType = -1;
        byte[] palette = [], transparency = [];
        using var idat = new MemoryStream();
        var position = 8;
        while (true)
        {
            if (position + 12 > file.Length)
            {
                throw new GtaAssistantException("PNG file is truncated (no IEND chunk).") { Offset = position };
            }

            var length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(position));
            var type = Encoding.ASCII.GetString(file, position + 4, 4);
            if (length < 0 || position + 12L + length > file.Length)
            {
                throw new GtaAssistantException($"PNG chunk '{type}' runs past the end of the file.") { Offset = position };
            }

            var data = file.AsSpan(position + 8, length);
            if (type == "IHDR" && length >= 13)
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data);
                height = BinaryPrimitives.ReadInt32BigEndian(data.Slice(4));
                depth = data[8];
                colourType = data[9];
                if (data[12] != 0)
                {
                    throw new GtaAssistantException("Interlaced PNG files are not supported — save the image without interlacing.");
                }
            }
            else if (type == "PLTE")
            {
                palette = data.ToArray();
            }
            else if (type == "tRNS")
            {
                transparency = data.ToArray();
            }
            else if (type == "IDAT")
            {
                idat.Write(file, position + 8, length);
            }
            else if (type == "IEND")
            {
                break;
            }

            position += 12 + length;
        }

        var channels = colourType switch
        {
            0 or 3 => 1,
            2 => 3,
            4 => 2,
            6 => 4,
            _ => 0,
        };
        var depthAllowed = colourType switch
        {
            0 => depth is 1 or 2 or 4 or 8 or 16,
            3 => depth is 1 or 2 or 4 or 8,
            _ => depth is 8 or 16,
        };
        if (width <= 0 || height <= 0 || channels == 0 || !depthAllowed)
        {
            throw new GtaAssistantException($"PNG header is missing or invalid ({width}x{height}, colour type {colourType}, bit depth {depth}).");
        }

        // Rows of whole bytes, each after its filter byte; filters work on whole pixels, at least one byte.
        var stride = (int)(((long)width * channels * depth + 7) / 8);
        var pixelBytes = Math.Max(1, channels * depth / 8);
        var raw = Inflate(idat.ToArray(), height * (stride + 1));
        Unfilter(raw, height, stride, pixelBytes);

        var rgba = new byte[width * height * 4];
        var maximum = (1 << depth) - 1;
        var samples = new int[channels];
        // Samples scale to 8 bits: 16-bit ones keep their high byte, small ones stretch to 0–255.
        byte Scale(int value) => (byte)(depth == 16 ? value >> 8 : value * 255 / maximum);
        for (var y = 0; y < height; y++)
        {
            var row = raw.AsSpan(y * (stride + 1) + 1, stride);
            for (var x = 0; x < width; x++)
            {
                var o = (y * width + x) * 4;
                var s0 = Sample(row, x * channels, depth);
                if (colourType == 3)
                {
                    if (s0 * 3 + 2 >= palette.Length)
                    {
                        throw new GtaAssistantException($"PNG palette index {s0} is outside the {palette.Length / 3}-colour palette.");
                    }

                    rgba[o] = palette[s0 * 3];
                    rgba[o + 1] = palette[s0 * 3 + 1];
                    rgba[o + 2] = palette[s0 * 3 + 2];
                    rgba[o + 3] = s0 < transparency.Length ? transparency[s0] : (byte)255;
                    continue;
                }

                for (var c = 0; c < channels; c++)
                {
                    samples[c] = Sample(row, x * channels + c, depth);
                }

                var colour = channels >= 3;
                rgba[o] = Scale(samples[0]);
                rgba[o + 1] = Scale(samples[colour ? 1 : 0]);
                rgba[o + 2] = Scale(samples[colour ? 2 : 0]);
                rgba[o + 3] = channels is 2 or 4
                    ? Scale(samples[channels - 1])
                    : IsTransparentKey(samples, transparency) ? (byte)0 : (byte)255;
            }
        }

        return new PngImage(width, height, rgba);
    }

    private static byte[] Inflate(byte[] zlib, int expected)
    {
        var raw = new byte[expected];
        var read = 0;
        try
        {
            // The 2-byte zlib header comes before the deflate data; the Adler-32 trailer is not read.
            using var deflate = new DeflateStream(new MemoryStream(zlib, 2, Math.Max(0, zlib.Length - 2)), CompressionMode.Decompress);
            int n;
            while (read < expected && (n = deflate.Read(raw, read, expected - read)) > 0)
            {
                read += n;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            throw new GtaAssistantException("PNG image data is corrupt (bad deflate stream).", ex);
        }

        if (read < expected)
        {
            throw new GtaAssistantException($"PNG image data is truncated: {read} of {expected} bytes.");
        }

        return raw;
    }

    private static void Unfilter(byte[] raw, int height, int stride, int pixelBytes)
    {
        for (var y = 0; y < height; y++)
        {
            var start = y * (stride + 1) + 1;
            var filter = raw[start - 1];
            for (var i = 0; i < stride; i++)
            {
                int left = i >= pixelBytes ? raw[start + i - pixelBytes] : 0;
                int up = y > 0 ? raw[start + i - stride - 1] : 0;
                int upLeft = y > 0 && i >= pixelBytes ? raw[start + i - pixelBytes - stride - 1] : 0;
                raw[start + i] += filter switch
                {
                    0 => 0,
                    1 => (byte)left,
                    2 => (byte)up,
                    3 => (byte)((left + up) / 2),
                    4 => Paeth(left, up, upLeft),
                    _ => throw new GtaAssistantException($"PNG row {y} has unknown filter type {filter}."),
                };
            }
        }
    }

    private static byte Paeth(int left, int up, int upLeft)
    {
        var p = left + up - upLeft;
        var pa = Math.Abs(p - left);
        var pb = Math.Abs(p - up);
        var pc = Math.Abs(p - upLeft);
        return (byte)(pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft);
    }

    /// <summary>The <paramref name="index"/>-th sample of a row, packed high bits first below 8 bits.</summary>
    private static int Sample(ReadOnlySpan<byte> row, int index, int depth) => depth switch
    {
        16 => (row[index * 2] << 8) | row[index * 2 + 1],
        8 => row[index],
        _ => (row[index * depth / 8] >> (8 - depth - index * depth % 8)) & ((1 << depth) - 1),
    };

    /// <summary>True when a greyscale or RGB pixel equals the tRNS chunk's transparent colour.</summary>
    private static bool IsTransparentKey(int[] samples, byte[] transparency)
    {
        if (transparency.Length < samples.Length * 2)
        {
            return false;
        }

        for (var c = 0; c < samples.Length; c++)
        {
            if (BinaryPrimitives.ReadUInt16BigEndian(transparency.AsSpan(c * 2)) != samples[c])
            {
                return false;
            }
        }

        return true;
    }
}
