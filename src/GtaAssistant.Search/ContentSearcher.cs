using System.Text;
using System.Text.RegularExpressions;
using GtaAssistant.Formats;

namespace GtaAssistant.Search;

public sealed class ContentSearcher
{
    readonly SearchOptions _options;
    readonly Regex _matcher;

    public ContentSearcher(SearchOptions options)
    {
        _options = options;
        _matcher = options.BuildMatcher();
    }

    /// <summary>
    /// Detects the format of `data` (using `extensionHint` as a tie-breaker) and runs the
    /// configured pattern against the appropriate representation: text lines for text-like
    /// content, the raw bytes for binary content. Returns null when neither the content
    /// nor the name matched.
    /// </summary>
    public SearchHit? SearchBuffer(ReadOnlySpan<byte> data, string displayPath, string extensionHint)
    {
        // If the user wants to search file names as well as content, an early name-only test
        // is cheap: it doesn't need any bytes of content to be read.
        bool nameHit = _options.Target.HasFlag(SearchTarget.Name) && _matcher.IsMatch(displayPath);

        if (!_options.Target.HasFlag(SearchTarget.Content))
        {
            // Filename-only search: no content scan needed at all.
            return nameHit ? new SearchHit(displayPath, KnownFormats.Unknown, Array.Empty<SearchMatch>(), 0, true) : null;
        }

        int sniffLen = Math.Min(data.Length, 8 * 1024);
        var detection = FormatDetector.Detect(data[..sniffLen], extensionHint);

        if (detection.IsTextLike && detection.Encoding != null)
        {
            var matches = ScanText(data, detection.Encoding, out var total);
            return matches.Count > 0 || nameHit
                ? new SearchHit(displayPath, detection.Format, matches, total, nameHit)
                : null;
        }

        if (_options.IncludeBinary)
        {
            var matches = ScanBytes(data, out var total);
            return matches.Count > 0 || nameHit
                ? new SearchHit(displayPath, detection.Format, matches, total, nameHit)
                : null;
        }

        // Binary and IncludeBinary=false: filename hit still surfaced; content stays silent.
        return nameHit
            ? new SearchHit(displayPath, detection.Format, Array.Empty<SearchMatch>(), 0, true)
            : null;
    }

    List<SearchMatch> ScanText(ReadOnlySpan<byte> data, Encoding encoding, out int totalMatches)
    {
        totalMatches = 0;
        var matches = new List<SearchMatch>();
        string text;
        try
        {
            text = encoding.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return matches;
        }

        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];

        // Keep line endings out of the line content (we handle context separately).
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].TrimEnd('\r');
            var m = _matcher.Match(line);
            if (!m.Success) continue;

            int count = _matcher.Matches(line).Count;
            totalMatches += count;

            if (matches.Count < _options.MaxMatchesPerFile)
            {
                matches.Add(new SearchMatch(
                    LineNumber: i + 1,
                    Line: Clip(line),
                    Column: m.Index + 1,
                    ContextBefore: CollectContext(lines, i - _options.ContextLines, i - 1),
                    ContextAfter: CollectContext(lines, i + 1, i + _options.ContextLines)));
            }
        }
        return matches;
    }

    /// <summary>
    /// Byte-pattern search over the whole buffer. The query is encoded as ASCII and as
    /// UTF-16LE and occurrences of each encoding are reported; a regex query runs over the
    /// bytes read one character each.
    /// </summary>
    List<SearchMatch> ScanBytes(ReadOnlySpan<byte> data, out int totalMatches)
    {
        totalMatches = 0;
        var matches = new List<SearchMatch>();
        if (_options.Mode == QueryMode.Regex)
        {
            // Latin-1 maps each byte to one character, so a match's index is its byte offset.
            foreach (Match m in _matcher.Matches(Encoding.Latin1.GetString(data)))
            {
                totalMatches++;
                if (matches.Count < _options.MaxMatchesPerFile)
                    matches.Add(new SearchMatch(LineNumber: null, Line: $"<ascii match at 0x{m.Index:X}>", Column: 1, ByteOffset: m.Index));
            }
            return matches;
        }
        var candidates = new List<(byte[] Pattern, string Label)>
        {
            (Encoding.ASCII.GetBytes(_options.Query), "ascii"),
            (Encoding.Unicode.GetBytes(_options.Query), "utf-16le"),
        };

        foreach (var (pattern, label) in candidates)
        {
            if (pattern.Length == 0) continue;

            int offset = 0;
            while (offset <= data.Length - pattern.Length)
            {
                int hit = IndexOf(data[offset..], pattern, _options.CaseSensitive);
                if (hit < 0) break;

                long absolute = offset + hit;
                totalMatches++;

                if (matches.Count < _options.MaxMatchesPerFile)
                {
                    matches.Add(new SearchMatch(
                        LineNumber: null,
                        Line: $"<{label} match at 0x{absolute:X}>",
                        Column: 1,
                        ByteOffset: absolute));
                }

                offset = (int)absolute + pattern.Length;
            }
        }
        return matches;
    }

    /// <summary>
    /// Span IndexOf that respects case sensitivity; case-insensitive search compares
    /// ASCII-lowercased bytes with a simple sliding window.
    /// </summary>
    static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle, bool caseSensitive)
    {
        if (caseSensitive) return haystack.IndexOf(needle);

        for (int i = 0; i + needle.Length <= haystack.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (ToLowerAscii(haystack[i + j]) != ToLowerAscii(needle[j])) { ok = false; break; }
            }
            if (ok) return i;
        }
        return -1;
    }

    static IReadOnlyList<string> CollectContext(string[] lines, int fromInclusive, int toInclusive)
    {
        if (toInclusive < fromInclusive) return null;
        var list = new List<string>();
        for (int i = Math.Max(0, fromInclusive); i <= Math.Min(lines.Length - 1, toInclusive); i++)
        {
            list.Add(Clip(lines[i].TrimEnd('\r')));
        }
        return list.Count == 0 ? null : list;
    }

    static string Clip(string s, int max = 400) => s.Length <= max ? s : s[..max] + "…";

    internal static byte ToLowerAscii(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b + 32) : b;
}
