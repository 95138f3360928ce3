/*
 * Editing an archive (ArchiveEditor, ArchiveTree) and the program's settings (AppSettings).
 */
using System.IO.Compression;
using GtaAssistant.Core;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using Xunit;
using static GtaAssistant.Tests.Pipeline.Packs;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Pipeline;

public sealed class EditorTests
{
    [Fact]
    public void ReadsTreeNestedTreeAndEntryBytes()
    {
        using var t = new TestFolder();
        var path = t.Rpf("a.rpf", ("data/a.txt", Text("aa")), ("b.meta", Text("b")), ("inner.rpf", Archive(("x/y.ydr", Text("y")))));

        var (tree, total, freeTail, align, legacy) = ArchiveTree.ReadTreeOnly(path);

        Assert.Equal((3, 512, false), (total, align, legacy));
        Assert.InRange(freeTail, 0, new FileInfo(path).Length);
        Assert.Equal(["b.meta", "data", "inner.rpf"], tree.Children.Select(c => c.Name));
        var data = tree.Children[1];
        Assert.Equal((true, "mapa"), (data.IsDirectory, data.Kind));
        Assert.Equal(("data/a.txt", 2L, "datoteka", false), (data.Children[0].Path, data.Children[0].Size, data.Children[0].Kind, data.Children[0].IsDirectory));
        Assert.True(tree.Children[2] is { Nested: true, IsDirectory: true, Children.Count: 0 });

        var nested = ArchiveEditor.ReadNestedTree(path, "inner.rpf");
        Assert.Equal("inner.rpf/x/y.ydr", Assert.Single(Assert.Single(nested.Children).Children).Path);
        Assert.Equal("y", Text(ArchiveEditor.ReadEntryBytes(path, "inner.rpf/x/y.ydr")));
        Assert.Null(ArchiveEditor.ReadEntryBytes(path, "inner.rpf/none"));
    }

    [Fact]
    public void SavesAdditionsReplacementsAndDeletionsToRpfAndZip()
    {
        using var t = new TestFolder();
        var path = t.Rpf("a.rpf", ("data/a.txt", Text("a")), ("b.meta", Text("b")), ("inner.rpf", Archive(("y.ydr", Text("y")))));
        ArchiveEdit[] edits = [new("new\\n.txt", t.File("n.txt", "n")), new("b.meta", t.File("b2.meta", "b2")), new("data/a.txt", Delete: true),
            new("inner.rpf/z.ydr", t.File("z.ydr", "z")), new("inner.rpf/y.ydr", Delete: true)];

        var rpf = ArchiveEditor.Save(path, edits, Path.Combine(t.Root, "out.rpf"));

        Assert.Equal((2, 1, 2, 1, 3), (rpf.Added, rpf.Replaced, rpf.Deleted, rpf.CarriedOver, rpf.FileCount));
        using (var a = RpfArchive.OpenFile(rpf.OutputPath))
        {
            Assert.Equal(["b.meta", "inner.rpf", "new/n.txt"], a.Files.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal("b2", Read(a, "b.meta"));
            using var inner = a.OpenNested(a.Files.Single(f => f.IsNestedArchive));
            Assert.Equal("z", Read(inner, Assert.Single(inner.Files).Path));
        }

        var zip = ArchiveEditor.Save(path, edits, Path.Combine(t.Root, "out.zip"));
        using (var z = ZipFile.OpenRead(zip.OutputPath))
        {
            Assert.Equal(["b.meta", "inner.rpf", "new/n.txt"], z.Entries.Select(e => e.FullName).OrderBy(p => p, StringComparer.Ordinal));
            using var inner = RpfArchive.OpenBuffer(new BinaryReader(z.GetEntry("inner.rpf")!.Open()).ReadBytes(1 << 20), "inner.rpf");
            Assert.Equal(["z.ydr"], inner.Files.Select(f => f.Path));
        }

        Assert.Equal("Nepodprt ciljni format: .7z. Uporabi .rpf ali .zip.",
            Assert.Throws<GtaAssistantException>(() => ArchiveEditor.Save(path, edits, Path.Combine(t.Root, "out.7z"))).Message);
    }

    [Fact]
    public void EncryptedArchiveIsShownButNotSaved()
    {
        using var t = new TestFolder();
        var path = t.Rpf("enc.rpf", ("a.txt", Text("a")));
        // The header's last word is the encryption marker.
        using (var f = File.OpenWrite(path)) { f.Position = 12; f.Write(BitConverter.GetBytes((uint)RpfEncryption.Aes), 0, 4); }

        var (tree, _, _, _, legacy) = ArchiveTree.ReadTreeOnly(path);

        Assert.True(legacy);
        Assert.StartsWith("šifriran (Aes)", tree.Kind);
        Assert.Equal("Arhiva ni mogoče urejati: Aes šifriranje. Rekonstrukcija bi ga pokvarila.",
            Assert.Throws<GtaAssistantException>(() => ArchiveEditor.Save(path, [], Path.Combine(t.Root, "out.rpf"))).Message);
    }

    [Fact]
    public void SettingsFillBlanksSaveAndLoadAgain()
    {
        using var t = new TestFolder();
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "gta-tests-profile"), AppSettings.FilePath);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var legacy = Path.Combine(local, "gta-assistant", "settings.json");
        var fiveM = Directory.CreateDirectory(Path.Combine(local, "FiveM", "FiveM.app")).FullName;
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, "{\"packageName\":\"legacy\",\"conflictStrategy\":\"OldestDownload\"}");
        if (File.Exists(AppSettings.FilePath)) File.Delete(AppSettings.FilePath);

        var s = AppSettings.Load();

        // The older local settings folder is taken over once, and blanks get their defaults: the FiveM install found.
        Assert.Contains(new FiveMLocation(fiveM, Path.Combine(fiveM, "mods")), FiveMLocator.Find());
        Assert.True(File.Exists(AppSettings.FilePath));
        Assert.Equal(("legacy.rpf", ConflictStrategy.OldestDownload, 3), (s.PackageName, s.ConflictStrategy, s.BackupsToKeep));
        Assert.EndsWith("Downloads", s.DownloadsFolder);
        Assert.Equal(Path.Combine(fiveM, "mods"), s.ModsFolder);

        s.ConflictStrategy = ConflictStrategy.ByName;
        s.BackupsToKeep = 5;
        s.ExtraModsFolders.Add("/x/mods");
        s.Save();
        Assert.Contains("\"conflictStrategy\": \"ByName\"", File.ReadAllText(AppSettings.FilePath));
        var again = AppSettings.Load();
        Assert.Equal((ConflictStrategy.ByName, 5, "legacy.rpf"), (again.ConflictStrategy, again.BackupsToKeep, again.PackageName));
        Assert.Equal(["/x/mods"], again.ExtraModsFolders);

        File.WriteAllText(AppSettings.FilePath, "{ broken");
        Assert.Equal("gta-assistant.rpf", AppSettings.Load().PackageName);
        File.Delete(legacy);
        Directory.Delete(fiveM);
    }
}
