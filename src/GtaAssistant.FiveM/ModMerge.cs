using System.IO;
using System.Linq;
using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;

namespace GtaAssistant.FiveM;

/// <summary>
/// One mod that appears more than once in a load order: the same content installed
/// twice.
/// </summary>
/// <param name="Copies">Every installed copy, the one with the most assets first. The first is the one to keep.</param>
public sealed record ModDuplicate(IReadOnlyList<ModPackage> Copies)
{
    /// <summary>The copy a tidy-up keeps: the one carrying the most assets.</summary>
    public ModPackage Keep => Copies[0];

    /// <summary>Every copy the keeper supersedes — what a tidy-up removes.</summary>
    public IEnumerable<ModPackage> Rest => Copies.Skip(1);
}

/// <summary>
/// One game path claimed by more than one distinct mod.
/// </summary>
/// <param name="Target">The game path every one of them writes to, spelled as the first claimant does.</param>
/// <param name="Packages">Every mod that claims it, in the order given.</param>
public sealed record ModConflict(string Target, IReadOnlyList<ModPackage> Packages);

/// <summary>What one merge did: how much work it found, and what it bought.</summary>
public sealed class MergeResult
{
    /// <summary>Where the dlc pack landed.</summary>
    public required string OutputPath { get; init; }

    /// <summary>Mods that contributed at least one file.</summary>
    public int ModsMerged { get; internal set; }

    /// <summary>Loose game files repacked into the dlc pack.</summary>
    public int FilesWritten { get; internal set; }

    /// <summary>Size of the written dlc pack, in bytes.</summary>
    public long OutputBytes { get; internal set; }

    /// <summary>
    /// The files dropped because an earlier mod already claimed the same name.
    /// </summary>
    public List<string> Superseded { get; } = [];
}

/// <summary>
/// Every mod there is, in one mod there has to be.
///
/// <para>
/// Merges the game files of several mods into a single dlc pack, or exports them as a
/// FiveM resource. Nested archives are opened and their content files claimed one by one.
/// </para>
/// </summary>
public static class ModMerge
{
    /// <summary>
    /// The same mod installed more than once.
    ///
    /// <para>
    /// Grouped on the report's fingerprint rather than a display name. Names drift —
    /// "(1)" for one, none for the other, case — so they said a mod was installed once
    /// when it was installed twice.
    /// </para>
    /// </summary>
    public static List<ModDuplicate> FindDuplicates(IEnumerable<ModPackage> mods) =>
        mods
            .Where(m => m.Fingerprint.Length > 0)
            .GroupBy(m => m.Fingerprint, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => new ModDuplicate(
                [.. g.OrderByDescending(m => m.Assets.Count).ThenBy(m => m.SourcePath)]))
            .ToList();

