/*
 * What the editor shows when it opens an archive: the tree from ArchiveEditor.ReadTree and the
 * archive's layout facts, read without changing anything.
 */
using GtaAssistant.Rpf;

namespace GtaAssistant.Pipeline;

public static class ArchiveTree
{
    /// <returns>The tree; the number of files; the bytes after the last payload; the payload
    /// alignment; and whether the archive is not plaintext and so only read, never saved.</returns>
    public static (ArchiveNode tree, int total, long freeTail, int align, bool legacy) ReadTreeOnly(string path)
    {
        var tree = ArchiveEditor.ReadTree(path);
        using var a = RpfArchive.OpenFile(path);
        var files = a.Files.ToList();
        // With no payload the data ends after the header, the entry table and the names.
        var end = files.Count == 0
            ? 16L + a.DeclaredEntryCount * 16L + a.NamesLength
            : files.Max(f => f.Offset + f.SizeOnDisk);
        return (tree, files.Count, Math.Max(0, a.Length - end), RpfFormat.SectorSize, !a.Encryption.IsPlaintext());
    }
}
