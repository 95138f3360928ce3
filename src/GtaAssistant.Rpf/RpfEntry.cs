/*
 * One record of an archive's entry table as RpfArchive decodes it: a directory with its child
 * range, or a file with where its payload lies, how large it is and how it is stored.
 */
namespace GtaAssistant.Rpf;

public sealed class RpfEntry
{
    /// <summary>Position of the record in the entry table.</summary>
    public int Index { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>"/"-separated path from the root, e.g. <c>a.rpf/b/c.ytd</c>; unreachable entries get <c>&lt;orphan:N&gt;/name</c>.</summary>
    public string Path { get; init; } = string.Empty;

    public RpfEntryKind Kind { get; init; }

    /// <summary>Index of the directory that lists this entry, or -1 for the root and orphans.</summary>
    public int ParentIndex { get; init; } = -1;

    public int FirstChildIndex { get; init; }

    public int ChildCount { get; init; }

    /// <summary>The decrypted 16-byte table record.</summary>
    public byte[] RawRecord { get; init; } = Array.Empty<byte>();

    /// <summary>Byte offset of the payload in the archive.</summary>
    public long Offset { get; init; }

    /// <summary>Bytes the payload occupies in the archive (a resource's include its 16-byte header).</summary>
    public long SizeOnDisk { get; init; }

    public long UncompressedSize { get; init; }

    public bool IsCompressed { get; init; }

    public bool IsEncrypted { get; init; }

    public uint SystemFlags { get; init; }

    public uint GraphicsFlags { get; init; }

    public bool IsFile => Kind != RpfEntryKind.Directory;

    public bool IsDirectory => Kind == RpfEntryKind.Directory;

    /// <summary>A file that is itself an RPF archive.</summary>
    public bool IsNestedArchive => IsFile && Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase);

    public override string ToString() => Path;
}
