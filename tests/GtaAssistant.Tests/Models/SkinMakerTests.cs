/*
 * Skins: a texture dictionary laid out in code (a normal map, the diffuse texture, a specular map)
 * gets a PNG fitted by Cover and by Stretch onto its diffuse texture, and a DDS onto a named texture;
 * the result keeps each texture's size, format and mip chain, and the other textures' pixels.
 */
using System.Buffers.Binary;
using System.Text;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;
using Xunit;

namespace GtaAssistant.Tests.Models;

public sealed class SkinMakerTests
{
    private static readonly byte[] Original = Ytd(("w_pi_skin_n", 32, 6, TextureFormat.Dxt1), ("w_pi_skin", 16, 5, TextureFormat.Dxt5), ("w_pi_skin_s", 8, 4, TextureFormat.A8R8G8B8));

    [Theory]
    [InlineData(SkinMaker.Fit.Cover, 1, 1)]     // the middle half of the 32×16 image: green at both edges
    [InlineData(SkinMaker.Fit.Stretch, 0, 2)]   // the whole image: red at the left edge, blue at the right
    public void SkinsTheDiffuseTextureFromPng(SkinMaker.Fit fit, int leftChannel, int rightChannel)
    {
        var image = new byte[32 * 16 * 4];
        for (var i = 0; i < 32 * 16; i++)
        {
            var x = i % 32;
            image[i * 4 + (x < 8 ? 0 : x < 24 ? 1 : 2)] = 255;
            image[i * 4 + 3] = 255;
        }

        var skinned = Read(SkinMaker.Apply(Original, Png.Encode(image, 32, 16), ".png", null, fit));

        var skin = skinned["w_pi_skin"];
        Assert.Equal((16, 16, 5, TextureFormat.Dxt5), (skin.Width, skin.Height, skin.Levels, skin.Format));
        var rgba = TextureDecoder.Decode(skin)!;
        Assert.Equal(255, rgba[(8 * 16) * 4 + leftChannel]);
        Assert.Equal(255, rgba[(8 * 16 + 15) * 4 + rightChannel]);
        Assert.Equal(255, rgba[(8 * 16 + 8) * 4 + 1]);
        AssertUntouched(skinned, "w_pi_skin_n", "w_pi_skin_s");
    }

    [Fact]
    public void SkinsANamedTextureFromDds()
    {
        var blue = Enumerable.Range(0, 8 * 4).SelectMany(_ => new byte[] { 0, 0, 255, 255 }).ToArray();
        var dds = DdsImage.Write(8, 4, 1, TextureFormat.Dxt1, BlockCompressor.Encode(blue, 8, 4, TextureFormat.Dxt1));

        var skinned = Read(SkinMaker.Apply(Original, dds, ".DDS", "W_PI_SKIN_S", SkinMaker.Fit.Stretch));

        var specular = skinned["w_pi_skin_s"];
        Assert.Equal((8, 8, 4, TextureFormat.A8R8G8B8), (specular.Width, specular.Height, specular.Levels, specular.Format));
        Assert.Equal(blue.Concat(blue), TextureDecoder.Decode(specular)!);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, specular.Data.Skip(340 - 4).Take(4));   // the 1×1 level, stored BGRA
        AssertUntouched(skinned, "w_pi_skin_n", "w_pi_skin");
    }

    [Theory]
    [InlineData("w_pi_missing", ".png")]
    [InlineData(null, ".jpg")]
    public void RefusesAMissingTextureOrAnUnknownImage(string? textureName, string extension)
    {
        var png = Png.Encode([0, 0, 0, 255], 1, 1);
        Assert.ThrowsAny<GtaAssistantException>(() => SkinMaker.Apply(Original, png, extension, textureName, SkinMaker.Fit.Cover));
    }

    private static void AssertUntouched(Dictionary<string, GtaTexture> skinned, params string[] names)
    {
        var original = Read(Original);
        foreach (var name in names)
            Assert.Equal(original[name].Data, skinned[name].Data);
    }

    private static Dictionary<string, GtaTexture> Read(byte[] ytd)
        => TextureDictionary.Read(RageResource.Read(ytd, "skin.ytd")).Textures.ToDictionary(texture => texture.Name);

    /// <summary>
    /// A .ytd: header, hashes at 0x40, record pointers at 0x50, 0x90-byte records from 0x70, then the
    /// names; each texture's mip chain in the graphics segment, filled with its own byte.
    /// </summary>
    private static byte[] Ytd(params (string Name, int Size, int Levels, TextureFormat Format)[] textures)
    {
        var count = textures.Length;
        var system = new byte[0x70 + count * (0x90 + 32)];
        var graphics = new MemoryStream();
        void Put(int at, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(system.AsSpan(at), value);
        Put(0x20, 0x50000040);
        Put(0x30, 0x50000050);
        Put(0x38, (ulong)count);
        for (var i = 0; i < count; i++)
        {
            var (name, size, levels, format) = textures[i];
            var record = 0x70 + i * 0x90;
            var nameAt = 0x70 + count * 0x90 + i * 32;
            Put(0x50 + i * 8, 0x50000000u + (uint)record);
            Put(record + 0x28, 0x50000000u + (uint)nameAt);
            Encoding.ASCII.GetBytes(name).CopyTo(system, nameAt);
            BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(record + 0x50), (ushort)size);
            BinaryPrimitives.WriteUInt16LittleEndian(system.AsSpan(record + 0x52), (ushort)size);
            BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(record + 0x58), (uint)format);
            system[record + 0x5D] = (byte)levels;
            Put(record + 0x70, 0x60000000u + (uint)graphics.Length);
            var pixels = Enumerable.Repeat((byte)(0x11 * (i + 1)), TextureDecoder.MipChainSize(format, size, size, levels)).ToArray();
            graphics.Write(pixels, 0, pixels.Length);
        }

        return RageResource.Assemble(system, graphics.ToArray(), 0, 13);
    }
}
