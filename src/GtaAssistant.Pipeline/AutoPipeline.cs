/*
 * Unpacks one download into "<name>.extracted" under an output folder: a .zip/.oiv (System.IO.Compression),
 * a .rar/.7z/.tar (SharpCompress), an .rpf (its files), a folder (copied) or a plain file (copied).
 * Archives found inside are unpacked beside themselves the same way, and removed when asked.
 */
using System.IO.Compression;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace GtaAssistant.Pipeline;

/// <summary>What one <see cref="AutoPipeline.Process"/> run produced.</summary>
public sealed class PipelineResult
{
    public string OutputDir { get; init; } = "";

    /// <summary>Files written under <see cref="OutputDir"/>.</summary>
    public int Files { get; set; }

    /// <summary>Nested archives that could not be unpacked, one line each.</summary>
    public List<string> Failures { get; } = new();
}

public sealed class AutoPipeline
{
    private static readonly string[] ZipLike = [".zip", ".oiv"];
    private static readonly string[] OtherArchives = [".rar", ".7z", ".tar"];

    private readonly bool _removeNested;
    private readonly IProgress<PipelineEvent>? _progress;

    /// <param name="removeNested">Delete each nested archive once it has been unpacked.</param>
    public AutoPipeline(bool removeNested, IProgress<PipelineEvent>? progress)
    {
        _removeNested = removeNested;
        _progress = progress;
    }

    public static InputKind Classify(string input)
    {
        if (Directory.Exists(input)) return InputKind.Folder;
        if (!File.Exists(input)) return InputKind.Missing;
        var ext = Path.GetExtension(input);
        if (ext.Equals(".rpf", StringComparison.OrdinalIgnoreCase)) return InputKind.RpfArchive;
        return IsGeneralArchive(input) ? InputKind.GeneralArchive : InputKind.PlainFile;
    }

    /// <summary>Throws <see cref="GtaAssistantException"/> when the input itself is missing or
    /// cannot be read; a nested archive that fails is listed in <see cref="PipelineResult.Failures"/>.</summary>
    public PipelineResult Process(string input, string outputDir, CancellationToken ct)
    {
        var kind = Classify(input);
        if (kind == InputKind.Missing)
            throw new GtaAssistantException("Ni najdeno: " + input) { SourceName = input };

        var name = Path.GetFileName(input.TrimEnd('\\', '/'));
        var result = new PipelineResult { OutputDir = Path.Combine(outputDir, name + ".extracted") };
        // A folder left by an earlier run is replaced, so the output holds only this run's files.
        if (Directory.Exists(result.OutputDir)) Directory.Delete(result.OutputDir, true);
        Directory.CreateDirectory(result.OutputDir);
        _progress?.Report(new PipelineEvent("start", name));

        try
        {
            switch (kind)
            {
                case InputKind.Folder: CopyFolder(input, result.OutputDir, ct); break;
                case InputKind.RpfArchive: UnpackRpf(input, result.OutputDir, ct); break;
                case InputKind.GeneralArchive: Unpack(input, result.OutputDir, ct); break;
                default: File.Copy(input, Path.Combine(result.OutputDir, name), true); break;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is not GtaAssistantException)
        {
            throw new GtaAssistantException($"{name} se ni razpakiral: {ex.Message}") { SourceName = input };
        }

        UnpackNested(result.OutputDir, result, ct);
        result.Files = Directory.EnumerateFiles(result.OutputDir, "*", SearchOption.AllDirectories).Count();
        _progress?.Report(new PipelineEvent("done", result.OutputDir, result.Files, result.Files));
        return result;
    }

    /// <summary>Unpacks every archive under <paramref name="dir"/> into "&lt;archive&gt;.extracted" beside
    /// it, and the archives those hold in turn. <c>.rpf</c> files stay as they are: the game and the
    /// rest of this program read them directly.</summary>
    private void UnpackNested(string dir, PipelineResult result, CancellationToken ct)
    {
        var nested = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(IsGeneralArchive).ToList();
        for (var i = 0; i < nested.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var archive = nested[i];
            var relative = Path.GetRelativePath(result.OutputDir, archive);
            _progress?.Report(new PipelineEvent("nested", relative, i, nested.Count));
            var target = archive + ".extracted";
            try
            {
                Directory.CreateDirectory(target);
                Unpack(archive, target, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A broken nested archive is kept as it is; the rest of the download still counts.
                try { Directory.Delete(target, true); } catch { }
                result.Failures.Add(relative + ": " + ex.Message);
                _progress?.Report(new PipelineEvent("failed", relative + ": " + ex.Message, i, nested.Count));
                continue;
            }
            if (_removeNested) File.Delete(archive);
            UnpackNested(target, result, ct);
        }
    }

    private static bool IsGeneralArchive(string path)
    {
        var ext = Path.GetExtension(path);
        return ZipLike.Concat(OtherArchives).Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    private static void Unpack(string archive, string dir, CancellationToken ct)
    {
        if (ZipLike.Contains(Path.GetExtension(archive), StringComparer.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(archive);
            foreach (var e in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Entries ending in "/" are folders; they appear anyway through their files.
                if (e.Name.Length == 0) continue;
                var dest = Inside(dir, e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                e.ExtractToFile(dest, true);
            }
            return;
        }
        using var other = ArchiveFactory.OpenArchive(archive);
        // Solid .rar and .7z archives are read in one pass; the others entry by entry.
        if (other.IsSolid || other.Type == ArchiveType.SevenZip)
        {
            using var reader = other.ExtractAllEntries();
            while (reader.MoveToNextEntry()) Write(reader.Entry, dir, reader.WriteEntryTo, ct);
        }
        else
            foreach (var e in other.Entries) Write(e, dir, s => e.WriteTo(s), ct);
    }

    private static void Write(IEntry entry, string dir, Action<Stream> copy, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (entry.IsDirectory) return;
        var dest = Inside(dir, entry.Key ?? "");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        using var file = File.Create(dest);
        copy(file);
    }

    private static void UnpackRpf(string rpf, string dir, CancellationToken ct)
    {
        using var a = RpfArchive.OpenFile(rpf);
        if (!a.CanDecrypt)
            throw new GtaAssistantException($"{Path.GetFileName(rpf)} je šifriran ({a.Encryption}) — ključa ni.") { SourceName = rpf };
        foreach (var e in a.Files)
        {
            ct.ThrowIfCancellationRequested();
            var dest = Inside(dir, e.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, a.ReadEntry(e));
        }
    }

    private static void CopyFolder(string from, string to, CancellationToken ct)
    {
        var root = Path.GetFullPath(from);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(to, Path.GetRelativePath(root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, true);
        }
    }

    /// <summary>Where an entry goes under <paramref name="dir"/>: characters a file name cannot hold
    /// become '_', and a path that would climb out of the folder is refused.</summary>
    private static string Inside(string dir, string entryPath)
    {
        var parts = entryPath.Split('/', '\\').Where(p => p.Length > 0)
            .Select(p => string.Concat(p.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
        var root = Path.GetFullPath(dir);
        var full = Path.GetFullPath(Path.Combine(root, Path.Combine(parts.ToArray())));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new GtaAssistantException("Vnos kaže izven mape: " + entryPath);
        return full;
    }
}
