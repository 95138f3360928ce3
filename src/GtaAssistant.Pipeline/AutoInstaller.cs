using System.Text;
using GtaAssistant.Core;
using GtaAssistant.FiveM;
using GtaAssistant.Rpf;

namespace GtaAssistant.Pipeline;

/// <summary>
/// The user's whole job was <b>collecting modes</b>; everything else
/// (extracting, repairing, building) should be invisible. <see cref="Install"/> does it
/// in one call: scan the Downloads folder → pull the game asset files out of archives
/// → resolve conflicts → write ONE package into the mods folder → remove leftovers
/// and leave a short, human README behind.
/// </summary>
public static class AutoInstaller
{
    /// <summary>Asset extensions taken into the package when the settings name none.</summary>
    public static readonly string[] DefaultExtensions = [".ytd", ".ydr", ".ydd", ".yft",
                                                         ".ybn", ".ycd", ".ypt", ".ymap", ".ytyp"];

    /// <param name="settings">Source, target and backup folders plus the install options.</param>
    /// <param name="progress">Receives the display name of each mod as it is read.</param>
    /// <param name="ct">Partial files are never left behind on cancel — the final package is written last.</param>
    public static AutoInstallResult Install(
        AppSettings settings, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Nothing is written to the mods folder before the scan succeeds, so an empty or
        // unreadable Downloads folder leaves the existing install untouched.
        var report = ModScanner.Scan(settings.DownloadsFolder, settings.EffectiveWorkFolder,
                                     false, progress, ct, incremental: true);
        if (report.Mods.Count == 0)
            throw new GtaAssistantException("V tej mapi ni ničesar, kar bi znal namestiti.");

        var modsFolder = settings.ModsFolder;
        // The ".rpf" suffix is added only when missing, so "mods" and "mods.RPF" both give a valid
        // package name.
        var packageFile = settings.PackageName.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)
            ? settings.PackageName : settings.PackageName + ".rpf";
        var package = Path.Combine(modsFolder, packageFile);

        var result = new AutoInstallResult
        {
            Package = package, Scan = report, Strategy = settings.ConflictStrategy,
            BackupDir = settings.EffectiveBackupDir
        };

        // Disabled mods are matched by archive file name, case-insensitively, not by display name.
        // Renaming a download therefore re-enables it.
        var disabled = settings.DisabledMods.ToHashSet(StringComparer.OrdinalIgnoreCase);
        result.SkippedByUser.AddRange(report.Mods
            .Where(m => disabled.Contains(Path.GetFileName(m.SourceArchive)))
            .Select(m => m.Package.DisplayName));

        // Disabled mods are removed before ordering, so they never claim a file name and never
        // show up as the winner of a conflict.
        var ordered = Order(report.Mods.Where(m => !disabled.Contains(Path.GetFileName(m.SourceArchive))),
                            settings.ConflictStrategy).ToList();
        if (ordered.Count == 0)
            throw new GtaAssistantException(
                "Vsi modi so izklopljeni v knjižnici — nič za namestiti.");

        // User-supplied extensions are normalised, so "ytd", ".YTD" and ".ytd" all become ".ytd".
        // An empty list falls back to the defaults rather than accepting nothing.
        var sink = new Sink(settings.IncludeExtensions.Count > 0
                ? settings.IncludeExtensions.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : DefaultExtensions.ToHashSet(StringComparer.OrdinalIgnoreCase),
            settings.CompressPackage);

        // Owners of the nested archives we open — must stay alive until the package has been written.
        var opened = new List<IDisposable>();
        // The finally block disposes every opened archive, even on cancel or error. The package
        // builder may read entries from those archives lazily, so they must stay open through the
        // write.
        try
        {
            foreach (var mod in ordered)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(mod.Package.DisplayName);
                var owner = new Owner(Path.GetFileName(mod.SourceArchive), mod.Package.DisplayName);
                WalkFolder(mod.TreeRoot, owner, sink, result, opened, ct);
            }
            // This check comes before any change on disk. A run that found no usable files keeps
            // the old package and performs no backup or rename.
            if (sink.Package.Count == 0)
                throw new GtaAssistantException(
                    "Modi so bili prebrani, a nobeden ne nosi uporabnih datotek za igro.");

            Directory.CreateDirectory(modsFolder);
            // The old package is backed up before it is overwritten by the write below, and only
            // if one exists.
            if (File.Exists(package))
            {
                Backup.Create(package, settings.EffectiveBackupDir);
                result.BackupOf = package;
            }
            // Stray packs are renamed before the new package is written. The current package path
            // itself is excluded inside DisableStray.
            if (settings.DisableStrayPacks) DisableStray(modsFolder, package, result);
            result.FilesInstalled = sink.Package.Count;
            result.Bytes = ModMerge.WrapAsDlcPack(sink.Package, package, "gta-assistant mods");
            result.Validated = true;

