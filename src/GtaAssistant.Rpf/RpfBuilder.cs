/*
 * Writes an RPF7 archive from planned files: bytes, files on disk and entries of other archives.
 * Nothing is read until Write, which lays out directories from the logical paths (each
 * directory's children contiguous in the entry table, sorted by lower-case name), keeps RSC7
 * resources as resource entries, stores or deflates the other files as Compression says, puts
 * every payload on a 512-byte sector and replaces the output only once the whole archive has been
 * written.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf;

public sealed class RpfBuilder
{
    internal const uint DirectoryMarker = 0x7FFFFF00u;

    // Keyed by the normalised logical path; adding a path again replaces the earlier file.
    private readonly Dictionary<string, Planned> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How file payloads are stored; resources are always kept as they are.</summary>
    public RpfCompressionMode Compression { get; init; } = RpfCompressionMode.Auto;

    /// <summary>
    /// The header's encryption marker. Tables and payloads are always written in clear, so a marker
    /// that is not plaintext is written as <see cref="RpfEncryption.None"/>.
    /// </summary>
    public RpfEncryption Marker { get; init; } = RpfEncryption.None;

    /// <summary>Number of distinct files planned.</summary>
    public int Count => _files.Count;

    public bool Contains(string logicalPath) => _files.ContainsKey(Normalize(logicalPath));

    public void AddFile(string logicalPath, byte[] data, bool forceUncompressed)
        => Add(new PendingFile(Normalize(logicalPath), () => data, forceUncompressed));

    public void AddFileFrom(string logicalPath, string sourceFile, bool forceUncompressed = false)
        => Add(new PendingFile(Normalize(logicalPath), () => File.ReadAllBytes(sourceFile), forceUncompressed));

    /// <summary>Plans an entry of another archive; the archive must stay open until <see cref="Write"/>.</summary>
    public void AddEntryFrom(RpfArchive archive, RpfEntry entry, string logicalPath)
        => Add(new PendingFile(Normalize(logicalPath), () => archive.ReadEntry(entry)), archive, entry);

    private void Add(PendingFile file, RpfArchive? archive = null, RpfEntry? entry = null)
        => _files[file.LogicalPath] = new Planned(file, archive, entry);

    private static string Normalize(string logicalPath)
        => logicalPath.Replace('/', '\\').Trim('\\');

    /// <summary>
    /// Writes the archive to a temporary file beside <paramref name="outputPath"/>, then disposes
    /// <paramref name="release"/> (e.g. the archive being replaced, which the planned entries were
    /// read from) and moves the new archive over <paramref name="outputPath"/>.
    /// </summary>
    public BuildResult Write(string outputPath, IDisposable? release = null)
    {
        var nodes = Layout();
        var (names, nameOffsets) = BuildNames(nodes);
        var table = new byte[nodes.Count * 16];
        var result = new BuildResult();

        var temp = outputPath + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                var position = AlignToSector(16L + table.Length + names.Length);
                for (var i = 0; i < nodes.Count; i++)
                {
                    var record = table.AsSpan(i * 16, 16);
                    var node = nodes[i];
                    if (node.File is null)
                    {
                        BinaryPrimitives.WriteUInt32LittleEndian(record[..4], nameOffsets[i]);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[4..8], DirectoryMarker);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[8..12], (uint)node.FirstChild);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[12..16], (uint)node.Children.Count);
                        result.Directories++;
                        continue;
                    }

                    if (nameOffsets[i] > ushort.MaxValue)
                    {
                        throw new RpfUnsupportedException($"Too many file names for one RPF7 archive: '{node.Name}' would start at name offset 0x{nameOffsets[i]:X}, past 0xFFFF.")
                        {
                            SourceName = outputPath,
                            Remedy = "Split the files into several archives.",
                        };
                    }

                    if (position / RpfFormat.SectorSize > 0x7FFFFF)
                    {
                        throw new RpfUnsupportedException($"The archive grows past the 4 GB an RPF7 entry can address, at '{node.Name}'.")
                        {
                            SourceName = outputPath,
                            Remedy = "Split the files into several archives.",
                        };
                    }

                    var payload = Store(node.File);
                    output.Position = position;
                    output.Write(payload.Data, 0, payload.Data.Length);

                    BinaryPrimitives.WriteUInt16LittleEndian(record[..2], (ushort)nameOffsets[i]);
                    var sector = (uint)(position / RpfFormat.SectorSize);
                    if (payload.Resource)
                    {
                        // A size that does not fit 24 bits is written as 0xFFFFFF; readers then bound
                        // the payload by the next one's start.
                        RpfFormat.WriteUInt24(record, 2, (uint)Math.Min(payload.Data.Length, 0xFFFFFF));
                        RpfFormat.WriteUInt24(record, 5, sector | 0x800000u);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[8..12], payload.SystemFlags);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[12..16], payload.GraphicsFlags);
                        result.ResourceEntries++;
                    }
                    else
                    {
                        // The size field holds the deflated length and stays 0 for a stored file.
                        RpfFormat.WriteUInt24(record, 2, payload.Compressed ? (uint)payload.Data.Length : 0);
                        RpfFormat.WriteUInt24(record, 5, sector);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[8..12], (uint)payload.UncompressedSize);
                        BinaryPrimitives.WriteUInt32LittleEndian(record[12..16], 0);
                        if (payload.Compressed)
                            result.CompressedEntries++;
                    }

                    result.Files++;
                    position = AlignToSector(position + payload.Data.Length);
                }

                // The last payload is padded out to a whole sector too.
                output.SetLength(position);

                var header = new byte[16];
                RpfFormat.MagicBytes.CopyTo(header);
                BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4, 4), nodes.Count);
                BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8, 4), names.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12, 4), (uint)(Marker.IsPlaintext() ? Marker : RpfEncryption.None));
                output.Position = 0;
                output.Write(header, 0, header.Length);
                output.Write(table, 0, table.Length);
                output.Write(names, 0, names.Length);
                result.OutputBytes = output.Length;
            }

            release?.Dispose();
            File.Move(temp, outputPath, true);
            return result;
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The entry table order: the root first, then each directory's children as one contiguous run,
    /// directories taken in table order.
    /// </summary>
    private List<Node> Layout()
    {
        var root = new Node(string.Empty, null);
        foreach (var planned in _files.Values)
        {
            var parts = planned.File.LogicalPath.Split('\\');
            var directory = root;
            for (var i = 0; i < parts.Length - 1; i++)
            {
                if (!directory.Children.TryGetValue(parts[i], out var child))
                    directory.Children[parts[i]] = child = new Node(parts[i], null);
                directory = child;
            }

            directory.Children[parts[^1]] = new Node(parts[^1], planned);
        }

        var nodes = new List<Node> { root };
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].File is not null)
                continue;

            nodes[i].FirstChild = nodes.Count;
            nodes.AddRange(nodes[i].Children.Values.OrderBy(static n => n.Name.ToLowerInvariant(), StringComparer.Ordinal));
        }

        return nodes;
    }

    /// <summary>NUL-terminated names, each spelling once, padded to 16 bytes; the root's empty name is at 0.</summary>
    private static (byte[] Names, uint[] Offsets) BuildNames(List<Node> nodes)
    {
        var names = new MemoryStream();
        var seen = new Dictionary<string, uint>(StringComparer.Ordinal);
        var offsets = new uint[nodes.Count];
        for (var i = 0; i < nodes.Count; i++)
        {
            if (!seen.TryGetValue(nodes[i].Name, out var offset))
            {
                seen[nodes[i].Name] = offset = (uint)names.Length;
                var bytes = Encoding.UTF8.GetBytes(nodes[i].Name);
                names.Write(bytes, 0, bytes.Length);
                names.WriteByte(0);
            }

            offsets[i] = offset;
        }

        names.SetLength((names.Length + 15) & ~15L);
        return (names.ToArray(), offsets);
    }

    /// <summary>Reads one planned file and decides how it is stored.</summary>
    private Payload Store(Planned planned)
    {
        if (Compression == RpfCompressionMode.Preserve && planned.Entry is { IsEncrypted: false } entry)
        {
            var stored = planned.Archive!.ReadStored(entry);
            return new Payload(stored, entry.Kind == RpfEntryKind.ResourceFile, entry.IsCompressed, entry.UncompressedSize, entry.SystemFlags, entry.GraphicsFlags);
        }

        var data = planned.File.Read();
        if (data.Length >= RpfFormat.ResourceHeaderLength && RageResource.LooksLikeResource(data))
        {
            return new Payload(data, true, false, data.Length,
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12, 4)));
        }

        // A nested archive stays stored so it can be opened in place.
        if (Compression == RpfCompressionMode.Auto && !planned.File.ForceUncompressed
            && !planned.File.LogicalPath.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
        {
            using var deflated = new MemoryStream();
            using (var deflate = new DeflateStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(data, 0, data.Length);
            }

            // Deflating that does not shrink the file, or overflows the 24-bit size field, is not kept.
            if (deflated.Length < data.Length && deflated.Length <= 0xFFFFFF)
                return new Payload(deflated.ToArray(), false, true, data.Length, 0, 0);
        }

        return new Payload(data, false, false, data.Length, 0, 0);
    }

    private static long AlignToSector(long position)
        => (position + RpfFormat.SectorSize - 1) / RpfFormat.SectorSize * RpfFormat.SectorSize;

    private sealed record Planned(PendingFile File, RpfArchive? Archive, RpfEntry? Entry);

    private readonly record struct Payload(byte[] Data, bool Resource, bool Compressed, long UncompressedSize, uint SystemFlags, uint GraphicsFlags);

    private sealed class Node(string name, Planned? file)
    {
        public string Name { get; } = name;

        public Planned? File { get; } = file;

        public Dictionary<string, Node> Children { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int FirstChild { get; set; }
    }
}
