/*
 * Reading installed mod packages, finding duplicates and conflicts, merging mods into one
 * dlc pack and exporting them as a FiveM resource.
 */
using GtaAssistant.Core;
using GtaAssistant.FiveM;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;
using Xunit;
using static GtaAssistant.Tests.FiveM.Fixtures;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.FiveM;

public class ModLibraryTests
{
    static byte[] PistolSkin(byte shade) => Archive(
        ("assembly.xml", Assembly("Gold Pistol")),
        ("dlc.rpf", Archive(("w_pi_pistol.ytd", Ytd(shade, "w_pi_pistol")), ("w_pi_pistol+hi.ytd", Ytd(shade, "w_pi_pistol_hi")))));

    [Fact]
    public void ScanReadsPackagesNestedArchivesIncluded()
    {
        using var dir = new TestFolder();
        dir.File("mods/a/gold.rpf", PistolSkin(200));
        dir.File("mods/b/gold (1).rpf", PistolSkin(200));
        dir.File("mods/broken.rpf", Text("not an archive"));

        var packages = ModLibrary.Scan(Path.Combine(dir.Root, "mods")).OrderBy(p => p.SourcePath).ToList();

        Assert.Equal(2, packages.Count);
        var pkg = packages[0];
        Assert.Equal(ModKind.WeaponSkin, pkg.Kind);
        Assert.Equal("Pistol skin", pkg.DisplayName);
        Assert.Equal("Gold Pistol", pkg.PackagedName);
        Assert.Equal(["w_pi_pistol", "w_pi_pistol+hi"], pkg.Targets);
        Assert.Equal(2, pkg.TextureFormats[TextureFormat.A8R8G8B8]);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, pkg.Preview!.Take(4));
        Assert.Equal(pkg.Fingerprint, packages[1].Fingerprint);
        Assert.NotEqual(pkg.Fingerprint, ModLibrary.Read(dir.File("other.rpf", PistolSkin(10))).Fingerprint);
    }

    [Theory]
    [InlineData(ModKind.Vehicle, "Vehicle: adder", "adder.yft", "adder.ytd")]            // a tie goes to the non-texture kind
    [InlineData(ModKind.Textures, "Textures: adder +1", "adder.yft", "adder.ytd", "adder2.ytd")]
    [InlineData(ModKind.Map, "Map: island +1", "island.ymap", "island_props.ytyp")]
    [InlineData(ModKind.Script, "Script", "client.lua", "readme.txt")]
    [InlineData(ModKind.Mixed, "Mixed content", "readme.txt")]
    [InlineData(ModKind.Unknown, "Unknown")]
    public void ReadDirectoryClassifiesByContent(ModKind kind, string display, params string[] files)
    {
        using var dir = new TestFolder();
        Directory.CreateDirectory(Path.Combine(dir.Root, "pkg"));
        foreach (var file in files) dir.File("pkg/" + file, Text("x"));

        var pkg = ModLibrary.ReadDirectory(Path.Combine(dir.Root, "pkg"), "pkg");

        Assert.Equal(kind, pkg.Kind);
        Assert.Equal(display, pkg.DisplayName);
        Assert.Equal(files.Count(f => f.EndsWith(".ytd")), pkg.UnreadableTextureDictionaries);
    }

    [Fact]
    public void ReadDirectoryTakesTheDeviceNameAndMatchesThePackedFingerprint()
    {
        using var dir = new TestFolder();
        dir.File("loose/setup2.xml", Text("<?xml version=\"1.0\"?>\n<SSetupData><deviceName> dlc_gold </deviceName></SSetupData>"));
        dir.File("loose/x/w_pi_pistol.ytd", Ytd(200, "w_pi_pistol"));
        var packed = ModLibrary.Read(dir.File("packed.rpf", Archive(("setup2.xml", File.ReadAllBytes(Path.Combine(dir.Root, "loose/setup2.xml"))), ("w_pi_pistol.ytd", Ytd(200, "w_pi_pistol")))));

        var loose = ModLibrary.ReadDirectory(Path.Combine(dir.Root, "loose"), "loose");

        Assert.Equal("dlc_gold", loose.PackagedName);
        Assert.Equal(packed.Fingerprint, loose.Fingerprint);
    }
}

public class ModMergeTests : IDisposable
{
    readonly TestFolder _dir = new();
    readonly ModPackage _first, _copy, _second, _map, _readme;

    public ModMergeTests()
    {
        _first = Mod("first.rpf", ("w_pi_pistol.ytd", Ytd(1, "w_pi_pistol")), ("inner.rpf", Archive(("w_pi_pistol.ydr", Text("model")))));
        _copy = Mod("copy.rpf", ("w_pi_pistol.ytd", Ytd(1, "w_pi_pistol")), ("inner.rpf", Archive(("w_pi_pistol.ydr", Text("model")))));
        _second = Mod("second.rpf", ("w_pi_pistol.ytd", Ytd(2, "w_pi_pistol")), ("w_sb_smg.ytd", Ytd(2, "w_sb_smg")), ("readme.txt", Text("hi")));
        _map = Mod("map.rpf", ("island.ymap", Text("map")));
        _readme = Mod("readme.rpf", ("readme.txt", Text("hi")));
    }

