/*
 * One resource found in a FiveM server's resources folder by ResourceScanner: its manifest, the
 * data_file lines it declares, and the files it streams from its stream/ folder.
 */
namespace GtaAssistant.FiveM;

/// <summary>A folder with a manifest in a server's resources tree.</summary>
public sealed class FiveMResource
{
    /// <summary>The folder name, which is the name `ensure` takes.</summary>
    public required string Name { get; init; }
    public required string FullPath { get; init; }

    /// <summary>The folder relative to the resources root, '/'-separated.</summary>
    public required string RelativePath { get; init; }
    public required string ManifestPath { get; init; }
    public required string ManifestText { get; init; }

    /// <summary>Whether the manifest says <c>this_is_a_map 'yes'</c>.</summary>
    public bool DeclaresMap { get; init; }

    /// <summary>The manifest's <c>data_file</c> lines: the file type and the path it names.</summary>
    public List<(string Type, string Path)> DataFiles { get; } = new();

    /// <summary>Every file under the resource's stream/ folder.</summary>
    public List<StreamedAsset> StreamedAssets { get; } = new();

    public override string ToString() => $"{Name} ({StreamedAssets.Count} streamed files)";
}

/// <summary>One file a resource streams to the client.</summary>
/// <param name="RelativePath">Relative to the resources root, '/'-separated.</param>
/// <param name="AssetName">The file name, which is the name the game loads it by.</param>
public sealed record StreamedAsset(string ResourceName, string RelativePath, string FullPath, string AssetName, long Size);
