namespace GtaAssistant.Rpf;

/// <summary>Summary statistics for a completed build.</summary>
public sealed class BuildResult
{
    /// <summary>Number of file entries written.</summary>
    public int Files { get; internal set; }

    /// <summary>Number of directory entries written.</summary>
    public int Directories { get; internal set; }

    /// <summary>Number of resource archive entries.</summary>
    public int ResourceEntries { get; internal set; }

    /// <summary>Number of compressed archive entries.</summary>
    public int CompressedEntries { get; internal set; }

    /// <summary>Total bytes of the produced archive file.</summary>
    public long OutputBytes { get; internal set; }
}
