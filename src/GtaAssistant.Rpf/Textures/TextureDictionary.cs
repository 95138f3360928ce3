using System.Buffers.Binary;
using System.Text;

using GtaAssistant.Core;
using GtaAssistant.Rpf.Crypto;

namespace GtaAssistant.Rpf.Textures;

/// <summary>
/// The RAGE texture dictionary (.ytd) layout, as read from the system segment:
///   - 0x20 u64 base|hashes           (-> u32 name hashes, one per texture)
///   - 0x30 u64 base|ptrs             (-> u64 pointers to the 0x90 texture records)
///   - 0x38 u16 count
/// Pointers carry their segment in the top nibble: 0x5xxxxxxx = system segment,
/// 0x6xxxxxxx = graphics segment (where the pixel data lives).
/// </summary>
public sealed class TextureDictionary
{
    private const int HeaderSize = 0x40;
    private const int TextureRecordSize = 0x90;

    private TextureDictionary(string name, GtaTexture[] textures, byte[] rawHeader)
    {
        Name = name;
        Textures = textures;
        RawHeader = rawHeader;
    }

    public string Name { get; }
    public GtaTexture[] Textures { get; }

    /// <summary>The 0x40-byte file header — replayed verbatim when rebuilding the dictionary.</summary>
    public byte[] RawHeader { get; }

    /// <summary>The largest texture — usually the one worth previewing.</summary>
    public GtaTexture Largest => Textures.MaxBy(texture => texture.Pixels)!;

    /// <summary>The largest texture that decodes, as PNG (null if nothing could be decoded).</summary>
    public byte[]? LargestPng()
    {
        // Largest first
        foreach (var texture in Textures.OrderByDescending(texture => texture.Pixels))
        {
            var rgba = TextureDecoder.Decode(texture);
            if (rgba is not null)
                return Png.Encode(rgba, texture.Width, texture.Height);
        }
        return null;
    }

    public static bool IsTextureDictionary(RageResource resource)
        => resource.SystemSegment.Length >= HeaderSize && resource.GraphicsSize > 0;

    public static TextureDictionary Read(RageResource resource)
    {
        var sys = resource.SystemSegment;
        if (sys.Length < HeaderSize)
            throw new RpfParseException($"'{resource.Name}' has a {sys.Length}-byte system segment, " +
                                        "too small for a texture dictionary.")
            { SourceName = resource.Name };

        var count = BinaryPrimitives.ReadUInt16LittleEndian(sys.Slice(0x38, 2));
        var pointersPointer = BinaryPrimitives.ReadUInt64LittleEndian(sys.Slice(0x30, 8));
        var hashesPointer = BinaryPrimitives.ReadUInt64LittleEndian(sys.Slice(0x20, 8));

        var textures = new List<GtaTexture>();
        for (var i = 0; i < count; i++)
        {
            var pointerSpan = ResolvePointer(resource, pointersPointer + (ulong)(i * 8), 8);
            if (pointerSpan.IsEmpty)
                break;

            var recordPointer = BinaryPrimitives.ReadUInt64LittleEndian(pointerSpan);
            var recordSpan = ResolvePointer(resource, recordPointer, TextureRecordSize);
            if (recordSpan.IsEmpty)
            {
                // a record that resolves nowhere — no preview for this one
                continue;
            }

            var hashSpan = ResolvePointer(resource, hashesPointer + (ulong)(i * 4), 4);
            var nameHash = hashSpan.IsEmpty
                ? 0u
                : BinaryPrimitives.ReadUInt32LittleEndian(hashSpan);

            var texture = FromRecord(resource, recordSpan, nameHash);
            if (texture is not null)
                textures.Add(texture);
        }

        return new TextureDictionary(resource.Name, textures.ToArray(), sys.Slice(0, HeaderSize).ToArray());
    }

    private static GtaTexture? FromRecord(RageResource resource, ReadOnlySpan<byte> rec, uint nameHash = 0)
    {
        var width = BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(0x50, 2));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(0x52, 2));
        var format = (TextureFormat)BinaryPrimitives.ReadUInt32LittleEndian(rec.Slice(0x58, 4));
        var levels = rec[0x5D];
        var pixelDataPointer = BinaryPrimitives.ReadUInt64LittleEndian(rec.Slice(0x70, 8));

        if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
            return null;

        var levelZeroSize = TextureDecoder.LevelSize(format, width, height);
        if (levelZeroSize <= 0)
            return null;

        // The pointer addresses the mip chain — level 0 plus every level below it, each at
        // half dimensions.
        var mipCount = Math.Max((int)levels, 1);
        var size = TextureDecoder.MipChainSize(format, width, height, mipCount);

        var pixels = ResolvePointer(resource, pixelDataPointer, size);
        if (pixels.IsEmpty)
        {
            // the full chain doesn't fit — keep what level 0 alone provides, as the one level
            pixels = ResolvePointer(resource, pixelDataPointer, size = levelZeroSize);
            mipCount = 1;
        }

        if (pixels.IsEmpty)
            return null;

        var namePointer = BinaryPrimitives.ReadUInt64LittleEndian(rec.Slice(0x28, 8));

        return new GtaTexture
        {
            Name = ReadString(resource, namePointer),
            Width = width,
            Height = height,
            Levels = mipCount,
            Format = format,
            Data = pixels.ToArray(),
            DataPointer = pixelDataPointer,
            NameHash = nameHash,
            RawRecord = rec.ToArray(),
        };
    }

    private static ReadOnlySpan<byte> ResolvePointer(RageResource resource, ulong pointer, int length)
    {
        if (pointer == 0 || length <= 0)
            return [];

        // base nibble: 5 = system segment, 6 = graphics segment; anything else resolves to nothing.
        var offset = (long)(pointer & 0x0FFFFFFF);
        var segment = pointer >> 28;
        var full = segment switch
        {
            5 => resource.SystemSegment,
            6 => resource.GraphicsSegment,
            _ => ReadOnlySpan<byte>.Empty,
        };

        if (full.IsEmpty || offset < 0 || offset + length > full.Length)
            return [];

        return full.Slice((int)offset, length);
    }

    private static string ReadString(RageResource resource, ulong pointer)
    {
        var probe = ResolvePointer(resource, pointer, 1);
        if (probe.IsEmpty)
            return "";

        var offset = (long)(pointer & 0x0FFFFFFF);
        // Read from the segment the pointer names, the one ResolvePointer checked it against.
        var data = (pointer >> 28) == 6 ? resource.GraphicsSegment : resource.SystemSegment;
        var rest = data.Slice((int)offset);
        var terminator = rest.IndexOf((byte)0);
        var length = terminator < 0 ? Math.Min(128, data.Length - (int)offset) : terminator;
        return Encoding.UTF8.GetString(data.Slice((int)offset, length));
    }
}
