/*
 * Gathers the key material that archive decryption needs and reports which encryption schemes it
 * can handle. Load reads three files from a key directory. When the AES key file is absent or has
 * the wrong length and a game directory is given, RecoverAesKey scans the game executable for the
 * key, and CacheAesKey writes it back so later loads find the file. NG key schedules and tables
 * are parsed into jagged arrays sized by RageCrypto's constants. Default holds a process-wide
 * instance that is built on first read unless one was assigned before.
 */
using System.Security.Cryptography;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Crypto;

/// <summary>
/// The decryption material an archive read needs. The AES master key can be
/// recovered from <c>GTA5.exe</c>.
///
/// <para>Material is loaded from a key directory (<list type="bullet">
/// <item><c>gtav_aes_key.dat</c> - 32-byte AES-256-ECB key</item>
/// <item><c>gtav_ng_key.dat</c> - 101 &#215; 272 byte NG key schedules</item>
/// <item><c>gtav_ng_decrypt_tables.dat</c> - 17 rounds &#215; 16 tables &#215; 256 uint</item>
/// </list>). A missing file simply leaves the corresponding scheme
/// unavailable; nothing here needs to be present for a non-encrypted archive.</para>
/// </summary>
public sealed class GtaKeys
{
    /// <summary>Length of the recovered AES master key. Fixed by AES-256.</summary>
    private const int AesKeyLength = 32;
    private const string AesKeyFile = "gtav_aes_key.dat";
    private const string NgKeyFile = "gtav_ng_key.dat";
    private const string NgTableFile = "gtav_ng_decrypt_tables.dat";

    /// <summary>
    /// SHA-1 of the recovered AES master key, used to recognise it in the executable.
    ///
    /// <para>Stating the value here is what makes the recovery verifiable: a candidate
    /// anywhere in <c>GTA5.exe</c> is checked against this digest, and otherwise refused.</para>
    /// </summary>
    private static ReadOnlySpan<byte> AesKeyDigest =>
    [
        0xA0, 0x79, 0x61, 0x28, 0xA7, 0x75, 0x72, 0x0A, 0xC2, 0x04,
        0xD9, 0x81, 0x9F, 0x68, 0xC1, 0x72, 0xE3, 0x95, 0x2C, 0x6D,
    ];

    /// <summary>
    /// Backing field for Default; it is null until Default is first read or assigned.
    /// </summary>
    private static GtaKeys? _default;

    private GtaKeys(byte[]? aesKey, byte[][]? ngKeys, uint[][][]? ngTables)
    {
        AesKey = aesKey;
        NgKeys = ngKeys;
        NgDecryptTables = ngTables;
    }

    public byte[]? AesKey { get; }
    public byte[][]? NgKeys { get; }
    public uint[][][]? NgDecryptTables { get; }

    public bool CanDecryptAes => AesKey is not null;
    /// <summary>
    /// NG needs both the schedules and the tables; either one alone is not enough.
    /// </summary>
    public bool CanDecryptNg => NgKeys is not null && NgDecryptTables is not null;

    /// <summary>
    /// Every value other than Ng and Aes, including None and CitizenFx, reports true because no key
    /// material is consulted for it.
    /// </summary>
    public bool Supports(RpfEncryption encryption) => encryption switch
    {
        RpfEncryption.Ng => CanDecryptNg,
        RpfEncryption.Aes => CanDecryptAes,
        _ => true,
    };

    /// <summary>Keys loaded on first use. Replace before any archive is opened.</summary>
    public static GtaKeys Default
    {
        // The first read calls Load with the default directory and no game directory, so that
        // instance can only pick up a key file that is already cached and never scans an
        // executable.
        get => _default ??= Load();
        set => _default = value;
    }

    /// <summary>
    /// Where keys are looked for unless a call names a directory: the application's
    /// own folder under the user's local app data, which is writable and outside
    /// the game's install.
    /// </summary>
    public static string DefaultKeyDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gta-assistant", "keys");

