using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Meta;

/// <summary>
/// A field of a RAGE meta structure definition: its name hash, where it lives, its type, and (for
/// pointers/enums/structures) the referent.
/// </summary>
public readonly record struct MetaField(
    uint NameHash,
    int Offset,
    MetaFieldType Type,
    short ReferenceTypeIndex,
    uint ReferenceKey)
{
    /// <summary>The name hash that marks an array-info field.</summary>
    public const uint ArrayInfoNameHash = 256;

    public bool IsArrayInfo => NameHash == ArrayInfoNameHash;
}

public sealed class MetaStructure
{
    public required uint NameHash { get; init; }
    public required int Size { get; init; }
    public required MetaField[] Fields { get; init; }

    public override string ToString() => $"{MetaNames.Resolve(NameHash)} ({Size} B, {Fields.Length} fields)";
}

public sealed class MetaEnum
{
    public required uint NameHash { get; init; }
    public required (uint NameHash, int Value)[] Entries { get; init; }

    public string? Find(int value)
    {
        foreach (var (nameHash, entryValue) in Entries)
            if (entryValue == value)
                return MetaNames.Resolve(nameHash);
        return null;
    }
}

public sealed class MetaBlock
{
    public required uint StructureNameHash { get; init; }
    public required byte[] Data { get; init; }
}
