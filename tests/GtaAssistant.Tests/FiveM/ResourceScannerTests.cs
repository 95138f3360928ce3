/*
 * Reading a FiveM server's resources folder and the archetypes and entities of the map files
 * its resources stream.
 */
using GtaAssistant.FiveM;
using GtaAssistant.Rpf.Crypto;
using Xunit;
using static GtaAssistant.Tests.FiveM.Fixtures;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.FiveM;

public class ResourceScannerTests
{
    [Fact]
    public void ScanFindsResourcesAndTheirMapContent()
    {
        using var dir = new TestFolder();
        dir.File("resources/[cars]/[sports]/adder/fxmanifest.lua",
            "fx_version 'cerulean'\n-- this_is_a_map 'yes'\n  data_file \"VEHICLE_METADATA_FILE\" 'data\\vehicles.meta'\n");
        dir.File("resources/[cars]/[sports]/adder/stream/sub/adder.yft", Text("model"));
        dir.File("resources/[cars]/[sports]/adder/stream/sub/inner/fxmanifest.lua", "not a resource of its own");
        dir.File("resources/[cars]/notes.txt", "no manifest here");
        dir.File("resources/island/__resource.lua", "resource_manifest_version '1'\nthis_is_a_map \"yes\"\n");
        dir.File("resources/island/stream/island_props.ytyp",
            Map("CMapTypes", "archetypes", "CBaseArchetypeDef", ["name", "assetName"], ["palm_tree", "palm_tree"], ["prop_rock_9", "palm_tree"]));
        dir.File("resources/island/stream/palm_tree.ydr", Text("model"));
        dir.File("resources/island/stream/island.ymap",
            Map("CMapData", "entities", "CEntityDef", ["archetypeName"], ["palm_tree"], ["palm_tree"]));
        dir.File("resources/island/stream/broken.ymap", Text("RSC7\0\0\0\0\0\0\0\0\0\0\0\0not deflate"));

        var resources = ResourceScanner.Scan(Path.Combine(dir.Root, "resources")).OrderBy(r => r.Name).ToList();

        Assert.Equal(["adder", "island"], resources.Select(r => r.Name));
        var adder = resources[0];
        Assert.Equal("[cars]/[sports]/adder", adder.RelativePath);
        Assert.False(adder.DeclaresMap);
        Assert.Equal([("VEHICLE_METADATA_FILE", "data/vehicles.meta")], adder.DataFiles);
        var asset = adder.StreamedAssets.Single(a => a.AssetName == "adder.yft");
        Assert.Equal(("adder", "[cars]/[sports]/adder/stream/sub/adder.yft", 5L), (asset.ResourceName, asset.RelativePath, asset.Size));
        Assert.True(resources[1].DeclaresMap);
        Assert.Empty(ResourceScanner.Scan(Path.Combine(dir.Root, "missing")));

        var content = MapContent.Read(resources);

        Assert.Equal([("palm_tree", "CBaseArchetypeDef", "palm_tree", "island"), ($"hash_{RageCrypto.JenkinsHash("prop_rock_9"):X8}", "CBaseArchetypeDef", "palm_tree", "island")],
            content.Archetypes.Select(a => (a.Name, a.TypeName, a.AssetName, a.ResourceName)));
        Assert.Equal(["palm_tree", "palm_tree"], content.Entities.Select(e => e.ArchetypeName));
        Assert.Equal("island/stream/island.ymap", content.Entities[0].SourcePath);
        var (bad, reason) = Assert.Single(content.Unreadable);
        Assert.Equal("broken.ymap", bad.AssetName);
        Assert.Contains("deflate", reason);
    }
}
