/*
 * What installing an .rpf would change in the installed package: every file of both archives
 * (nested archives opened) is matched by file name, as FiveM streams by name. Added files are only
 * in the new archive, removed ones only in the package, changed ones differ in size or content.
 */
using System.Security.Cryptography;
using GtaAssistant.Rpf;

namespace Bridge;

public static class ArchiveDiff
{
    public sealed record Entry(string Path, long OldSize, long NewSize)
    {
        public string Name => System.IO.Path.GetFileName(Path);
    }

    public sealed record Result(IReadOnlyList<Entry> Added, IReadOnlyList<Entry> Removed, IReadOnlyList<Entry> Changed, int Unchanged);

    public static Result Compare(string newRpf, string packageRpf)
    {
        using var fresh = RpfArchive.OpenFile(newRpf);
        using var package = RpfArchive.OpenFile(packageRpf);
        var opened = new List<RpfArchive>();
        try
        {
            var newFiles = Flatten(fresh, "", opened);
            var oldFiles = Flatten(package, "", opened);
            var added = new List<Entry>();
            var changed = new List<Entry>();
            int unchanged = 0;
            foreach (var (name, (archive, entry, path)) in newFiles)
            {
                if (!oldFiles.TryGetValue(name, out var old)) { added.Add(new Entry(path, 0, entry.UncompressedSize)); continue; }
                if (old.Entry.UncompressedSize == entry.UncompressedSize &&
                    SHA256.HashData(old.Archive.ReadEntry(old.Entry)).AsSpan().SequenceEqual(SHA256.HashData(archive.ReadEntry(entry))))
                    unchanged++;
                else
                    changed.Add(new Entry(path, old.Entry.UncompressedSize, entry.UncompressedSize));
            }
            var removed = oldFiles.Where(o => !newFiles.ContainsKey(o.Key))
                .Select(o => new Entry(o.Value.Path, o.Value.Entry.UncompressedSize, 0)).ToList();
            return new Result(added, removed, changed, unchanged);
        }
        finally
        {
            foreach (var archive in opened) archive.Dispose();
        }
    }

    // File name → where it lives; the first of two same-named files wins, as in the game.
    private static Dictionary<string, (RpfArchive Archive, RpfEntry Entry, string Path)> Flatten(RpfArchive archive, string prefix, List<RpfArchive> opened)
    {
        var files = new Dictionary<string, (RpfArchive, RpfEntry, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Files)
        {
            if (entry.IsNestedArchive)
            {
                var nested = archive.OpenNested(entry);
                opened.Add(nested);
                foreach (var inner in Flatten(nested, prefix + entry.Path + "/", opened))
                    files.TryAdd(inner.Key, inner.Value);
                continue;
            }
            files.TryAdd(entry.Name, (archive, entry, prefix + entry.Path));
        }
        return files;
    }
}
