/*
 * Test data for the archive tests, made in code: RAGE resources and RPF7 archives built with
 * RpfBuilder, and the byte offsets of an archive's entry table.
 */
using System.Buffers.Binary;
using GtaAssistant.Rpf;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Rpf;

internal static class RpfTestData
{
    /// <summary>Text that deflates well, so Auto keeps it compressed.</summary>
    public static byte[] Compressible => Text(string.Concat(Enumerable.Repeat("<Item>weapon_pistol</Item>\n", 40)));

    public static byte[] Noise(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    public static byte[] Resource(int seed) => RageResource.Assemble(Noise(300, seed), Noise(40, seed + 1), 0, 13);

    /// <summary>
    /// An archive with a stored, a deflated and a resource entry under folders, and a nested archive
    /// holding one file.
    /// </summary>
    public static byte[] Sample(TestFolder scratch)
    {
        scratch.File("inner.rpf", Archive(("a.txt", Text("inner file"))));

        var builder = new RpfBuilder();
        builder.AddFile("stored.bin", Noise(700, 1), true);
        builder.AddFile("data/deflated.meta", Compressible, false);
        builder.AddFile("data\\models\\thing.ydr", Resource(2), false);
        builder.AddFileFrom("inner.rpf", scratch.PathOf("inner.rpf"));
        builder.Write(scratch.PathOf("sample.rpf"));
        return System.IO.File.ReadAllBytes(scratch.PathOf("sample.rpf"));
    }

    public static int EntryCount(byte[] archive) => BinaryPrimitives.ReadInt32LittleEndian(archive.AsSpan(4));

    public static int NamesLength(byte[] archive) => BinaryPrimitives.ReadInt32LittleEndian(archive.AsSpan(8));

    /// <summary>The 16-byte table record of the entry at <paramref name="index"/>.</summary>
    public static Span<byte> Record(byte[] archive, int index) => archive.AsSpan(16 + index * 16, 16);
}
