namespace GtaAssistant.Search;

/// <summary>
/// How the user's query string is interpreted.
/// </summary>
public enum QueryMode
{
    /// <summary>
    /// Plain substring match.
    /// </summary>
    Substring,

    /// <summary>
    /// Full .NET regex.
    /// </summary>
    Regex,
}

/// <summary>
/// What part of the record the search should look at.
/// </summary>
[Flags]
public enum SearchTarget
{
    Content = 1 << 0,
    Name = 1 << 1,
    Both = Content | Name,
}
