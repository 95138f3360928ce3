/*
 * Turns packed four-byte pixels, with alpha in the fourth byte, into texture payload bytes. Encode
 * either reorders bytes for the 32-bit layouts or cuts the image into 4×4 blocks that per-format
 * block encoders turn into fixed-size records. EncodeMipChain calls Encode for each level, using
 * TextureDecoder.Downscale to make the next smaller image, and concatenates the results from
 * largest to smallest.
 */
namespace GtaAssistant.Rpf.Textures;

/// <summary>
/// Block-compression encoders for RPF texture dictionaries. Only the formats a modder is
/// likely to author by hand are supported: uncompressed 32-bit RGBA layouts and DXT1 / DXT3 / DXT5.
/// </summary>
public static partial class BlockCompressor
{
    /// <summary>
    /// Encodes full RGBA pixels into the on-disk bytes for <paramref name="format"/>.
    /// </summary>
    public static byte[] Encode(byte[] rgba, int width, int height, TextureFormat format)
    {
        // Any extra bytes beyond width × height × 4 are ignored by every path below.
        if (rgba.Length < width * height * 4)
        {
            throw new Core.GtaAssistantException("Pixel buffer is smaller than the image.");
        }

        switch (format)
        {
            case TextureFormat.A8B8G8R8:
                // The input byte order is already this layout, so a copy is returned and the
                // caller's array is never shared.
                return (byte[])rgba.Clone();
            case TextureFormat.A8R8G8B8:
            case TextureFormat.X8R8G8B8:
            {
                var output = new byte[width * height * 4];
                for (var i = 0; i < output.Length; i += 4)
                {
                    // The first and third bytes swap: a pixel (10, 20, 30, 40) becomes (30, 20,
                    // 10, 40), or (30, 20, 10, 255) for X8R8G8B8, where alpha is forced opaque.
                    output[i] = rgba[i + 2];
                    output[i + 1] = rgba[i + 1];
                    output[i + 2] = rgba[i];
                    output[i + 3] = format == TextureFormat.X8R8G8B8 ? (byte)255 : rgba[i + 3];
                }

                return output;
            }
            case TextureFormat.Dxt1:
                // DXT1 packs each 4×4 block into 8 bytes; DXT3 and DXT5 use 16 bytes because they
                // add an alpha half.
                return EncodeBlocks(rgba, width, height, sizeBytes: 8, EncodeDxt1Block);
            case TextureFormat.Dxt3:
                return EncodeBlocks(rgba, width, height, sizeBytes: 16, EncodeDxt3Block);
            case TextureFormat.Dxt5:
                return EncodeBlocks(rgba, width, height, sizeBytes: 16, EncodeDxt5Block);
            default:
                throw new Core.GtaAssistantException($"Encoding to {format} from a PNG is not supported — supply a .dds in that format instead.");
        }
    }

    /// <summary>
    /// Generates <paramref name="mipCount"/> mipmaps by repeated 2× box filtering and
    /// concatenates their encoded payloads. <c>mipCount</c> is clamped to the actual
    /// power-of-two mip chain for the source dimensions.
    /// </summary>
    public static byte[] EncodeMipChain(byte[] rgba, int width, int height, TextureFormat format, int mipCount)
    {
        using var output = new MemoryStream();
        var currentPixels = rgba;
        var currentWidth = width;
        var currentHeight = height;
        // A mipCount of zero or less still writes the base level.
        for (var level = 0; level < Math.Max(1, mipCount); level++)
        {
            var payload = Encode(currentPixels, currentWidth, currentHeight, format);
            output.Write(payload, 0, payload.Length);

            // Writing stops once a 1×1 level has been emitted, so the chain never has more levels
            // than mipCount and may have fewer.
            if (currentWidth == 1 && currentHeight == 1)
            {
                break;
            }

            var nextWidth = Math.Max(1, currentWidth / 2);
            var nextHeight = Math.Max(1, currentHeight / 2);
            // The larger of the halved dimensions is passed as the target, and the returned
            // dimensions, not nextWidth and nextHeight, drive the next iteration.
            var (downsized, downsizedWidth, downsizedHeight) = TextureDecoder.Downscale(currentPixels, currentWidth, currentHeight, Math.Max(nextWidth, nextHeight));
            currentPixels = downsized;
            currentWidth = downsizedWidth;
            currentHeight = downsizedHeight;
        }

        return output.ToArray();
    }

    private static byte[] EncodeBlocks(byte[] rgba, int width, int height, int sizeBytes, BlockEncoder encodeBlock)
    {
        // The block counts round up, so a 5×3 image becomes 2×1 blocks, 16 bytes in DXT1.
        var blocksX = (width + 3) / 4;
        var blocksY = (height + 3) / 4;
        var output = new byte[blocksX * blocksY * sizeBytes];
        Span<byte> block = stackalloc byte[16 * 4];
        for (var by = 0; by < blocksY; by++)
        {
            for (var bx = 0; bx < blocksX; bx++)
            {
                for (var y = 0; y < 4; y++)
                {
                    for (var x = 0; x < 4; x++)
                    {
                        // Pixels past the right or bottom edge repeat the last column or row, so
                        // partial blocks are filled with real colours rather than zeros.
                        var px = Math.Min(bx * 4 + x, width - 1);
                        var py = Math.Min(by * 4 + y, height - 1);
                        var sourceOffset = (py * width + px) * 4;
                        var blockOffset = (y * 4 + x) * 4;
                        block[blockOffset] = rgba[sourceOffset];
                        block[blockOffset + 1] = rgba[sourceOffset + 1];
                        block[blockOffset + 2] = rgba[sourceOffset + 2];
                        block[blockOffset + 3] = rgba[sourceOffset + 3];
                    }
                }

                // Blocks are stored row by row; the shared 64-byte block buffer is overwritten in
                // full before each call, so no pixels leak from the previous block.
                var destination = output.AsSpan((by * blocksX + bx) * sizeBytes, sizeBytes);
                encodeBlock(block, destination);
            }
        }

        return output;
    }

    /// <summary>
    /// Low bits are dropped, not rounded: (255, 128, 0) packs to 31 &lt;&lt; 11 | 32 &lt;&lt; 5 | 0
    /// = 0xFC00.
    /// </summary>
    private static ushort Pack565(int r, int g, int b) => (ushort)(((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3));

    private static void Unpack565(ushort value, out int r, out int g, out int b)
    {
        // Each field is rescaled to 0–255 with integer division, so green 32 becomes 32 × 255 / 63
        // = 129.
        r = ((value >> 11) & 31) * 255 / 31;
        g = ((value >> 5) & 63) * 255 / 63;
        b = (value & 31) * 255 / 31;
    }

    private static void EncodeDxt1Block(Span<byte> block, Span<byte> dest) => WriteDxt1Block(block, dest);

    private static void EncodeDxt3Block(Span<byte> block, Span<byte> dest)
    {
        // Explicit 4-bit alpha block (low nibble first), then the colour half.
        for (var i = 0; i < 8; i++)
        {
            // Alpha keeps its top four bits, and pixel 2i goes in the low nibble; alphas 255 and 0
            // give the byte 0x0F.
            var a0 = block[(i * 2) * 4 + 3] >> 4;
            var a1 = block[((i * 2) + 1) * 4 + 3] >> 4;
            dest[i] = (byte)(a0 | (a1 << 4));
        }

        // The colour half occupies bytes 8–15 and is encoded exactly as a DXT1 block.
        WriteDxt1Block(block, dest.Slice(8));
    }
}
