/*
 * Searching a folder and an archive (with a nested archive) by content and by name, and the
 * format sniffing the content search rests on.
 */
using System.Text;
using GtaAssistant.Formats;
using GtaAssistant.Rpf;
using GtaAssistant.Search;
using Xunit;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.Search;

public class SearchTests
{
    [Theory]
    [InlineData("hello", QueryMode.Substring, false, false, SearchTarget.Content, null, "notes.txt,utf16.lua")]
    [InlineData("hello", QueryMode.Substring, true, false, SearchTarget.Content, null, "utf16.lua")]
    [InlineData("hello", QueryMode.Substring, false, true, SearchTarget.Content, null, "data.bin,notes.txt,utf16.lua")]
    [InlineData("H.llo", QueryMode.Substring, false, false, SearchTarget.Content, null, "")]
    [InlineData("H.llo", QueryMode.Regex, true, false, SearchTarget.Content, null, "notes.txt")]
    [InlineData("h.llo", QueryMode.Regex, false, true, SearchTarget.Content, null, "data.bin,notes.txt,utf16.lua")]
    [InlineData("notes|data", QueryMode.Regex, false, false, SearchTarget.Name, null, "data.bin,notes.txt")]
    [InlineData("hello", QueryMode.Substring, false, false, SearchTarget.Content, 1, "x")]
    public void SearchDirectoryAppliesTheOptions(string query, QueryMode mode, bool caseSensitive, bool binary,
        SearchTarget target, int? maxFiles, string expected)
    {
        using var dir = new TestFolder();
        dir.File("notes.txt", "first\r\nHello World, HELLO\r\nlast\r\n");
        dir.File("sub/utf16.lua", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("local x = 'hello'")).ToArray());
        dir.File("bin/skipped.txt", "hello");
        dir.File("data.bin", new byte[] { 0, 1, 2, (byte)'H', (byte)'E', (byte)'L', (byte)'L', (byte)'O', 0 });
        dir.File("big.txt", string.Concat(Enumerable.Repeat("hello ", 50)));
        var summary = new SearchSummary();

        var hits = new SearchService(new SearchOptions
        {
            Query = query, Mode = mode, CaseSensitive = caseSensitive, IncludeBinary = binary, Target = target,
            MaxFiles = maxFiles, MaxFileSizeBytes = 100, ContextLines = 1,
        }).SearchDirectory(dir.Root, summary).ToList();

        var names = hits.Select(h => Path.GetFileName(h.Path)).OrderBy(n => n).ToList();
        if (maxFiles is null) Assert.Equal(expected, string.Join(",", names));
        else Assert.Single(names);
        if (maxFiles is null) Assert.Equal(1, summary.FilesSkippedTooLarge);
        if (names.Contains("notes.txt") && target == SearchTarget.Content && maxFiles is null)
        {
            var match = Assert.Single(hits.Single(h => h.Path.EndsWith("notes.txt")).Matches);
            Assert.Equal((2, 1, "Hello World, HELLO", "first", "last"),
                (match.LineNumber, match.Column, match.Line, match.ContextBefore!.Single(), match.ContextAfter!.Single()));
            Assert.Equal(caseSensitive ? 1 : 2, summary.TotalMatches - (names.Count - 1));
        }
    }

    [Fact]
    public void SearchArchiveDescendsIntoNestedArchivesAndCollectsErrors()
    {
        using var dir = new TestFolder();
        var path = dir.File("outer.rpf", Archive(
            ("readme.txt", Text("find the needle here")),
            ("inner.rpf", Archive(("deep/config.xml", Text("<a>\nNeedle\n</a>")))),
            ("broken.rpf", Text("not an archive")),
            ("huge.txt", Text(new string('n', 300) + "needle"))));
        using var archive = RpfArchive.OpenFile(path);
        var summary = new SearchSummary();

        var hits = new SearchService(new SearchOptions { Query = "needle", MaxFileSizeBytes = 100 })
            .SearchArchive(archive, summary).ToList();

        Assert.Equal(["outer.rpf!inner.rpf!deep/config.xml", "outer.rpf!readme.txt"], hits.Select(h => h.Path).OrderBy(p => p));
        Assert.Equal(KnownFormats.Xml, hits.Single(h => h.Path.EndsWith(".xml")).Format);
        Assert.Equal(2, hits.Single(h => h.Path.EndsWith(".xml")).Matches[0].LineNumber);
        Assert.StartsWith("outer.rpf!broken.rpf: ", Assert.Single(summary.Errors));
        Assert.Equal((1, 2, 2), (summary.FilesSkippedTooLarge, summary.FilesScanned, summary.FilesWithMatches));

        var named = new SearchService(new SearchOptions { Query = "config", Target = SearchTarget.Name })
            .SearchArchive(archive, new SearchSummary()).Single();
        Assert.True(named.NameMatched);
        Assert.Equal(KnownFormats.Unknown, named.Format);
    }

    [Theory]
    [InlineData("RPF7\0\0\0\0", ".rpf", "rpf7", null)]
    [InlineData("RSC7\u0005\0\0\0", ".ytd", "rsc7", null)]
    [InlineData("DDS |\0\0\0", ".dds", "dds", null)]
    [InlineData("\u0089PNG\r\n\u001a\n", ".png", "png", null)]
    [InlineData("PK\u0003\u0004\u0014\0", ".oiv", "zip", null)]
    [InlineData("\u00ef\u00bb\u00bf <x/>", ".txt", "xml", "utf-8")]
    [InlineData("\u00ff\u00feh\0i\0", ".txt", "text", "utf-16")]
    [InlineData("h\0e\0l\0l\0o\0", ".lua", "lua", "utf-16")]
    [InlineData("\0h\0e\0l\0l\0o", "", "text", "utf-16BE")]
    [InlineData("local x = 'ž'", "lua", "lua", "utf-8")]
    [InlineData("{ \"a\": 1 }", ".json", "json", "utf-8")]
    [InlineData("caf\u00e9 au lait", ".txt", "text", "iso-8859-1")]
    [InlineData("\0\u0001\u0002\u0003abc\0", ".txt", "unknown", null)]
    [InlineData("ab\u0001\u0002\u0003\u0004", ".awc", "unknown", null)]
    public void DetectSniffsTheHead(string head, string extension, string format, string? encoding)
    {
        var bytes = head.StartsWith("local") ? Encoding.UTF8.GetBytes(head) : head.Select(c => (byte)c).ToArray();

        var detection = FormatDetector.Detect(bytes, extension);

        Assert.Equal((format, encoding is not null, encoding), (detection.Format.Name, detection.IsTextLike, detection.Encoding?.WebName));
    }
}
