/*
 * Checks an already opened RpfArchive for structural faults and collects every problem as a
 * finding in a ValidationReport, so one pass lists all of them instead of stopping at the first.
 * Validate always checks the header and returns early for an archive with no entries. Otherwise it
 * checks reachability and per-entry offsets, then directory child ranges, payload placement and
 * overlaps, and case-insensitive path collisions. Only on request does it stream every payload to
 * compare its first bytes with its declared kind. The checks share nothing but the report, and
 * IsValid depends only on whether any finding is an error, so warnings and info findings never
 * block editing.
 */
using GltfModel;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf;

/// <summary>The outcome of validating one RPF archive.</summary>
public sealed class ValidationReport
{
    /// <summary>The diagnosed file's name.</summary>
    public required string ArchiveName { get; init; }

    /// <summary>All notable observations, structural and content based.</summary>
    public List<ValidationFinding> Findings { get; } = new();

    /// <summary>Count of error-level findings.</summary>
    public int ErrorCount => Findings.Count(f => f.Severity == ValidationSeverity.Error);

    /// <summary>Count of warning-level findings.</summary>
    public int WarningCount => Findings.Count(f => f.Severity == ValidationSeverity.Warning);

    /// <summary>
    /// Whether the archive is safe to edit and save. Validation never refuses to
    /// *read* a file — it exists precisely to report on files that fail here.
    /// </summary>
    public bool IsValid => ErrorCount == 0;

    /// <summary>
    /// Findings are appended in the order the checks run: header, then per-entry, directory,
    /// payload, path and finally content findings.
    /// </summary>
    internal void AddFinding(ValidationSeverity severity, string code, string message, string? entryPath = null)
        => Findings.Add(new ValidationFinding(severity, code, message, entryPath));
}

/// <summary>
/// Checks an opened <see cref="RpfArchive"/> for corruption and inconsistencies
/// before the user edits it, so a broken file is reported clearly rather than
/// producing a broken mod.
/// </summary>
public static class RpfValidator
{
    /// <summary>
    /// Validates <paramref name="archive"/>.
    /// </summary>
    /// <param name="deep">
    /// When <c>true</c> every payload is additionally read and its leading bytes checked
    /// against its declared kind. This reads the whole archive and is considerably slower.
    /// </param>
    public static ValidationReport Validate(RpfArchive archive, bool deep = false, CancellationToken cancellation = default)
    {
        var report = new ValidationReport { ArchiveName = archive.Name };
        CheckHeader(archive, report);
        // With no decoded entries the per-entry checks have nothing to inspect, so the report
        // holds only header findings; CheckDirectoryRanges would also allocate an empty parent-count
        // array for nothing.
        if (archive.Entries.Count == 0)
        {
            return report;
        }

        // The remaining checks only read the archive and each appends to the report independently,
        // so their order decides only the order of findings, not their outcome.
        CheckReachability(archive, report);
        CheckDirectoryRanges(archive, report);
        CheckPayloads(archive, report);
        CheckPaths(archive, report);
        if (deep)
        {
            // Cancellation is only observed in this deep pass, and it propagates out of Validate
            // as an exception instead of being recorded as a finding.
            CheckContent(archive, report, cancellation);
        }

        return report;
    }

    /// <summary>The declared counts and table offsets must describe a real, unbroken file.</summary>
    private static void CheckHeader(RpfArchive archive, ValidationReport report)
    {
        // A value outside the enum is an error because no scheme applies to it, while a known but
        // non-plaintext scheme is only informational.
        if (!Enum.IsDefined(archive.Encryption))
        {
            report.AddFinding(ValidationSeverity.Error, "HEADER_ENCRYPTION_UNKNOWN",
                $"Header declares encryption value 0x{(uint)archive.Encryption:X8}, which is not a recognised RPF7 scheme.");
        }
        else if (!archive.Encryption.IsPlaintext())
        {
            report.AddFinding(ValidationSeverity.Info, "HEADER_ENCRYPTED",
                $"Archive uses {archive.Encryption} encryption; this build treats it as read-only.");
        }

        // The decoded count is compared only for plaintext archives, so an encrypted archive with
        // fewer decoded entries produces no mismatch here.
        if (archive.Encryption.IsPlaintext() && archive.Entries.Count != archive.DeclaredEntryCount)
        {
            report.AddFinding(ValidationSeverity.Error, "ENTRY_COUNT_MISMATCH",
                $"Header declares {archive.DeclaredEntryCount} entries but {archive.Entries.Count} were decoded.");
        }

        // A 16-byte header plus 16 bytes per declared entry plus the name table; for example 10
        // entries and 200 name bytes end at 16 + 160 + 200 = 376 (0x178). The 16L operands keep
        // the multiplication in long arithmetic.
        var tableEnd = 16L
            + archive.DeclaredEntryCount * 16L
            + archive.NamesLength;
        if (tableEnd > archive.Length)
        {
            report.AddFinding(ValidationSeverity.Error, "TABLE_EXCEEDS_ARCHIVE",
                $"Entry table plus name table ends at 0x{tableEnd:X} but the archive is 0x{archive.Length:X} bytes.");
        }
    }

