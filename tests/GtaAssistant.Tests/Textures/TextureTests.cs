/*
 * Texture dictionaries end to end (read, decode, PNG, replace in place and by rebuilding, DDS) and
 * the pixel rules under them: block encoders and decoders, PNG colour types and filters, mip sizes.
 * Every .ytd, PNG and DDS is made here.
 */
using System.IO.Compression;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;
using Xunit;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Textures;

public class TextureTests
{
    /// <summary>Gentle colour and alpha ramps (as real textures have), shifted by the seed.</summary>
    private static byte[] Image(int width, int height, int seed = 0)
    {
        var rgba = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                rgba[i] = rgba[i + 2] = (byte)Math.Min(255, x * 16 + seed);
                rgba[i + 1] = (byte)Math.Min(255, y * 4 + seed);
                rgba[i + 3] = (byte)Math.Max(0, 255 - x * 12);
            }
        return rgba;
    }

    private static GtaTexture Texture(string name, int width, int height, int levels, TextureFormat format, byte[] rgba) => new()
    {
        Name = name, Width = width, Height = height, Levels = levels, Format = format,
        Data = BlockCompressor.EncodeMipChain(rgba, width, height, format, levels), RawRecord = new byte[0x90],
    };

    private static byte[] Pixels(byte[] ytd, string name)
        => TextureDecoder.Decode(TextureDictionary.Read(RageResource.Read(ytd, "t.ytd")).Textures.Single(t => t.Name == name))!;

    private static void AssertClose(byte[] expected, byte[] actual, int tolerance, bool alpha = true)
    {
        Assert.Equal(expected.Length, actual.Length);
        var worst = Enumerable.Range(0, expected.Length).Where(i => alpha || i % 4 != 3).Max(i => Math.Abs(expected[i] - actual[i]));
        Assert.True(worst <= tolerance, $"largest channel error {worst} > {tolerance}");
    }

    [Fact]
    public void YtdTexturesDecodeToPngAndAreReplacedInPlaceFromPngAndDds()
    {
        var body = Image(16, 16);
        var logo = Image(4, 4, 7);
        var ytd = Ytd(Texture("body", 16, 16, 5, TextureFormat.Dxt5, body), Texture("logo", 4, 4, 1, TextureFormat.A8R8G8B8, logo));

        var dictionary = TextureDictionary.Read(RageResource.Read(ytd, "t.ytd"));
        var read = dictionary.Textures.Single(t => t.Name == "body");
        Assert.Equal((16, 16, 5, TextureFormat.Dxt5), (read.Width, read.Height, read.Levels, read.Format));
        AssertClose(body, TextureDecoder.Decode(read)!, 20);
        Assert.Equal(logo, Pixels(ytd, "logo"));
        Assert.Equal(TextureDecoder.Decode(read), PngImage.Read(dictionary.LargestPng()!).Rgba);

        var fromPng = Image(16, 16, 99);
        var patched = TexturePatcher.Replace(ytd, "BODY", Png.Encode(fromPng, 16, 16), ".png");
        AssertClose(fromPng, Pixels(patched, "body"), 20);
        Assert.Equal(logo, Pixels(patched, "logo"));

        // A DDS with level 0 only: the smaller levels are rebuilt from it.
        var fromDds = Image(16, 16, 40);
        var level0 = BlockCompressor.Encode(fromDds, 16, 16, TextureFormat.Dxt5);
        patched = TexturePatcher.Replace(patched, "body", DdsImage.Write(16, 16, 1, TextureFormat.Dxt5, level0), ".dds");
        var replaced = TextureDictionary.Read(RageResource.Read(patched, "t.ytd")).Textures.Single(t => t.Name == "body");
        Assert.Equal(level0, replaced.Data.Take(level0.Length));
        Assert.Equal(TextureDecoder.MipChainSize(TextureFormat.Dxt5, 16, 16, 5), replaced.Data.Length);
        Assert.Equal(read.DataPointer, replaced.DataPointer);
        // A DDS with only some of the levels: they are rebuilt from level 0 alike.
        var twoLevels = DdsImage.Write(16, 16, 2, TextureFormat.Dxt5, BlockCompressor.EncodeMipChain(fromDds, 16, 16, TextureFormat.Dxt5, 2));
        var fromTwo = TexturePatcher.Replace(patched, "body", twoLevels, ".dds");
        Assert.Equal(replaced.Data, TextureDictionary.Read(RageResource.Read(fromTwo, "t.ytd")).Textures.Single(t => t.Name == "body").Data);
    }

    [Fact]
    public void DeclaredMipLevelsFollowTheDataThere()
    {
        // A level 0 that cannot be decoded to rebuild its mips is written as one level.
        var bc7 = new GtaTexture { Name = "bc7", Width = 16, Height = 16, Levels = 5, Format = TextureFormat.Bc7, Data = new byte[256], RawRecord = new byte[0x90] };
        var written = TextureDictionary.Read(RageResource.Read(Ytd(bc7), "t.ytd")).Textures.Single();
        Assert.Equal((1, 1), (written.RawRecord[0x5D], written.Levels));

        // A record whose mip chain runs past the data is read as its level 0 alone.
        var resource = RageResource.Read(Ytd(Square("big", 64, 9)), "t.ytd"); // fills its 8 KB pages
        var system = resource.SystemSegment.ToArray();
        system[0x60 + 0x5D] = 5; // the only record, after the header, hash and pointer tables
        var read = TextureDictionary.Read(RageResource.Read(RageResource.Assemble(system, resource.GraphicsSegment.ToArray(), 0, 13), "t.ytd")).Textures.Single();
        Assert.Equal((1, 64 * 64 * 4), (read.Levels, read.Data.Length));
    }

    [Fact]
    public void ImageOfAnotherSizeRebuildsTheDictionary()
    {
        var logo = Image(4, 4, 3);
        var ytd = Ytd(Texture("body", 8, 8, 4, TextureFormat.Dxt1, Image(8, 8)), Texture("logo", 4, 4, 1, TextureFormat.A8R8G8B8, logo));
        var big = Image(32, 16, 5);
        var png = Png.Encode(big, 32, 16);

        Assert.Throws<GtaAssistantException>(() => TexturePatcher.Replace(ytd, "body", png, ".png"));
        var rebuilt = TexturePatcher.ReplaceOrRebuild(ytd, "body", png, ".png");

        var body = TextureDictionary.Read(RageResource.Read(rebuilt, "t.ytd")).Textures.Single(t => t.Name == "body");
        Assert.Equal((32, 16, 6, TextureFormat.Dxt5), (body.Width, body.Height, body.Levels, body.Format));
        AssertClose(big, TextureDecoder.Decode(body)!, 20);
        Assert.Equal(logo, Pixels(rebuilt, "logo"));
        // A name the dictionary lacks is not added by the rebuild.
        Assert.Throws<GtaAssistantException>(() => TexturePatcher.ReplaceOrRebuild(ytd, "missing", png, ".png"));
    }

    [Theory]
    [InlineData(TextureFormat.Dxt1)]
    [InlineData(TextureFormat.Ati2)]
    [InlineData(TextureFormat.Bc7)]
    [InlineData(TextureFormat.A8R8G8B8)]
    [InlineData(TextureFormat.A8B8G8R8)]
    [InlineData(TextureFormat.X8R8G8B8)]
    public void DdsReadsBackWhatWasWritten(TextureFormat format)
    {
        var pixels = Enumerable.Range(0, TextureDecoder.MipChainSize(format, 8, 4, 2)).Select(i => (byte)i).ToArray();
        var dds = DdsImage.Read(DdsImage.Write(8, 4, 2, format, pixels));
        Assert.Equal((8, 4, format), (dds.Width, dds.Height, dds.Format));
        Assert.Equal(pixels, dds.Pixels);
    }

    [Theory]
    [InlineData(TextureFormat.Dxt1, 6, 5, false)]
    [InlineData(TextureFormat.Dxt3, 8, 8, true)]
    [InlineData(TextureFormat.Dxt5, 12, 4, true)]
    public void BlockFormatsRoundTripWithinTolerance(TextureFormat format, int width, int height, bool alpha)
    {
        var rgba = Image(width, height, 21);
        var texture = new GtaTexture { Name = "t", Width = width, Height = height, Levels = 1, Format = format, Data = BlockCompressor.Encode(rgba, width, height, format) };
        AssertClose(rgba, TextureDecoder.Decode(texture)!, 20, alpha);
    }

    [Theory]
    [InlineData(TextureFormat.A8R8G8B8, "10203040", "30201040")]
    [InlineData(TextureFormat.X8R8G8B8, "10203040", "302010FF")]
    [InlineData(TextureFormat.A1R5G5B5, "007C", "FF000000")]
    [InlineData(TextureFormat.A1R5G5B5, "E083", "00FF00FF")]
    [InlineData(TextureFormat.A8, "80", "00000080")]
    [InlineData(TextureFormat.L8, "80", "808080FF")]
    [InlineData(TextureFormat.Dxt1, "0000FFFF03000000", "00000000")]
    [InlineData(TextureFormat.Dxt1, "0000FFFF02000000", "7F7F7FFF")]
    [InlineData(TextureFormat.Dxt1, "FFFF000002000000", "AAAAAAFF")]
    [InlineData(TextureFormat.Dxt3, "080000000000000000F8000000000000", "FF000088")]
    [InlineData(TextureFormat.Dxt5, "FF0002000000000000F8000000000000", "FF0000DA")]
    [InlineData(TextureFormat.Dxt5, "00FF02000000000000F8000000000000", "FF000033")]
    [InlineData(TextureFormat.Dxt5, "00FF070000000000000000F803000000", "AA0000FF")]
    [InlineData(TextureFormat.Ati1, "C864010000000000", "646464FF")]
    [InlineData(TextureFormat.Ati2, "FF00000000000000808000000000000000", "FF8080FF")]
    public void FormatsDecodeToRgba(TextureFormat format, string dataHex, string firstPixelHex)
    {
        var texture = new GtaTexture { Name = "t", Width = 1, Height = 1, Levels = 1, Format = format, Data = Hex(dataHex) };
        Assert.True(TextureDecoder.CanDecode(format));
        Assert.Equal(Hex(firstPixelHex), TextureDecoder.Decode(texture));
    }

    [Fact]
    public void UndecodableOrShortTexturesGiveNullAndBc7IsNotEncoded()
    {
        Assert.False(TextureDecoder.CanDecode(TextureFormat.Bc7));
        Assert.Null(TextureDecoder.Decode(new GtaTexture { Name = "t", Width = 4, Height = 4, Levels = 1, Format = TextureFormat.Bc7, Data = new byte[16] }));
        Assert.Null(TextureDecoder.Decode(new GtaTexture { Name = "t", Width = 4, Height = 4, Levels = 1, Format = TextureFormat.Dxt5, Data = new byte[15] }));
        Assert.Throws<GtaAssistantException>(() => BlockCompressor.Encode(new byte[64], 4, 4, TextureFormat.Bc7));
    }

    [Theory]
    [InlineData(5, 4, 3)]
    [InlineData(7, 3, 3)]
    [InlineData(16, 8, 5)]
    public void MipChainsHaveTheSizeTheReaderExpects(int width, int height, int levels)
    {
        var chain = BlockCompressor.EncodeMipChain(Image(width, height), width, height, TextureFormat.A8R8G8B8, levels);
        Assert.Equal(TextureDecoder.MipChainSize(TextureFormat.A8R8G8B8, width, height, levels), chain.Length);
    }

    [Fact]
    public void DownscaleAveragesAndKeepsWhatFits()
    {
        var (rgba, width, height) = TextureDecoder.Downscale(Hex("00000000" + "0A141E28" + "14284050" + "1E3C5A78"), 2, 2, 1);
        Assert.Equal((1, 1), (width, height));
        Assert.Equal(Hex("0F1E2E3C"), rgba);
        var small = new byte[16];
        Assert.Same(small, TextureDecoder.Downscale(small, 2, 2, 720).Rgba);
    }

    [Fact]
    public void PngEncodesAndReadsBackRgba()
    {
        var rgba = Image(5, 3, 9);
        var png = PngImage.Read(Png.Encode(rgba, 5, 3));
        Assert.Equal((5, 3), (png.Width, png.Height));
        Assert.Equal(rgba, png.Rgba);
    }

    [Theory]
    [InlineData(0, 8, 2, 2, "000A14" + "020505", "", "", "0A0A0AFF141414FF0F0F0FFF191919FF")]
    [InlineData(4, 8, 2, 1, "0164C80A14", "", "", "646464C86E6E6EDC")]
    [InlineData(2, 8, 2, 1, "036432140A0A0A", "", "", "643214FF3C2314FF")]
    [InlineData(6, 8, 1, 2, "0001020304" + "0401010101", "", "", "0102030402030405")]
    [InlineData(3, 2, 3, 1, "0018", "FF0000" + "00FF00" + "0000FF", "00", "FF00000000FF00FF0000FFFF")]
    [InlineData(0, 16, 2, 1, "001234ABCD", "", "1234", "12121200ABABABFF")]
    [InlineData(0, 1, 3, 1, "00A0", "", "", "FFFFFFFF000000FFFFFFFFFF")]
    public void PngColourTypesDepthsAndFiltersDecode(int colourType, int depth, int width, int height, string rowsHex, string plteHex, string trnsHex, string rgbaHex)
    {
        var png = PngImage.Read(PngFile(width, height, colourType, depth, 0, Hex(rowsHex), Hex(plteHex), Hex(trnsHex)));
        Assert.Equal(Hex(rgbaHex), png.Rgba);
    }

    [Fact]
    public void BadPngsThrowTheProgramsException()
    {
        Assert.Throws<GtaAssistantException>(() => PngImage.Read(Hex("424D000000000000")));
        var interlaced = Assert.Throws<GtaAssistantException>(() => PngImage.Read(PngFile(1, 1, 0, 8, 1, Hex("0000"), [], [])));
        Assert.Contains("nterlac", interlaced.Message);
        Assert.Throws<GtaAssistantException>(() => PngImage.Read(PngFile(2, 2, 0, 8, 0, Hex("0000"), [], [])));
        Assert.Throws<GtaAssistantException>(() => PngImage.Read(PngFile(1, 1, 0, 8, 0, Hex("0700"), [], [])));
    }

    private static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

    /// <summary>A PNG of the given filtered rows; chunk checksums and the Adler-32 trailer are left zero.</summary>
    private static byte[] PngFile(int width, int height, int colourType, int depth, int interlace, byte[] rows, byte[] plte, byte[] trns)
    {
        var output = new MemoryStream();
        output.Write(Hex("89504E470D0A1A0A"), 0, 8);
        void Chunk(string type, byte[] data)
        {
            var header = BitConverter.GetBytes(data.Length).Reverse().Concat(type.Select(c => (byte)c)).ToArray();
            output.Write(header, 0, 8);
            output.Write(data, 0, data.Length);
            output.Write(new byte[4], 0, 4);
        }
        var ihdr = BitConverter.GetBytes(width).Reverse().Concat(BitConverter.GetBytes(height).Reverse()).Concat(new[] { (byte)depth, (byte)colourType, (byte)0, (byte)0, (byte)interlace }).ToArray();
        Chunk("IHDR", ihdr);
        if (plte.Length > 0) Chunk("PLTE", plte);
        if (trns.Length > 0) Chunk("tRNS", trns);
        var zlib = new MemoryStream();
        zlib.Write(Hex("789C"), 0, 2);
        using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true)) deflate.Write(rows, 0, rows.Length);
        zlib.Write(new byte[4], 0, 4);
        Chunk("IDAT", zlib.ToArray());
        Chunk("IEND", []);
        return output.ToArray();
    }
}
