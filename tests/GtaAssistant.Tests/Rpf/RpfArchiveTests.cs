/*
 * Reading an archive (stored, deflated, resource and nested entries), writing one with
 * RpfBuilder from bytes, files and other archives' entries, and validating sound and damaged ones.
 */
using System.Buffers.Binary;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;
using Xunit;
using static GtaAssistant.Tests.Rpf.RpfTestData;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Rpf;

public class RpfArchiveTests
{
    [Fact]
    public void OpenFileReadsEveryKindOfEntry()
    {
        using var scratch = new TestFolder();
        Sample(scratch);
        using var archive = RpfArchive.OpenFile(scratch.PathOf("sample.rpf"));

        Assert.Equal(RpfSupportLevel.Supported, archive.SupportLevel);
        Assert.Equal(new[] { "data/deflated.meta", "data/models/thing.ydr", "inner.rpf", "stored.bin" },
            archive.Files.Select(e => e.Path).OrderBy(p => p, StringComparer.Ordinal));
        var files = archive.Files.ToDictionary(e => e.Name);

        Assert.False(files["stored.bin"].IsCompressed);
        Assert.Equal(Noise(700, 1), archive.ReadEntry(files["stored.bin"]));
        Assert.True(files["deflated.meta"].IsCompressed);
        Assert.Equal(Compressible, archive.ReadEntry(files["deflated.meta"]));
        Assert.Equal(RpfEntryKind.ResourceFile, files["thing.ydr"].Kind);
        Assert.Equal(Resource(2), archive.ReadEntry(files["thing.ydr"]));

        foreach (var entry in archive.Files)
        {
            using var copy = new MemoryStream();
            var copied = archive.CopyEntryTo(entry, copy);
            Assert.Equal(copy.Length, copied);
            Assert.Equal(archive.ReadEntry(entry), copy.ToArray());
        }

        using var nested = archive.OpenNested(files["inner.rpf"]);
        Assert.Equal(Text("inner file"), nested.ReadEntry(nested.Files.Single(e => e.Name == "a.txt")));
    }

    [Fact]
    public void OpenBufferReadsTheSameAsOpenFile()
    {
        using var scratch = new TestFolder();
        using var archive = RpfArchive.OpenBuffer(Sample(scratch), "sample.rpf");
        var meta = archive.Files.Single(e => e.Name == "deflated.meta");
        Assert.Equal(Compressible, archive.ReadEntry(meta));
        using var nested = archive.OpenNested(archive.Files.Single(e => e.IsNestedArchive));
        Assert.Single(nested.Files);
    }