    /// <summary>
    /// Loads decryption material from a directory. Any file that is absent leaves
    /// the matching scheme unavailable; nothing here is required up front.
    ///
    /// <para>When <paramref name="gameDirectory"/> is given and the AES key is not
    /// already cached, it is recovered from the game executable and cached in
    /// <paramref name="keyDirectory"/> - so a machine that has seen the game once
    /// needs nothing else installed to open its archives again.</para>
    /// </summary>
    public static GtaKeys Load(string? keyDirectory = null, string? gameDirectory = null)
    {
        // A null keyDirectory falls back to the per-user folder in local app data.
        var directory = keyDirectory ?? DefaultKeyDirectory;

        // A cached key file of any length other than 32 bytes is treated as absent, which triggers
        // recovery when a game directory is given.
        var aesKey = ReadExactly(Path.Combine(directory, AesKeyFile), AesKeyLength);
        if (aesKey is null && gameDirectory is not null)
        {
            aesKey = RecoverAesKey(gameDirectory);
            if (aesKey is not null)
                CacheAesKey(Path.Combine(directory, AesKeyFile), aesKey);
        }

        // The NG readers throw when a file is shorter than required, so a truncated NG file fails
        // the whole Load even when the AES key was found.
        return new GtaKeys(
            aesKey,
            ReadNgKeys(Path.Combine(directory, NgKeyFile)),
            ReadNgTables(Path.Combine(directory, NgTableFile)));
    }

