using System.Buffers.Binary;
using System.IO.Compression;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf;

/// <summary>
/// One RAGE resource — the unit that sits as a deflated blob inside an RPF archive and that every
/// game asset (.ydr, .ytd, .ybn, .yld, ...) is made of.
///
/// <para>A resource is a 16-byte <c>RSC7</c> container wrapping a single deflate stream. The
/// inflated body is nominally two concatenated segments — an rsc7-layout “system” segment
/// followed by the “graphics” segment. The header's two page-flags words declare those two
/// sizes separately. Locating a model inside the body is the job of each resource format's own
/// reader, so nothing in this class assumes what format the body holds.</para>
///
/// <para>Layout (see <c>CodeWalker.GameFiles.ResourceDataReader</c>):</para>
///
/// <code>
///   offset  size  field
///        0     4  magic            = 52534337  'RSC7'
///        4     4  version          u32, little-endian
///        8     4  systemFlags      u32, little-endian
///       12     4  graphicsFlags    u32, little-endian
///       16     ~  deflate stream   the body; raw deflate, no zlib wrapper
/// </code>
/// </summary>
public sealed class RageResource
{
    private readonly byte[] _inflated;

    private RageResource(string name, uint version, uint systemFlags, uint graphicsFlags,
        long storedLength, byte[] inflated)
    {
        Name = name;
        Version = version;
        SystemFlags = systemFlags;
        GraphicsFlags = graphicsFlags;
        StoredLength = storedLength;
        _inflated = inflated;
    }

    /// <summary>The resource's name, taken from its RPF entry (e.g. <c>Prop_Baseball_01.ydr</c>); the wrapper stores no name of its own.</summary>
    public string Name { get; }

    /// <summary>The raw version <c>u32</c> from the header. Opaque — see <see cref="RpfFormat.ResourceVersionFromFlags"/>.</summary>
    public uint Version { get; }

    /// <summary>The raw system flags <c>u32</c> from the header's page-flags word.</summary>
    public uint SystemFlags { get; }

    /// <summary>The raw graphics flags <c>u32</c> from the header's page-flags word. Zero when the resource is everything-in-the-system-segment.</summary>
    public uint GraphicsFlags { get; }

    /// <summary>The length of the deflate stream as stored, header excluded.</summary>
    public long StoredLength { get; }

    // -- the two segments, as the header declares them -------------------------------------------

    /// <summary>Declared size of the system segment, from the header flags (not from the body).</summary>
    public long SystemSize => RpfFormat.SizeFromPageFlags(SystemFlags);

    /// <summary>Declared size of the graphics segment, from the header flags (not from the body).</summary>
    public long GraphicsSize => RpfFormat.SizeFromPageFlags(GraphicsFlags);

    /// <summary>Declared total (<see cref="SystemSize"/> + <see cref="GraphicsSize"/>), which the RPF directory entry also reports as its uncompressed size.</summary>
    public long DeclaredSize => SystemSize + GraphicsSize;

    /// <summary>The inflated body's actual length. Compare with <see cref="DeclaredSize"/> to detect a file whose header disagrees with its data.</summary>
    public long InflatedSize => _inflated.Length;

    /// <summary>True if the inflated body is exactly as long as the header declares — the common, well-formed case.</summary>
    public bool SizeMatchesFlags => InflatedSize == DeclaredSize;

    /// <summary>True if the stored version nibbles in the header agree with the version derived from the flags.</summary>
    public bool VersionMatchesFlags => Version == RpfFormat.ResourceVersionFromFlags(SystemFlags, GraphicsFlags);

    // -- the inflated body -----------------------------------------------------------------------

    /// <summary>
    /// The inflated body's first <see cref="SystemSize"/> bytes, clamped to what inflation actually
    /// produced. Empty for a resource declaring a zero-byte system segment.
    /// </summary>
    public ReadOnlySpan<byte> SystemSegment => _inflated.AsSpan(0, (int)Math.Min(SystemSize, InflatedSize));

