/*
 * DdsImage writes and parses DDS files so textures can pass between this tool and image editors.
 * Write builds the 128-byte header, plus a 20-byte extension for BC7, around pixel bytes that are
 * already encoded, such as BlockCompressor output. Read maps the header's pixel format back to
 * TextureFormat and returns everything after the header as one pixel array. The byte offsets used
 * by Write and Read match, so a file made by Write reads back with the same width, height and
 * compressed format.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Textures;

/// <summary>A parsed DDS file: dimensions, format, and the pixel bytes that follow the header.</summary>
public sealed class DdsImage
{
    /// <summary>Base width in pixels.</summary>
    public required int Width { get; init; }

    /// <summary>Base height in pixels.</summary>
    public required int Height { get; init; }

    /// <summary>Storage format, in RAGE's enum space.</summary>
    public required TextureFormat Format { get; init; }

    /// <summary>All pixel data following the header.</summary>
    public required byte[] Pixels { get; init; }

    /// <summary>
    /// Writes a DDS file around already-encoded pixel bytes; BC7 gets a DX10 extended header.
    /// </summary>
    public static byte[] Write(int width, int height, int mipLevels, TextureFormat format, byte[] pixels)
    {
        // This list decides both the flags and whether a FourCC or RGB masks describe the pixels.
        var isCompressed = format is TextureFormat.Dxt1 or TextureFormat.Dxt3 or TextureFormat.Dxt5
            or TextureFormat.Ati1 or TextureFormat.Ati2 or TextureFormat.Bc7;
        var isDx10 = format == TextureFormat.Bc7;
        // The extra 20 bytes are where Read looks for the DXGI format when the extended-header
        // marker is present.
        var headerSize = isDx10 ? 148 : 128;

        var file = new byte[headerSize + pixels.Length];
        var outSpan = file.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(outSpan, 0x20534444);
        BinaryPrimitives.WriteUInt32LittleEndian(outSpan[4..], 124);
        // Compressed files flag a linear size and uncompressed ones a pitch, matching the value
        // written at offset 20; the mip-count flag is set only when there is more than one level.
        var dwFlags = (uint)(0x1 | 0x2 | 0x4 | 0x1000 | (isCompressed ? 0x80000 : 0x8) | (mipLevels > 1 ? 0x20000 : 0));
        BinaryPrimitives.WriteUInt32LittleEndian(outSpan[8..], dwFlags);
        BinaryPrimitives.WriteInt32LittleEndian(outSpan[12..], height);
        BinaryPrimitives.WriteInt32LittleEndian(outSpan[16..], width);
        // For compressed formats this is the byte size of the base level only; for 32-bit formats
        // it is one row, width × 4.
        BinaryPrimitives.WriteInt32LittleEndian(outSpan[20..], isCompressed ? TextureDecoder.LevelSize(format, width, height) : width * 4);
        // The mip count is never written below 1, even if 0 is passed.
        BinaryPrimitives.WriteInt32LittleEndian(outSpan[28..], Math.Max(mipLevels, 1));

        // Offset 76 in the file, the same place Read reaches as header[72..] since its header span
        // starts at byte 4.
        const int pixelFormatOffset = 4 + 72;
        BinaryPrimitives.WriteUInt32LittleEndian(outSpan[pixelFormatOffset..], 32);
        if (isCompressed)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 4)..], 0x4);
            // Each compressed format gets its own code, and every other compressed format, which
            // here means only Bc7, falls back to the value Read treats as the extended-header
            // marker.
            var fourCC = format switch
            {
                TextureFormat.Dxt1 => (uint)TextureFormat.Dxt1,
                TextureFormat.Dxt3 => (uint)TextureFormat.Dxt3,
                TextureFormat.Dxt5 => (uint)TextureFormat.Dxt5,
                TextureFormat.Ati1 => (uint)TextureFormat.Ati1,
                TextureFormat.Ati2 => (uint)TextureFormat.Ati2,
                _ => 808540228u,
            };
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 8)..], fourCC);
        }
        else
        {
            // X8R8G8B8 declares no alpha: no alpha flag and an empty alpha mask.
            var opaque = format == TextureFormat.X8R8G8B8;
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 4)..], opaque ? 0x40u : 0x41u);
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 12)..], 32);
            var bgra = format is TextureFormat.A8R8G8B8 or TextureFormat.X8R8G8B8;
            // A8R8G8B8 and X8R8G8B8 declare their red mask in the third byte position and every
            // other 32-bit format declares it in the first, which is the rMask test Read uses to tell
            // them apart.
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 16)..], bgra ? 0x00FF0000u : 0x000000FFu);
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 20)..], 0x0000FF00u);
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 24)..], bgra ? 0x000000FFu : 0x00FF0000u);
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[(pixelFormatOffset + 28)..], opaque ? 0u : 0xFF000000u);
        }

        // The caps field gets extra bits only when more than one mip level is present, mirroring
        // the mip flag in dwFlags.
        BinaryPrimitives.WriteUInt32LittleEndian(outSpan[108..], 0x1000u | (uint)(mipLevels > 1 ? 0x400008 : 0));
        if (isDx10)
        {
            // Read maps 97, 98 and 99 to Bc7, so writing 98 reads back as Bc7.
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[128..], 98);
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[132..], 3);
            BinaryPrimitives.WriteUInt32LittleEndian(outSpan[140..], 1);
        }

        // All mip levels follow the header back to back exactly as passed; nothing is split or
        // padded.
        pixels.CopyTo(outSpan[headerSize..]);
        return file;
    }

    /// <summary>Parses a DDS file, accepting either legacy FourCC or DX10 extended headers.</summary>
    public static DdsImage Read(byte[] file)
    {
        // The 128-byte minimum covers the magic and the full legacy header before any field is
        // read.
        if (file.Length < 128 || BinaryPrimitives.ReadUInt32LittleEndian(file) != 0x20534444)
        {
            throw new GtaAssistantException("Not a DDS file (missing 'DDS ' magic).");
        }

        // The header span excludes the 4-byte magic, so header[8..12] is file offset 12, where
        // Write puts the height, and width follows at 16.
        var header = file.AsSpan(4, 124);
        var height = BinaryPrimitives.ReadInt32LittleEndian(header[8..12]);
        var width = BinaryPrimitives.ReadInt32LittleEndian(header[12..16]);
        var pf = header[72..];
        var pfFlags = BinaryPrimitives.ReadUInt32LittleEndian(pf[4..8]);
        var fourCc = BinaryPrimitives.ReadUInt32LittleEndian(pf[8..12]);
        var rgbBitCount = BinaryPrimitives.ReadUInt32LittleEndian(pf[12..16]);
        var rMask = BinaryPrimitives.ReadUInt32LittleEndian(pf[16..20]);
        var aMask = BinaryPrimitives.ReadUInt32LittleEndian(pf[28..32]);

        // Legacy files start pixels at byte 128; the extended header moves this to 148.
        var pixelStart = 124 + 4;
        TextureFormat format;
        if ((pfFlags & 0x4) != 0)
        {
            // This value means a 20-byte extension follows the legacy header, with its DXGI format
            // in the first four bytes.
            if (fourCc == 808540228)
            {
                var dxgi = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(128, 4));
                pixelStart = 124 + 4 + 20;
                format = dxgi switch
                {
                    70 or 71 or 72 => TextureFormat.Dxt1,
                    73 or 74 or 75 => TextureFormat.Dxt3,
                    76 or 77 or 78 => TextureFormat.Dxt5,
                    79 or 80 or 81 => TextureFormat.Ati1,
                    82 or 83 or 84 => TextureFormat.Ati2,
                    97 or 98 or 99 => TextureFormat.Bc7,
                    28 => TextureFormat.A8B8G8R8,
                    _ => throw new GtaAssistantException($"DDS DXGI format {dxgi} is not supported."),
                };
            }
            else
            {
                // Two FourCC codes are accepted for each of Ati1 and Ati2; any other code is
                // rejected instead of guessed.
                format = fourCc switch
                {
                    0x31545844 => TextureFormat.Dxt1,
                    0x33545844 => TextureFormat.Dxt3,
                    0x35545844 => TextureFormat.Dxt5,
                    0x31495441 or 0x55344342 => TextureFormat.Ati1,
                    0x32495441 or 0x55354342 => TextureFormat.Ati2,
                    _ => throw new GtaAssistantException($"DDS FourCC 0x{fourCc:X8} is not a format this tool can import."),
                };
            }
        }
        else if (rgbBitCount == 32)
        {
            // Red in the third byte is A8R8G8B8, or X8R8G8B8 with no alpha mask. Any other 32-bit
            // layout is taken as A8B8G8R8, including layouts with no alpha mask.
            format = rMask != 0x00FF0000 ? TextureFormat.A8B8G8R8
                : aMask == 0 ? TextureFormat.X8R8G8B8 : TextureFormat.A8R8G8B8;
        }
        else
        {
            throw new GtaAssistantException($"DDS is an uncompressed {rgbBitCount}-bit format this tool can't import — export it as DXT or 32-bit.");
        }

        if (file.Length < pixelStart)
        {
            throw new GtaAssistantException("DDS file has a header but no pixel data.");
        }

        // Pixels holds every mip level after the header; Read does not record the mip count, so
        // callers must work out level sizes from Width, Height and Format.
        return new DdsImage { Width = width, Height = height, Format = format, Pixels = file.AsSpan(pixelStart).ToArray() };
    }
}