    /// <summary>Everything should hang off the root directory eventually; orphans are noise at best.</summary>
    private static void CheckReachability(RpfArchive archive, ValidationReport report)
    {
        foreach (var entry in archive.Entries)
        {
            // Paths that begin with this prefix mark entries that no directory walk from the root
            // reached.
            if (entry.Path.StartsWith("<orphan:", StringComparison.Ordinal))
            {
                report.AddFinding(ValidationSeverity.Warning, "ENTRY_UNREACHABLE",
                    $"Entry {entry.Index} is not reachable from the root directory.", entry.Path);
            }

            // Index 0 is exempt because the root entry is allowed an empty name.
            if (string.IsNullOrEmpty(entry.Name) && entry.Index != 0)
            {
                report.AddFinding(ValidationSeverity.Warning, "ENTRY_EMPTY_NAME",
                    $"Entry {entry.Index} has an empty name.", entry.Path);
            }

            if (entry.IsFile)
            {
                // The else-if means a negative offset is reported once, never also as unaligned;
                // 0x1200 (9 × 512) passes the alignment test while 0x1234 draws a warning.
                if (entry.Offset < 0)
                {
                    report.AddFinding(ValidationSeverity.Error, "OFFSET_NEGATIVE",
                        $"Entry declares a negative offset ({entry.Offset}).", entry.Path);
                }
                else if (entry.Offset % RpfFormat.SectorSize != 0)
                {
                    report.AddFinding(ValidationSeverity.Warning, "OFFSET_UNALIGNED",
                        $"Payload starts at 0x{entry.Offset:X}, which is not a multiple of the 512-byte sector size.",
                        entry.Path);
                }

                // The end is checked even when the offset or size was already reported negative,
                // so one bad entry can yield several findings.
                var end = entry.Offset + entry.SizeOnDisk;
                if (end > archive.Length)
                {
                    report.AddFinding(ValidationSeverity.Error, "PAYLOAD_OUT_OF_BOUNDS",
                        $"Payload spans 0x{entry.Offset:X}..0x{end:X}, past the archive end at 0x{archive.Length:X}.",
                        entry.Path);
                }

                if (entry.SizeOnDisk < 0)
                {
                    report.AddFinding(ValidationSeverity.Error, "SIZE_NEGATIVE",
                        $"Entry declares a negative on-disk size ({entry.SizeOnDisk}).", entry.Path);
                }
            }
        }
    }

    /// <summary>Directory child ranges must fall inside the entry table and not include the directory itself.</summary>
    private static void CheckDirectoryRanges(RpfArchive archive, ValidationReport report)
    {
        var count = archive.Entries.Count;
        foreach (var directory in archive.Directories)
        {
            // A directory with no children is skipped, so whatever its FirstChildIndex holds is
            // never checked.
            if (directory.ChildCount == 0)
            {
                continue;
            }

            var first = directory.FirstChildIndex;
            // The range is inclusive: FirstChildIndex 5 with ChildCount 3 covers 5..7, and with a
            // 7-record table last = 7 >= 7 reports an invalid range.
            var last = first + directory.ChildCount - 1;
            if (first < 0 || last >= count)
            {
                report.AddFinding(ValidationSeverity.Error, "CHILD_RANGE_INVALID",
                    $"Directory claims children {first}..{last} but the entry table holds {count} records.", directory.Path);
                // An invalid range skips the self-reference test, since its bounds are not
                // meaningful.
                continue;
            }

            if (first <= directory.Index && directory.Index <= last)
            {
                report.AddFinding(ValidationSeverity.Error, "DIRECTORY_SELF_REFERENCE",
                    $"Directory at index {directory.Index} lists itself among its own children.", directory.Path);
            }
        }

        // Each entry should be claimed by at most one parent.
        var parentCounts = new int[count];
        // Indices outside the table are silently skipped because the first loop already reported
        // that range; the in-range indices of such a directory are still counted.
        foreach (var directory in archive.Directories)
        {
            for (var i = directory.FirstChildIndex; i < directory.FirstChildIndex + directory.ChildCount; i++)
            {
                if (i >= 0 && i < count)
                {
                    parentCounts[i]++;
                }
            }
        }

        // The loop starts at 1, so the root entry is never reported as multiply parented.
        for (var i = 1; i < count; i++)
        {
            if (parentCounts[i] > 1)
            {
                report.AddFinding(ValidationSeverity.Error, "ENTRY_MULTIPLE_PARENTS",
                    $"Entry {i} is listed as a child by {parentCounts[i]} different directories.", archive.Entries[i].Path);
            }
        }
    }

