using GtaAssistant.Formats;

namespace GtaAssistant.Search;

/// <summary>
/// One search result row. <see cref="Path"/> is always the human-readable
/// path the engine used to recurse (RPF entry path or directory filesystem
/// path) so the UI can label, click through, or deep-link without caring
/// about the kind of file behind it.
/// </summary>
/// <param name="Path">Path string suitable for display + URI scheme link.</param>
/// <param name="Format">Detected container format.</param>
/// <param name="Matches">Top-N byte/line matches for the Content target.</param>
/// <param name="TotalMatches">
/// Total matches the engine actually found, even if
/// <see cref="Matches"/> was capped.
/// </param>
/// <param name="NameMatched">
/// True if the path itself matched (only meaningful when target includes Name).
/// </param>
public sealed record SearchHit(
    string Path,
    FileFormat Format,
    IReadOnlyList<SearchMatch> Matches,
    int TotalMatches,
    bool NameMatched);

/// <summary>
/// Totals collected over one search run: how many files were scanned,
/// skipped or matched, the overall match count and any errors met.
/// </summary>
public sealed class SearchSummary
{
    public int FilesScanned { get; internal set; }

    public int FilesSkippedBinary { get; internal set; }

    public int FilesSkippedTooLarge { get; internal set; }

    public int FilesWithMatches { get; internal set; }

    public int TotalMatches { get; internal set; }

    public List<string> Errors { get; } = new();
}