    /// <summary>
    /// The inflated body's bytes after the <see cref="SystemSegment"/>. Empty for any resource whose
    /// inflated body is no larger than its declared system segment — most single-segment smaller
    /// assets — and, defensively, for any body shorter than its declared system segment too.
    /// </summary>
    public ReadOnlySpan<byte> GraphicsSegment
    {
        get
        {
            var systemLength = Math.Min(SystemSize, InflatedSize);
            var graphicsLength = Math.Min(GraphicsSize, InflatedSize - systemLength);
            return graphicsLength > 0
                ? _inflated.AsSpan((int)systemLength, (int)graphicsLength)
                : ReadOnlySpan<byte>.Empty;
        }
    }

    /// <summary>
    /// The whole inflated body, both segments back to back — a zero-copy view of the same buffer
    /// <see cref="SystemSegment"/> and <see cref="GraphicsSegment"/> are both drawn from. Every
    /// offset-resolution helper in this class indexes into this, not into either segment alone
    /// (see <see cref="AbsoluteOffset"/>).
    /// </summary>
    public ReadOnlySpan<byte> Data => _inflated;

    /// <summary>
    /// Resolves an RSC7 virtual block pointer to an offset into <see cref="Data"/>, or <see
    /// langword="null"/> if the pointer names neither segment or points past the end of the
    /// inflated body.
    ///
    /// <para>The pointer's bits above the low 28 name the segment (<c>5</c> = system, <c>6</c> =
    /// graphics), the low 28 bits the offset within it, and a segment contributes its
    /// <em>declared</em> header size to the offset into <see cref="Data"/> — the second segment
    /// always starts at the first's declared size, even when the inflated body turned out shorter
    /// than that declaration (see <see cref="InflatedSize"/>).</para>
    /// </summary>
    public int? AbsoluteOffset(ulong pointer)
    {
        var relative = (long)(pointer & 0x0FFFFFFF);
        long segmentStart = (pointer >> 28) switch
        {
            5 => 0,
            6 => SystemSize,
            _ => -1, // unrecognized segment tag — not a valid RSC7 virtual pointer
        };
        if (segmentStart < 0 || relative < 0)
        {
            return null; // unrecognized segment tag, or offset bits that don't fit an Int64 (defensive — the 28-bit mask makes this unreachable)
        }
        var offset = segmentStart + relative;
        return offset < InflatedSize ? (int)offset : null; // a negative offset can't get here: segmentStart + a non-negative relative is never negative
    }

    // -- writing ---------------------------------------------------------------------------------

