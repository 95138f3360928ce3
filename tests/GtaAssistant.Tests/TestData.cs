/*
 * Test data more than one area makes, in code: UTF-8 text, .rpf archives built with RpfBuilder and
 * texture dictionaries written with TextureDictionaryWriter; and a progress that collects its reports
 * as they come (Progress<T> would post them later).
 */
using System.Text;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;

namespace GtaAssistant.Tests;

internal static class TestData
{
    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>An .rpf with the given files; a value that is itself an .rpf goes in as a nested archive.</summary>
    public static byte[] Archive(params (string Path, byte[] Data)[] files)
    {
        var temp = Path.GetTempFileName();
        try
        {
            var builder = new RpfBuilder();
            foreach (var (path, data) in files)
                builder.AddFile(path, data, path.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase));
            builder.Write(temp);
            return File.ReadAllBytes(temp);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>A .ytd holding the given textures, written into an empty dictionary.</summary>
    public static byte[] Ytd(params GtaTexture[] textures)
    {
        var empty = TextureDictionary.Read(RageResource.Read(RageResource.Assemble(new byte[0x40], new byte[16], 0, 13), "t.ytd"));
        return TextureDictionaryWriter.Write(empty, textures);
    }

    /// <summary>A .ytd holding one 4x4 A8R8G8B8 texture per name, filled with <paramref name="shade"/>.</summary>
    public static byte[] Ytd(byte shade, params string[] names) => Ytd(names.Select(n => Square(n, 4, shade)).ToArray());

    /// <summary>A square A8R8G8B8 texture of one level, filled with <paramref name="shade"/>.</summary>
    public static GtaTexture Square(string name, int side, byte shade) => new()
    {
        Name = name, Width = side, Height = side, Levels = 1, Format = TextureFormat.A8R8G8B8,
        Data = Enumerable.Repeat(shade, side * side * 4).ToArray(), RawRecord = new byte[0x90],
    };
}

internal sealed class SyncProgress<T>(List<T> seen) : IProgress<T>
{
    public void Report(T value) => seen.Add(value);
}
