/*
 * Installing into the FiveM mods folder: everything in Downloads as one package (AutoInstaller),
 * chosen files into a pack (ModInstaller), packing to .rpf/.zip, and exporting the package for a friend.
 */
using System.IO.Compression;
using GtaAssistant.Core;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using Xunit;
using static GtaAssistant.Tests.Pipeline.Packs;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Pipeline;

public sealed class InstallTests
{
    [Theory]
    [InlineData(ConflictStrategy.NewestDownload, "bravo")]
    [InlineData(ConflictStrategy.OldestDownload, "alpha")]
    [InlineData(ConflictStrategy.ByName, "alpha")]
    public void InstallsDownloadsAsOnePackage(ConflictStrategy strategy, string winner)
    {
        using var t = new TestFolder();
        var alpha = t.Zip("dl/alpha.zip", ("alpha/w_pi_pistol.ydr", Text("alpha")), ("readme.txt", Text("hi")),
            ("alpha/stream.rpf", Archive(("w_ar_carbinerifle.yft", Text("rifle")))));
        var bravo = t.Tar("dl/bravo.tar", ("w_pi_pistol.ydr", Text("bravo")));
        t.Rpf("dl/charlie.rpf", ("w_sb_smg.ydr", Text("charlie")));
        File.SetLastWriteTimeUtc(alpha, DateTime.UtcNow.AddHours(-2));
        File.SetLastWriteTimeUtc(bravo, DateTime.UtcNow.AddHours(-1));

        var mods = t.Dir("mods");
        t.File("mods/gta-assistant.rpf", "old package");
        t.Rpf("mods/stray.rpf", ("w_sb_smg.ydr", Text("stray")));
        t.Rpf("mods/dlc.rpf", ("assembly.xml", Text("<package/>")));
        var backups = t.Dir("backups");
        t.File("backups/gta-assistant.rpf.backup-20000101-000000-0000000", "oldest");
        t.File("backups/gta-assistant.rpf.backup-20000102-000000-0000000", "older");

        var result = AutoInstaller.Install(new AppSettings
        {
            DownloadsFolder = t.Dir("dl"), ModsFolder = mods, WorkFolder = t.Dir("work"), BackupsFolder = backups,
            ExtraModsFolders = { t.Root + "/mods2" }, DisabledMods = { "CHARLIE.rpf" },
            ConflictStrategy = strategy, BackupsToKeep = 2, PackageName = "gta-assistant",
        });

        Assert.Equal(Path.Combine(mods, "gta-assistant.rpf"), result.Package);
        using (var package = RpfArchive.OpenFile(result.Package))
        {
            Assert.Contains(package.Files, f => f.Path == "assembly.xml");
            using var payload = package.OpenNested(package.Files.Single(f => f.IsNestedArchive));
            Assert.Equal(["w_ar_carbinerifle.yft", "w_pi_pistol.ydr"], payload.Files.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal(winner, Read(payload, "w_pi_pistol.ydr"));
        }
        Assert.Equal(2, result.FilesInstalled);
        Assert.Single(result.Superseded);
        Assert.Single(result.SkippedByUser);
        Assert.Equal(["stray.rpf"], result.Disabled);
        Assert.True(File.Exists(Path.Combine(mods, "stray.rpf.disabled-by-gta-assistant")));
        Assert.True(File.Exists(Path.Combine(mods, "dlc.rpf")));

        Assert.Equal(result.Package, result.BackupOf);
        var kept = Directory.GetFiles(backups).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
        Assert.Equal(2, kept.Count);
        Assert.Equal("gta-assistant.rpf.backup-20000102-000000-0000000", kept[0]);
        Assert.Equal("old package", File.ReadAllText(Path.Combine(backups, kept[1]!)));

        Assert.Equal([t.Root + "/mods2"], result.AlsoCopiedTo);
        Assert.Equal(File.ReadAllBytes(result.Package), File.ReadAllBytes(Path.Combine(t.Root, "mods2", "gta-assistant.rpf")));
        Assert.StartsWith("# Namestitev v FiveM", File.ReadAllText(result.ReadmePath!));
    }

    [Theory]
    [InlineData("empty", "V tej mapi ni ničesar, kar bi znal namestiti.")]
    [InlineData("disabled", "Vsi modi so izklopljeni v knjižnici — nič za namestiti.")]
    [InlineData("no-assets", "Modi so bili prebrani, a nobeden ne nosi uporabnih datotek za igro.")]
    public void RefusesWhenNothingCanBeInstalled(string downloads, string message)
    {
        using var t = new TestFolder();
        var dl = t.Dir("dl");
        if (downloads == "disabled") t.Zip("dl/mod.zip", ("w_pi_pistol.ydr", Text("x")));
        if (downloads == "no-assets") t.Zip("dl/mod.zip", ("readme.txt", Text("x")));
        var settings = new AppSettings { DownloadsFolder = dl, ModsFolder = t.Dir("mods"), WorkFolder = t.Dir("work") };
        if (downloads == "disabled") settings.DisabledMods.Add("mod.zip");

        var ex = Assert.Throws<GtaAssistantException>(() =>
            downloads == "empty" ? AutoInstaller.InstallFromDownloads(dl, settings.ModsFolder, settings.WorkFolder) : AutoInstaller.Install(settings));

        Assert.Equal(message, ex.Message);
        Assert.Empty(Directory.GetFiles(settings.ModsFolder));
    }

    [Fact]
    public void InstallsChosenFilesAndMergesTheExistingPack()
    {
        using var t = new TestFolder();
        var mods = t.Dir("mods");
        t.File("mods/loose.ymt", "loose");
        var pick = t.Dir("pick");
        t.File("pick/a.ydr", "a1");
        t.File("pick/sub/b.ydr", "b");
        var c = t.File("c.ytd", "c");
        var backups = t.Dir("backups");

        var plan = ModInstaller.Preview(mods, [pick, c], "mine", includeLoose: true);
        Assert.Equal(Path.Combine(mods, "mine.rpf"), plan.TargetArchive);
        Assert.Equal((3, 1, false), (plan.NewFiles, plan.LooseFiles, plan.TargetExists));
        Assert.Contains("sub/b.ydr", plan.SampleNames);

        var first = ModInstaller.Install(mods, [pick, c], "mine", includeLoose: true, mergeExistingArchive: false, backups);
        Assert.Equal((4, 3), (first.FileCount, first.Added));

        var again = ModInstaller.Preview(mods, [], "mine.rpf", includeLoose: false);
        Assert.Equal((true, 4), (again.TargetExists, again.FromExistingArchive));

        var newer = t.File("new/a.ydr", "a2");
        var d = t.File("new/d.ydr", "d");
        var merged = ModInstaller.Install(mods, [newer, d], "mine", includeLoose: false, mergeExistingArchive: true, backups);
        Assert.Equal((4, 1, 1, 5), (merged.CarriedOver, merged.Replaced, merged.Added, merged.FileCount));
        Assert.Single(Directory.GetFiles(backups, "mine.rpf.backup-*"));
        using var pack = RpfArchive.OpenFile(merged.OutputPath);
        using var payload = pack.OpenNested(pack.Files.Single(f => f.IsNestedArchive));
        Assert.Equal("a2", Read(payload, "a.ydr"));
        Assert.Equal("loose", Read(payload, "loose.ymt"));

        // An existing pack whose inner archive does not open is not merged as if it were empty.
        var broken = t.Rpf("mods/broken.rpf", ("assembly.xml", Text("<package/>")), ("content/payload.rpf", Text("not an archive")));
        var before = File.ReadAllBytes(broken);
        Assert.Throws<GtaAssistantException>(() => ModInstaller.Install(mods, [d], "broken", includeLoose: false, mergeExistingArchive: true, backups));
        Assert.Equal(before, File.ReadAllBytes(broken));
    }

    [Fact]
    public void PacksFilesIntoRpfOrZipOnly()
    {
        using var t = new TestFolder();
        var pick = t.Dir("pick");
        t.File("pick/a.ydr", "a");
        t.File("pick/sub/b.ydr", "b");

        var rpf = ModInstaller.PackTo(Path.Combine(t.Root, "out.rpf"), [pick]);
        using (var a = RpfArchive.OpenFile(rpf.OutputPath))
            Assert.Equal("b", Read(a, "sub/b.ydr"));
        Assert.Equal(2, rpf.FileCount);

        // A temporary file left by an earlier failed pack does not stop the next one.
        t.File("out.zip.tmp", "left over");
        var zip = ModInstaller.PackTo(Path.Combine(t.Root, "out.zip"), [pick]);
        using (var z = ZipFile.OpenRead(zip.OutputPath))
            Assert.Equal(["a.ydr", "sub/b.ydr"], z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));

        Assert.Equal("Nepodprt format: .7z. Uporabi .rpf ali .zip.",
            Assert.Throws<GtaAssistantException>(() => ModInstaller.PackTo(Path.Combine(t.Root, "out.7z"), [pick])).Message);
        Assert.Equal("Ni datotek za pakiranje.",
            Assert.Throws<GtaAssistantException>(() => ModInstaller.PackTo(Path.Combine(t.Root, "x.rpf"), [Path.Combine(t.Root, "none")])).Message);
    }

    [Fact]
    public void ExportsThePackageAsZipWithReadme()
    {
        using var t = new TestFolder();
        var package = t.Rpf("mods/gta-assistant.rpf", ("w_pi_pistol.ydr", Text("x")));

        var result = PackExporter.Export(package, Path.Combine(t.Root, "share", "paket.zip"), "  Za Miha  ");

        using var zip = ZipFile.OpenRead(result.ZipPath);
        using var copy = new MemoryStream();
        zip.GetEntry("mods/gta-assistant.rpf")!.Open().CopyTo(copy);
        Assert.Equal(File.ReadAllBytes(package), copy.ToArray());
        var readme = new StreamReader(zip.GetEntry("PREBERI-ME.txt")!.Open()).ReadToEnd();
        Assert.Contains("\r\nZa Miha\r\n", readme);
        Assert.Contains("mods\\gta-assistant.rpf", readme);
        Assert.Equal(new FileInfo(result.ZipPath).Length, result.Bytes);

        Assert.StartsWith("Paketa ni: ", Assert.Throws<GtaAssistantException>(() =>
            PackExporter.Export(Path.Combine(t.Root, "none.rpf"), Path.Combine(t.Root, "x.zip"))).Message);
    }
}
