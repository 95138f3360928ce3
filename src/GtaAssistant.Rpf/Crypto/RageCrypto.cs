/*
 * Decrypts archive data in place, either with AES-256 in ECB mode or with the table-driven NG
 * cipher, and hashes names with Jenkins one-at-a-time. DecryptNg unpacks a 272-byte schedule into
 * 68 words, then passes each 16-byte block through 17 rounds. Each round builds every output word
 * by XORing four table lookups and one key word. Step and RotatedStep differ only in which input
 * bytes feed each word. NgKeyIndex uses the case-insensitive hash to choose one of the 101
 * schedules that GtaKeys loads.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GtaAssistant.Rpf.Crypto;

/// <summary>
/// The two block ciphers GTA V uses on archive data and the Jenkins hashes used
/// to pick per-file keys.
/// </summary>
public static class RageCrypto
{
    /// <summary>Both AES and NG operate on 16-byte blocks.</summary>
    public const int BlockSize = 16;

    /// <summary>Rounds per 16-byte NG block.</summary>
    public const int NgRounds = 17;
    /// <summary>
    /// 272 bytes is 68 words, four for each of the 17 rounds.
    /// </summary>
    public const int NgKeyLength = 272;
    public const int NgKeyCount = 101;
    public const int NgTablesPerRound = 16;
    public const int NgTableEntries = 256;

    public static void DecryptAes(Span<byte> data, ReadOnlySpan<byte> key)
    {
        // The length is rounded down to whole blocks, e.g. 35 bytes gives 32, and the trailing 3
        // bytes are left untouched.
        var wholeLength = data.Length - (data.Length % BlockSize);
        if (wholeLength == 0)
            return;

        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Key = key.ToArray();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        // Input and output are the same span, so the plaintext overwrites the ciphertext.
        var whole = data[..wholeLength];
        using var decryptor = aes.CreateDecryptor();
        decryptor.TransformFinalBlock(whole.ToArray(), 0, wholeLength).CopyTo(whole);
    }

    /// <summary>
    /// Chooses which of the NG key schedules decrypts a file: the case-insensitive
    /// Jenkins hash of its name plus its length plus 61, modulo <see cref="NgKeyCount"/>.
    /// </summary>
    public static int NgKeyIndex(string fileName, uint length)
        => (int)((JenkinsHash(fileName) + length + 61) % NgKeyCount);

    /// <summary>
    /// Decrypts <paramref name="data"/> in place with one of the 101 NG key
    /// schedules. Only whole 16-byte blocks are touched; any tail is left alone.
    /// </summary>
    public static void DecryptNg(Span<byte> data, ReadOnlySpan<byte> key, uint[][][] tables)
    {
        // A longer span is accepted, but only its first 272 bytes are read.
        if (key.Length < NgKeyLength)
            throw new ArgumentException($"An NG key schedule is {NgKeyLength} bytes; got {key.Length}.", nameof(key));

        // The schedule as little-endian words, indexed directly by the rounds below.
        Span<uint> words = stackalloc uint[NgKeyLength / 4];
        for (var i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt32LittleEndian(key[(i * 4)..]);

        // Integer division drops any partial block, e.g. 40 bytes decrypts two blocks and leaves
        // the last 8 bytes unchanged.
        var blocks = data.Length / BlockSize;
        for (var block = 0; block < blocks; block++)
            DecryptNgBlock(data.Slice(block * BlockSize, BlockSize), words, tables);
    }

    /// <summary>One 16-byte block through all <see cref="NgRounds"/> rounds.</summary>
    private static void DecryptNgBlock(Span<byte> block, ReadOnlySpan<uint> key, uint[][][] tables)
    {
        // Rounds 0, 1 and 16 use the straight byte layout; rounds 2 to 15 the staggered one.
        Step(block, key[..4], tables[0]);
        // Round 1 uses key words 4 to 7 and table set 1.
        Step(block, key[4..8], tables[1]);
        // Rounds 2 to 15 use key words 8 to 63 and table sets 2 to 15.
        for (var round = 2; round <= NgRounds - 2; round++)
            RotatedStep(block, key.Slice(round * 4, 4), tables[round]);
        // The last round uses key words 64 to 67 and table set 16.
        Step(block, key.Slice((NgRounds - 1) * 4, 4), tables[NgRounds - 1]);
    }

    /// <summary>A round in which each output word is built from its own four bytes.</summary>
    private static void Step(Span<byte> block, ReadOnlySpan<uint> key, uint[][] t)
    {
        // All four words are computed from the original bytes before Write overwrites the block,
        // so no lookup ever sees a half-updated block.
        var w0 = t[0][block[0]] ^ t[1][block[1]] ^ t[2][block[2]] ^ t[3][block[3]] ^ key[0];
        var w1 = t[4][block[4]] ^ t[5][block[5]] ^ t[6][block[6]] ^ t[7][block[7]] ^ key[1];
        var w2 = t[8][block[8]] ^ t[9][block[9]] ^ t[10][block[10]] ^ t[11][block[11]] ^ key[2];
        var w3 = t[12][block[12]] ^ t[13][block[13]] ^ t[14][block[14]] ^ t[15][block[15]] ^ key[3];
        Write(block, w0, w1, w2, w3);
    }

    /// <summary>A round in which each output word takes one byte from each of the four input words.</summary>
    private static void RotatedStep(Span<byte> block, ReadOnlySpan<uint> key, uint[][] t)
    {
        // Word 0 takes byte 0 of input word 0, byte 3 of word 1, byte 2 of word 2 and byte 1 of
        // word 3. Each later output word advances every one of those byte positions by one, modulo
        // four.
        var w0 = t[0][block[0]] ^ t[7][block[7]] ^ t[10][block[10]] ^ t[13][block[13]] ^ key[0];
        var w1 = t[1][block[1]] ^ t[4][block[4]] ^ t[11][block[11]] ^ t[14][block[14]] ^ key[1];
        var w2 = t[2][block[2]] ^ t[5][block[5]] ^ t[8][block[8]] ^ t[15][block[15]] ^ key[2];
        var w3 = t[3][block[3]] ^ t[6][block[6]] ^ t[9][block[9]] ^ t[12][block[12]] ^ key[3];
        Write(block, w0, w1, w2, w3);
    }

    /// <summary>
    /// Words are stored little-endian, the same byte order in which the key schedule was read.
    /// </summary>
    private static void Write(Span<byte> block, uint w0, uint w1, uint w2, uint w3)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(block[..4], w0);
        BinaryPrimitives.WriteUInt32LittleEndian(block[4..8], w1);
        BinaryPrimitives.WriteUInt32LittleEndian(block[8..12], w2);
        BinaryPrimitives.WriteUInt32LittleEndian(block[12..16], w3);
    }

    /// <summary>
    /// Jenkins one-at-a-time hash that lower-cases each character before hashing
    /// its low byte.
    /// </summary>
    public static uint JenkinsHash(string text) => Hash(text, ignoreCase: true);

    /// <summary>Jenkins hash that keeps case.</summary>
    public static uint JenkinsHashExact(string text) => Hash(text, ignoreCase: false);

    private static uint Hash(string text, bool ignoreCase)
    {
        // An empty string skips the loop, and every finishing step keeps zero at zero, so it
        // hashes to 0.
        uint hash = 0;
        foreach (var ch in text)
        {
            // The cast keeps only the low 8 bits of each UTF-16 character, so characters above
            // U+00FF hash the same as some lower character.
            hash += (byte)(ignoreCase ? char.ToLowerInvariant(ch) : ch);
            hash += hash << 10;
            hash ^= hash >> 6;
        }
        // The final mixing steps run once, after all characters have been added.
        hash += hash << 3;
        hash ^= hash >> 11;
        hash += hash << 15;
        return hash;
    }
}
