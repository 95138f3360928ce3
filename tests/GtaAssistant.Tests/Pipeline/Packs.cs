/*
 * Test data for the Pipeline tests, made in code: downloads (.zip, .tar, .7z, .rpf) written into a
 * test folder, and reading a file of an .rpf back as text.
 */
using System.IO.Compression;
using System.Text;
using GtaAssistant.Rpf;
using SharpCompress.Common;
using SharpCompress.Writers;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Pipeline;

internal static class Packs
{
    public static string Rpf(this TestFolder t, string relative, params (string Path, byte[] Data)[] files) => t.File(relative, Archive(files));

    public static string Zip(this TestFolder t, string relative, params (string Path, byte[] Data)[] files) => t.File(relative, ZipBytes(files));

    public static byte[] ZipBytes(params (string Path, byte[] Data)[] files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in files)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    public static string Tar(this TestFolder t, string relative, params (string Path, byte[] Data)[] files) => t.File(relative, Packed(ArchiveType.Tar, CompressionType.None, files));

    public static byte[] SevenZipBytes(params (string Path, byte[] Data)[] files) => Packed(ArchiveType.SevenZip, CompressionType.LZMA, files);

    private static byte[] Packed(ArchiveType type, CompressionType compression, (string Path, byte[] Data)[] files)
    {
        using var ms = new MemoryStream();
        using (var writer = WriterFactory.OpenWriter(ms, type, new WriterOptions(compression) { LeaveStreamOpen = true }))
            foreach (var (name, data) in files)
                writer.Write(name, new MemoryStream(data), DateTime.Now);
        return ms.ToArray();
    }

    public static string Text(byte[]? data) => data is null ? "" : Encoding.UTF8.GetString(data);

    /// <summary>The bytes of one file of an .rpf, looked up by its path.</summary>
    public static string Read(RpfArchive archive, string path) =>
        Text(archive.ReadEntry(archive.Files.Single(f => f.Path == path)));
}
