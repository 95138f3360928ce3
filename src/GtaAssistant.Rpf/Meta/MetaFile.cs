using System.Buffers.Binary;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Meta;

/// <summary>
/// A decoded Meta (META) file.
///
/// <para>
/// A Meta file is RAGE's reflection-based serializer: it carries a set of <i>structure</i> and
/// <i>enum</i> schemas, plus data blocks that are populated using those schemas.
/// </para>
///
/// <para>
/// Layout, as serialised: a 112-byte header that addresses the structure, enum and block info
/// tables by virtual offset. All multi-byte values are little-endian.
/// </para>
/// </summary>
public sealed class MetaFile
{
    /// <summary>The little-endian magic at offset 0x10 of the system segment.</summary>
    public const uint Magic = 0x50524430;

    private const int HeaderSize = 112;

    private const long SystemBase = 0x50000000;

    private MetaFile(string name, uint rootStructureHash, int rootBlockIndex, MetaStructure[] structures,
                     MetaEnum[] enums, MetaBlock[] blocks)
    {
        Name = name;
        RootStructureHash = rootStructureHash;
        RootBlockIndex = rootBlockIndex;
        Structures = structures;
        Enums = enums;
        Blocks = blocks;
    }

    /// <summary>The file name, for diagnostics.</summary>
    public string Name { get; }

    /// <summary>The structure the root block is an instance of; <see cref="MetaNames.Resolve"/> names it.</summary>
    public uint RootStructureHash { get; }

    /// <summary>The block holding the root instance.</summary>
    public int RootBlockIndex { get; }

    /// <summary>All structure schemas in the file.</summary>
    public MetaStructure[] Structures { get; }

    /// <summary>All enum schemas in the file.</summary>
    public MetaEnum[] Enums { get; }

    /// <summary>All data blocks in the file.</summary>
    public MetaBlock[] Blocks { get; }

    /// <summary>The root structure's name, or its hash when unknown.</summary>
    public string RootName => MetaNames.Resolve(RootStructureHash);

    /// <summary>The schema with the given name hash, or <c>null</c>.</summary>
    public MetaStructure? Structure(uint nameHash) => Structures.FirstOrDefault(s => s.NameHash == nameHash);

    /// <summary>The enum with the given name hash, or <c>null</c>.</summary>
    public MetaEnum? Enum(uint nameHash) => Enums.FirstOrDefault(e => e.NameHash == nameHash);

    /// <summary>
    /// The block at the given index, or <c>null</c> where the index is out of range.
    ///
    /// <para>
    /// Every index in a Meta file is stored off by one, with <c>0</c> as the null value; callers
    /// are expected to have already subtracted one.
    /// </para>
    /// </summary>
    public MetaBlock? Block(int index) => index < 0 || index >= Blocks.Length ? null : Blocks[index];

    /// <summary>
    /// Whether <paramref name="resource"/> is a Meta container.
    ///
    /// <para>
    /// Sniffs the magic directly rather than trusting the extension or the resource type, since one
    /// format's files routinely end up behind another's name.
    /// </para>
    /// </summary>
    public static bool IsMeta(RageResource resource) =>
        resource.SystemSegment.Length >= HeaderSize
        && BinaryPrimitives.ReadUInt32LittleEndian(resource.SystemSegment.Slice(0x10, 4)) == Magic;

    /// <summary>
    /// Parses the Meta container inside an already-decoded resource.
    ///
    /// <para>
    /// Typed failures carry the resource's archive name as <see cref="GtaAssistantException.SourceName"/>.
    /// </para>
    /// </summary>
    public static MetaFile Read(RageResource resource)
    {
        var system = resource.SystemSegment;
        if (system.Length < HeaderSize)
        {
            throw new RpfParseException($"'{resource.Name}' has a {system.Length}-byte system segment, " +
                                        "too small for a Meta header.")
            {
                SourceName = resource.Name,
            };
        }

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(system.Slice(0x10, 4));
        if (magic != Magic)
        {
            throw new RpfParseException(
                $"'{resource.Name}' is not a Meta container: expected 0x{Magic:X8} at offset 0x10, found 0x{magic:X8}.")
            {
                SourceName = resource.Name,
                Offset = 0x10,
                Remedy = "The file may use the PSO ('PSIN') or RBF container instead.",
            };
        }

        int rootBlockIndex = BinaryPrimitives.ReadInt32LittleEndian(system.Slice(0x1C, 4));
        long structuresOffset = BinaryPrimitives.ReadInt64LittleEndian(system.Slice(0x20, 8));
        long enumsOffset = BinaryPrimitives.ReadInt64LittleEndian(system.Slice(0x28, 8));
        long blocksOffset = BinaryPrimitives.ReadInt64LittleEndian(system.Slice(0x30, 8));
        int structureCount = BinaryPrimitives.ReadInt16LittleEndian(system.Slice(0x48, 2));
        int enumCount = BinaryPrimitives.ReadInt16LittleEndian(system.Slice(0x4A, 2));
        int blockCount = BinaryPrimitives.ReadInt16LittleEndian(system.Slice(0x4C, 2));

        MetaStructure[] structures = ReadStructures(system, resource.Name, structuresOffset, structureCount);
        MetaEnum[] enums = ReadEnums(system, resource.Name, enumsOffset, enumCount);
        MetaBlock[] blocks = ReadBlocks(system, resource.Name, blocksOffset, blockCount);

        uint rootHash = rootBlockIndex >= 1 && rootBlockIndex <= blocks.Length
            ? blocks[rootBlockIndex - 1].StructureNameHash
            : 0u;

        return new MetaFile(resource.Name, rootHash, rootBlockIndex - 1, structures, enums, blocks);
    }