    /// <summary>
    /// Re-serializes the resource with a new inflated body, preserving the version and both flags
    /// words — for callers replacing a resource's contents in place. <paramref name="body"/> must be
    /// exactly as long as the current inflated body; see <see cref="Assemble"/> for building a
    /// resource from two fresh segments of any size.
    /// </summary>
    public byte[] Repack(ReadOnlySpan<byte> body)
    {
        if (body.Length != _inflated.Length)
        {
            throw new GtaAssistantException(
                $"Repack expects a {_inflated.Length}-byte body, got {body.Length}. " +
                "In-place edits must not change any segment's size.");
        }

        using var output = new MemoryStream();
        Span<byte> header = stackalloc byte[RpfFormat.ResourceHeaderLength];
        RpfFormat.ResourceMagic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(4, 4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(8, 4), SystemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(12, 4), GraphicsFlags);
        output.Write(header);
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(body);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Builds a resource from two fresh segments, choosing each segment's page flags from its size
    /// (see <see cref="RpfFormat.FlagsFromSize"/>). Each segment is zero-padded up to the size its
    /// flags declare, and the header version is derived from both flags words.
    /// </summary>
    public static byte[] Assemble(ReadOnlySpan<byte> system, ReadOnlySpan<byte> graphics,
        uint systemVersionNibble, uint graphicsVersionNibble)
    {
        var systemFlags = RpfFormat.FlagsFromSize(system.Length, systemVersionNibble);
        var graphicsFlags = RpfFormat.FlagsFromSize(graphics.Length, graphicsVersionNibble);

        var systemSize = RpfFormat.SizeFromPageFlags(systemFlags);
        var graphicsSize = RpfFormat.SizeFromPageFlags(graphicsFlags);

        var full = new byte[systemSize + graphicsSize]; // zero-initialized — see RpfFormat.FlagsFromSize
        system.CopyTo(full);
        graphics.CopyTo(full.AsSpan((int)systemSize));

        using var output = new MemoryStream();
        Span<byte> header = stackalloc byte[RpfFormat.ResourceHeaderLength];
        RpfFormat.ResourceMagic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(4, 4), RpfFormat.ResourceVersionFromFlags(systemFlags, graphicsFlags));
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(8, 4), systemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(12, 4), graphicsFlags);
        output.Write(header);
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(full);
        }

        return output.ToArray();
    }

    // -- loading ---------------------------------------------------------------------------------

    /// <summary>True if <paramref name="header"/>'s first four bytes are the RSC7 magic — the cheap sniff a loader needs before ever trying to decompress.</summary>
    public static bool LooksLikeResource(ReadOnlySpan<byte> header) =>
        header.Length >= RpfFormat.ResourceMagicLength && header[..RpfFormat.ResourceMagicLength].SequenceEqual(RpfFormat.ResourceMagic);

    /// <summary>
    /// True if the file at <paramref name="path"/> can be opened and its first four bytes are the
    /// RSC7 magic — a cheap check that skips non-resource files without throwing on
    /// unreadable/too-short files the way <see cref="OpenFile"/> deliberately does.
    /// </summary>
    public static bool IsResourceFile(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            Span<byte> header = stackalloc byte[RpfFormat.ResourceMagicLength];
            return file.ReadAtLeast(header, RpfFormat.ResourceMagicLength, throwOnEndOfStream: false)
                   == RpfFormat.ResourceMagicLength
                   && LooksLikeResource(header);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Reads a resource from disk, taking its name from the file name — the same name every directory entry stored inside an RPF would give it.</summary>
    public static RageResource OpenFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new GtaAssistantException($"Resource not found: {path}")
            {
                SourceName = path,
                Remedy = "Check the path and that the file is readable.",
            };
        }

        return Read(File.ReadAllBytes(path), Path.GetFileName(path));
    }

    /// <summary>Reads a resource from in-memory bytes (e.g. one just extracted from an RPF).</summary>
    public static RageResource Read(ReadOnlySpan<byte> data, string name)
    {
        if (data.Length < RpfFormat.ResourceHeaderLength)
        {
            throw new RpfParseException($"File is {data.Length} bytes, smaller than the {RpfFormat.ResourceHeaderLength}-byte RSC7 header.")
            {
                SourceName = name,
            };
        }

        if (!LooksLikeResource(data))
        {
            throw new RpfParseException(
                $"Not a RAGE resource: expected magic 52534337 ('RSC7') but found {Convert.ToHexString(data[..4])} at offset 0x0.")
            {
                SourceName = name,
                Offset = 0,
                Remedy = "The file is not an RSC7 resource, or is not the format its extension claims.",
            };
        }

        var version = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4, 4));
        var systemFlags = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, 4));
        var graphicsFlags = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12, 4));

        var compressed = data[RpfFormat.ResourceHeaderLength..];
        byte[] inflated;
        try
        {
            using var source = new MemoryStream(compressed.ToArray(), writable: false);
            using var deflate = new DeflateStream(source, CompressionMode.Decompress);
            using var target = new MemoryStream();
            deflate.CopyTo(target);
            inflated = target.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException) // Mono's inflater throws IOException
        {
            throw new RpfParseException($"The body of '{name}' is not a valid raw-deflate stream.", ex)
            {
                SourceName = name,
                Offset = RpfFormat.ResourceHeaderLength,
                Remedy = "The file is truncated or corrupt.",
            };
        }

        return new RageResource(name, version, systemFlags, graphicsFlags, compressed.Length, inflated);
    }

    /// <summary>What the editor shows for a loose resource file: its header, sizes and whether they agree, and what it holds.</summary>
    public static object Identify(string path)
    {
        var resource = OpenFile(path);
        return new
        {
            name = resource.Name,
            version = resource.Version,
            systemSize = resource.SystemSize,
            graphicsSize = resource.GraphicsSize,
            storedLength = resource.StoredLength,
            inflatedSize = resource.InflatedSize,
            sizeMatchesFlags = resource.SizeMatchesFlags,
            versionMatchesFlags = resource.VersionMatchesFlags,
            kind = Meta.MetaFile.IsMeta(resource) ? "meta" : Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
        };
    }

    public override string ToString() => $"{Name} (RSC7 v{Version}, system {SystemSize} B, graphics {GraphicsSize} B)";
}
