/*
 * Sniffs what a file is from its first bytes: the magic numbers of the containers a mod folder holds
 * (RPF7, RSC7, DDS, PNG, JPEG, zip, rar, 7z, PE), then byte-order marks and UTF-8/UTF-16 text. The
 * extension only breaks ties the bytes leave open: which kind of text a text file is.
 */
using System.Text;

namespace GtaAssistant.Formats;

/// <summary>What <see cref="FormatDetector.Detect"/> found.</summary>
/// <param name="IsTextLike">Whether the content reads as text and is searched line by line.</param>
/// <param name="Encoding">The encoding that reads the text; null for binary content.</param>
public sealed record FormatDetection(FileFormat Format, bool IsTextLike, Encoding? Encoding);

public static class FormatDetector
{
    static readonly (byte[] Magic, FileFormat Format)[] Signatures =
    [
        ("RPF7"u8.ToArray(), KnownFormats.Rpf7),
        ("RSC7"u8.ToArray(), KnownFormats.Rsc7),
        ("DDS "u8.ToArray(), KnownFormats.Dds),
        ([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A], KnownFormats.Png),
        ([0xFF, 0xD8, 0xFF], KnownFormats.Jpeg),
        ([(byte)'P', (byte)'K', 3, 4], KnownFormats.Zip),
        ([(byte)'P', (byte)'K', 5, 6], KnownFormats.Zip),
        ("Rar!"u8.ToArray(), KnownFormats.Rar),
        ([(byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C], KnownFormats.SevenZip),
        ("MZ"u8.ToArray(), KnownFormats.Executable),
    ];

    static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF], Utf16LeBom = [0xFF, 0xFE], Utf16BeBom = [0xFE, 0xFF];
    static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Detects the format of <paramref name="head"/> (the first bytes of a file), with
    /// <paramref name="extensionHint"/> (".xml", "lua", …) as the tie-breaker.
    /// </summary>
    public static FormatDetection Detect(ReadOnlySpan<byte> head, string extensionHint)
    {
        foreach (var (magic, format) in Signatures)
            if (head.StartsWith(magic)) return new(format, false, null);

        var extension = (extensionHint ?? "").TrimStart('.').ToLowerInvariant();

        if (head.StartsWith(Utf8Bom)) return Text(head[3..], Encoding.UTF8, extension);
        if (head.StartsWith(Utf16LeBom)) return Text(head[2..], Encoding.Unicode, extension);
        if (head.StartsWith(Utf16BeBom)) return Text(head[2..], Encoding.BigEndianUnicode, extension);

        // UTF-16 without a mark: ASCII-range text leaves every other byte zero.
        int evenZeros = 0, oddZeros = 0;
        for (int i = 0; i < head.Length; i++)
        {
            if (head[i] != 0) continue;
            if (i % 2 == 0) evenZeros++; else oddZeros++;
        }
        int pairs = head.Length / 2;
        if (pairs > 0 && oddZeros * 10 > pairs * 7 && evenZeros * 10 < pairs)
            return Text(head, Encoding.Unicode, extension);
        if (pairs > 0 && evenZeros * 10 > pairs * 7 && oddZeros * 10 < pairs)
            return Text(head, Encoding.BigEndianUnicode, extension);
        if (evenZeros + oddZeros > 0) return new(KnownFormats.Unknown, false, null);

        // No zero bytes: text unless control characters say otherwise.
        int control = 0;
        foreach (var b in head)
            if (b < 0x20 && b is not ((byte)'\t' or (byte)'\n' or (byte)'\r' or 0x0C or 0x1B)) control++;
        if (control > head.Length / 50) return new(KnownFormats.Unknown, false, null);

        return Text(head, IsUtf8(head) ? Encoding.UTF8 : Encoding.Latin1, extension);
    }

    static FormatDetection Text(ReadOnlySpan<byte> body, Encoding encoding, string extension)
    {
        var start = encoding.GetString(body[..Math.Min(body.Length, 64)]).TrimStart();
        var format = start.StartsWith("<", StringComparison.Ordinal) ? KnownFormats.Xml
            : extension switch
            {
                "xml" or "meta" or "ymt" or "ytyp" or "ymap" or "html" or "htm" => KnownFormats.Xml,
                "json" => KnownFormats.Json,
                "lua" => KnownFormats.Lua,
                _ => KnownFormats.Text,
            };
        return new(format, true, encoding);
    }

    /// <summary>Whether the bytes are valid UTF-8; a sequence cut off at the end of the head counts as valid.</summary>
    static bool IsUtf8(ReadOnlySpan<byte> head)
    {
        try
        {
            var bytes = head.ToArray();
            StrictUtf8.GetDecoder().GetCharCount(bytes, 0, bytes.Length, flush: false);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
