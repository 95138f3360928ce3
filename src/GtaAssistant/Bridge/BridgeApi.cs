/*
 * The page-facing work of the bridge that needs no window: texture and model previews, the FiveM
 * server report, the mods-folder scan and the archive search. Each returns a JSON-ready object
 * (anonymous types, camelCase) that MainForm posts as the reply; RevealInExplorer opens Explorer
 * on a file or folder.
 */
using System.Diagnostics;
using GtaAssistant.FiveM;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;
using GtaAssistant.Search;

namespace Bridge;

public static class BridgeApi
{
    // Explorer with the file selected, or the folder itself. Failing to open it (no Explorer) is not an error.
    public static void RevealInExplorer(string path)
    {
        try
        {
            if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (Directory.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { }
    }

    // "entryPreview" of a texture dictionary: every texture with a thumbnail, and the largest decodable one.
    public static object PreviewTexture(byte[]? ytdBytes, string fileName)
    {
        if (ytdBytes is null) return new { kind = "error", message = "Datoteke ni bilo mogoče prebrati." };
        var dictionary = TextureDictionary.Read(RageResource.Read(ytdBytes, fileName));
        var textures = dictionary.Textures.OrderByDescending(t => t.Pixels).ToArray();
        return new
        {
            kind = "texture",
            name = fileName,
            textures = textures.Select(t => new
            {
                name = t.Name,
                width = t.Width,
                height = t.Height,
                format = t.Format.ToString(),
                levels = t.Levels,
                preview = PngUri(t, 128),
            }).ToArray(),
            image = textures.Select(t => PngUri(t, 1024)).FirstOrDefault(uri => uri != null),
        };
    }

    // "entryPreview" of a model: its geometry counts and bounds, and the texture its .ytd carries.
    public static object PreviewModel(byte[] data, string fileName, byte[]? ytdBytes)
    {
        var mesh = DrawableReader.TryRead(RageResource.Read(data, fileName));
        if (mesh is null) return new { kind = "error", message = "Ta datoteka nima berljive geometrije." };
        string? texture = null;
        if (ytdBytes is not null)
        {
            try
            {
                texture = TextureDictionary.Read(RageResource.Read(ytdBytes, Path.ChangeExtension(fileName, ".ytd")))
                    .Textures.OrderByDescending(t => t.Pixels).Select(t => PngUri(t, 512)).FirstOrDefault(uri => uri != null);
            }
            catch { /* a model without a readable .ytd is still shown */ }
        }
        return new
        {
            kind = "model",
            name = fileName,
            parts = mesh.Parts.Count,
            vertices = mesh.VertexCount,
            triangles = mesh.TriangleCount,
            min = new[] { mesh.Min.X, mesh.Min.Y, mesh.Min.Z },
            max = new[] { mesh.Max.X, mesh.Max.Y, mesh.Max.Z },
            texture,
        };
    }

    private static string? PngUri(GtaTexture texture, int maxSide)
    {
        if (!TextureDecoder.CanDecode(texture.Format)) return null;
        var rgba = TextureDecoder.Decode(texture);
        if (rgba is null) return null;
        var (small, width, height) = TextureDecoder.Downscale(rgba, texture.Width, texture.Height, maxSide);
        return "data:image/png;base64," + Convert.ToBase64String(Png.Encode(small, width, height));
    }

    // "serverReport": the resources of a server's resources folder, what they stream, and the problems
    // FiveM meets with them: one file name streamed by several resources (one of them silently loses),
    // map files in a resource whose manifest lacks this_is_a_map, map files that cannot be read.
    public static object RunServerAudit(string path, CancellationToken ct)
    {
        var resources = ResourceScanner.Scan(path, ct);
        var maps = MapContent.Read(resources, ct);
        var assets = resources.SelectMany(r => r.StreamedAssets).ToList();
        return new
        {
            folder = path,
            resources = resources.Select(r => new
            {
                name = r.Name,
                path = r.RelativePath,
                assets = r.StreamedAssets.Count,
                bytes = r.StreamedAssets.Sum(a => a.Size),
                map = r.DeclaresMap,
                dataFiles = r.DataFiles.Select(d => d.Type + " " + d.Path).ToArray(),
            }).ToArray(),
            streamed = assets.Count,
            bytes = assets.Sum(a => a.Size),
            conflicts = assets
                .GroupBy(a => a.AssetName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { asset = g.Key, resources = g.Select(a => a.ResourceName).Distinct().ToArray() })
                .Where(c => c.resources.Length > 1)
                .OrderBy(c => c.asset, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            mapsWithoutFlag = resources
                .Where(r => !r.DeclaresMap && r.StreamedAssets.Any(a => a.AssetName.EndsWith(".ymap", StringComparison.OrdinalIgnoreCase)))
                .Select(r => r.Name).ToArray(),
            archetypes = maps.Archetypes.Count,
            entities = maps.Entities.Count,
            unreadable = maps.Unreadable.Select(u => new { file = u.Asset.RelativePath, reason = u.Reason }).ToArray(),
        };
    }

    // "scanDone": the .rpf packages of a mods folder, with the copies and the files that several mods replace.
    public static Task<object> ScanModFolder(string folder, IProgress<string> progress, CancellationToken ct) => Task.Run<object>(() =>
    {
        var mods = ModLibrary.Scan(folder, true, 128, progress, ct);
        return new
        {
            folder,
            mods = mods.Select(m => new
            {
                file = Path.GetRelativePath(folder, m.SourcePath),
                name = m.DisplayName,
                kind = m.Kind.ToString(),
                files = m.Assets.Count,
                size = m.Size,
                targets = m.Targets.ToArray(),
                preview = m.Preview == null ? null : "data:image/png;base64," + Convert.ToBase64String(m.Preview),
            }).ToArray(),
            duplicates = ModMerge.FindDuplicates(mods).Select(d => d.Copies.Select(m => Path.GetFileName(m.SourcePath)).ToArray()).ToArray(),
            conflicts = ModMerge.FindConflicts(mods).Select(c => new
            {
                target = c.Target,
                mods = c.Packages.Select(m => Path.GetFileName(m.SourcePath)).ToArray(),
            }).ToArray(),
        };
    }, ct);

    // "searchDone": text matches in an .rpf (nested archives included) or a folder. format, when set, lists
    // the file extensions to look in ("meta,xml").
    public static Task<object> SearchArchive(string path, string query, string? format, CancellationToken ct) => Task.Run<object>(() =>
    {
        var options = new SearchOptions
        {
            Query = query,
            Extensions = string.IsNullOrWhiteSpace(format)
                ? new HashSet<string>()
                : new HashSet<string>(format!.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.TrimStart('.')), StringComparer.OrdinalIgnoreCase),
            MaxFiles = 500,
        };
        var service = new SearchService(options);
        var summary = new SearchSummary();
        List<SearchHit> hits;
        if (Directory.Exists(path))
            hits = service.SearchDirectory(path, summary, ct).ToList();
        else
        {
            using var archive = RpfArchive.OpenFile(path);
            hits = service.SearchArchive(archive, summary, "", ct).ToList();
        }
        return new
        {
            path,
            query,
            hits = hits.Select(h => new
            {
                path = h.Path,
                total = h.TotalMatches,
                nameMatched = h.NameMatched,
                matches = h.Matches.Select(m => new { line = m.LineNumber, text = m.Line, column = m.Column }).ToArray(),
            }).ToArray(),
            filesScanned = summary.FilesScanned,
            filesWithMatches = summary.FilesWithMatches,
            totalMatches = summary.TotalMatches,
            errors = summary.Errors.ToArray(),
        };
    }, ct);

    // "mergeDone": the mods' game files merged into one dlc pack.
    public static object MergeMods(IEnumerable<string> paths, string outPath, string device, IProgress<string>? progress, CancellationToken ct)
    {
        var result = ModMerge.Merge(ReadMods(paths), outPath, device, progress, ct);
        return new { outputPath = result.OutputPath, mods = result.ModsMerged, files = result.FilesWritten, bytes = result.OutputBytes, superseded = result.Superseded };
    }

    // "resourceExported": the mods' game files as a FiveM resource in a server's resources folder.
    public static object ExportResource(IEnumerable<string> paths, string resourcesFolder, string name, IProgress<string>? progress, CancellationToken ct)
    {
        var result = ModMerge.ExportResource(ReadMods(paths), resourcesFolder, name, progress, ct);
        return new { folder = result.ResourceFolder, mods = result.ModsExported, files = result.FilesWritten, bytes = result.Bytes, superseded = result.Superseded };
    }

    private static List<ModPackage> ReadMods(IEnumerable<string> paths) => paths.Select(p => ModLibrary.Read(p, false)).ToList();
}
