namespace GtaAssistant.FiveM;

using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;

/// <summary>One file taken from a mod package.</summary>
public sealed record ModAsset(string Path, string Name, long Size, string Sha256);

/// <summary>
/// A FiveM mod package, read: what it contains, what it targets and what it is
/// worth, so the choice is made with the contents in front of it.
/// </summary>
public sealed class ModPackage
{
    public required string SourcePath { get; init; }
    /// <summary>
    /// The name the mod was circulated under, where the package states one.
    /// </summary>
    public string? PackagedName { get; init; }
    public required string DisplayName { get; init; }
    public required ModKind Kind { get; init; }
    public required long Size { get; init; }
    public List<ModAsset> Assets { get; } = new();
    /// <summary>Which game models this replaces, where the package says so.</summary>
    public List<string> Targets { get; } = new();
    /// <summary>The number of texture dictionaries that could not be read.</summary>
    public int UnreadableTextureDictionaries { get; set; }

    /// <summary>The bytes of what is inside.</summary>
    public long ContentSize => Assets.Sum(a => a.Size);

    /// <summary>
    /// How many texture dictionaries use each on-disk format.
    /// </summary>
    public Dictionary<TextureFormat, int> TextureFormats { get; } = new();

    /// <summary>Identity of the content, independent of where it was found.</summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>A small preview image taken from the package itself, when there is one.</summary>
    public byte[]? Preview { get; set; }

    public override string ToString() => $"{DisplayName} ({Kind}, {Assets.Count} files)";
}