    /// <summary>Payloads must live in the data region and must not overlap one another.</summary>
    private static void CheckPayloads(RpfArchive archive, ValidationReport report)
    {
        // Zero-size files are left out because an empty payload occupies no bytes and cannot
        // overlap anything; sorting by start lets overlaps be found by comparing neighbours.
        var ranges = archive.Files
            .Where(f => f.SizeOnDisk > 0)
            .Select(f => (Start: f.Offset, End: f.Offset + f.SizeOnDisk, Path: f.Path))
            .OrderBy(r => r.Start)
            .ToList();

        // Same table-end formula as CheckHeader, so any payload starting before the name table
        // ends is reported.
        var tableEnd = 16L
            + archive.DeclaredEntryCount * 16L
            + archive.NamesLength;
        for (var i = 0; i < ranges.Count; i++)
        {
            if (ranges[i].Start < tableEnd)
            {
                report.AddFinding(ValidationSeverity.Error, "PAYLOAD_OVERLAPS_TABLE",
                    $"Payload starts at 0x{ranges[i].Start:X}, inside the header/entry table which ends at 0x{tableEnd:X}.",
                    ranges[i].Path);
            }

            // Only each payload and its successor in start order are compared, so a payload
            // covering several others yields one finding naming the first one it overlaps; ranges
            // that merely touch (End == next Start) pass.
            if (i + 1 < ranges.Count && ranges[i].End > ranges[i + 1].Start)
            {
                report.AddFinding(ValidationSeverity.Error, "PAYLOAD_OVERLAP",
                    $"Payload ends at 0x{ranges[i].End:X}, overlapping the next payload which starts at 0x{ranges[i + 1].Start:X} ('{ranges[i + 1].Path}').",
                    ranges[i].Path);
            }
        }
    }

    /// <summary>Distinct paths that collide case-insensitively are a problem on Windows extraction.</summary>
    private static void CheckPaths(RpfArchive archive, ValidationReport report)
    {
        // The dictionary maps each case-folded path to the first spelling seen, so every later
        // collision reports that first entry; exact duplicates collide too.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only files are compared; directory paths are never checked for collisions.
        foreach (var entry in archive.Files)
        {
            if (seen.TryGetValue(entry.Path, out var earlier))
            {
                report.AddFinding(ValidationSeverity.Warning, "PATH_DUPLICATE",
                    $"Path collides case-insensitively with '{earlier}'; extraction would need renaming.", entry.Path);
            }
            else
            {
                seen[entry.Path] = entry.Path;
            }
        }
    }

    /// <summary>
    /// Reads every payload so the resource flag recorded for each entry can be cross-checked
    /// against the bytes it claims to describe.
    /// </summary>
    private static void CheckContent(RpfArchive archive, ValidationReport report, CancellationToken cancellation)
    {
        foreach (var entry in archive.Files)
        {
            // This call sits outside the try so cancellation is not swallowed as an unreadable
            // payload.
            cancellation.ThrowIfCancellationRequested();
            try
            {
                // The sink keeps only the first four bytes, so memory use stays constant however
                // large the payload is.
                var sink = new MagicHeaderStream();
                archive.CopyEntryTo(entry, sink);
                // Only entries flagged as resources with at least four bytes written are compared;
                // shorter payloads produce no finding.
                if (entry.Kind == RpfEntryKind.ResourceFile && sink.HasMagic && !sink.Magic.SequenceEqual(RpfFormat.ResourceMagic))
                {
                    report.AddFinding(ValidationSeverity.Warning, "RESOURCE_MAGIC_MISSING",
                        $"Entry is flagged as a RAGE resource but begins with {Convert.ToHexString(sink.Magic)} instead of RSC7.",
                        entry.Path);
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading is turned into an error finding for that entry, and
                // the loop moves on to the next file.
                report.AddFinding(ValidationSeverity.Error, "PAYLOAD_UNREADABLE", "Payload could not be decoded: " + ex.Message, entry.Path);
            }
        }
    }
}
