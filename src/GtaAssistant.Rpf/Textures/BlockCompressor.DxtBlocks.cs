/*
 * The DXT block encoders behind BlockCompressor.Encode. A colour half takes the two colours at the
 * ends of the block's principal colour axis as its endpoints and gives every pixel the nearest of the
 * four palette colours; it always uses the four-colour mode, so it serves DXT1, DXT3 and DXT5 alike
 * (DXT1 alpha is dropped). A DXT5 alpha half spans the block's lowest and highest alpha.
 */
namespace GtaAssistant.Rpf.Textures;

public static partial class BlockCompressor
{
    /// <summary>Encodes one 4×4 block of RGBA pixels (64 bytes) into <c>dest</c>.</summary>
    private delegate void BlockEncoder(Span<byte> block, Span<byte> dest);

    /// <summary>16 RGBA pixels → an 8-byte DXT1 colour block (alpha ignored).</summary>
    private static void WriteDxt1Block(Span<byte> block, Span<byte> dest)
    {
        // Mean and covariance of the colours, then the principal axis by power iteration.
        double mr = 0, mg = 0, mb = 0;
        for (var i = 0; i < 16; i++)
        {
            mr += block[i * 4];
            mg += block[i * 4 + 1];
            mb += block[i * 4 + 2];
        }

        mr /= 16;
        mg /= 16;
        mb /= 16;
        double rr = 0, rg = 0, rb = 0, gg = 0, gb = 0, bb = 0;
        for (var i = 0; i < 16; i++)
        {
            var r = block[i * 4] - mr;
            var g = block[i * 4 + 1] - mg;
            var b = block[i * 4 + 2] - mb;
            rr += r * r;
            rg += r * g;
            rb += r * b;
            gg += g * g;
            gb += g * b;
            bb += b * b;
        }

        double ar = 1, ag = 1, ab = 1;
        for (var iteration = 0; iteration < 8; iteration++)
        {
            var nr = rr * ar + rg * ag + rb * ab;
            var ng = rg * ar + gg * ag + gb * ab;
            var nb = rb * ar + gb * ag + bb * ab;
            var length = Math.Max(Math.Max(Math.Abs(nr), Math.Abs(ng)), Math.Abs(nb));
            if (length < 1e-9)
            {
                break;
            }

            (ar, ag, ab) = (nr / length, ng / length, nb / length);
        }

        // The pixels furthest along the axis either way become the endpoints.
        int low = 0, high = 0;
        double lowDot = double.MaxValue, highDot = double.MinValue;
        for (var i = 0; i < 16; i++)
        {
            var dot = block[i * 4] * ar + block[i * 4 + 1] * ag + block[i * 4 + 2] * ab;
            if (dot < lowDot)
            {
                (lowDot, low) = (dot, i);
            }

            if (dot > highDot)
            {
                (highDot, high) = (dot, i);
            }
        }

        var c0 = Pack565(block[high * 4], block[high * 4 + 1], block[high * 4 + 2]);
        var c1 = Pack565(block[low * 4], block[low * 4 + 1], block[low * 4 + 2]);
        // c0 > c1 selects the four-colour mode; equal endpoints leave every index 0.
        if (c0 < c1)
        {
            (c0, c1) = (c1, c0);
        }

        dest[0] = (byte)c0;
        dest[1] = (byte)(c0 >> 8);
        dest[2] = (byte)c1;
        dest[3] = (byte)(c1 >> 8);
        uint indices = 0;
        if (c0 != c1)
        {
            Span<int> palette = stackalloc int[12];
            TextureDecoder.ColourPalette(c0, c1, threeColour: false, palette);
            for (var i = 0; i < 16; i++)
            {
                var best = 0;
                var bestDistance = int.MaxValue;
                for (var j = 0; j < 4; j++)
                {
                    var dr = block[i * 4] - palette[j * 3];
                    var dg = block[i * 4 + 1] - palette[j * 3 + 1];
                    var db = block[i * 4 + 2] - palette[j * 3 + 2];
                    var distance = dr * dr + dg * dg + db * db;
                    if (distance < bestDistance)
                    {
                        (bestDistance, best) = (distance, j);
                    }
                }

                indices |= (uint)best << (i * 2);
            }
        }

        dest[4] = (byte)indices;
        dest[5] = (byte)(indices >> 8);
        dest[6] = (byte)(indices >> 16);
        dest[7] = (byte)(indices >> 24);
    }

    /// <summary>16 RGBA pixels → a 16-byte DXT5 block: interpolated alpha half, then the colour half.</summary>
    private static void EncodeDxt5Block(Span<byte> block, Span<byte> dest)
    {
        byte min = 255, max = 0;
        for (var i = 0; i < 16; i++)
        {
            min = Math.Min(min, block[i * 4 + 3]);
            max = Math.Max(max, block[i * 4 + 3]);
        }

        // max first selects the eight-value mode (or, when equal, makes every value the same).
        dest[0] = max;
        dest[1] = min;
        Span<int> palette = stackalloc int[8];
        TextureDecoder.AlphaPalette(max, min, palette);
        ulong indices = 0;
        for (var i = 0; i < 16; i++)
        {
            var best = 0;
            for (var j = 1; j < 8; j++)
            {
                if (Math.Abs(block[i * 4 + 3] - palette[j]) < Math.Abs(block[i * 4 + 3] - palette[best]))
                {
                    best = j;
                }
            }

            indices |= (ulong)best << (i * 3);
        }

        for (var i = 0; i < 6; i++)
        {
            dest[2 + i] = (byte)(indices >> (i * 8));
        }

        WriteDxt1Block(block, dest.Slice(8));
    }
}