    /// <summary>
    /// Every game path claimed by more than one mod.
    ///
    /// <para>
    /// Packages sharing one fingerprint are one mod listed twice, not a conflict, so a
    /// path counts only when mods with different fingerprints claim it. A package without
    /// a fingerprint is told apart by its file.
    /// </para>
    /// </summary>
    public static List<ModConflict> FindConflicts(IEnumerable<ModPackage> mods)
    {
        var listed = mods.ToList();
        return listed
            .SelectMany(m => m.Targets.Select(t => (Target: t, Package: m)))
            .GroupBy(x => x.Target, StringComparer.OrdinalIgnoreCase)
            .Where(g => g
                .Select(x => x.Package.Fingerprint.Length > 0 ? x.Package.Fingerprint : x.Package.SourcePath)
                .Distinct(StringComparer.Ordinal).Count() > 1)
            .Select(g => new ModConflict(g.Key, [.. g.Select(x => x.Package).Distinct()]))
            .OrderBy(c => c.Target, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Merge every given mod's game files into a single dlc pack.
    ///
    /// <para>
    /// The result is one mod: one file instead of one per source mod.
    /// </para>
    /// </summary>
    /// <param name="progress">Called with the name of each mod as it is read (may be null).</param>
    public static MergeResult Merge(
        IReadOnlyList<ModPackage> mods, string outputPath,
        string deviceName = "merged_mods", IProgress<string>? progress = null,
        CancellationToken cancellation = default)
    {
        if (mods.Count == 0)
            throw new GtaAssistantException("Nothing to merge: no mods were selected.");

        var result = new MergeResult { OutputPath = outputPath };
        var payload = new RpfBuilder();
        var claimed = new Dictionary<string, ModPackage>(StringComparer.OrdinalIgnoreCase);
        var opened = new List<IDisposable>();
        try
        {
            foreach (var mod in mods)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report(mod.DisplayName);

                // A fresh archive per mod, never shared: two mods can carry a member
                // with one name, and RpfBuilder.AddEntryFrom keeps a reference to it
                // until the dlc pack is written.
                var archive = RpfArchive.OpenFile(mod.SourcePath);
                opened.Add(archive);

                var added = AddArchive(archive, "", payload, claimed, mod, result, opened, cancellation);
                if (added > 0) result.ModsMerged++;
            }

            if (payload.Count == 0)
                throw new GtaAssistantException(
                    "Nothing to merge: none of the selected mods carry game assets.");

            result.FilesWritten = payload.Count;
            result.OutputBytes = WrapAsDlcPack(payload, outputPath, deviceName);
        }
        finally
        {
            foreach (var disposable in opened) disposable.Dispose();
        }
        return result;
    }

    /// <summary>What exporting a compendium resource wrote to a FiveM server's resources folder.</summary>
    public sealed class ExportResult
    {
        /// <summary>The folder the resource landed in.</summary>
        public required string ResourceFolder { get; init; }

        /// <summary>Mods whose files went into the resource.</summary>
        public int ModsExported { get; internal set; }

        /// <summary>Loose files written into the resource's stream folder.</summary>
        public int FilesWritten { get; internal set; }

        /// <summary>Total bytes written.</summary>
        public long Bytes { get; internal set; }

        /// <summary>
        /// The files dropped because an earlier mod already claimed the same name. Same
        /// rule the dlc pack merge uses, so an exported resource and a merged pack never
        /// disagree on which mod's version of a file survives.
        /// </summary>
        public List<string> Superseded { get; } = [];
    }

    /// <summary>
    /// Export the given mods' game files as a FiveM resource.
    ///
    /// <para>
    /// This writes a resource, it does not deploy one — no `ensure` is added and no
    /// server is restarted, which stays the operator's decision.
    /// </para>
    /// </summary>
    /// <param name="resourcesFolder">The server's resources folder; the resource is created inside it.</param>
    /// <param name="resourceName">The resource's folder name and the target of `ensure`/`stop`.</param>
    public static ExportResult ExportResource(
        IReadOnlyList<ModPackage> mods, string resourcesFolder, string resourceName,
        IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        if (mods.Count == 0)
            throw new GtaAssistantException("Nothing to export: no mods were selected.");

        resourceName = SanitiseResourceName(resourceName);
        var folder = Path.Combine(resourcesFolder, resourceName);
        var streamFolder = Path.Combine(folder, "stream");

        var result = new ExportResult { ResourceFolder = folder };
        var claimed = new Dictionary<string, ModPackage>(StringComparer.OrdinalIgnoreCase);
        var hasMaps = false;

        // Created before any mod is read: every copied file lands under it. What was there
        // already is remembered, so a failed export removes only what it made.
        var created = !Directory.Exists(folder) ? folder : !Directory.Exists(streamFolder) ? streamFolder : null;
        Directory.CreateDirectory(streamFolder);

        foreach (var mod in mods)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(mod.DisplayName);

            // A fresh archive per mod, disposed once its files are copied.
            using var archive = RpfArchive.OpenFile(mod.SourcePath);
            if (CopyArchive(archive, streamFolder, claimed, mod, result, ref hasMaps, cancellation) > 0)
                result.ModsExported++;
        }

        if (result.FilesWritten == 0)
        {
            // Remove what was created so a failed export does not leave an empty
            // resource that looks like one that succeeded; a resource already there stays.
            if (created is not null)
                try { Directory.Delete(created, recursive: true); } catch { }
            throw new GtaAssistantException(
                "Nothing to export: none of the selected mods carry game assets.");
        }

        File.WriteAllText(Path.Combine(folder, "fxmanifest.lua"), GenerateManifest(resourceName, hasMaps));
        return result;
    }