    private static MetaStructure[] ReadStructures(ReadOnlySpan<byte> system, string name, long offset, int count)
    {
        var structures = new MetaStructure[Math.Max(count, 0)];
        for (int i = 0; i < structures.Length; i++)
        {
            const int InfoSize = 32;
            var info = Slice(system, name, offset + i * InfoSize, InfoSize, "structure info");

            uint nameHash = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(0x00, 4));
            long fieldsOffset = BinaryPrimitives.ReadInt64LittleEndian(info.Slice(0x10, 8));
            int fieldCount = BinaryPrimitives.ReadInt16LittleEndian(info.Slice(0x1E, 2));
            int size = BinaryPrimitives.ReadInt32LittleEndian(info.Slice(0x18, 4));

            var fields = new MetaField[Math.Max(fieldCount, 0)];
            for (int f = 0; f < fields.Length; f++)
            {
                const int FieldSize = 16;
                var raw = Slice(system, name, fieldsOffset + f * FieldSize, FieldSize, "structure field");
                fields[f] = new MetaField(
                    NameHash: BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(0x00, 4)),
                    Offset: BinaryPrimitives.ReadInt32LittleEndian(raw.Slice(0x04, 4)),
                    Type: (MetaFieldType)raw[0x08],
                    ReferenceTypeIndex: BinaryPrimitives.ReadInt16LittleEndian(raw.Slice(0x0A, 2)),
                    ReferenceKey: BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(0x0C, 4)));
            }

            structures[i] = new MetaStructure { NameHash = nameHash, Size = size, Fields = fields };
        }
        return structures;
    }

    private static MetaEnum[] ReadEnums(ReadOnlySpan<byte> system, string name, long offset, int count)
    {
        var enums = new MetaEnum[Math.Max(count, 0)];
        for (int i = 0; i < enums.Length; i++)
        {
            const int InfoSize = 24;
            var info = Slice(system, name, offset + i * InfoSize, InfoSize, "enum info");

            uint nameHash = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(0x00, 4));
            long entriesOffset = BinaryPrimitives.ReadInt64LittleEndian(info.Slice(0x08, 8));
            int entryCount = BinaryPrimitives.ReadInt32LittleEndian(info.Slice(0x10, 4));

            var entries = new (uint NameHash, int Value)[Math.Max(entryCount, 0)];
            for (int e = 0; e < entries.Length; e++)
            {
                const int EntrySize = 8;
                var raw = Slice(system, name, entriesOffset + e * EntrySize, EntrySize, "enum entry");
                entries[e] = (BinaryPrimitives.ReadUInt32LittleEndian(raw.Slice(0x00, 4)),
                              BinaryPrimitives.ReadInt32LittleEndian(raw.Slice(0x04, 4)));
            }

            enums[i] = new MetaEnum { NameHash = nameHash, Entries = entries };
        }
        return enums;
    }

    private static MetaBlock[] ReadBlocks(ReadOnlySpan<byte> system, string name, long offset, int count)
    {
        var blocks = new MetaBlock[Math.Max(count, 0)];
        for (int i = 0; i < blocks.Length; i++)
        {
            const int InfoSize = 16;
            var info = Slice(system, name, offset + i * InfoSize, InfoSize, "data block");

            int size = BinaryPrimitives.ReadInt32LittleEndian(info.Slice(0x04, 4));
            long dataOffset = BinaryPrimitives.ReadInt64LittleEndian(info.Slice(0x08, 8));
            blocks[i] = new MetaBlock
            {
                StructureNameHash = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(0x00, 4)),
                Data = Slice(system, name, dataOffset, size, "block data").ToArray(),
            };
        }
        return blocks;
    }

    /// <summary>
    /// A range of the system segment, addressed by its <i>virtual</i> offset.
    ///
    /// <para>
    /// Every offset in the system segment is a virtual address, so subtracting
    /// <see cref="SystemBase"/> recovers the position within the segment.
    /// </para>
    /// </summary>
    private static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> system, string name, long virtualOffset, int length, string what)
    {
        long start = virtualOffset - SystemBase;
        if (length < 0 || start < 0 || start + length > system.Length)
        {
            throw new RpfParseException(
                $"A {what} in '{name}' points at bytes {start}..{start + length} of a {system.Length}-byte system segment.")
            {
                SourceName = name,
                Offset = start,
                Remedy = "The file is truncated or is not the format it claims.",
            };
        }
        return system.Slice((int)start, length);
    }
}
