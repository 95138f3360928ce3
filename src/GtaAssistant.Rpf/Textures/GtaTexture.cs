/*
 * One texture of a texture dictionary: its name, size, mip level count, pixel format and the pixel
 * bytes of its whole mip chain, largest level first. Textures read from a .ytd also keep where their
 * pixels lie (DataPointer), their name hash and their 0x90-byte record, so a writer can replay them.
 */
namespace GtaAssistant.Rpf.Textures;

/// <summary>A texture and its encoded mip chain.</summary>
public sealed class GtaTexture
{
    public required string Name { get; init; }

    /// <summary>Width of level 0 in pixels.</summary>
    public required int Width { get; init; }

    /// <summary>Height of level 0 in pixels.</summary>
    public required int Height { get; init; }

    /// <summary>Mip levels in <see cref="Data"/>, at least 1.</summary>
    public required int Levels { get; init; }

    public required TextureFormat Format { get; init; }

    /// <summary>Encoded pixels of every level, back to back from the largest.</summary>
    public required byte[] Data { get; init; }

    /// <summary>The resource pointer the pixels were read from; 0 for a texture not read from a .ytd.</summary>
    public ulong DataPointer { get; init; }

    /// <summary>The name hash from the dictionary's hash table; 0 when not known.</summary>
    public uint NameHash { get; init; }

    /// <summary>The texture's 0x90-byte record as read, or empty.</summary>
    public byte[] RawRecord { get; init; } = [];

    /// <summary>Pixel count of level 0.</summary>
    public long Pixels => (long)Width * Height;
}
