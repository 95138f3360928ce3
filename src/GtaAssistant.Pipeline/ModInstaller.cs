/*
 * Builds mod archives and surveys a folder of downloaded mods. ModInstaller turns files and
 * folders gathered by CollectInputs into a preview count, into one uncompressed .rpf in the mods
 * folder (optionally merged with the existing pack and loose files, then wrapped as a DLC pack),
 * or into a standalone .rpf or .zip. Any existing output is backed up before it is replaced.
 * ModScanner unpacks each top-level archive of a folder into its own work folder, reuses
 * extractions that are newer than their archive, and reads each result as a mod package. It then
 * records duplicates and weapon-model conflicts in a ScanReport, which RenderMarkdown turns into a
 * Markdown summary.
 */
using System.IO.Compression;
using GtaAssistant.Core;
using GtaAssistant.FiveM;
using GtaAssistant.Rpf;

namespace GtaAssistant.Pipeline;

/// <summary>
/// Namesti izbrane datoteke v en <c>.rpf</c> v mapi <c>mods</c> (privzeto
/// <c>gta-assistant-pack.rpf</c>); obstoječi arhiv se po želji združi, prej se naredi varnostna kopija.
/// </summary>
public static class ModInstaller
{
    private const string DefaultArchiveName = "gta-assistant-pack.rpf";