            // Only now are the leftovers disposable: the package is whole and validated.
            foreach (var leftover in new[] { package + ".extracted",
                                             Path.Combine(modsFolder, "NAMESTITEV.md") })
                try { if (Directory.Exists(leftover)) Directory.Delete(leftover, true);
                      else if (File.Exists(leftover)) File.Delete(leftover); } catch { }
        }
        finally { foreach (var archive in opened) archive.Dispose(); }

        // The readme goes to the app data folder, not the mods folder. The old copy in the mods
        // folder is deleted above, so the client sees only the package there.
        Directory.CreateDirectory(AppSettings.DataDir);
        result.ReadmePath = Path.Combine(AppSettings.DataDir, "NAMESTITEV.md");
        var text = Readme(result, disabled);
        File.WriteAllText(result.ReadmePath, text, new UTF8Encoding(false));

        // Extra folders receive a copy of the finished package only after it has been written. A
        // failure for one folder is swallowed so it cannot undo or fail the main install.
        foreach (var extra in settings.ExtraModsFolders.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            // The primary mods folder is skipped here, because copying the package onto itself
            // would back it up and overwrite the same file.
            if (extra.Equals(modsFolder, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                Directory.CreateDirectory(extra);
                var extraPackage = Path.Combine(extra, packageFile);
                if (File.Exists(extraPackage))
                    Backup.Create(extraPackage, settings.EffectiveBackupDir);
                File.Copy(package, extraPackage, true);
                result.AlsoCopiedTo.Add(extra);
            }
            catch { /* optional extra location; primary install is unaffected */ }
        }
        // Pruning runs last, after the new backups have been created, so the backups just made
        // count toward the limit.
        PruneBackups(settings.EffectiveBackupDir, packageFile, settings.BackupsToKeep);
        return result;
    }

    /// <summary>
    /// Keep only the <see cref="AppSettings.BackupsToKeep"/> newest <c>{package}.backup-*</c> files
    /// in the backup folder.
    /// </summary>
    static void PruneBackups(string backupDir, string package, int keep)
    {
        // Zero or a negative value means keep every backup.
        if (keep <= 0) return;
        try
        {
            // Ordinal descending order equals newest first only if the backup suffix sorts
            // chronologically as text. With keep = 3, the fourth and older names are deleted.
            foreach (var stale in Directory.EnumerateFiles(backupDir, package + ".backup-*")
                                           .OrderByDescending(p => p, StringComparer.Ordinal)
                                           .Skip(keep).ToList())
                File.Delete(stale);
        }
        catch { /* backups are best-effort */ }
    }

    /// <summary>
    /// Entry for callers that only have folder paths: builds the settings and runs <see cref="Install"/>.
    /// Throws <see cref="GtaAssistantException"/> with a localized, user-facing Slovenian message.
    /// </summary>
    public static AutoInstallResult InstallFromDownloads(string downloadsFolder, string modsFolder, string workRoot,
                                                        IProgress<string>? progress = null,
                                                        CancellationToken ct = default,
                                                        string? backupsFolder = null) =>
        Install(new AppSettings
        {
            DownloadsFolder = downloadsFolder,
            ModsFolder = modsFolder,
            WorkFolder = workRoot,
            BackupsFolder = backupsFolder ?? Path.Combine(workRoot, "..", "backups")
        }, progress, ct);

    // ---- ownership plumbing ----

    /// <summary>Ownership key = the archive, not the folder: regrouping loose files by family
    /// must never make a sibling archive's winning texture look like a conflict.</summary>
    private sealed record Owner(string Key, string Display);

    /// <summary>
    /// Collects the accepted files into one package builder; <see cref="Taken"/> records which
    /// archive first claimed each file name.
    /// </summary>
    private sealed class Sink
    {
        public Sink(HashSet<string> extensions, bool compress)
        {
            _extensions = extensions;
            Package = new RpfBuilder
                { Compression = compress ? RpfCompressionMode.Auto : RpfCompressionMode.None };
            Taken = new(StringComparer.OrdinalIgnoreCase);
        }
        public RpfBuilder Package { get; }
        public Dictionary<string, Owner> Taken { get; }

        /// <summary>True for file names whose extension is one we want in the package.</summary>
        public bool Accepts(string fileName) =>
            _extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

        private readonly HashSet<string> _extensions;
    }

    /// <summary>
    /// Every branch breaks ties on the archive file name, so two downloads with equal timestamps
    /// still produce the same order and the same conflict winners on every run. The default branch,
    /// newest download first, covers any strategy value not listed.
    /// </summary>
    private static List<ScannedMod> Order(IEnumerable<ScannedMod> mods, ConflictStrategy strategy) =>
        strategy switch
        {
            ConflictStrategy.OldestDownload => mods.OrderBy(m => File.GetLastWriteTimeUtc(m.SourceArchive))
                                                   .ThenBy(m => Path.GetFileName(m.SourceArchive), StringComparer.OrdinalIgnoreCase).ToList(),
            ConflictStrategy.ByName => mods.OrderBy(m => Path.GetFileName(m.SourceArchive), StringComparer.OrdinalIgnoreCase).ToList(),
            _ => mods.OrderByDescending(m => File.GetLastWriteTimeUtc(m.SourceArchive))
                      .ThenBy(m => Path.GetFileName(m.SourceArchive), StringComparer.OrdinalIgnoreCase).ToList(),
        };

    private static string Normalize(string ext) =>
        ext.StartsWith('.') ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant();

    /// <summary>
    /// Walks a folder tree: <c>.rpf</c> archives are opened and walked, accepted loose files are claimed.
    /// </summary>
    private static void WalkFolder(string dir, Owner owner, Sink sink,
                                   AutoInstallResult report, List<IDisposable> opened, CancellationToken ct)
    {
        // Files are processed before subfolders. Within one mod, a name at a shallower level
        // therefore claims before the same name deeper down.
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            ct.ThrowIfCancellationRequested();
            var fname = Path.GetFileName(file);
            if (fname.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
            {
                RpfArchive archive;
                // An .rpf that cannot be opened is skipped; it does not abort the install.
                try { archive = RpfArchive.OpenFile(file); } catch { continue; }
                opened.Add(archive);
                WalkArchive(archive, owner, sink, report, opened, ct);
            }
            else if (sink.Accepts(fname))
            {
                Claim(fname, owner, () => sink.Package.AddFileFrom(fname, file), sink.Taken, report);
            }
        }
        foreach (var sub in Directory.EnumerateDirectories(dir))
            WalkFolder(sub, owner, sink, report, opened, ct);
    }

    private static void WalkArchive(RpfArchive archive, Owner owner, Sink sink,
                                    AutoInstallResult report, List<IDisposable> opened, CancellationToken ct)
    {
        foreach (var e in archive.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (e.IsNestedArchive)
            {
                RpfArchive nested;
                // A nested archive that fails to open is skipped along with its contents. The
                // archive walk continues with the next entry.
                try { nested = archive.OpenNested(e); } catch { continue; }
                // Each nested archive is registered for disposal right after it opens. Entries
                // added from it are read later, when the package is written.
                opened.Add(nested);
                WalkArchive(nested, owner, sink, report, opened, ct);
                continue;
            }
            if (sink.Accepts(e.Name))
                Claim(e.Name, owner, () => sink.Package.AddEntryFrom(archive, e, e.Name), sink.Taken, report);
        }
    }

    private static void Claim(string fname, Owner owner, Action add,
                              Dictionary<string, Owner> taken, AutoInstallResult report)
    {
        // First claim of a file name wins; later mods with the same name are dropped. Because the
        // mods arrive already sorted by the conflict strategy, the winner is whichever archive the
        // strategy puts first. Every later loser is skipped, but it is only reported when it comes
        // from a different archive.
        if (taken.TryGetValue(fname, out var clash))
        {
            // A repeat of the same name inside one archive, for example the same texture in two
            // nested packs, is silently dropped rather than listed as a conflict between mods.
            if (!clash.Key.Equals(owner.Key, StringComparison.OrdinalIgnoreCase))
                report.Superseded.Add($"{fname} — «{owner.Display}» ({owner.Key}) izgubi proti «{clash.Display}» ({clash.Key})");
            return;
        }
        // The add callback runs only for the winner. Nested archives and source files are
        // therefore read just for names that actually enter the package.
        add();
        taken[fname] = owner;
    }

    /// <summary>Stray <c>.rpf</c>s in the mods folder that are not DLC packs (no top-level
    /// <c>assembly.xml</c>) or can't be read are renamed aside.</summary>
    private static void DisableStray(string dir, string package, AutoInstallResult report)
    {
        foreach (var rpf in Directory.EnumerateFiles(dir, "*.rpf", SearchOption.TopDirectoryOnly))
        {
            if (rpf.Equals(package, StringComparison.OrdinalIgnoreCase)) continue;
            bool isDlcPack;
            // A pack counts as loadable only when assembly.xml sits at the archive root, meaning
            // its path has no '/'. A copy in a subfolder does not count.
            try { using var a = RpfArchive.OpenFile(rpf); isDlcPack = a.Files.Any(f => f.Name.Equals("assembly.xml", StringComparison.OrdinalIgnoreCase) && !f.Path.Contains('/')); }
            catch { isDlcPack = false; }
            if (isDlcPack) continue;
            // An earlier disabled copy with the same name is deleted first, so File.Move does not
            // fail on an existing target.
            var to = rpf + ".disabled-by-gta-assistant";
            try { if (File.Exists(to)) File.Delete(to); File.Move(rpf, to); report.Disabled.Add(Path.GetFileName(rpf)); }
            catch { /* locked by FiveM itself — skip */ }
        }
    }

    private static string Readme(AutoInstallResult r, HashSet<string> disabled)
    {
        var sb = new StringBuilder();

        var strategyName = r.Strategy switch
        {
            ConflictStrategy.OldestDownload => "starejši prenos zmaga",
            ConflictStrategy.ByName => "po abecedi imena datoteke",
            _ => "novejši prenos zmaga"
        };

        sb.AppendLine("# Namestitev v FiveM");
        sb.AppendLine();
        sb.AppendLine($"Zgradil `gta-assistant` — {DateTime.Now:yyyy-MM-dd HH:mm}.");
        sb.AppendLine();
        sb.AppendLine($"- **Paket:** `{Path.GetFileName(r.Package)}` — edina datoteka v tvoji `mods` mapi");
        sb.AppendLine($"- **Datotek notri:** {r.FilesInstalled}");
        sb.AppendLine($"- **Preverjen:** {(r.Validated ? "da — arhiv se je ponovno odprl in prebral" : "ne")}");
        sb.AppendLine($"- **Spori:** {strategyName}");
        if (r.BackupOf != null)
            sb.AppendLine($"- **Varnostna kopija:** star paket je v `{r.BackupDir}` (ne v `mods` mapi)");
        foreach (var extra in r.AlsoCopiedTo)
            sb.AppendLine($"- **Kopirano tudi v:** `{extra}`");
        sb.AppendLine();

        sb.AppendLine("## Kaj je notri");
        sb.AppendLine();
        sb.AppendLine("| Mod | Vrsta | Iz datoteke |");
        sb.AppendLine("| --- | --- | --- |");
        // The list covers every scanned mod that is not disabled (by archive file name), including
        // mods whose files all lost conflicts.
        foreach (var m in r.Scan.Mods.Where(m => !disabled.Contains(Path.GetFileName(m.SourceArchive)))
                                     .OrderBy(m => m.Package.DisplayName, StringComparer.OrdinalIgnoreCase))
            sb.AppendLine($"| {m.Package.DisplayName} | {m.Package.Kind} | {Path.GetFileName(m.SourceArchive)} |");
        sb.AppendLine();

        if (r.SkippedByUser.Count > 0)
        {
            sb.AppendLine("## Izklopljeni v knjižnici (niso v paketu)");
            // Distinct is used because two archives can share a display name.
            foreach (var name in r.SkippedByUser.Distinct()) sb.AppendLine($"- {name}");
            sb.AppendLine();
        }

        if (r.Disabled.Count > 0)
        {
            sb.AppendLine("## Onemogočeni stari paketi (FiveM jih ne naloži)");
            foreach (var name in r.Disabled) sb.AppendLine($"- `{name}` → `{name}.disabled-by-gta-assistant` (preimenuj nazaj za razveljavitev)");
            sb.AppendLine();
        }

        if (r.Superseded.Count > 0)
        {
            sb.AppendLine($"## Samodejno razrešeni spori ({strategyName})");
            foreach (var line in r.Superseded) sb.AppendLine($"- {line}");
            sb.AppendLine();
        }
        if (r.Scan.GenericCollisions > 0)
            sb.AppendLine($"_{r.Scan.GenericCollisions} trkov nad splošnimi imeni (FX/zvok paketi) — razrešeno po vrstnem redu._\n");

        sb.AppendLine("## Kako uporabiti");
        sb.AppendLine();
        sb.AppendLine("1. Paket je že na pravem mestu. Zaženi FiveM.");
        sb.AppendLine("2. Deluje v FiveM singleplayerju in na strežnikih, ki dovolijo spremenjene datoteke.");
        sb.AppendLine("   Strežniki s **pure mode** te datoteke zavrnejo — to je normalno.");
        sb.AppendLine();

        sb.AppendLine("## Kako odstraniti");
        sb.AppendLine();
        sb.AppendLine("Izbriši `" + Path.GetFileName(r.Package) + "` iz `mods` mape" +
                      (r.BackupOf != null ? ", ali v aplikaciji obnovi prejšnjo iz `" + r.BackupDir + "`." : "."));
        return sb.ToString();
    }
}
