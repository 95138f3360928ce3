/*
 * Reading a RAGE resource, assembling one from two segments and repacking it; the page-flags
 * arithmetic those rest on.
 */
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using Xunit;
using static GtaAssistant.Tests.Rpf.RpfTestData;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Rpf;

public class RageResourceTests
{
    [Fact]
    public void AssembledResourceReadsBackAndRepacks()
    {
        using var scratch = new TestFolder();
        var system = Noise(300, 7);
        var graphics = Noise(9000, 8);
        var path = scratch.File("thing.ytd", RageResource.Assemble(system, graphics, 0, 13));

        var resource = RageResource.OpenFile(path);
        Assert.Equal("thing.ytd", resource.Name);
        Assert.Equal(13u, resource.Version);
        Assert.True(resource.VersionMatchesFlags);
        Assert.True(resource.SizeMatchesFlags);
        Assert.Equal(0x2000, resource.SystemSize);
        Assert.Equal(0x4000, resource.GraphicsSize);
        Assert.Equal(system, resource.SystemSegment[..300].ToArray());
        Assert.Equal(graphics, resource.GraphicsSegment[..9000].ToArray());
        Assert.Equal(0x2000 + 5, resource.AbsoluteOffset(0x60000005));

        var body = resource.Data.ToArray();
        body[10] ^= 0xFF;
        var repacked = RageResource.Read(resource.Repack(body), "thing.ytd");
        Assert.Equal(body, repacked.Data.ToArray());
        Assert.Equal(resource.SystemFlags, repacked.SystemFlags);
        Assert.Equal(resource.GraphicsFlags, repacked.GraphicsFlags);

        Assert.Throws<GtaAssistantException>(() => resource.Repack(new byte[10]));
    }

    [Fact]
    public void WhatIsNotAResourceIsAParseError()
    {
        Assert.Throws<RpfParseException>(() => RageResource.Read(Text("RSC"), "x.ydr"));
        Assert.Throws<RpfParseException>(() => RageResource.Read(Text("PNG-0123456789abcdef"), "x.ydr"));
        Assert.Throws<RpfParseException>(() => RageResource.Read(Text("RSC7\0\0\0\0\0\0\0\0\0\0\0\0not deflate"), "x.ydr"));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 0x2000)]
    [InlineData(0x2000, 0x2000)]
    [InlineData(0x2001, 0x4000)]
    [InlineData(0x1F * 0x2000 + 1, 0x20 * 0x2000)]
    [InlineData(64 << 20, 64 << 20)]
    public void FlagsFromSizeDeclareTheSmallestWholePageSize(int length, long declared)
    {
        var flags = RpfFormat.FlagsFromSize(length, 0xA);
        Assert.Equal(declared, RpfFormat.SizeFromPageFlags(flags));
        Assert.Equal(0xAu, flags >> 28);
        Assert.Equal(0xA5u, RpfFormat.ResourceVersionFromFlags(flags, 5u << 28));
    }
}
