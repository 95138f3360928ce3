/*
 * The bridge's own work, which needs no window: texture and model previews, the FiveM server report,
 * the mods-folder scan, the archive search, meta to XML, the diff against the installed package, and
 * merging or exporting mods. Replies are read back as the JSON the page gets. Test data is built in
 * code with the shared test data, the FiveM fixtures and the model tests' drawable.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Bridge;
using GtaAssistant.Core;
using Xunit;
using static GtaAssistant.Tests.FiveM.Fixtures;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Program;

public sealed class BridgeTests : IDisposable
{
    private readonly TestFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private static JsonElement Json(object reply) => JsonDocument.Parse(JsonSerializer.Serialize(reply)).RootElement;

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    // A .ytd with one square A8R8G8B8 texture per (name, side).
    private static byte[] SizedYtd(params (string Name, int Side)[] textures) => Ytd(textures.Select(t => Square(t.Name, t.Side, 0x80)).ToArray());

    private static int PngWidth(string dataUri)
    {
        Assert.StartsWith("data:image/png;base64,", dataUri);
        return BinaryPrimitives.ReadInt32BigEndian(Convert.FromBase64String(dataUri.Substring(22)).AsSpan(16));
    }

    [Fact]
    public void TexturePreviewListsTheTexturesLargestFirstAndShowsTheLargest()
    {
        var reply = Json(BridgeApi.PreviewTexture(SizedYtd(("small", 4), ("big", 16)), "w.ytd"));

        Assert.Equal("texture", reply.GetProperty("kind").GetString());
        var textures = reply.GetProperty("textures").EnumerateArray().ToArray();
        Assert.Equal(["big", "small"], textures.Select(t => t.GetProperty("name").GetString()));
        Assert.Equal(4, PngWidth(textures[1].GetProperty("preview").GetString()!));
        Assert.Equal(16, PngWidth(reply.GetProperty("image").GetString()!));
    }

    [Fact]
    public void ModelPreviewCountsTheGeometryAndShowsTheTextureBesideIt()
    {
        var reply = Json(BridgeApi.PreviewModel(Quad(), "prop.ydr", SizedYtd(("prop", 8))));

        Assert.Equal("model", reply.GetProperty("kind").GetString());
        Assert.Equal(4, reply.GetProperty("vertices").GetInt32());
        Assert.Equal(2, reply.GetProperty("triangles").GetInt32());
        Assert.Equal([1f, 2f, 3f], reply.GetProperty("max").EnumerateArray().Select(v => v.GetSingle()));
        Assert.Equal(8, PngWidth(reply.GetProperty("texture").GetString()!));
    }

    // A .ydr with one quad, laid out as the model export tests lay theirs (36-byte vertices), its UV set left zero.
    private static byte[] Quad() => Models.DrawableExportTests.Resource(".ydr", false, uvs: false);

    [Fact]
    public void PreviewsOfUnreadableBytesAreErrorReplies()
    {
        Assert.Equal("error", Json(BridgeApi.PreviewTexture(null, "w.ytd")).GetProperty("kind").GetString());
        // A texture dictionary has no geometry to show as a model.
        Assert.Equal("error", Json(BridgeApi.PreviewModel(SizedYtd(("t", 4)), "w.ydr", null)).GetProperty("kind").GetString());
    }

    [Fact]
    public void ServerReportFindsSharedStreamNamesUnflaggedMapsAndUnreadableMaps()
    {
        const string manifest = "fx_version 'cerulean'\ngame 'gta5'\n";
        _dir.File("res/[skins]/one/fxmanifest.lua", manifest);
        _dir.File("res/[skins]/one/stream/w_pi_pistol.ytd", Ytd(1, "w_pi_pistol"));
        _dir.File("res/two/fxmanifest.lua", manifest + "this_is_a_map 'yes'\n");
        _dir.File("res/two/stream/w_pi_pistol.ytd", Ytd(2, "w_pi_pistol"));
        _dir.File("res/two/stream/island.ymap", Map("CMapData", "entities", "CEntityDef", ["archetypeName"], ["palm_tree"]));
        _dir.File("res/three/fxmanifest.lua", manifest);
        // RSC7 whose deflate body is an invalid block.
        _dir.File("res/three/stream/broken.ymap", [(byte)'R', (byte)'S', (byte)'C', (byte)'7', .. new byte[12], 0xFF, 0xFF, 0xFF, 0xFF]);

        var report = Json(BridgeApi.RunServerAudit(Path.Combine(_dir.Root, "res"), CancellationToken.None));

        Assert.Equal(3, report.GetProperty("resources").GetArrayLength());
        var conflict = Assert.Single(report.GetProperty("conflicts").EnumerateArray());
        Assert.Equal("w_pi_pistol.ytd", conflict.GetProperty("asset").GetString());
        Assert.Equal(["one", "two"], Strings(conflict.GetProperty("resources")).OrderBy(n => n));
        Assert.Equal(["three"], Strings(report.GetProperty("mapsWithoutFlag")));
        Assert.Equal(1, report.GetProperty("entities").GetInt32());
        Assert.Equal("broken.ymap", Path.GetFileName(Assert.Single(report.GetProperty("unreadable").EnumerateArray()).GetProperty("file").GetString()));
    }

    [Fact]
    public async Task FolderScanReportsCopiesOfOneModAndModsReplacingOneFile()
    {
        var pistol = Archive(("w_pi_pistol.ytd", Ytd(1, "w_pi_pistol")));
        _dir.File("mods/a.rpf", pistol);
        _dir.File("mods/sub/a_copy.rpf", pistol);
        _dir.File("mods/b.rpf", Archive(("w_pi_pistol.ytd", Ytd(2, "w_pi_pistol"))));
        var seen = new List<string>();

        var result = Json(await BridgeApi.ScanModFolder(Path.Combine(_dir.Root, "mods"), new SyncProgress<string>(seen), CancellationToken.None));

        Assert.Equal(3, result.GetProperty("mods").GetArrayLength());
        Assert.Equal(3, seen.Count);
        Assert.Equal(["a.rpf", "a_copy.rpf"], Strings(Assert.Single(result.GetProperty("duplicates").EnumerateArray())).OrderBy(n => n));
        var conflict = Assert.Single(result.GetProperty("conflicts").EnumerateArray());
        Assert.Contains("b.rpf", Strings(conflict.GetProperty("mods")));
    }

    [Theory]
    [InlineData(null, 3)]
    [InlineData("meta", 2)]
    [InlineData(".txt, xml", 1)]
    public async Task ArchiveSearchLooksIntoNestedArchivesAndOnlyTheGivenExtensions(string? format, int hits)
    {
        var rpf = _dir.File("outer.rpf", Archive(
            ("data/a.meta", Text("<a>Needle</a>")),
            ("data/b.txt", Text("one needle")),
            ("inner.rpf", Archive(("c.meta", Text("<c>needle</c>"))))));

        var result = Json(await BridgeApi.SearchArchive(rpf, "needle", format, CancellationToken.None));

        var paths = result.GetProperty("hits").EnumerateArray().Select(h => h.GetProperty("path").GetString()!).ToArray();
        Assert.Equal(hits, paths.Length);
        if (format == "meta") Assert.Contains(paths, p => p.EndsWith("inner.rpf!c.meta"));
    }

    [Fact]
    public void MetaToXmlWritesTextAsItIsConvertsResourcesAndReportsAMissingEntry()
    {
        var rpf = _dir.File("data.rpf", Archive(
            ("data/ime_licence.meta", Text("<CDataFileMgr__ContentsOfDataFileXml />")),
            ("data/types.ytyp", Map("CMapTypes", "archetypes", "CBaseArchetypeDef", ["name"], ["palm_tree"]))));
        var plain = Path.Combine(_dir.Root, "plain.xml");
        var converted = Path.Combine(_dir.Root, "types.xml");

        RpfWriteActions.LoadIntoXml(rpf, "common:/data/ime_licence.meta", plain);
        RpfWriteActions.LoadIntoXml(rpf, "data/types.ytyp", converted);

        Assert.Equal("<CDataFileMgr__ContentsOfDataFileXml />", File.ReadAllText(plain));
        Assert.StartsWith("<?xml", File.ReadAllText(converted));
        Assert.Contains("<CMapTypes>", File.ReadAllText(converted));
        Assert.Throws<GtaAssistantException>(() => RpfWriteActions.LoadIntoXml(rpf, "data/missing.meta", plain));
    }

    [Fact]
    public void DiffMatchesFilesByNameThroughNestedArchives()
    {
        var fresh = _dir.File("new.rpf", Archive(
            ("a.ytd", Text("same")), ("stream/b.ytd", Text("aaaa")), ("inner.rpf", Archive(("c.ydr", Text("model"))))));
        var package = _dir.File("package.rpf", Archive(
            ("x/a.ytd", Text("same")), ("b.ytd", Text("bbbb")), ("d.ytd", Text("gone"))));

        var diff = ArchiveDiff.Compare(fresh, package);

        Assert.Equal("inner.rpf/c.ydr", Assert.Single(diff.Added).Path);
        Assert.Equal("d.ytd", Assert.Single(diff.Removed).Name);
        Assert.Equal("stream/b.ytd", Assert.Single(diff.Changed).Path);
        Assert.Equal(1, diff.Unchanged);
    }

    [Fact]
    public void MergeAndExportKeepTheFirstModsCopyOfAFile()
    {
        string[] mods =
        [
            _dir.File("first.rpf", Archive(("w_pi_pistol.ytd", Ytd(1, "w_pi_pistol")), ("readme.txt", Text("hi")))),
            _dir.File("second.rpf", Archive(("w_pi_pistol.ytd", Ytd(2, "w_pi_pistol")), ("w_sb_smg.ytd", Ytd(2, "w_sb_smg")))),
        ];
        var merged = Path.Combine(_dir.Root, "merged.rpf");

        var merge = Json(BridgeApi.MergeMods(mods, merged, "my_mods", null, CancellationToken.None));
        var export = Json(BridgeApi.ExportResource(mods, Path.Combine(_dir.Root, "resources"), "my_skins", null, CancellationToken.None));

        Assert.True(File.Exists(merged));
        Assert.Equal(2, merge.GetProperty("files").GetInt32());
        Assert.Equal(1, merge.GetProperty("superseded").GetArrayLength());
        var folder = export.GetProperty("folder").GetString()!;
        Assert.True(File.Exists(Path.Combine(folder, "fxmanifest.lua")));
        Assert.Equal(Ytd(1, "w_pi_pistol"), File.ReadAllBytes(Path.Combine(folder, "stream", "w_pi_pistol.ytd")));
        Assert.Equal(2, export.GetProperty("files").GetInt32());
        Assert.Equal(1, export.GetProperty("superseded").GetArrayLength());
    }
}
