/*
 * Test data for the Pipeline tests, made in code: a temporary folder with downloads (.zip, .tar,
 * .7z, .rpf built with RpfBuilder). The program keeps its settings, readme and backups under the user's
 * profile folders with no way to point them elsewhere, so these tests move the profile folders
 * (Mono reads XDG_CONFIG_HOME / XDG_DATA_HOME) into the temporary folder first.
 */
using System.IO.Compression;
using System.Text;
using GtaAssistant.Rpf;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace GtaAssistant.Tests.Pipeline;

internal sealed class Scratch : IDisposable
{
    static Scratch()
    {
        var profile = Path.Combine(Path.GetTempPath(), "gta-tests-profile");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(profile, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(profile, "data"));
    }

    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gta-pipeline-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    public string File(string relative, byte[] data)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public string File(string relative, string text) => File(relative, Bytes(text));

    /// <summary>An .rpf with the given files; a value that is itself an .rpf goes in as a nested archive.</summary>
    public string Rpf(string relative, params (string Path, byte[] Data)[] files) =>
        Build(relative, new RpfBuilder(), files);

    public string Build(string relative, RpfBuilder builder, params (string Path, byte[] Data)[] files)
    {
        var path = File(relative, new byte[0]);
        foreach (var (name, data) in files)
            builder.AddFile(name, data, name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase));
        builder.Write(path);
        return path;
    }

    public byte[] RpfBytes(params (string Path, byte[] Data)[] files) =>
        System.IO.File.ReadAllBytes(Rpf("tmp-" + Guid.NewGuid().ToString("N") + ".rpf", files));

    public string Zip(string relative, params (string Path, byte[] Data)[] files) => File(relative, ZipBytes(files));

    public static byte[] ZipBytes(params (string Path, byte[] Data)[] files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in files)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    public string Tar(string relative, params (string Path, byte[] Data)[] files) => File(relative, TarBytes(files));

    public static byte[] TarBytes(params (string Path, byte[] Data)[] files) => Packed(ArchiveType.Tar, CompressionType.None, files);

    public static byte[] SevenZipBytes(params (string Path, byte[] Data)[] files) => Packed(ArchiveType.SevenZip, CompressionType.LZMA, files);

    private static byte[] Packed(ArchiveType type, CompressionType compression, (string Path, byte[] Data)[] files)
    {
        using var ms = new MemoryStream();
        using (var writer = WriterFactory.OpenWriter(ms, type, new WriterOptions(compression) { LeaveStreamOpen = true }))
            foreach (var (name, data) in files)
                writer.Write(name, new MemoryStream(data), DateTime.Now);
        return ms.ToArray();
    }

    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    public static string Text(byte[]? data) => data is null ? "" : Encoding.UTF8.GetString(data);

    /// <summary>The bytes of one file of an .rpf, looked up by its path.</summary>
    public static string Read(RpfArchive archive, string path) =>
        Text(archive.ReadEntry(archive.Files.Single(f => f.Path == path)));

    public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
}
