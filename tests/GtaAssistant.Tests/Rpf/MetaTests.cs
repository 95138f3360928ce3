/*
 * A ymap's Meta container read into the value tree and rendered as XML. The test writes a
 * CMapData with a hash, an integer, an enum, a vector and an array of structures in a second block.
 */
using System.Buffers.Binary;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Meta;
using Xunit;
using static GtaAssistant.Rpf.Crypto.RageCrypto;
using static GtaAssistant.Tests.Rpf.RpfTestData;

namespace GtaAssistant.Tests.Rpf;

public class MetaTests
{
    private const long Base = 0x50000000;

    private static byte[] MapSystemSegment()
    {
        var s = new byte[0x1A8];
        void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(at), v);
        void I64(int at, long v) => BinaryPrimitives.WriteInt64LittleEndian(s.AsSpan(at), v);
        void I16(int at, short v) => BinaryPrimitives.WriteInt16LittleEndian(s.AsSpan(at), v);
        void Field(int at, string name, int offset, MetaFieldType type, uint key)
        {
            U32(at, name.Length == 0 ? MetaField.ArrayInfoNameHash : JenkinsHashExact(name));
            U32(at + 4, (uint)offset);
            s[at + 8] = (byte)type;
            U32(at + 12, key);
        }

        U32(0x10, MetaFile.Magic);
        U32(0x1C, 1); // root block, counted from 1
        I64(0x20, Base + 0x70);
        I64(0x28, Base + 0x120);
        I64(0x30, Base + 0x148);
        I16(0x48, 2);
        I16(0x4A, 1);
        I16(0x4C, 2);

        U32(0x70, JenkinsHashExact("CMapData"));
        I64(0x80, Base + 0xB0);
        U32(0x88, 48);
        I16(0x8E, 6);
        U32(0x90, JenkinsHashExact("CEntityDef"));
        I64(0xA0, Base + 0x110);
        U32(0xA8, 8);
        I16(0xAE, 1);

        Field(0xB0, "name", 0, MetaFieldType.Hash, 0);
        Field(0xC0, "flags", 4, MetaFieldType.UnsignedInt, 0);
        Field(0xD0, "lodLevel", 8, MetaFieldType.IntEnum, JenkinsHashExact("rage__eLodType"));
        Field(0xE0, "position", 16, MetaFieldType.Vector3, 0);
        Field(0xF0, "", 0, MetaFieldType.Structure, JenkinsHashExact("CEntityDef"));
        Field(0x100, "entities", 32, MetaFieldType.Array, 0);
        Field(0x110, "archetypeName", 0, MetaFieldType.Hash, 0);

        U32(0x120, JenkinsHashExact("rage__eLodType"));
        I64(0x128, Base + 0x138);
        U32(0x130, 2);
        U32(0x138, JenkinsHashExact("LODTYPES_DEPTH_HD"));
        U32(0x140, JenkinsHashExact("LODTYPES_DEPTH_LOD"));
        U32(0x144, 1);

        U32(0x148, JenkinsHashExact("CMapData"));
        U32(0x14C, 48);
        I64(0x150, Base + 0x168);
        U32(0x158, JenkinsHashExact("CEntityDef"));
        U32(0x15C, 16);
        I64(0x160, Base + 0x198);

        U32(0x168, JenkinsHash("my_map"));
        U32(0x16C, 0x80000002);
        U32(0x170, 1);
        U32(0x178, BitConverter.ToUInt32(BitConverter.GetBytes(1f), 0));
        U32(0x17C, BitConverter.ToUInt32(BitConverter.GetBytes(2.5f), 0));
        U32(0x180, BitConverter.ToUInt32(BitConverter.GetBytes(-3f), 0));
        U32(0x188, 2); // block 2, offset 0
        U32(0x190, 2); // two items

        U32(0x198, JenkinsHash("palm_tree"));
        U32(0x1A0, JenkinsHash("prop_rock"));
        return s;
    }

    [Fact]
    public void MapReadsIntoTheValueTreeAndXml()
    {
        MetaNames.Learn(["my_map", "palm_tree", "prop_rock"]);
        var resource = RageResource.Read(RageResource.Assemble(MapSystemSegment(), [], 0, 2), "island.ymap");
        Assert.True(MetaFile.IsMeta(resource));

        var meta = MetaFile.Read(resource);
        Assert.Equal("CMapData", meta.RootName);
        var root = MetaReader.Read(meta);
        Assert.Equal("LODTYPES_DEPTH_LOD", ((MetaScalar)root.Field("lodLevel")!).Text);
        var entities = (MetaArray)root.Field("entities")!;
        Assert.Equal(2, entities.Items.Count);

        var expected = """
            <?xml version="1.0" encoding="UTF-8"?>
            <CMapData>
              <name>my_map</name>
              <flags value="2147483650" />
              <lodLevel>LODTYPES_DEPTH_LOD</lodLevel>
              <position x="1" y="2.5" z="-3" />
              <entities itemType="CEntityDef">
                <Item>
                  <archetypeName>palm_tree</archetypeName>
                </Item>
                <Item>
                  <archetypeName>prop_rock</archetypeName>
                </Item>
              </entities>
            </CMapData>
            """;
        Assert.Equal(expected.Replace("\r\n", "\n"), MetaXml.FromResource(resource).Replace("\r\n", "\n").TrimEnd());
    }

    [Fact]
    public void TextArrayItemsStayApart()
    {
        var root = new MetaObject { TypeName = "CMapTypes" };
        var names = new MetaArray { Name = "dependencies" };
        names.Items.AddRange([new MetaScalar { Text = "a b", Kind = MetaScalarKind.Text }, new MetaScalar { Text = "", Kind = MetaScalarKind.Text }]);
        var numbers = new MetaArray { Name = "counts" };
        numbers.Items.AddRange([new MetaScalar { Text = "1", Kind = MetaScalarKind.Integer }, new MetaScalar { Text = "2", Kind = MetaScalarKind.Integer }]);
        root.Fields.AddRange([names, numbers]);

        var xml = MetaXml.Write(root).Replace("\r\n", "\n");

        Assert.Contains("<dependencies>\n    <Item>a b</Item>\n    <Item />\n  </dependencies>", xml);
        Assert.Contains("<counts>1 2</counts>", xml);
    }

    [Fact]
    public void BrokenMetaIsAParseError()
    {
        var notMeta = RageResource.Read(Resource(1), "x.ymap");
        Assert.False(MetaFile.IsMeta(notMeta));
        Assert.Throws<RpfParseException>(() => MetaFile.Read(notMeta));

        var system = MapSystemSegment();
        BinaryPrimitives.WriteInt64LittleEndian(system.AsSpan(0x150), Base + 0x1FF0); // block 1 runs past the segment
        var error = Assert.Throws<RpfParseException>(() => MetaFile.Read(RageResource.Read(RageResource.Assemble(system, [], 0, 2), "x.ymap")));
        Assert.Equal("x.ymap", error.SourceName);
    }
}