    /// <summary>
    /// Opens the first nested archive in the pack; returns null when there is none, and the caller
    /// then reads the outer archive directly. One that cannot be opened is an error, since its
    /// content would otherwise be lost.
    /// </summary>
    private static RpfArchive? OpenNestedPack(RpfArchive archive)
    {
        // Only the first nested archive is used; any further nested entries in the same pack are
        // ignored here.
        var entry = archive.Files.FirstOrDefault(f => f.IsNestedArchive);
        if (entry is null) return null;
        try
        {
            return archive.OpenNested(entry);
        }
        catch (Exception ex)
        {
            throw new GtaAssistantException($"Notranjega arhiva {entry.Path} ni mogoče odpreti: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Folders expand recursively to every file, named by their path relative to the folder with
    /// '/' separators; for example, folder pack holding sub\a.ytd yields ("sub/a.ytd", full path).
    /// A plain file keeps only its file name and the path as given. Inputs that are neither a
    /// folder nor a file are skipped silently, so the result can be empty.
    /// </summary>
    private static List<(string Name, string Path)> CollectInputs(IEnumerable<string> inputs)
    {
        var result = new List<(string Name, string Path)>();
        foreach (var input in inputs)
        {
            if (Directory.Exists(input))
            {
                var full = Path.GetFullPath(input);
                foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                    result.Add((Path.GetRelativePath(full, file).Replace('\\', '/'), file));
                continue;
            }
            if (File.Exists(input))
                result.Add((Path.GetFileName(input), input));
        }
        return result;
    }

    /// <summary>
    /// Computes the same counts Install would act on, without writing anything, so a caller can
    /// show them before installing.
    /// </summary>
    public static InstallPlan Preview(string modsFolder, IEnumerable<string> inputs, string archiveName, bool includeLoose)
    {
        var name = string.IsNullOrWhiteSpace(archiveName) ? DefaultArchiveName : EnsureRpfExtension(archiveName);
        var target = Path.Combine(modsFolder, name);
        var files = CollectInputs(inputs);
        var plan = new InstallPlan
        {
            ModsFolder = modsFolder,
            TargetArchive = target,
            ModsFolderExists = Directory.Exists(modsFolder),
            TargetExists = File.Exists(target),
            NewFiles = files.Count,
        };
        // Only the first twelve names are kept, as a sample for display.
        plan.SampleNames.AddRange(files.Take(12).Select(f => f.Name));

        if (includeLoose && Directory.Exists(modsFolder))
        {
            // The count leaves out the target itself and every .rpf, matching the filter Install
            // applies to loose files.
            plan.LooseFiles = Directory.EnumerateFiles(modsFolder, "*", SearchOption.AllDirectories)
                .Count(f => !f.Equals(target, StringComparison.OrdinalIgnoreCase)
                            && !Path.GetExtension(f).Equals(".rpf", StringComparison.OrdinalIgnoreCase));
        }

        if (plan.TargetExists)
        {
            // If the existing archive can't be read, the exception is swallowed and
            // FromExistingArchive is left unassigned, so a preview never fails on a damaged
            // target.
            try
            {
                using var existing = RpfArchive.OpenFile(target, null);
                using var nested = OpenNestedPack(existing);
                // When the pack has a nested archive, its files are counted instead of the outer
                // ones, mirroring what Install would carry over.
                plan.FromExistingArchive = (nested ?? existing).Files.Count(f => !f.IsNestedArchive);
            }
            catch { }
        }
        return plan;
    }

    /// <summary>
    /// Fills the builder in a fixed order: entries carried over from the existing pack, then loose
    /// files not already present, then the inputs. A later input whose file name is already in the
    /// builder is counted as Replaced, otherwise as Added.
    /// </summary>
    public static SaveResult Install(string modsFolder, IEnumerable<string> inputs,
        string archiveName, bool includeLoose, bool mergeExistingArchive, string? backupDir = null)
    {
        var name = string.IsNullOrWhiteSpace(archiveName) ? DefaultArchiveName : EnsureRpfExtension(archiveName);
        var target = Path.Combine(modsFolder, name);
        Directory.CreateDirectory(modsFolder);

        // Entries are stored without compression.
        var builder = new RpfBuilder { Compression = RpfCompressionMode.None };
        var result = new SaveResult { OutputPath = target, Format = "rpf" };

        // The existing archive and its nested pack stay open until the method returns, because
        // they are still passed to WrapAsDlcPack at the end.
        using var existing = mergeExistingArchive && File.Exists(target) ? RpfArchive.OpenFile(target, null) : null;
        using var nested = existing is null ? null : OpenNestedPack(existing);

        if (existing is not null)
        {
            // Merging requires full support for the existing archive; anything else stops the
            // install before files are added or a backup is made.
            if (existing.SupportLevel != RpfSupportLevel.Supported)
                throw new GtaAssistantException(
                    $"Obstoječi {name} je {existing.Encryption}-šifriran in ga ni mogoče združiti. Preimenuj cilj ali izklopi združevanje.");

            var source = nested ?? existing;
            foreach (var entry in source.Files)
            {
                // Nested archive entries themselves are not copied; only their contents come
                // through when source is the nested pack.
                if (entry.IsNestedArchive) continue;
                builder.AddEntryFrom(source, entry, entry.Name);
                result.CarriedOver++;
            }
        }

        if (includeLoose && Directory.Exists(modsFolder))
        {
            foreach (var file in Directory.EnumerateFiles(modsFolder, "*", SearchOption.AllDirectories))
            {
                // The target and all other .rpf files are never absorbed as loose files.
                if (file.Equals(target, StringComparison.OrdinalIgnoreCase)) continue;
                if (Path.GetExtension(file).Equals(".rpf", StringComparison.OrdinalIgnoreCase)) continue;
                var fileName = Path.GetFileName(file);
                // Loose files are keyed by bare file name, so entries carried over from the
                // archive win over a loose file of the same name.
                if (!builder.Contains(fileName))
                    builder.AddFileFrom(fileName, file, false);
            }
        }

        foreach (var (relative, path) in CollectInputs(inputs))
        {
            // Only the file name goes into the pack, so an input folder's structure is flattened;
            // sub/a.ytd and other/a.ytd map to the same entry.
            var fileName = Path.GetFileName(relative);
            if (builder.Contains(fileName)) result.Replaced++;
            else result.Added++;
            builder.AddFileFrom(fileName, path, false);
        }

        // This covers the case where no merge, no loose files and no inputs produced anything.
        if (builder.Count == 0)
            throw new GtaAssistantException("Ni datotek za namestitev.");

        // The backup is taken only after the builder is known to be non-empty, and before the
        // target is overwritten.
        if (File.Exists(target))
            Backup.Create(target, backupDir ?? AppSettings.BackupDir);

        result.FileCount = builder.Count;
        result.Bytes = ModMerge.WrapAsDlcPack(builder, target, Path.GetFileNameWithoutExtension(name), existing);
        result.Validated = true;
        return result;
    }

    /// <summary>
    /// Chooses the format from the output extension, compared case-insensitively (Pack.ZIP gives
    /// "zip"). Unlike Install, entries keep their relative folder paths.
    /// </summary>
    public static SaveResult PackTo(string outputPath, IEnumerable<string> inputs)
    {
        var format = Path.GetExtension(outputPath).TrimStart('.').ToLowerInvariant();
        var files = CollectInputs(inputs);
        if (files.Count == 0)
            throw new GtaAssistantException("Ni datotek za pakiranje.");

        var result = new SaveResult
        {
            OutputPath = outputPath,
            Format = format,
            Added = files.Count,
            FileCount = files.Count,
        };

        if (format == "rpf")
        {
            var builder = new RpfBuilder { Compression = RpfCompressionMode.None };
            foreach (var (name, path) in files)
                builder.AddFileFrom(name, path, false);
            if (File.Exists(outputPath))
                Backup.Create(outputPath, null);
            var built = builder.Write(outputPath, null);
            // FileCount and Bytes are replaced by the builder's own totals once it has written the
            // file.
            result.FileCount = built.Files;
            result.Bytes = built.OutputBytes;
            result.Validated = true;
            return result;
        }

        if (format == "zip")
        {
            // The zip is written to a side file first, so the existing output is only backed up
            // and replaced once the new archive has been fully written.
            var temp = outputPath + ".tmp";
            // Leftovers from an earlier failed pack are removed, because Create mode needs a fresh file.
            if (File.Exists(temp)) File.Delete(temp);
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (var (name, path) in files)
                    zip.CreateEntryFromFile(path, name, CompressionLevel.Optimal);
            }
            if (File.Exists(outputPath))
                Backup.Create(outputPath, null);
            if (File.Exists(outputPath))
                File.Delete(outputPath);
            // The move requires that no file is at outputPath, which the delete just above
            // guarantees.
            File.Move(temp, outputPath);
            result.Bytes = new FileInfo(outputPath).Length;
            return result;
        }

        // Any extension other than .rpf or .zip, including none, ends here.
        throw new GtaAssistantException("Nepodprt format: ." + format + ". Uporabi .rpf ali .zip.");
    }

    private static string EnsureRpfExtension(string name) =>
        name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) ? name : name + ".rpf";
}

/// <summary>
/// Prebran en mod: izvorni arhiv, mapa z razpakirano vsebino in prebrani paket.
/// </summary>
public sealed record ScannedMod(
    string SourceArchive,
    string TreeRoot,
    ModPackage Package,
    IReadOnlyList<string> Notes);

/// <summary>
/// Collects what Scan found: readable mods, unreadable archives as "name: reason" strings,
/// duplicates, weapon-model conflicts, and a count of the other name collisions.
/// </summary>
public sealed class ScanReport
{
    public required string Folder { get; init; }
    public List<ScannedMod> Mods { get; } = [];
    public List<string> Unreadable { get; } = [];