    /// <summary>Copy one archive's claimed files into the resource's stream folder.</summary>
    private static int CopyArchive(
        RpfArchive archive, string streamFolder, Dictionary<string, ModPackage> claimed,
        ModPackage mod, ExportResult result, ref bool hasMaps, CancellationToken cancellation)
    {
        var added = 0;
        foreach (var entry in archive.Files)
        {
            cancellation.ThrowIfCancellationRequested();

            // A nested archive is copied by its contents, never as a file of its own.
            if (entry.IsNestedArchive)
            {
                try
                {
                    using var nested = archive.OpenNested(entry);
                    added += CopyArchive(nested, streamFolder, claimed, mod, result, ref hasMaps, cancellation);
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    // An unreadable nested archive costs its own contents, not the whole export.
                }
                continue;
            }

            if (!PayloadExtensions.Contains(Path.GetExtension(entry.Name), StringComparer.OrdinalIgnoreCase))
                continue;

            if (claimed.TryGetValue(entry.Name, out var winner))
            {
                result.Superseded.Add($"{entry.Name} — {mod.DisplayName} loses to {winner.DisplayName}");
                continue;
            }

            var destination = Path.GetFullPath(Path.Combine(streamFolder, entry.Name));
            if (!IsInsideFolder(streamFolder, destination))
                continue;

            using (var stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                result.Bytes += archive.CopyEntryTo(entry, stream);

            var extension = Path.GetExtension(entry.Name);
            if (extension.Equals(".ymap", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".ytyp", StringComparison.OrdinalIgnoreCase))
                hasMaps = true;
            claimed[entry.Name] = mod;
            result.FilesWritten++;
            added++;
        }
        return added;
    }

    /// <summary>Whether a full path lies beneath the given folder.</summary>
    private static bool IsInsideFolder(string folder, string fullPath)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(folder), fullPath);
        return relative != "." && relative != ".." && !Path.IsPathRooted(relative) &&
            !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
            !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>The FiveM manifest that makes a folder of loose game assets a resource.</summary>
    private static string GenerateManifest(string resourceName, bool hasMaps)
    {
        var manifest = new System.Text.StringBuilder();
        manifest.AppendLine("fx_version 'cerulean'");
        manifest.AppendLine("game 'gta5'");
        manifest.AppendLine();
        manifest.AppendLine("-- Built by gta-assistant. Copy this folder into your server's resources");
        manifest.AppendLine($"-- directory and add `ensure {resourceName}` to server.cfg.");
        if (hasMaps) manifest.AppendLine("this_is_a_map 'yes'");
        return manifest.ToString();
    }

