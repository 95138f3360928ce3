/*
 * Scanning a Downloads folder (ModScanner) and unpacking downloads in a batch (AutoPipeline).
 */
using GtaAssistant.Core;
using GtaAssistant.Pipeline;
using Xunit;
using static GtaAssistant.Tests.Pipeline.Packs;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Pipeline;

public sealed class ScanTests
{
    [Fact]
    public void ScansDownloadsAndReportsDuplicatesConflictsAndUnreadable()
    {
        using var t = new TestFolder();
        (string, byte[])[] one = [("w_pi_pistol.ydr", Text("one")), ("common.meta", Text("m1"))];
        t.Zip("dl/one.zip", one);
        t.Zip("dl/copy.zip", one);
        t.Tar("dl/two.tar", ("w_pi_pistol.ydr", Text("two")), ("common.meta", Text("m2")));
        t.File("dl/broken.7z", "not an archive");
        t.Zip("dl/empty.zip");
        t.File("dl/notes.txt", "ignored");

        var report = ModScanner.Scan(t.Dir("dl"), t.Dir("work"), withPreviews: false);

        Assert.Equal(["copy.zip", "one.zip", "two.tar"], report.Mods.Select(m => Path.GetFileName(m.SourceArchive)));
        Assert.Equal(2, report.Unreadable.Count);
        Assert.StartsWith("broken.7z: ", report.Unreadable[0]);
        Assert.Equal("empty.zip: nothing recognisable inside", report.Unreadable[1]);
        Assert.Equal(2, Assert.Single(report.Duplicates).Copies.Count);
        Assert.Equal("w_pi_pistol", Assert.Single(report.Conflicts).Target);
        Assert.Equal(1, report.GenericCollisions);

        var md = ModScanner.RenderMarkdown(report);
        Assert.Contains("Prebrano: **3** modov, 2 neuporabnih.", md);
        Assert.Contains("## Isti mod večkrat", md);
        Assert.Contains("- `w_pi_pistol`", md);
        Assert.Contains("- broken.7z: ", md);
    }

    [Fact]
    public void RescanReusesEarlierExtractionUnlessFull()
    {
        using var t = new TestFolder();
        t.Zip("dl/one.zip", ("w_pi_pistol.ydr", Text("one")));
        var dl = t.Dir("dl");
        var work = t.Dir("work");
        ModScanner.Scan(dl, work, withPreviews: false);
        // Only a reused extraction still holds a file added after the first scan.
        t.File("work/one.zip/one.zip.extracted/added.ymt", "x");

        var reused = ModScanner.Scan(dl, work, withPreviews: false);
        var fresh = ModScanner.Scan(dl, work, withPreviews: false, incremental: false);

        Assert.Contains(reused.Mods[0].Package.Assets, a => a.Name == "added.ymt");
        Assert.DoesNotContain(fresh.Mods[0].Package.Assets, a => a.Name == "added.ymt");
    }

    [Theory]
    [InlineData("mods", InputKind.Folder)]
    [InlineData("a.RPF", InputKind.RpfArchive)]
    [InlineData("a.zip", InputKind.GeneralArchive)]
    [InlineData("a.oiv", InputKind.GeneralArchive)]
    [InlineData("a.rar", InputKind.GeneralArchive)]
    [InlineData("a.7z", InputKind.GeneralArchive)]
    [InlineData("a.tar", InputKind.GeneralArchive)]
    [InlineData("a.ydr", InputKind.PlainFile)]
    [InlineData("gone.zip", InputKind.Missing)]
    public void ClassifiesInputs(string name, InputKind kind)
    {
        using var t = new TestFolder();
        if (name == "mods") t.Dir(name);
        else if (name != "gone.zip") t.File(name, "x");
        Assert.Equal(kind, AutoPipeline.Classify(Path.Combine(t.Root, name)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnpacksDownloadWithNestedArchives(bool removeNested)
    {
        using var t = new TestFolder();
        var download = t.Zip("in/download.oiv", ("mod/w.ydr", Text("w")), ("pack.rpf", Archive(("p.ydr", Text("p")))),
            ("inner.zip", ZipBytes(("deep.7z", SevenZipBytes(("x/x.ydr", Text("x")))))),
            ("broken.rar", Text("not a rar")));
        var events = new List<PipelineEvent>();

        var result = new AutoPipeline(removeNested, new SyncProgress<PipelineEvent>(events)).Process(download, t.Dir("out"), CancellationToken.None);

        var root = Path.Combine(t.Root, "out", "download.oiv.extracted");
        Assert.Equal(root, result.OutputDir);
        Assert.Equal("w", File.ReadAllText(Path.Combine(root, "mod", "w.ydr")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(root, "inner.zip.extracted", "deep.7z.extracted", "x", "x.ydr")));
        Assert.True(File.Exists(Path.Combine(root, "pack.rpf")));
        Assert.Equal(!removeNested, File.Exists(Path.Combine(root, "inner.zip")));
        Assert.StartsWith("broken.rar: ", Assert.Single(result.Failures));
        Assert.True(File.Exists(Path.Combine(root, "broken.rar")));
        Assert.Equal("done", events.Last().Kind);
    }

    [Fact]
    public void UnpacksRpfFolderAndPlainFile()
    {
        using var t = new TestFolder();
        var rpf = t.Rpf("in/pack.rpf", ("data/a.meta", Text("a")), ("inner.rpf", Archive(("b.ydr", Text("b")))));
        var folder = t.Dir("in/folder");
        t.Zip("in/folder/sub/mod.zip", ("c.ydr", Text("c")));
        var plain = t.File("in/w.ydr", "w");
        var pipeline = new AutoPipeline(true, null);
        var output = t.Dir("out");

        Assert.Equal("a", File.ReadAllText(Path.Combine(pipeline.Process(rpf, output, default).OutputDir, "data", "a.meta")));
        Assert.True(File.Exists(Path.Combine(output, "pack.rpf.extracted", "inner.rpf")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(pipeline.Process(folder, output, default).OutputDir, "sub", "mod.zip.extracted", "c.ydr")));
        Assert.False(File.Exists(Path.Combine(output, "folder.extracted", "sub", "mod.zip")));
        Assert.True(File.Exists(Path.Combine(folder, "sub", "mod.zip")));
        Assert.Equal("w", File.ReadAllText(Path.Combine(pipeline.Process(plain, output, default).OutputDir, "w.ydr")));
    }

    [Fact]
    public void RefusesMissingOrBrokenInput()
    {
        using var t = new TestFolder();
        var pipeline = new AutoPipeline(false, null);
        Assert.StartsWith("Ni najdeno: ", Assert.Throws<GtaAssistantException>(() => pipeline.Process(Path.Combine(t.Root, "gone.zip"), t.Root, default)).Message);
        var broken = t.File("broken.zip", "not a zip");
        Assert.StartsWith("broken.zip se ni razpakiral: ", Assert.Throws<GtaAssistantException>(() => pipeline.Process(broken, t.Root, default)).Message);
    }
}