    [Theory]
    [InlineData(RpfEncryption.Ng)]
    [InlineData(RpfEncryption.Aes)]
    public void EncryptedArchiveWithoutKeysListsNothingAndRefusesToRead(RpfEncryption marker)
    {
        using var scratch = new TestFolder();
        var bytes = Sample(scratch);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), (uint)marker);
        using var archive = RpfArchive.OpenBuffer(bytes, "sample.rpf", GtaKeys.Load(scratch.Root));

        Assert.Empty(archive.Entries);
        Assert.Equal(RpfSupportLevel.Unsupported, archive.SupportLevel);
        var entry = new RpfEntry { Name = "x.bin", Path = "x.bin", Kind = RpfEntryKind.BinaryFile, Offset = 512, SizeOnDisk = 16 };
        Assert.Throws<RpfUnsupportedException>(() => archive.ReadEntry(entry));
        Assert.Throws<RpfUnsupportedException>(() => archive.CopyEntryTo(entry, Stream.Null));
    }

    [Fact]
    public void NotAnArchiveIsAParseError()
    {
        var error = Assert.Throws<RpfParseException>(() => RpfArchive.OpenBuffer(Text("PK\u0003\u0004 this is a zip file"), "x.rpf"));
        Assert.Equal(0, error.Offset);
        Assert.Throws<GtaAssistantException>(() => RpfArchive.OpenFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rpf")));
    }

    [Fact]
    public void BuilderWritesBytesFilesAndEntriesThatReadBackEqual()
    {
        using var scratch = new TestFolder();
        Sample(scratch);
        var loose = scratch.File("loose.dat", Compressible);

        BuildResult result;
        using (var source = RpfArchive.OpenFile(scratch.PathOf("sample.rpf")))
        {
            var builder = new RpfBuilder { Compression = RpfCompressionMode.None };
            foreach (var entry in source.Files)
                builder.AddEntryFrom(source, entry, "copied/" + entry.Path);
            builder.AddFile("x64/Bytes.bin", Noise(10, 3), false);
            builder.AddFile("x64\\bytes.BIN", Noise(20, 4), false); // the same path again: later wins
            builder.AddFileFrom("/x64/loose.dat", loose);

            Assert.Equal(6, builder.Count);
            Assert.True(builder.Contains("X64/LOOSE.DAT"));
            result = builder.Write(scratch.PathOf("out.rpf"));
        }

        Assert.Equal(6, result.Files);
        Assert.Equal(1, result.ResourceEntries);
        Assert.Equal(0, result.CompressedEntries);
        Assert.Equal(new FileInfo(scratch.PathOf("out.rpf")).Length, result.OutputBytes);
        Assert.Equal(0, result.OutputBytes % 512);

        using var archive = RpfArchive.OpenFile(scratch.PathOf("out.rpf"));
        var files = archive.Files.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
        Assert.Equal(6, files.Count);
        Assert.All(archive.Files, e => Assert.False(e.IsCompressed));
        Assert.All(archive.Files, e => Assert.Equal(0, e.Offset % 512));
        Assert.Equal(Noise(20, 4), archive.ReadEntry(files["x64/bytes.bin"]));
        Assert.Equal(Compressible, archive.ReadEntry(files["x64/loose.dat"]));
        Assert.Equal(Compressible, archive.ReadEntry(files["copied/data/deflated.meta"]));
        Assert.Equal(Resource(2), archive.ReadEntry(files["copied/data/models/thing.ydr"]));
        using var nested = archive.OpenNested(files["copied/inner.rpf"]);
        Assert.Equal(Text("inner file"), nested.ReadEntry(nested.Files.Single()));
    }

    [Theory]
    [InlineData(RpfCompressionMode.Auto, true, false)]
    [InlineData(RpfCompressionMode.None, false, false)]
    [InlineData(RpfCompressionMode.Preserve, false, true)]
    public void CompressionModeDecidesHowFilesAreStored(RpfCompressionMode mode, bool looseDeflated, bool copiedStillDeflated)
    {
        using var scratch = new TestFolder();
        Sample(scratch);
        using var source = RpfArchive.OpenFile(scratch.PathOf("sample.rpf"));
        var copied = source.Files.Single(e => e.Name == "deflated.meta");

        var builder = new RpfBuilder { Compression = mode };
        builder.AddEntryFrom(source, copied, "copied.meta");
        builder.AddFile("loose.meta", Compressible, false);
        builder.AddFile("forced.meta", Compressible, true);
        builder.AddFile("nested.rpf", System.IO.File.ReadAllBytes(scratch.PathOf("inner.rpf")), false);
        builder.Write(scratch.PathOf("out.rpf"));

        using var archive = RpfArchive.OpenFile(scratch.PathOf("out.rpf"));
        var files = archive.Files.ToDictionary(e => e.Name);
        Assert.Equal(looseDeflated, files["loose.meta"].IsCompressed);
        Assert.Equal(looseDeflated || copiedStillDeflated, files["copied.meta"].IsCompressed);
        if (copiedStillDeflated)
            Assert.Equal(copied.SizeOnDisk, files["copied.meta"].SizeOnDisk);
        Assert.False(files["forced.meta"].IsCompressed);
        Assert.False(files["nested.rpf"].IsCompressed);
        Assert.All(archive.Files.Where(e => !e.IsNestedArchive), e => Assert.Equal(Compressible, archive.ReadEntry(e)));
    }

    [Fact]
    public void WriteReadsTheSourceThenReleasesItBeforeReplacingTheOutput()
    {
        using var scratch = new TestFolder();
        Sample(scratch);
        var path = scratch.PathOf("sample.rpf");
        var before = System.IO.File.ReadAllBytes(path);
        var source = RpfArchive.OpenFile(path);
        var builder = new RpfBuilder();
        foreach (var entry in source.Files)
            builder.AddEntryFrom(source, entry, entry.Path);
        builder.AddFile("added.txt", Text("new"), false);

        var released = false;
        builder.Write(path, new Release(() =>
        {
            Assert.Equal(before, System.IO.File.ReadAllBytes(path));
            source.Dispose();
            released = true;
        }));

        Assert.True(released);
        using var archive = RpfArchive.OpenFile(path);
        Assert.Equal(5, archive.Files.Count());
        Assert.Equal(Resource(2), archive.ReadEntry(archive.Files.Single(e => e.Name == "thing.ydr")));
        Assert.Single(Directory.GetFiles(scratch.Root, "sample.rpf*"));
    }

    private sealed class Release(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    [Fact]
    public void SoundArchiveValidatesWithoutErrors()
    {
        using var scratch = new TestFolder();
        using var archive = RpfArchive.OpenBuffer(Sample(scratch), "sample.rpf");
        var report = RpfValidator.Validate(archive, deep: true);
        Assert.True(report.IsValid);
        Assert.Empty(report.Findings);
    }

    [Theory]
    [InlineData("size", "PAYLOAD_OUT_OF_BOUNDS")]
    [InlineData("children", "CHILD_RANGE_INVALID")]
    [InlineData("overlap", "PAYLOAD_OVERLAP")]
    [InlineData("table", "PAYLOAD_OVERLAPS_TABLE")]
    [InlineData("deflate", "PAYLOAD_UNREADABLE")]
    public void DamagedArchiveGetsFindings(string damage, string code)
    {
        using var scratch = new TestFolder();
        var bytes = Sample(scratch);
        // Root, then its children (data, inner.rpf, stored.bin), then data's (deflated.meta, models).
        var stored = Record(bytes, 3);
        var deflated = Record(bytes, 4);
        switch (damage)
        {
            case "size": BinaryPrimitives.WriteUInt32LittleEndian(stored[8..], 0x100000); break;
            case "children": BinaryPrimitives.WriteUInt32LittleEndian(Record(bytes, 0)[12..], 40); break;
            case "overlap": deflated[5] = stored[5]; deflated[6] = stored[6]; break;
            case "table": stored[5] = 0; stored[6] = 0; break;
            case "deflate": bytes[BinaryPrimitives.ReadUInt16LittleEndian(deflated[5..]) * 512] = 0xFF; break;
        }

        using var archive = RpfArchive.OpenBuffer(bytes, "sample.rpf");
        Assert.Equal("stored.bin", archive.Entries[3].Name);
        var report = RpfValidator.Validate(archive, deep: true);
        Assert.False(report.IsValid);
        Assert.Contains(report.Findings, f => f.Code == code && f.Severity == ValidationSeverity.Error);
    }
}
