using System.Buffers.Binary;
using System.Text;

using GtaAssistant.Core;
using GtaAssistant.Rpf.Crypto;

namespace GtaAssistant.Rpf.Textures;

/// <summary>
/// Rebuilds a texture dictionary (.ytd) from its textures — used when an image is larger than the space
/// the original pixel data occupies, so the mip chain fits in place no longer.
///
/// The rebuilt file follows the original layout: the 0x40 header and 0x90 records are replayed, while
/// each texture's pixel data is laid out afresh in the graphics segment and its pointer rewritten to match.
/// </summary>
public static class TextureDictionaryWriter
{
    private const int HeaderSize = 0x40;
    private const int RecordSize = 0x90;
    private const uint SystemBase = 0x50000000u;
    private const uint GraphicsBase = 0x60000000u;

    public static byte[] Write(TextureDictionary template, IReadOnlyList<GtaTexture> textures)
    {
        if (textures.Count == 0)
            throw new GtaAssistantException("A .ytd needs at least one texture.");

        // The name table is sorted by hash ascending.
        textures = textures
            .Select(texture => (Texture: texture,
                Hash: texture.NameHash != 0 ? texture.NameHash : RageCrypto.JenkinsHash(texture.Name)))
            .OrderBy(pair => pair.Hash)
            .Select(pair => pair.Texture)
            .ToList();

        // Textures without a record of their own get a copy of this one — a record has to be
        // replayable verbatim.
        var record = template.Textures.FirstOrDefault()?.RawRecord
                     ?? textures.FirstOrDefault(texture => texture.RawRecord.Length == RecordSize)?.RawRecord
                     ?? throw new GtaAssistantException("No template record to base new texture records on.");

        if (record.Length != RecordSize)
            throw new GtaAssistantException($"Template record is {record.Length} bytes, expected {RecordSize}.");

        var count = textures.Count;

        // Pixel data goes into fresh graphics-segment pages, 256-aligned. Building it into its own
        // buffer first so the file length is known before the pointer table has to reference it.
        var graphics = new MemoryStream();
        var dataOffsets = new int[count];
        var levels = new int[count];
        for (var i = 0; i < count; i++)
        {
            PadToAlignment(graphics, 256);
            dataOffsets[i] = (int)graphics.Length;
            var bytes = EncodeImage(textures[i]);
            graphics.Write(bytes, 0, bytes.Length);
            // A level 0 that could not be rebuilt into its chain goes in alone, and its record says so.
            var texture = textures[i];
            levels[i] = bytes.Length >= TextureDecoder.MipChainSize(texture.Format, texture.Width, texture.Height, texture.Levels) ? texture.Levels : 1;
        }
        PadToAlignment(graphics, 256);
        var graphicsBytes = graphics.ToArray();

        // Layout in the system segment: header, then the u32 hash table, the u64 pointer table, the
        // 0x90 records, then the name strings.
        var hashes = HeaderSize;
        var pointers = Align(hashes + count * 4, 16);
        var records = Align(pointers + count * 8, 16);
        var strings = Align(records + count * RecordSize, 16);

        var nameOffsets = new int[count];
        var names = new MemoryStream();
        for (var i = 0; i < count; i++)
        {
            nameOffsets[i] = strings + (int)names.Length;
            var bytes = Encoding.ASCII.GetBytes(textures[i].Name);
            names.Write(bytes, 0, bytes.Length);
            names.WriteByte(0);
        }

        var systemLength = Align(strings + (int)names.Length, 16);
        var system = new byte[systemLength];

        // Header — replayed, then the handful of fields that depend on the new contents.
        template.RawHeader.AsSpan(0, HeaderSize).CopyTo(system);
        WritePointer(system, 0x20, SystemBase | (uint)hashes);                            // -> u32 hashes
        BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(0x28), (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(0x2A), (ushort)count);
        WritePointer(system, 0x30, SystemBase | (uint)pointers);                          // -> u64 record pointers
        BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(0x38), (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(0x3A), (ushort)count);

        for (var i = 0; i < count; i++)
        {
            var texture = textures[i];

            BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(hashes + i * 4),
                texture.NameHash != 0 ? texture.NameHash : RageCrypto.JenkinsHash(texture.Name));
            WritePointer(system, pointers + i * 8, SystemBase | (uint)(records + i * RecordSize));

            var dst = records + i * RecordSize;
            (texture.RawRecord.Length == RecordSize ? texture.RawRecord : record).CopyTo(system.AsSpan(dst, RecordSize));
            WritePointer(system, dst + 0x28, SystemBase | (uint)(nameOffsets[i]));
            BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(dst + 0x50), (ushort)texture.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(dst + 0x52), (ushort)texture.Height);
            BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(dst + 0x54), 1);                    // size3
            BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(dst + 0x56), (ushort)StrideOf(texture.Format, texture.Width));
            BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(dst + 0x58), (uint)texture.Format);
            system[dst + 0x5D] = (byte)Math.Max(1, levels[i]);
            WritePointer(system, dst + 0x70, GraphicsBase | (uint)dataOffsets[i]);
        }

        names.ToArray().AsSpan().CopyTo(system.AsSpan(strings));

        return RageResource.Assemble(system, graphicsBytes, 0, 13);
    }

    /// <summary>
    /// The texture's pixels ready for the writer: verbatim when they already carry the full mip chain,
    /// otherwise level 0 decoded and recompressed into a full chain (or verbatim when it can't be decoded).
    /// </summary>
    private static byte[] EncodeImage(GtaTexture texture)
    {
        // A texture that carries its own mip chain — keep it when complete
        var chain = TextureDecoder.MipChainSize(texture.Format, texture.Width, texture.Height, texture.Levels);
        if (texture.Data.Length >= chain)
            return texture.Data.Length == chain ? texture.Data : texture.Data.AsSpan(0, chain).ToArray();

        // Level 0 shipped alone — recompress the decodable level-0 image
        var rgba = TextureDecoder.Decode(new GtaTexture
        {
            Name = texture.Name,
            Width = texture.Width,
            Height = texture.Height,
            Levels = 1,
            Format = texture.Format,
            Data = texture.Data,
        });
        return rgba is null ? texture.Data : BlockCompressor.EncodeMipChain(rgba, texture.Width, texture.Height, texture.Format, texture.Levels);
    }

    /// <summary>
    /// Row stride: block-compressed formats stride by row of 4x4 blocks (8 bytes per block for
    /// ATI1/DXT1, 16 for ATI2/BC7/DXT3/DXT5); uncompressed formats stride by bytes per pixel.
    /// </summary>
    private static int StrideOf(TextureFormat format, int width) => format switch
    {
        TextureFormat.Ati1 or TextureFormat.Dxt1 => Math.Max(1, width / 4) * 8,
        TextureFormat.Bc7 or TextureFormat.Ati2 or TextureFormat.Dxt3 or TextureFormat.Dxt5 =>
            Math.Max(1, width / 4) * 16,
        TextureFormat.A8 or TextureFormat.L8 => width,
        TextureFormat.A1R5G5B5 => width * 2,
        _ => width * 4,
    };

    private static void WritePointer(byte[] buffer, int offset, ulong value)
        => BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), value);

    private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    private static void PadToAlignment(Stream stream, int alignment)
    {
        while (stream.Length % alignment != 0)
            stream.WriteByte(0);
    }
}
