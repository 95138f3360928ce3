/*
 * Opens RPF7 archives from a file or an in-memory buffer, checks the 16-byte header, and turns the
 * entry and name tables into a flat list of RpfEntry objects. When the archive is encrypted and
 * the keys support its scheme, both tables are decrypted first. Open drives the parsing: it checks
 * size and magic, then calls Decode, which walks the directory tree from entry 0 and afterwards
 * parses any entries the walk never reached. The archive keeps its data source and keys so that
 * ReadEntry, CopyEntryTo and OpenNested can later slice, decrypt, rebuild resource headers and
 * inflate single payloads. Dispose releases the source only when the archive owns it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using GtaAssistant.Core;
using GtaAssistant.Rpf.Crypto;

namespace GtaAssistant.Rpf;

public sealed class RpfArchive : IDisposable
{
    /// <summary>
    /// Every payload read goes through this source, so it must stay open for as long as entries are
    /// read or nested archives built on it are used.
    /// </summary>
    private readonly IRpfDataSource _source;
    /// <summary>
    /// Decides whether Dispose closes the source; every shown factory passes true.
    /// </summary>
    private readonly bool _ownsSource;
    /// <summary>
    /// Handed down unchanged to nested archives so their tables and payloads decrypt with the same
    /// material.
    /// </summary>
    private readonly GtaKeys _keys;

    /// <summary>
    /// Only Open builds instances, with entries already decoded; declaredEntryCount keeps the
    /// header's count even when entries is empty because the keys could not decrypt the table.
    /// </summary>
    private RpfArchive(
        IRpfDataSource source,
        bool ownsSource,
        string name,
        RpfEncryption encryption,
        IReadOnlyList<RpfEntry> entries,
        int declaredEntryCount,
        int namesLength,
        GtaKeys keys)
    {
        _source = source;
        _ownsSource = ownsSource;
        _keys = keys;
        Name = name;
        Encryption = encryption;
        Entries = entries;
        DeclaredEntryCount = declaredEntryCount;
        NamesLength = namesLength;
    }

    public string Name { get; }

    public long Length => _source.Length;

    public RpfEncryption Encryption { get; }

    /// <summary>
    /// Can differ from Entries.Count, which is zero for an encrypted archive the keys don't
    /// support.
    /// </summary>
    public int DeclaredEntryCount { get; }

    public int NamesLength { get; }

    public IReadOnlyList<RpfEntry> Entries { get; }

    public IEnumerable<RpfEntry> Files => Entries.Where(static e => e.IsFile);

    public IEnumerable<RpfEntry> Directories => Entries.Where(static e => e.IsDirectory);

    /// <summary>
    /// Plaintext and CitizenFx archives are always supported; NG and AES depend on the keys; any
    /// other value, such as an unknown number cast from the header, is unsupported.
    /// </summary>
    public RpfSupportLevel SupportLevel => Encryption switch
    {
        RpfEncryption.None or RpfEncryption.CitizenFx => RpfSupportLevel.Supported,
        RpfEncryption.Ng or RpfEncryption.Aes => CanDecrypt ? RpfSupportLevel.Supported : RpfSupportLevel.Unsupported,
        _ => RpfSupportLevel.Unsupported,
    };

    /// <summary>
    /// Every payload read and OpenNested checks this first, so a false value blocks all access to
    /// file contents.
    /// </summary>
    public bool CanDecrypt
        => Encryption.IsPlaintext() || (_keys?.Supports(Encryption) ?? false);

    public GtaKeys Keys => _keys;

    /// <summary>
    /// Checks existence first so a missing file gives a friendly GtaAssistantException instead of
    /// an I/O error from the mapping.
    /// </summary>
    public static RpfArchive OpenFile(string path, GtaKeys? keys = null)
    {
        if (!File.Exists(path))
        {
            throw new GtaAssistantException($"Archive not found: {path}") { SourceName = path, Remedy = "Check the path and that the file is readable." };
        }

        var source = new MappedFileDataSource(path);
        // If parsing throws, the mapped source is disposed here because no archive will exist to
        // own it.
        try
        {
            return Open(source, ownsSource: true, Path.GetFileName(path), keys);
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    public static RpfArchive OpenBuffer(ReadOnlyMemory<byte> data, string name, GtaKeys? keys = null)
        => Open(new MemoryDataSource(data), ownsSource: true, name, keys);

    /// <summary>
    /// Keys fall back to GtaKeys.Default, so every archive built here holds a key set even when the
    /// caller passed null.
    /// </summary>
    private static RpfArchive Open(IRpfDataSource source, bool ownsSource, string name, GtaKeys? keys)
    {
        keys ??= GtaKeys.Default;

        // Anything shorter than the fixed 16-byte header is rejected before any read, so the
        // header read below can't run past the end.
        if (source.Length < 16)
        {
            throw new RpfParseException($"Archive is {source.Length} bytes, smaller than the 16-byte RPF7 header.")
            {
                SourceName = name,
            };
        }

        Span<byte> header = stackalloc byte[16];
        source.Read(0, header);

        // The first four bytes must equal RpfFormat.MagicBytes; the hex of what was found goes
        // into the message to help diagnose non-RPF files.
        if (!header[..4].SequenceEqual(RpfFormat.MagicBytes))
        {
            var magic = Convert.ToHexString(header[..4]);
            throw new RpfParseException(
                $"Not an RPF7 archive: expected magic 37465052 ('RPF7' little-endian) but found {magic} at offset 0x0.")
            {
                SourceName = name,
                Offset = 0,
                Remedy = "Verify the file is a GTA V .rpf and is not truncated or encrypted at rest.",
            };
        }

        // Header layout: bytes 4–7 entry count, 8–11 name-table length with its top bit masked
        // off, 12–15 the encryption value.
        var entryCount = BinaryPrimitives.ReadInt32LittleEndian(header[4..8]);
        var namesLength = (int)(BinaryPrimitives.ReadUInt32LittleEndian(header[8..12]) & 0x7FFFFFFFu);
        var encryption = (RpfEncryption)BinaryPrimitives.ReadUInt32LittleEndian(header[12..16]);

        // The entry count is read as signed, so a value with its top bit set shows up as negative
        // and is rejected here, before it can size any array.
        if (entryCount < 0 || namesLength < 0)
        {
            throw new RpfParseException($"Header declares a negative size (entryCount={entryCount}, namesLength={namesLength}).")
            {
                SourceName = name,
                Offset = 4,
            };
        }

        // Worked in long so the sum can't overflow; for example 3 entries and a 40-byte name table
        // need 16 + 48 + 40 = 104 bytes.
        var requiredEnd = 16L + ((long)entryCount * 16L) + namesLength;
        if (requiredEnd > source.Length)
        {
            throw new RpfParseException(
                $"Entry table exceeds archive boundary: header declares {entryCount} entries plus a {namesLength}-byte name table, " +
                $"ending at offset 0x{requiredEnd:X}, but the archive is only 0x{source.Length:X} bytes.")
            {
                SourceName = name,
                Offset = requiredEnd,
                Remedy = "The archive is truncated or the header is corrupt.",
            };
        }

        // An encrypted archive whose scheme the keys don't support still opens, with an empty
        // entry list, so callers can inspect its header and SupportLevel.
        IReadOnlyList<RpfEntry> entries = !encryption.IsPlaintext() && keys?.Supports(encryption) != true ? Array.Empty<RpfEntry>() : Decode(source, name, entryCount, namesLength, encryption, keys);

        return new RpfArchive(source, ownsSource, name, encryption, entries, entryCount, namesLength, keys);
    }

    /// <summary>
    /// Builds one RpfEntry per table slot, indexed the same as the table, so an entry's Index,
    /// ParentIndex and FirstChildIndex can all be used to look up entries.
    /// </summary>
    private static IReadOnlyList<RpfEntry> Decode(
        IRpfDataSource source,
        string name,
        int entryCount,
        int namesLength,
        RpfEncryption encryption,
        GtaKeys keys)
    {
        // The name table starts right after the entry table, at 16 + entryCount × 16; the size
        // check in Open keeps both reads inside the source.
        var tableLength = entryCount * 16;
        var table = new byte[tableLength];
        source.Read(16, table);

        var names = new byte[namesLength];
        source.Read(16 + tableLength, names);

        // Both tables are decrypted in place before any parsing, and only the entry table is then
        // checked, because a wrong key yields garbage without throwing.
        if(!encryption.IsPlaintext() && keys is not null)
        {
            Decrypt(table, name, source.Length, encryption, keys);
            Decrypt(names, name, source.Length, encryption, keys);
            VerifyDecryption(table, name, encryption);
        }

        // Splits each 16-byte record into four little-endian words once, so both passes below can
        // read them without re-slicing.
        var records = new (uint NameOffset, uint SecondWord, uint ThirdWord, uint FourthWord)[entryCount];
        for(var i = 0; i < entryCount; i++)
        {
            var record = table.AsSpan(i * 16, 16);
            records[i] = (
                BinaryPrimitives.ReadUInt32LittleEndian(record[..4]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[4..8]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[8..12]),
                BinaryPrimitives.ReadUInt32LittleEndian(record[12..16]));
        }

        // Payload start offsets of all files; a file's size can be bounded by the next payload start.
        var payloadStarts = new SortedSet<long>();
        for(var i = 0; i < entryCount; i++)
        {
            // Directories have no payload, so only file records add a start offset.
            if(records[i].SecondWord == RpfBuilder.DirectoryMarker)
                continue;

            var offset = (RpfFormat.ReadUInt24(table.AsSpan(i * 16, 16), 5) & 0x7FFFFFu) * RpfFormat.SectorSize;
            // A zero offset is left out so entries that carry no offset don't bound the size of
            // the real payload at offset 0.
            if(offset > 0)
                payloadStarts.Add(offset);
        }

        var decoded = new RpfEntry[entryCount];
        // Filled with -1 so an entry whose parent is never recorded keeps -1 as its ParentIndex.
        var parent = new int[entryCount];
        parent.AsSpan().Fill(-1);

        if(entryCount > 0)
        {
            // Track visited entries so that malformed child ranges can't make the walk loop forever.
            var visited = new bool[entryCount];
            // Depth-first walk from entry 0, the root; each item carries the path of the folder
            // its entry lives in.
            var pending = new Stack<(int Index, string Folder)>();
            pending.Push((0, string.Empty));

            while(pending.Count > 0)
            {
                var (index, folder) = pending.Pop();
                // Indexes out of range, or already reached through another directory's range, are
                // dropped, so overlapping or cyclic child ranges are decoded once.
                if(index < 0 || index >= entryCount || visited[index])
                    continue;

                visited[index] = true;

                var (nameOffset, secondWord, thirdWord, fourthWord) = records[index];
                var isDir = secondWord == RpfBuilder.DirectoryMarker;
                var record = table.AsSpan(index * 16, 16).ToArray();

                if(isDir)
                {
                    var entryName = GetNameAt(nameOffset);
                    // A directory with an empty name, such as the root, keeps its parent's path,
                    // so the root is "" and its children's paths have no leading slash.
                    var path = string.IsNullOrEmpty(entryName) ? folder : folder.Length == 0 ? entryName : $"{folder}/{entryName}";
                    decoded[index] = new RpfEntry { Index = index, Name = entryName, Path = path, Kind = RpfEntryKind.Directory, ParentIndex = parent[index], FirstChildIndex = (int)thirdWord, ChildCount = (int)fourthWord, RawRecord = record };

                    // Descend in reverse so that they come out in order.
                    long firstChild = thirdWord;
                    long childCount = fourthWord;
                    // The range is worked in long so firstChild + childCount can't overflow; for
                    // firstChild 1 and childCount 3 this pushes 3, 2, 1, so 1 is popped first.
                    for(long child = (firstChild + childCount) - 1; child >= firstChild; child--)
                    {
                        // Child indexes outside the table are ignored rather than failing the
                        // whole archive.
                        if(child >= 0 && child < entryCount)
                        {
                            // The parent is recorded at push time; if another directory also
                            // claims this child before it is popped, the later claim wins.
                            parent[(int)child] = index;
                            pending.Push(((int)child, path));
                        }
                    }
                }
                else
                {
                    // GetNameAt and GetPayloadSize are passed in as delegates so
                    // ParseFileAttributes can resolve names and bounded sizes without seeing the
                    // tables.
                    var file = ParseFileAttributes(record, thirdWord, fourthWord, GetNameAt, GetPayloadSize);
                    decoded[index] = new RpfEntry { Index = index, Name = file.Name, Path = folder.Length == 0 ? file.Name : $"{folder}/{file.Name}", Kind = file.Kind, ParentIndex = parent[index], Offset = file.Offset, SizeOnDisk = file.SizeOnDisk, UncompressedSize = file.UncompressedSize, IsCompressed = file.IsCompressed, IsEncrypted = file.IsEncrypted, SystemFlags = file.SystemFlags, GraphicsFlags = file.GraphicsFlags, RawRecord = record };
                }
            }

            // A `ChildCount` can point nowhere which can make entries unreachable, so still parse the unreachable entries so that they can be addressed by index
            for(var i = 0; i < entryCount; i++)
            {
                // Entries the walk already built are skipped; only unreachable ones are parsed
                // here.
                if (decoded[i] is not null)
                    continue;

                var (nameOffset, secondWord, thirdWord, fourthWord) = records[i];
                var isDir = secondWord == RpfBuilder.DirectoryMarker;
                var record = table.AsSpan(i * 16, 16).ToArray();

                if (isDir)
                {
                    var entryName = GetNameAt(nameOffset);
                    // Orphans get a synthetic "<orphan:i>/" path that can't collide with a real
                    // one, and no ParentIndex, since no directory claims them.
                    decoded[i] = new RpfEntry { Index = i, Name = entryName, Path = $"<orphan:{i}>/{entryName}", Kind = RpfEntryKind.Directory, FirstChildIndex = (int)thirdWord, ChildCount = (int)fourthWord, RawRecord = record };
                }
                else
                {
                    var file = ParseFileAttributes(record, thirdWord, fourthWord, GetNameAt, GetPayloadSize);
                    decoded[i] = new RpfEntry { Index = i, Name = file.Name, Path = $"<orphan:{i}>/{file.Name}", Kind = file.Kind, Offset = file.Offset, SizeOnDisk = file.SizeOnDisk, UncompressedSize = file.UncompressedSize, IsCompressed = file.IsCompressed, IsEncrypted = file.IsEncrypted, SystemFlags = file.SystemFlags, GraphicsFlags = file.GraphicsFlags, RawRecord = record };
                }
            }
        }

        // Once entryCount > 0 every slot has been filled by one of the two passes, so the list
        // holds no nulls; with zero entries it is empty.
        return decoded.ToList();

        // Reads a NUL-terminated UTF-8 name; an offset past the table gives an empty name, and a
        // missing terminator runs to the table's end.
        string GetNameAt(uint offset)
        {
            if(offset >= (uint)names.Length)
                return string.Empty;

            var start = (int)offset;
            var nul = Array.IndexOf(names, (byte)0, start);
            var length = nul < 0 ? names.Length - start : nul - start;
            return Encoding.UTF8.GetString(names, start, length);
        }

        // Estimates a payload's length as the distance to the next larger start offset, or to the
        // end of the source if none follows.
        long GetPayloadSize(long offset)
        {
            // With starts {0x200, 0x1000} and offset 0x200 the view holds 0x1000, so the size is
            // 0xE00; an offset at or past the end of the source gives 0.
            var laterStarts = payloadStarts.GetViewBetween(offset + 1, long.MaxValue);
            var end = laterStarts.Count > 0 ? laterStarts.Min : source.Length;
            return Math.Max(0, Math.Min(end, source.Length) - offset);
        }
    }

    /// <summary>
    /// Carries the decoded attributes of one file record back to Decode, which copies them into an
    /// RpfEntry.
    /// </summary>
    private readonly record struct DecodedEntry(string Name, RpfEntryKind Kind, long Offset, long SizeOnDisk, long UncompressedSize, bool IsCompressed, bool IsEncrypted, uint SystemFlags, uint GraphicsFlags);

    /// Decodes the file attribute block of an already-decrypted 16-byte entry record.
    private static DecodedEntry ParseFileAttributes(
        ReadOnlySpan<byte> packedBlock,
        uint systemFlagsWord,
        uint graphicsFlagsWord,
        Func<uint, string> readNameFromNameTable,
        Func<long, long> payloadSizeAt)
    {
        // File names use only the low 16 bits of the first word as the name-table offset, while
        // directories use the full 32-bit word.
        var name = readNameFromNameTable(BinaryPrimitives.ReadUInt16LittleEndian(packedBlock[..2]));
        var sizeField = RpfFormat.ReadUInt24(packedBlock, 2);
        // The offset field is masked to its low 23 bits and counted in sectors of
        // RpfFormat.SectorSize bytes.
        var offset = (RpfFormat.ReadUInt24(packedBlock, 5) & 0x7FFFFFu) * RpfFormat.SectorSize;
        // The top bit of byte 7 separates resource files from plain binary files.
        var resource = (packedBlock[7] & 0x80) != 0;

        if(resource)
        {
            var systemPageLength = RpfFormat.SizeFromPageFlags(systemFlagsWord);
            var graphicsPageLength = RpfFormat.SizeFromPageFlags(graphicsFlagsWord);
            // The expected full length: the fixed resource header plus the system and graphics
            // page sizes decoded from the two flag words.
            var headered = RpfFormat.ResourceHeaderLength + systemPageLength + graphicsPageLength;

            // A size field of 0xFFFFFF doesn't hold the real size, so bound it by the next payload start instead.
            var boundedSize = sizeField == 0xFFFFFFu ? payloadSizeAt(offset) : 0;
            // Order of choice: a bounded size when the field is 0xFFFFFF and the bound is above 0,
            // else a nonzero size field (0xFFFFFF itself if the bound came out 0), else the
            // header-plus-pages length.
            var headeredSize = boundedSize > 0 ? boundedSize : sizeField != 0 ? sizeField : headered;

            // Resources are never marked compressed, and only .ysc names are marked encrypted,
            // whatever the flag words say.
            return new DecodedEntry(Name: name, Kind: RpfEntryKind.ResourceFile, Offset: offset, SizeOnDisk: headeredSize, UncompressedSize: headered, IsCompressed: false, IsEncrypted: name.EndsWith(".ysc", StringComparison.OrdinalIgnoreCase), SystemFlags: systemFlagsWord, GraphicsFlags: graphicsFlagsWord);
        }

        // For binary files the third word is the uncompressed size: a size field of 0 with a third
        // word of 500 means 500 raw bytes; a nonzero size field means that many deflated bytes. A
        // fourth word of exactly 1 marks the file encrypted.
        return new DecodedEntry(Name: name, Kind: RpfEntryKind.BinaryFile, Offset: offset, SizeOnDisk: sizeField != 0 ? sizeField : systemFlagsWord, UncompressedSize: systemFlagsWord, IsCompressed: sizeField != 0, IsEncrypted: graphicsFlagsWord == 1, SystemFlags: 0, GraphicsFlags: 0);
    }

    /// <summary>
    /// Rebuilds the resource header from the entry's flag words; a destination shorter than the
    /// header is left untouched.
    /// </summary>
    private static void WriteResourceHeader(RpfEntry entry, Span<byte> destination)
    {
        if (destination.Length < RpfFormat.ResourceHeaderLength)
        {
            return;
        }

        RpfFormat.ResourceMagic.CopyTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(
            destination.Slice(4, 4),
            RpfFormat.ResourceVersionFromFlags(entry.SystemFlags, entry.GraphicsFlags));
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), entry.SystemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(12, 4), entry.GraphicsFlags);
    }

    /// <summary>
    /// Decrypts one payload in place; resources keep their first ResourceHeaderLength bytes
    /// untouched, because ReadEntry rewrites them afterwards.
    /// </summary>
    private void Decrypt(RpfEntry entry, Span<byte> payload)
    {
        if (_keys is null || !_keys.Supports(Encryption))
        {
            throw new RpfUnsupportedException($"'{entry.Path}' is encrypted and no key for {Encryption} is available.")
            {
                SourceName = Name,
                Remedy = "Supply the key material; see docs/RPF_SUPPORT.md.",
            };
        }

        // A resource's 16-byte header stays in cleartext; only the rest is decrypted.
        var headerPreserved = entry.Kind == RpfEntryKind.ResourceFile;
        // When the payload is no longer than the header, the whole span is passed to the cipher.
        var ciphertext = headerPreserved && payload.Length > RpfFormat.ResourceHeaderLength ? payload[RpfFormat.ResourceHeaderLength..] : payload;
        // The NG key index depends on this length: the on-disk size for resources, the
        // uncompressed size for binary files.
        var keyLength = headerPreserved ? entry.SizeOnDisk : entry.UncompressedSize;

        switch (Encryption)
        {
            case RpfEncryption.Ng:
            {
                // NG picks one of several keys from the entry's name and length, so a wrong name
                // or size gives a wrong key and garbage output.
                var keyIndex = RageCrypto.NgKeyIndex(entry.Name, (uint)keyLength);
                RageCrypto.DecryptNg(ciphertext, _keys.NgKeys[keyIndex], _keys.NgDecryptTables);
                break;
            }
            case RpfEncryption.Aes:
            {
                RageCrypto.DecryptAes(ciphertext, _keys.AesKey);
                break;
            }
            // Plaintext schemes pass through unchanged.
            default:
                return;
        }
    }

    /// Decrypts the entry table or the name table in place.
    private static void Decrypt(Span<byte> block, string archiveName, long archiveLength, RpfEncryption encryption, GtaKeys keys)
    {
        switch(encryption)
        {
            case RpfEncryption.Ng:
                {
                    // The table key is chosen from the archive's own file name and total length;
                    // for nested archives the name is the entry's path, so only its last segment
                    // is used.
                    var keyIndex = RageCrypto.NgKeyIndex(Path.GetFileName(archiveName), (uint)archiveLength);
                RageCrypto.DecryptNg(block, keys.NgKeys[keyIndex], keys.NgDecryptTables);
                    break;
                }
            case RpfEncryption.Aes:
                {
                    RageCrypto.DecryptAes(block, keys.AesKey);
                break;
                }
        }
    }

    // Decrypting with a wrong key doesn't throw, it just yields garbage.
    // Entry 0 must be the root directory, so anything else means decryption failed.
    private static void VerifyDecryption(ReadOnlySpan<byte> table, string archiveName, RpfEncryption encryption)
    {
        // A table too short to hold entry 0 can't be checked and is accepted.
        if (table.Length < 16)
        {
            return;
        }

        var secondWord = BinaryPrimitives.ReadUInt32LittleEndian(table.Slice(4, 4));
        if (secondWord == RpfBuilder.DirectoryMarker)
        {
            return;
        }

        // NG keys are selected from the archive file name, so a mismatch is most often
        // caused by a renamed/modified copy of the archive.
        var remedy = encryption == RpfEncryption.Ng
            ? "NG keys are chosen from the archive's file name and byte length, so a renamed or modified copy cannot be decrypted. Restore the original file name and try again."
            : "Check that the key material matches this game build.";

        // Offset 20 points at entry 0's second word: 16 header bytes plus 4.
        throw new RpfParseException(
            $"Decrypting the entry table of '{archiveName}' did not produce a valid table: entry 0 is not the " +
            $"root directory (found 0x{secondWord:X8}, expected 0x7FFFFF00).")
        {
            SourceName = archiveName,
            Offset = 20,
            Remedy = remedy,
        };
    }

    /// <summary>
    /// Returns the payload in its readable form: the raw bytes, decrypted if the entry is marked
    /// encrypted, then either a rebuilt resource header or inflation of compressed binaries.
    /// </summary>
    public byte[] ReadEntry(RpfEntry entry)
    {
        if (entry.IsDirectory)
        {
            throw new ArgumentException($"'{entry.Path}' is a directory, not a file.", nameof(entry));
        }

        if (!CanDecrypt)
        {
            throw new RpfUnsupportedException($"Cannot read '{entry.Path}': archive uses {Encryption} encryption and no key for it is available.")
            {
                SourceName = Name,
                Remedy = "Supply the key material; see docs/RPF_SUPPORT.md.",
            };
        }

        // Checks that the claimed byte range lies inside the archive before allocating or reading,
        // so a corrupt record gives a parse error instead of a bad read.
        var end = entry.Offset + entry.SizeOnDisk;
        if (entry.Offset < 0 || end > Length)
        {
            throw new RpfParseException($"Entry '{entry.Path}' claims bytes 0x{entry.Offset:X}..0x{end:X} but the archive ends at 0x{Length:X}.")
            {
                SourceName = Name,
                Offset = entry.Offset,
                Remedy = "The archive is truncated or the entry table is corrupt.",
            };
        }

        // Payloads larger than int.MaxValue can't fit in one array; CopyEntryTo can stream
        // unencrypted ones instead.
        if (entry.SizeOnDisk > int.MaxValue)
        {
            throw new RpfUnsupportedException($"Entry '{entry.Path}' is {entry.SizeOnDisk:N0} bytes, too large to hold in a single buffer.")
            {
                SourceName = Name,
                Remedy = "Use CopyEntryTo to stream the payload instead of reading it into memory.",
            };
        }

        var stored = new byte[entry.SizeOnDisk];
        _source.Read(entry.Offset, stored);

        if (entry.IsEncrypted)
        {
            // Decryption runs before inflation, since the encrypted bytes are the deflated stream.
            Decrypt(entry, stored);
        }

        if (entry.Kind == RpfEntryKind.ResourceFile)
        {
            // Rebuild the resource header from the entry's flags.
            WriteResourceHeader(entry, stored);
            return stored;
        }

       if (!entry.IsCompressed)
            return stored;

        try
        {
            using var input = new MemoryStream(stored, writable: false);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            // Pre-sizing the output to the uncompressed size avoids repeated buffer growth while
            // inflating.
            using var output = new MemoryStream((int)Math.Min(entry.UncompressedSize, int.MaxValue));
            deflate.CopyTo(output);
            return output.ToArray();
        }
        catch (Exception e) when (e is InvalidDataException or IOException) // Mono's inflater throws IOException
        {
            throw new RpfParseException($"Entry '{entry.Path}' is flagged compressed but raw-deflate decoding failed at offset 0x{entry.Offset:X}.", e)
            {
                SourceName = Name,
                Offset = entry.Offset,
            };
        }
    }

    /// <summary>
    /// Streams an entry to destination and returns the number of bytes written; its checks and
    /// resulting bytes match ReadEntry, but unencrypted payloads are never held whole in memory.
    /// </summary>
    public long CopyEntryTo(RpfEntry entry, Stream destination)
    {
        if (entry.IsDirectory)
        {
            throw new ArgumentException($"'{entry.Path}' is a directory, not a file.", nameof(entry));
        }

        if (!CanDecrypt)
        {
            throw new RpfUnsupportedException($"Cannot read '{entry.Path}': archive uses {Encryption} encryption and no key for it is available.")
            {
                SourceName = Name,
                Remedy = "Supply the key material; see docs/RPF_SUPPORT.md.",
            };
        }

        var end = entry.Offset + entry.SizeOnDisk;
        if (entry.Offset < 0 || end > Length)
        {
            throw new RpfParseException($"Entry '{entry.Path}' claims bytes 0x{entry.Offset:X}..0x{end:X} but the archive ends at 0x{Length:X}.")
            {
                SourceName = Name,
                Offset = entry.Offset,
                Remedy = "The archive is truncated or the entry table is corrupt.",
            };
        }

        // Encrypted payloads need the full buffer to decrypt, so they fall back to ReadEntry and
        // are subject to its int.MaxValue limit.
        if (entry.IsEncrypted)
        {
            var plain = ReadEntry(entry);
            destination.Write(plain);
            return plain.Length;
        }

        if (entry.Kind == RpfEntryKind.ResourceFile)
        {
            // The header is rebuilt from flags rather than copied from disk, so the stored header
            // bytes are skipped in the copy below.
            Span<byte> header = stackalloc byte[RpfFormat.ResourceHeaderLength];
            WriteResourceHeader(entry, header);
            destination.Write(header);

            var payloadLength = entry.SizeOnDisk - RpfFormat.ResourceHeaderLength;
            // An entry no longer than its header writes only the rebuilt header.
            if (payloadLength <= 0)
            {
                return header.Length;
            }

            // Counting the wrapped stream gives the exact total without needing destination to
            // support Length or Position.
            var counter = new CountingStream(destination);
            using (var payload = new RpfRegionStream(_source, entry.Offset + RpfFormat.ResourceHeaderLength, payloadLength))
            {
                payload.CopyTo(counter);
                return header.Length + counter.BytesWritten;
            }
        }

        var writer = new CountingStream(destination);
        using var region = new RpfRegionStream(_source, entry.Offset, entry.SizeOnDisk);

        // Uncompressed binaries are copied straight from the region of the source, with no
        // buffering of the whole payload.
        if (!entry.IsCompressed)
        {
            region.CopyTo(writer);
            return writer.BytesWritten;
        }

        try
        {
            using var deflate = new DeflateStream(region, CompressionMode.Decompress);
            deflate.CopyTo(writer);
            return writer.BytesWritten;
        }
        catch (InvalidDataException thrown)
        {
            // Corrupt deflate data is reported as a parse error carrying the entry's path and
            // offset.
            throw new RpfParseException($"Entry '{entry.Path}' is flagged compressed but raw-deflate decoding failed at offset 0x{entry.Offset:X}.", thrown)
            {
                SourceName = Name,
                Offset = entry.Offset,
            };
        }
    }

    /// <summary>The entry's payload as stored: still deflated or encrypted, a resource's header area as it is on disk.</summary>
    internal byte[] ReadStored(RpfEntry entry)
    {
        // Unlike ReadEntry there is no directory, key, bounds or size check, so callers must pass
        // a file entry whose range fits the archive.
        var stored = new byte[entry.SizeOnDisk];
        _source.Read(entry.Offset, stored);
        return stored;
    }

    /// <summary>
    /// Builds a child archive from an .rpf entry, passing down this archive's keys; the child's
    /// Name is the entry's path.
    /// </summary>
    public RpfArchive OpenNested(RpfEntry entry)
    {
        if (!entry.IsNestedArchive)
        {
            throw new ArgumentException($"'{entry.Path}' is not a .rpf entry.", nameof(entry));
        }

        if (!CanDecrypt)
        {
            throw new RpfUnsupportedException($"Cannot open '{entry.Path}': archive uses {Encryption} encryption and no key for it is available.")
            {
                SourceName = Name,
                Remedy = "Supply the key material; see docs/RPF_SUPPORT.md.",
            };
        }

        // Uncompressed nested archives are opened on a window over this archive's source, so no
        // bytes are copied and the parent must stay open while the child is used.
        if (!entry.IsCompressed)
        {
            var end = entry.Offset + entry.SizeOnDisk;
            if (entry.Offset < 0 || end > Length)
            {
                throw new RpfParseException($"Nested archive '{entry.Path}' claims bytes 0x{entry.Offset:X}..0x{end:X} but the archive ends at 0x{Length:X}.")
                {
                    SourceName = Name,
                    Offset = entry.Offset,
                };
            }

            // The window is bounded by the entry's on-disk size, and that size is the length used
            // to pick the child's NG table key.
            return Open(new WindowDataSource(_source, entry.Offset, entry.SizeOnDisk), ownsSource: true, entry.Path, _keys);
        }

        // Compressed nested archives are read, decrypted and inflated into memory first, then
        // parsed from that buffer.
        return OpenBuffer(ReadEntry(entry), entry.Path, _keys);
    }

    /// <summary>
    /// Only an owned source is disposed; nested archives opened on a window depend on this source,
    /// so dispose them before or together with the parent.
    /// </summary>
    public void Dispose()
    {
        if (_ownsSource)
        {
            _source.Dispose();
        }
    }
}
