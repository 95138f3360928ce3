using System.Text.RegularExpressions;

namespace GtaAssistant.Search;

public sealed class SearchOptions
{
    /// <summary>The user's query — a literal substring unless <see cref="Mode"/> is Regex.</summary>
    public required string Query { get; init; }

    /// <summary>Choose whether to search file names, file contents, or both.</summary>
    public SearchTarget Target { get; init; } = SearchTarget.Content;

    public QueryMode Mode { get; init; } = QueryMode.Substring;
    public bool CaseSensitive { get; init; }

    public ISet<string> Extensions { get; init; } = new HashSet<string>();
    public ISet<string> ExcludeDirectories { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bin", "obj", ".git" };

    /// <summary>Cap the number of matches collected per file.</summary>
    public int MaxMatchesPerFile { get; init; } = 50;

    public int ContextLines { get; init; } = 0;

    /// <summary>Skip scanning content of files larger than this — defaults to 256 MB.</summary>
    public long MaxFileSizeBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>Stop after this many files with matches; null = unbounded.</summary>
    public int? MaxFiles { get; init; }

    /// <summary>When true, files of unknown/binary formats are also scanned as raw bytes.</summary>
    public bool IncludeBinary { get; init; }

    public Regex BuildMatcher()
    {
        var regexOptions = RegexOptions.CultureInvariant;
        if (!CaseSensitive) regexOptions |= RegexOptions.IgnoreCase;

        string pattern = Mode is QueryMode.Regex
            ? Query
            : Regex.Escape(Query);

        return new Regex(pattern, regexOptions);
    }
}
