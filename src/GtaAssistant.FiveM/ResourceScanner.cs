using System.IO;
using System.Text.RegularExpressions;

namespace GtaAssistant.FiveM;

/// <summary>
/// Read a FiveM server's `resources` folder without ever starting or stopping anything.
///
/// <para>
/// A FiveM resource can carry whole GTA V mods — vehicles, interiors, weapon replacements —
/// shipped to the client in `stream/`.
/// </para>
/// </summary>
public static class ResourceScanner
{
    /// <summary>The manifest file names that make a folder a resource.</summary>
    private static readonly string[] ManifestNames = ["fxmanifest.lua", "__resource.lua"];

    // `this_is_a_map 'yes'` makes the client fetch the resource's map files. Anchored at
    // the start of a line so a commented-out line does not count.
    private static readonly Regex MapManifestPattern = new(@"^\s*this_is_a_map\s+['""]yes['""]",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    // `data_file 'DLC_WEAPON_PACK_FILE' 'stream/dlc.rpf'` — the launch-time archive route
    // FiveM resources use besides plain stream/ files.
    private static readonly Regex DataFilePattern = new(@"^\s*data_file\s+['""](?<type>[^'""]+)['""]\s+['""](?<path>[^'""]+)['""]",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>Scan a server's resources folder for resources and their streamed content.</summary>
    public static List<FiveMResource> Scan(string resourcesRoot, CancellationToken cancellation = default)
    {
        var found = new List<FiveMResource>();
        if (!Directory.Exists(resourcesRoot)) return found;

        ScanDirectory(Path.GetFullPath(resourcesRoot), Path.GetFullPath(resourcesRoot), found, cancellation);
        return found;
    }

    private static void ScanDirectory(
        string directory, string resourcesRoot, List<FiveMResource> found, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();

        // A directory carrying a manifest is a resource and is not searched further.
        var manifestPath = ManifestNames
            .Select(name => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists);

        if (manifestPath is not null)
        {
            found.Add(BuildResource(directory, resourcesRoot, manifestPath, cancellation));
            return;
        }

        IEnumerable<string> children;
        try { children = Directory.EnumerateDirectories(directory); }
        catch (UnauthorizedAccessException) { return; }
        catch (IOException) { return; }

        foreach (var child in children)
            ScanDirectory(child, resourcesRoot, found, cancellation);
    }

    private static FiveMResource BuildResource(
        string directory, string resourcesRoot, string manifestPath, CancellationToken cancellation)
    {
        var manifestText = ReadText(manifestPath);

        var resource = new FiveMResource
        {
            Name = Path.GetFileName(directory),
            FullPath = directory,
            RelativePath = Path.GetRelativePath(resourcesRoot, directory).Replace('\\', '/'),
            ManifestPath = manifestPath,
            ManifestText = manifestText,
            DeclaresMap = MapManifestPattern.IsMatch(manifestText),
        };

        foreach (Match match in DataFilePattern.Matches(manifestText))
            resource.DataFiles.Add((match.Groups["type"].Value, match.Groups["path"].Value.Replace('\\', '/')));

        // Only the resource's own stream/ folder holds its streamed assets.
        var streamFolder = Path.Combine(directory, "stream");
        if (!Directory.Exists(streamFolder)) return resource;

        foreach (var filePath in EnumerateFilesSafe(streamFolder))
        {
            cancellation.ThrowIfCancellationRequested();

            long length;
            try { length = new FileInfo(filePath).Length; }
            catch (IOException) { continue; }

            resource.StreamedAssets.Add(new StreamedAsset(
                resource.Name,
                Path.GetRelativePath(resourcesRoot, filePath).Replace('\\', '/'),
                filePath,
                Path.GetFileName(filePath),
                length));
        }

        return resource;
    }

    /// <summary>Recursive file listing that skips what the OS will not let us read.</summary>
    private static IEnumerable<string> EnumerateFilesSafe(string root)
    {
        try
        {
            // Materialised immediately: a lazy enumeration here would not surface
            // the exceptions being caught.
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList();
        }
        catch (UnauthorizedAccessException) { return []; }
        catch (IOException) { return []; }
    }

    // Manifests are UTF-8 in practice; an unreadable one reads as empty.
    private static string ReadText(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return string.Empty; }
        catch (UnauthorizedAccessException) { return string.Empty; }
    }
}