    ModPackage Mod(string name, params (string, byte[])[] files) => ModLibrary.Read(_dir.File(name, Archive(files)));

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void FindsDuplicatesAndConflicts()
    {
        var duplicate = Assert.Single(ModMerge.FindDuplicates([_first, _second, _copy]));
        Assert.Equal([_copy, _first], duplicate.Copies);

        var conflicts = ModMerge.FindConflicts([_first, _copy, _second]);
        Assert.Equal(["w_pi_pistol"], conflicts.Select(c => c.Target));
        Assert.Equal([_first, _copy, _second], conflicts[0].Packages);
        Assert.Empty(ModMerge.FindConflicts([_first, _copy]));

        // Mods with no fingerprint are told apart by their file.
        ModPackage Bare(string path) { var m = new ModPackage { SourcePath = path, DisplayName = path, Kind = ModKind.WeaponSkin, Size = 0 }; m.Targets.Add("w_pi_pistol"); return m; }
        Assert.Equal("w_pi_pistol", Assert.Single(ModMerge.FindConflicts([Bare("a.rpf"), Bare("b.rpf")])).Target);
    }

    [Fact]
    public void MergeBuildsOneDlcPackWhereTheFirstModWins()
    {
        var output = Path.Combine(_dir.Root, "out", "merged.rpf");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        var result = ModMerge.Merge([_first, _second], output);

        Assert.Equal((2, 3), (result.ModsMerged, result.FilesWritten));
        Assert.Contains("w_pi_pistol.ytd", Assert.Single(result.Superseded));
        Assert.Equal(new FileInfo(output).Length, result.OutputBytes);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(output)!));
        using var pack = RpfArchive.OpenFile(output);
        Assert.Equal(["assembly.xml", "content/payload.rpf"], pack.Files.Select(e => e.Path).OrderBy(p => p));
        using var payload = pack.OpenNested(pack.Files.Single(e => e.IsNestedArchive));
        Assert.Equal(["w_pi_pistol.ydr", "w_pi_pistol.ytd", "w_sb_smg.ytd"], payload.Files.Select(e => e.Name).OrderBy(n => n));
        Assert.Equal(Ytd(1, "w_pi_pistol"), payload.ReadEntry(payload.Files.Single(e => e.Name == "w_pi_pistol.ytd")));
    }

    [Fact]
    public void MergeRefusesNothingToMerge()
    {
        var output = Path.Combine(_dir.Root, "merged.rpf");
        Assert.Equal("Nothing to merge: no mods were selected.",
            Assert.Throws<GtaAssistantException>(() => ModMerge.Merge([], output)).Message);
        Assert.Equal("Nothing to merge: none of the selected mods carry game assets.",
            Assert.Throws<GtaAssistantException>(() => ModMerge.Merge([_readme], output)).Message);
    }

    [Fact]
    public void ExportWritesStreamFilesAndAManifest()
    {
        var resources = Path.Combine(_dir.Root, "resources");

        var result = ModMerge.ExportResource([_first, _second], resources, "My Mods!");

        Assert.Equal(Path.Combine(resources, "my_mods"), result.ResourceFolder);
        Assert.Equal(["w_pi_pistol.ydr", "w_pi_pistol.ytd", "w_sb_smg.ytd"],
            Directory.GetFiles(Path.Combine(result.ResourceFolder, "stream")).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Single(result.Superseded);
        var manifest = File.ReadAllText(Path.Combine(result.ResourceFolder, "fxmanifest.lua"));
        Assert.Contains("fx_version 'cerulean'", manifest);
        Assert.DoesNotContain("this_is_a_map", manifest);

        var maps = ModMerge.ExportResource([_map], resources, "maps");
        Assert.Contains("this_is_a_map 'yes'", File.ReadAllText(Path.Combine(maps.ResourceFolder, "fxmanifest.lua")));
    }

    [Fact]
    public void ExportOfNothingLeavesNothingBehind()
    {
        var resources = Path.Combine(_dir.Root, "resources");
        Assert.Throws<GtaAssistantException>(() => ModMerge.ExportResource([_readme], resources, "empty"));
        Assert.False(Directory.Exists(Path.Combine(resources, "empty")));

        // A resource already there under that name keeps its files.
        var kept = _dir.File("resources/mine/stream/w_pi_pistol.ytd", "mine");
        Assert.Throws<GtaAssistantException>(() => ModMerge.ExportResource([_readme], resources, "mine"));
        Assert.True(File.Exists(kept));
    }
}
