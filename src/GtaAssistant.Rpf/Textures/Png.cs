/*
 * Writes RGBA pixels as a PNG file: 8-bit RGBA, unfiltered rows, one zlib-wrapped deflate stream in
 * a single IDAT chunk. PngImage reads PNG files back; the signature and checksum live here for both.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace GtaAssistant.Rpf.Textures;

/// <summary>PNG encoder for decoded textures.</summary>
public static class Png
{
    internal static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }

        return c;
    }).ToArray();

    /// <summary>Encodes <paramref name="width"/> × <paramref name="height"/> RGBA pixels as a PNG file.</summary>
    public static byte[] Encode(byte[] rgba, int width, int height)
    {
        using var output = new MemoryStream();
        output.Write(Signature, 0, Signature.Length);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;   // bit depth
        header[9] = 6;   // colour type: RGBA
        WriteChunk(output, "IHDR", header);

        // Each row is preceded by its filter type, 0 = none.
        var stride = width * 4;
        var raw = new byte[height * (stride + 1)];
        for (var y = 0; y < height; y++)
        {
            Array.Copy(rgba, y * stride, raw, y * (stride + 1) + 1, stride);
        }

        using var zlib = new MemoryStream();
        zlib.WriteByte(0x78);
        zlib.WriteByte(0x9C);
        using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(raw, 0, raw.Length);
        }

        uint a = 1, b = 0;
        foreach (var value in raw)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }

        var adler = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(adler, (b << 16) | a);
        zlib.Write(adler, 0, 4);
        WriteChunk(output, "IDAT", zlib.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
        data.CopyTo(chunk, 8);
        // The CRC covers the type and the data, not the length.
        var crc = 0xFFFFFFFFu;
        for (var i = 4; i < 8 + data.Length; i++)
        {
            crc = CrcTable[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8);
        }

        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), ~crc);
        output.Write(chunk, 0, chunk.Length);
    }
}