    /// <summary>
    /// Recovers the 32-byte AES master key from a GTA V executable by searching it for
    /// the known value.
    ///
    /// <para>The key is stored in plain text, so there is nothing to decrypt: it can be
    /// found by scanning for 32 bytes whose SHA-1 is the one recorded here. This is what
    /// makes an installed game self-sufficient - no key directory has to be provisioned
    /// separately.</para>
    ///
    /// <para>Returns <c>null</c> when no candidate verifies.</para>
    /// </summary>
    public static byte[]? RecoverAesKey(string gameDirectory, CancellationToken cancellation = default)
    {
        // The argument may be either the executable itself or the folder that contains it.
        var executable = ResolveExecutable(gameDirectory);
        if (executable is null)
            return null;

        // The whole executable is loaded at once so that every 32-byte window can be hashed as a
        // span with no further reads.
        var image = File.ReadAllBytes(executable);
        if (image.Length < AesKeyLength)
            return null;

        // Scan on a 4-byte stride first, then at every offset.
        Span<byte> digest = stackalloc byte[20];
        // The 1-byte pass also re-hashes the aligned offsets the 4-byte pass has already rejected.
        foreach (var stride in new[] { 4, 1 })
        {
            // The loop stops at the last offset that still leaves 32 bytes, e.g. a 100-byte image
            // checks offsets up to 68.
            for (var offset = 0; offset + AesKeyLength <= image.Length; offset += stride)
            {
                // Cancellation is checked only when the low 20 bits of offset are zero, once per
                // 1,048,576 offsets, which keeps the check out of most iterations.
                if ((offset & 0xFFFFF) == 0)
                    cancellation.ThrowIfCancellationRequested();

                // Every candidate window is hashed into the same stack buffer, so the scan
                // allocates nothing until a match is found.
                SHA1.HashData(image.AsSpan(offset, AesKeyLength), digest);
                if (digest.SequenceEqual(AesKeyDigest))
                    return image.AsSpan(offset, AesKeyLength).ToArray();
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the executable in a game folder, or accepts a path to the executable
    /// itself. <c>GTA5.exe</c> is preferred over <c>GTA5_Enhanced.exe</c>.
    /// </summary>
    public static string? ResolveExecutable(string gameDirectory)
    {
        // A path that names an existing file is returned as it is, with no check of its file name.
        if (File.Exists(gameDirectory))
            return gameDirectory;
        if (!Directory.Exists(gameDirectory))
            return null;

        // The order of this array sets the preference when both executables are present.
        foreach (var name in new[] { "GTA5.exe", "GTA5_Enhanced.exe" })
        {
            var candidate = Path.Combine(gameDirectory, name);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>The key file, or null when absent or of the wrong length.</summary>
    private static byte[]? ReadExactly(string path, int length)
    {
        if (!File.Exists(path))
            return null;

        var data = File.ReadAllBytes(path);
        // A file of the wrong length yields null rather than a truncated or padded key.
        return data.Length == length ? data : null;
    }

    /// <summary>Caches the recovered key; I/O and access failures are ignored.</summary>
    /// <remarks>A failed cache only means the next Load recovers again.</remarks>
    private static void CacheAesKey(string path, byte[] key)
    {
        try
        {
            // The key directory is created first because it may not exist yet when a key is first
            // recovered.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, key);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // A read-only key directory only loses the cache, not the recovery.
        }
    }

    /// <summary>
    /// Reads NG key schedules as a fixed packed blob: <see cref="RageCrypto.NgKeyCount"/>
    /// schedules back to back, <see cref="RageCrypto.NgKeyLength"/> bytes each. The key
    /// bytes are not transformed here.
    /// </summary>
    private static byte[][]? ReadNgKeys(string path)
    {
        if (!File.Exists(path))
            return null;

        var data = File.ReadAllBytes(path);
        // 101 × 272 = 27,472 bytes.
        var needed = RageCrypto.NgKeyCount * RageCrypto.NgKeyLength;
        // A longer file is accepted and its extra bytes are ignored; only a short file throws.
        if (data.Length < needed)
            throw new GtaAssistantException($"{Path.GetFileName(path)} is {data.Length:N0} bytes; {needed:N0} are needed for {RageCrypto.NgKeyCount} schedules of {RageCrypto.NgKeyLength} bytes.")
            {
                SourceName = path,
                Remedy = "Replace the file, or remove it to disable NG support.",
            };

        var keys = new byte[RageCrypto.NgKeyCount][];
        for (var i = 0; i < keys.Length; i++)
            keys[i] = data.AsSpan(i * RageCrypto.NgKeyLength, RageCrypto.NgKeyLength).ToArray();
        return keys;
    }

    /// <summary>
    /// Reads <c>[RageCrypto.NgRounds][16][256]</c> little-endian <c>uint</c> tables in
    /// that order.
    /// </summary>
    private static uint[][][]? ReadNgTables(string path)
    {
        if (!File.Exists(path))
            return null;

        var data = File.ReadAllBytes(path);
        // 17 × 16 × 256 × 4 = 278,528 bytes.
        var needed = RageCrypto.NgRounds * RageCrypto.NgTablesPerRound * RageCrypto.NgTableEntries * 4;
        if (data.Length < needed)
            throw new GtaAssistantException($"{Path.GetFileName(path)} is {data.Length:N0} bytes; {needed:N0} are needed for {RageCrypto.NgRounds} rounds of {RageCrypto.NgTablesPerRound} tables.")
            {
                SourceName = path,
                Remedy = "Replace the file, or remove it to disable NG support.",
            };

        var tables = new uint[RageCrypto.NgRounds][][];
        // offset advances through the blob in order, so the file is laid out round by round, then
        // table by table, then entry by entry, at four bytes per entry.
        var offset = 0;
        for (var round = 0; round < RageCrypto.NgRounds; round++)
        {
            tables[round] = new uint[RageCrypto.NgTablesPerRound][];
            for (var table = 0; table < RageCrypto.NgTablesPerRound; table++)
            {
                var entry = new uint[RageCrypto.NgTableEntries];
                for (var i = 0; i < entry.Length; i++)
                {
                    entry[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
                    offset += 4;
                }
                tables[round][table] = entry;
            }
        }
        return tables;
    }
}
