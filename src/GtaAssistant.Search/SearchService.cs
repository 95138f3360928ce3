/*
 * Finds query matches in files under a directory or in entries of an RPF archive, passing each
 * buffer to ContentSearcher and yielding hits lazily as the caller enumerates. Both walkers update
 * the caller's SearchSummary with counts and error messages. Read and parse failures are recorded
 * there and the walk continues; only cancellation escapes. Nested archives are searched
 * recursively with the same summary.
 */
using System.Runtime.CompilerServices;
using GtaAssistant.Formats;
using GtaAssistant.Rpf;

namespace GtaAssistant.Search;

public sealed class SearchService
{
    readonly SearchOptions _options;
    readonly ContentSearcher _searcher;

    public SearchService(SearchOptions options)
    {
        _options = options;
        _searcher = new ContentSearcher(options);
    }

    /// <summary>Walk a directory tree, scanning every recognized file. Yields each hit.</summary>
    public IEnumerable<SearchHit> SearchDirectory(string root, SearchSummary summary,
        CancellationToken cancellation = default)
    {
        foreach (var file in EnumerateCandidateFiles(root))
        {
            cancellation.ThrowIfCancellationRequested();

            // The limit is read from the shared summary before each file, so with MaxFiles 3 the
            // walk stops on the file after the third hit.
            if (_options.MaxFiles is int max && summary.FilesWithMatches >= max)
                yield break;

            // C# forbids yield return inside a try that has a catch, so the hit is captured here
            // and yielded after the try.
            SearchHit? hit = null;
            try
            {
                // The size is checked before reading, and skipped files are not counted as
                // scanned.
                if (new FileInfo(file).Length > _options.MaxFileSizeBytes)
                {
                    summary.FilesSkippedTooLarge++;
                    continue;
                }

                var data = File.ReadAllBytes(file);
                summary.FilesScanned++;

                hit = _searcher.SearchBuffer(data, file, Path.GetExtension(file));
            }
            catch (Exception ex)
            {
                summary.Errors.Add($"{file}: {ex.Message}");
            }

            if (hit is null) continue;

            summary.FilesWithMatches++;
            summary.TotalMatches += hit.TotalMatches;
            yield return hit;
        }
    }

    /// <summary>
    /// Walk a parsed RPF archive — including any .rpf nested inside. Yields each hit,
    /// recursing into nested archives.
    /// </summary>
    public IEnumerable<SearchHit> SearchArchive(
        RpfArchive archive,
        SearchSummary summary,
        string pathPrefix = "",
        CancellationToken cancellation = default)
    {
        foreach (var entry in archive.Files)
        {
            cancellation.ThrowIfCancellationRequested();

            if (_options.MaxFiles is int max && summary.FilesWithMatches >= max)
                yield break;

            // Chaining with '!' builds paths such as "outer.rpf!sub.rpf!data.xml" for an entry
            // inside a nested archive.
            string displayPath = pathPrefix.Length > 0 ? $"{pathPrefix}!{entry.Path}" : $"{archive.Name}!{entry.Path}";

            if (entry.IsNestedArchive)
            {
                RpfArchive? nested = null;
                try
                {
                    nested = archive.OpenNested(entry);
                }
                catch (Exception ex)
                {
                    summary.Errors.Add($"{displayPath}: {ex.Message}");
                }

                if (nested is null) continue;

                // Disposes the nested archive when its recursion finishes, or when the caller
                // stops enumerating early.
                using var _ = nested;
                foreach (var nestedHit in SearchArchive(nested, summary, displayPath, cancellation))
                    yield return nestedHit;
                continue;
            }

            // The extension filter runs after the nested-archive branch, so nested archives are
            // opened whatever their extension.
            if (!ShouldScan(entry.Name)) continue;

            // Size cap.
            if (entry.UncompressedSize > _options.MaxFileSizeBytes)
            {
                summary.FilesSkippedTooLarge++;
                continue;
            }

            SearchHit? hit = null;
            try
            {
                // The count rises before the read, so an entry whose read fails still counts as
                // scanned, unlike in the directory walk.
                summary.FilesScanned++;
                var data = archive.ReadEntry(entry);
                hit = _searcher.SearchBuffer(data, displayPath, Path.GetExtension(entry.Name));
            }
            catch (Exception ex)
            {
                summary.Errors.Add($"{displayPath}: {ex.Message}");
            }

            if (hit is null) continue;

            summary.FilesWithMatches++;
            summary.TotalMatches += hit.TotalMatches;
            yield return hit;
        }
    }

    IEnumerable<string> EnumerateCandidateFiles(string root)
    {
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        foreach (var file in Directory.EnumerateFiles(root, "*", enumerationOptions))
        {
            if (!ShouldScan(file)) continue;
            if (IsExcludedDir(root, file)) continue;
            yield return file;
        }
    }

    bool ShouldScan(string path)
    {
        if (_options.Extensions.Count == 0) return true;
        // The leading dot is removed, so "data.XML" is looked up as "XML"; the default set
        // compares case-sensitively.
        string ext = Path.GetExtension(path).TrimStart('.');
        return _options.Extensions.Contains(ext);
    }

    bool IsExcludedDir(string root, string file)
    {
        if (_options.ExcludeDirectories.Count == 0) return false;
        string rel = Path.GetRelativePath(root, file);
        // Every segment is tested, including the file name, and the default set ignores case, so
        // "Obj/x.txt" is excluded.
        foreach (var seg in rel.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]))
        {
            if (_options.ExcludeDirectories.Contains(seg)) return true;
        }
        return false;
    }
}