    /// <summary>Isti mod večkrat.</summary>
    public List<ModDuplicate> Duplicates { get; } = [];

    /// <summary>Dva paketa prepišeta isto orožje.</summary>
    public List<ModConflict> Conflicts { get; } = [];

    /// <summary>
    /// Number of conflicts from ModMerge.FindConflicts whose target is not a weapon model; they are
    /// counted rather than listed.
    /// </summary>
    public int GenericCollisions { get; set; }
}

public static class ModScanner
{
    /// <summary>
    /// Only files with these extensions, compared case-insensitively, in the top level of the
    /// folder are scanned.
    /// </summary>
    private static readonly string[] Considered =
        [".rar", ".zip", ".7z", ".tar", ".rpf", ".oiv"];

    public static ScanReport Scan(string folder, string workRoot,
        bool withPreviews = true, IProgress<string>? progress = null,
        CancellationToken ct = default, bool incremental = true)
    {
        var report = new ScanReport { Folder = Path.GetFullPath(folder) };
        if (!Directory.Exists(folder)) return report;

        // Sorting by name gives a stable processing order, so reports from repeated scans list
        // mods the same way.
        var archives = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
            .Where(f => Considered.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A non-incremental scan discards every earlier extraction, so each archive is unpacked
        // again.
        if (!incremental && Directory.Exists(workRoot))
        {
            try { Directory.Delete(workRoot, true); } catch { }
        }
        Directory.CreateDirectory(workRoot);

        // Delovne mape arhivov, ki jih ni več, pobrišemo.
        var keep = archives.Select(a => Safe(Path.GetFileName(a)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Work folders whose archive name no longer appears are deleted. Names keep the extension,
        // so two archives differing only in extension get a work folder each.
        foreach (var stale in Directory.EnumerateDirectories(workRoot))
        {
            if (keep.Contains(Path.GetFileName(stale))) continue;
            try { Directory.Delete(stale, true); } catch { }
        }

        // Each archive is handled on its own; a failure is recorded in Unreadable and the loop
        // continues, while cancellation is rethrown to stop the whole scan.
        foreach (var source in archives)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(Path.GetFileName(source));
            var mine = Path.Combine(workRoot, Safe(Path.GetFileName(source)));
            var notes = new List<string>();

            // Mapa je novejša od arhiva in ni prazna: razpakiranje ponovno uporabimo.
            var reuse = incremental
                        && Directory.Exists(mine)
                        && Directory.GetLastWriteTimeUtc(mine) >= File.GetLastWriteTimeUtc(source)
                        && Directory.EnumerateFileSystemEntries(mine).Any();
            try
            {
                // Reuse depends on the folder's write time, which ResolveFreshly refreshes after
                // extracting, so an archive that changed later fails the time check and is
                // extracted again.
                var root = reuse ? ReuseRoot(source, mine) : ResolveFreshly(source, mine, notes, ct);
                var package = ModLibrary.ReadDirectory(root, source, withPreviews, 256, ct);
                // An archive that opened but yielded no assets is reported as unreadable rather
                // than listed as a mod.
                if (package.Assets.Count == 0)
                {
                    report.Unreadable.Add(Path.GetFileName(source) + ": nothing recognisable inside");
                    continue;
                }
                report.Mods.Add(new ScannedMod(source, root, package, notes));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                report.Unreadable.Add(Path.GetFileName(source) + ": " + ex.Message);
            }
        }

        var packages = report.Mods.Select(m => m.Package).ToList();
        report.Duplicates.AddRange(ModMerge.FindDuplicates(packages));
        foreach (var c in ModMerge.FindConflicts(packages))
        {
            // Only collisions on weapon models are kept as conflicts needing a choice; others only
            // raise the counter.
            if (IsWeaponModel(c.Target)) report.Conflicts.Add(c);
            else report.GenericCollisions++;
        }

        return report;
    }

    /// <summary>
    /// Splošna imena si deli veliko paketov — to ni napaka. Spor je le, kadar dva
    /// paketa prepišeta isti model orožja (<c>w_…</c>, brez dodatkov <c>w_at_…</c>).
    /// </summary>
    private static bool IsWeaponModel(string target) =>
        target.StartsWith("w_", StringComparison.Ordinal) && !target.StartsWith("w_at_", StringComparison.Ordinal);

    /// <summary>
    /// Starts from an empty work folder. An .rpf is copied in unchanged and read from there. Other
    /// archives go through AutoPipeline, whose failures become notes, and its output folder becomes
    /// the root when it exists.
    /// </summary>
    private static string ResolveFreshly(string source, string mine, List<string> notes, CancellationToken ct)
    {
        if (Directory.Exists(mine))
        {
            try { Directory.Delete(mine, true); } catch { }
        }

        string root;
        if (Path.GetExtension(source).Equals(".rpf", StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(mine);
            File.Copy(source, Path.Combine(mine, Path.GetFileName(source)), true);
            root = mine;
        }
        else
        {
            Directory.CreateDirectory(mine);
            // Pipeline events are discarded; the caller's progress only reports archive names.
            var notifier = new Progress<PipelineEvent>(_ => { });
            var job = new AutoPipeline(false, notifier).Process(source, mine, ct);
            foreach (var failed in job.Failures) notes.Add(failed);
            root = Directory.Exists(job.OutputDir) ? job.OutputDir : mine;
        }

        if (Directory.Exists(mine))
        {
            // Stamping the folder with the current time makes it newer than the archive, which is
            // what the reuse check in Scan tests on the next incremental run.
            try { Directory.SetLastWriteTimeUtc(mine, DateTime.UtcNow); } catch { }
        }
        return root;
    }

    /// <summary>
    /// Finds the root without extracting: the work folder for an .rpf, otherwise the first
    /// subfolder ending in .extracted, or the work folder itself when there is none.
    /// </summary>
    private static string ReuseRoot(string source, string mine)
    {
        if (Path.GetExtension(source).Equals(".rpf", StringComparison.OrdinalIgnoreCase)) return mine;
        return Directory.EnumerateDirectories(mine, "*.extracted").FirstOrDefault() ?? mine;
    }

    public static string RenderMarkdown(ScanReport report)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Pregled modov");
        sb.AppendLine();
        sb.AppendLine($"Mapa: `{report.Folder}`  ");
        sb.AppendLine($"Prebrano: **{report.Mods.Count}** modov, {report.Unreadable.Count} neuporabnih.");
        sb.AppendLine();

        sb.AppendLine("| Kaj je | Vrsta | Datotek | Prepiše | Iz arhiva |");
        sb.AppendLine("| --- | --- | ---: | --- | --- |");
        // Rows are ordered by display name. Each row lists at most four targets and then a count
        // of the rest, so six targets render as "a, b, c, d +2".
        foreach (var m in report.Mods.OrderBy(m => m.Package.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            var targets = m.Package.Targets;
            var targetList = string.Join(", ", targets.Take(4)) + (targets.Count > 4 ? $" +{targets.Count - 4}" : "");
            sb.AppendLine($"| {m.Package.DisplayName} | {m.Package.Kind} | {m.Package.Assets.Count} | {targetList} | {Path.GetFileName(m.SourceArchive)} |");
        }
        sb.AppendLine();

        // Each section below is written only when it has entries, so a clean scan produces just
        // the header and the table.
        if (report.Duplicates.Count > 0)
        {
            sb.AppendLine("## Isti mod večkrat");
            foreach (var d in report.Duplicates)
            {
                sb.AppendLine($"- **{d.Keep.DisplayName}**");
                foreach (var c in d.Copies) sb.AppendLine($"  - `{Path.GetFileName(c.SourcePath)}`");
            }
            sb.AppendLine();
        }

        if (report.Conflicts.Count > 0)
        {
            sb.AppendLine("## Spori — dva prepišeta isto orožje (izbrati je treba)");
            foreach (var c in report.Conflicts)
            {
                sb.AppendLine($"- `{c.Target}`");
                foreach (var m in c.Packages) sb.AppendLine($"  - {m.DisplayName} — `{Path.GetFileName(m.SourcePath)}`");
            }
            sb.AppendLine();
        }

        if (report.GenericCollisions > 0)
        {
            sb.AppendLine($"_{report.GenericCollisions} trkov nad splošnimi imeni (FX/zvok/nebo paketi delijo " +
                          "`core`, `ambience`, `weapons`, nastavki…) — pričakovano, razreši vrstni red nalaganja._");
            sb.AppendLine();
        }

        if (report.Unreadable.Count > 0)
        {
            sb.AppendLine("## Neuporabno / se ni odprlo");
            foreach (var u in report.Unreadable) sb.AppendLine($"- {u}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_', so an archive name can be
    /// used as a work folder name. A name that ends up empty or blank becomes "mod".
    /// </summary>
    private static string Safe(string name)
    {
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return string.IsNullOrWhiteSpace(name) ? "mod" : name;
    }
}

/// <summary>
/// Rezultat izvoza paketa kot <c>.zip</c>.
/// </summary>
public sealed record PackExportResult(string ZipPath, long Bytes, string PackageName);