    /// <summary>
    /// Wrap a finished loose-file payload as a GTA V dlc pack.
    /// </summary>
    public static long WrapAsDlcPack(RpfBuilder payload, string outputPath, string deviceName,
        IDisposable? release = null)
    {
        var device = SanitiseName(deviceName);
        if (device.Length == 0) device = "gta-assistant mods";

        // beside the target, never in %TEMP%: the payload is gigabytes, and the
        // volume GTA V lives on is not the one TEMP usually sits on
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!,
            $".payload.{Guid.NewGuid():N}.tmp.rpf");
        try
        {
            payload.Write(temp, release);

            var wrapper = new RpfBuilder();
            wrapper.AddFile("assembly.xml",
                System.Text.Encoding.UTF8.GetBytes(PackageManifest(device)), false);
            wrapper.AddFileFrom("content/payload.rpf", temp, true);
            return wrapper.Write(outputPath).OutputBytes;
        }
        finally
        {
            // the temp payload is removed whether or not the wrap succeeded
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    private static string SanitiseName(string name) => string.IsNullOrWhiteSpace(name) ? "" : name.Trim();

    // a resource name is also a folder name and the target of `ensure`, so keep only
    // letters, digits and underscores
    private static string SanitiseResourceName(string name)
    {
        var sanitised = new string(name.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_')
            .ToArray()).Trim('_');
        return sanitised.Length == 0 ? "merged_mods" : sanitised;
    }

    /// <summary>
    /// The package manifest that tells the loader where the payload goes.
    /// </summary>
    private static string PackageManifest(string deviceName)
    {
        // the GUID is freshly minted per wrap: several of our packs in the same dlc
        // folder reusing one GUID would each be rejected as a duplicate package
        var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <package version="2.1" id="{guid}" target="Five">
              <metadata>
                <name>{System.Security.SecurityElement.Escape(deviceName)}</name>
                <version>
                  <major>1</major>
                  <minor>0</minor>
                </version>
                <author>
                  <displayName>gta-assistant</displayName>
                </author>
                <description>Built by gta-assistant. One package, every mod.</description>
              </metadata>
              <content>
                <archive path="update\update.rpf" createIfNotExist="True" type="RPF7">
                  <add source="payload.rpf">x64/models/cdimages/weapons.rpf/gta-assistant.rpf</add>
                </archive>
              </content>
            </package>
            """;
    }

    /// <summary>
    /// Add one archive's claimed files to the payload, descending into children.
    ///
    /// <para>
    /// A file name can only ever be written once across every archive the payload
    /// holds, so each claim is recorded — two mods both shipping one file cannot both
    /// go in. The first mod given keeps it; the later one is listed as superseded.
    /// </para>
    /// </summary>
    private static int AddArchive(
        RpfArchive archive, string directory, RpfBuilder payload,
        Dictionary<string, ModPackage> claimed, ModPackage mod,
        MergeResult result, List<IDisposable> opened, CancellationToken cancellation)
    {
        var added = 0;
        foreach (var entry in archive.Files)
        {
            cancellation.ThrowIfCancellationRequested();

            // A nested archive is merged by its contents, never as a file of its own.
            if (entry.IsNestedArchive)
            {
                try
                {
                    // Not disposed here: the builder reads from it when the pack is written.
                    RpfArchive nested = archive.OpenNested(entry);
                    opened.Add(nested);
                    added += AddArchive(nested, directory, payload, claimed, mod, result, opened, cancellation);
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    // An unreadable nested archive costs its own contents in this merge,
                    // not the whole pack.
                }
                continue;
            }

            if (!PayloadExtensions.Contains(Path.GetExtension(entry.Name), StringComparer.OrdinalIgnoreCase))
                continue;

            if (claimed.TryGetValue(entry.Name, out var winner))
            {
                result.Superseded.Add($"{entry.Name} — {mod.DisplayName} loses to {winner.DisplayName}");
                continue;
            }

            payload.AddEntryFrom(archive, entry, entry.Name);
            claimed[entry.Name] = mod;
            added++;
        }
        return added;
    }

    /// <summary>
    /// The file types that go into a merged pack or an exported resource; anything else
    /// is left out.
    /// </summary>
    private static readonly string[] PayloadExtensions =
        [".ytd", ".ydr", ".ydd", ".yft", ".ybn", ".ycd", ".ypt", ".ymap", ".ytyp", ".ymt", ".meta", ".awc", ".rel"];
}
