/*
 * Constants and bit layouts of the RPF7 archive and the RSC7 resource container: the two magics,
 * the 24-bit fields of an entry record, and the page-flags words that declare a resource's system
 * and graphics segment sizes and carry its version in their top nibbles.
 */
using System.Buffers.Binary;

namespace GtaAssistant.Rpf;

public static class RpfFormat
{
    /// <summary>The bytes "RPF7" (0x37465052 read little-endian).</summary>
    public static ReadOnlySpan<byte> MagicBytes => "RPF7"u8;

    /// <summary>The bytes "RSC7".</summary>
    public static ReadOnlySpan<byte> ResourceMagic => "RSC7"u8;

    /// <summary>Magic, version, system flags, graphics flags.</summary>
    public const int ResourceHeaderLength = 16;

    public const int ResourceMagicLength = 4;

    /// <summary>Payloads start on 512-byte sectors; entry records store offsets in sectors.</summary>
    public const int SectorSize = 512;

    /// <summary>The smallest page a page-flags word can describe (its base-shift field scales it).</summary>
    private const int BasePageSize = 0x2000;

    public static uint ReadUInt24(ReadOnlySpan<byte> data, int offset)
        => data[offset] | ((uint)data[offset + 1] << 8) | ((uint)data[offset + 2] << 16);

    public static void WriteUInt24(Span<byte> data, int offset, uint value)
    {
        data[offset] = (byte)value;
        data[offset + 1] = (byte)(value >> 8);
        data[offset + 2] = (byte)(value >> 16);
    }

    /// <summary>
    /// The segment size a page-flags word declares: the base page (0x2000 shifted by the low nibble)
    /// times the page counts of bits 4..27, where bit 4 counts 256 base pages, bits 5-6 128, bits 7-10
    /// 64, bits 11-16 32, bits 17-23 16, and bits 24..27 eight, four, two and one.
    /// </summary>
    public static long SizeFromPageFlags(uint flags)
    {
        long pages = ((flags >> 27) & 0x1)
            + (((flags >> 26) & 0x1) << 1)
            + (((flags >> 25) & 0x1) << 2)
            + (((flags >> 24) & 0x1) << 3)
            + (((flags >> 17) & 0x7F) << 4)
            + (((flags >> 11) & 0x3F) << 5)
            + (((flags >> 7) & 0xF) << 6)
            + (((flags >> 5) & 0x3) << 7)
            + (((flags >> 4) & 0x1) << 8);
        return ((long)BasePageSize << (int)(flags & 0xF)) * pages;
    }

    /// <summary>The resource version: the system flags' top nibble, then the graphics flags' top nibble.</summary>
    public static uint ResourceVersionFromFlags(uint systemFlags, uint graphicsFlags)
        => (((systemFlags >> 28) & 0xF) << 4) | ((graphicsFlags >> 28) & 0xF);

    /// <summary>
    /// Page flags declaring the smallest size of at least <paramref name="length"/> bytes that the
    /// smallest workable base page can express, with <paramref name="versionNibble"/> in the top
    /// nibble. The declared size can exceed the length; the segment is zero-padded up to it.
    /// </summary>
    public static uint FlagsFromSize(int length, uint versionNibble)
    {
        var version = (versionNibble & 0xF) << 28;
        for (var shift = 0; shift < 16; shift++)
        {
            var pageSize = (long)BasePageSize << shift;
            var pages = (length + pageSize - 1) / pageSize;
            if ((pages >> 4) > 0x7F)
                continue;

            return version
                | (uint)shift
                | (uint)((pages >> 4) << 17)
                | (uint)(pages & 0x1) << 27
                | (uint)((pages >> 1) & 0x1) << 26
                | (uint)((pages >> 2) & 0x1) << 25
                | (uint)((pages >> 3) & 0x1) << 24;
        }

        throw new ArgumentOutOfRangeException(nameof(length), length, "Too large for one resource segment.");
    }
}
