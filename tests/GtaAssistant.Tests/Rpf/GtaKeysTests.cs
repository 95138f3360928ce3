/*
 * Loading a key folder, opening an archive whose tables are AES-encrypted with a key the test
 * makes, and looking for the AES key in an executable that lacks it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;
using Xunit;
using static GtaAssistant.Tests.Rpf.RpfTestData;

namespace GtaAssistant.Tests.Rpf;

public class GtaKeysTests
{
    [Fact]
    public void LoadReadsTheKeyFolder()
    {
        using var scratch = new TestFolder();
        scratch.File("gtav_aes_key.dat", Noise(31, 1));
        Assert.False(GtaKeys.Load(scratch.Root).CanDecryptAes);

        scratch.File("gtav_aes_key.dat", Noise(32, 1));
        var keys = GtaKeys.Load(scratch.Root);
        Assert.Equal(Noise(32, 1), keys.AesKey);
        Assert.True(keys.Supports(RpfEncryption.Aes));
        Assert.False(keys.Supports(RpfEncryption.Ng));

        scratch.File("gtav_ng_key.dat", Noise(272, 2));
        Assert.Throws<GtaAssistantException>(() => GtaKeys.Load(scratch.Root));
    }

    [Fact]
    public void AesEncryptedArchiveOpensWithItsKey()
    {
        using var scratch = new TestFolder();
        var key = Noise(32, 5);
        scratch.File("gtav_aes_key.dat", key);
        var bytes = Sample(scratch);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), (uint)RpfEncryption.Aes);
        var tables = 16 * EntryCount(bytes) + NamesLength(bytes);
        using (var aes = Aes.Create())
        {
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var encryptor = aes.CreateEncryptor();
            encryptor.TransformBlock(bytes, 16, tables, bytes, 16);
        }

        using (var archive = RpfArchive.OpenBuffer(bytes, "sample.rpf", GtaKeys.Load(scratch.Root)))
        {
            Assert.Equal(RpfSupportLevel.Supported, archive.SupportLevel);
            Assert.Equal(Compressible, archive.ReadEntry(archive.Files.Single(e => e.Name == "deflated.meta")));
        }

        scratch.File("gtav_aes_key.dat", Noise(32, 6));
        Assert.Throws<RpfParseException>(() => RpfArchive.OpenBuffer(bytes, "sample.rpf", GtaKeys.Load(scratch.Root)));
    }

    [Fact]
    public void RecoverAesKeyFindsNothingInAnExecutableWithoutIt()
    {
        using var scratch = new TestFolder();
        Assert.Null(GtaKeys.RecoverAesKey(scratch.Root));
        var exe = scratch.File("GTA5.exe", Noise(4096, 9));
        Assert.Equal(exe, GtaKeys.ResolveExecutable(scratch.Root));
        Assert.Null(GtaKeys.RecoverAesKey(scratch.Root));

        var keys = GtaKeys.Load(scratch.PathOf("keys"), scratch.Root);
        Assert.False(keys.CanDecryptAes);
        Assert.False(File.Exists(scratch.PathOf("keys/gtav_aes_key.dat")));
    }
}
