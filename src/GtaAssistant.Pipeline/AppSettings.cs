using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GtaAssistant.FiveM;
using GtaAssistant.Pipeline;

namespace GtaAssistant.Pipeline;

/// <summary>Settings persisted as JSON in %AppData%\gta-assistant\settings.json.</summary>
public sealed class AppSettings
{
    [JsonPropertyName("conflictStrategy")] public ConflictStrategy ConflictStrategy { get; set; }
    [JsonPropertyName("configured")] public bool Configured { get; set; }

    /// <summary>The base data folder — %AppData%\gta-assistant. Holds settings.json + license.key (this is what "take it to another PC" means).</summary>
    [JsonIgnore] public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gta-assistant");
    /// <summary>Where this folder settled before (Local AppData). Used to migrate once.</summary>
    [JsonIgnore] internal static string LegacyDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gta-assistant");
    [JsonIgnore] public static string FilePath => Path.Combine(DataDir, "settings.json");
    /// <summary>Local (never sync'd back). Backups can be hundreds of MB and are fine on one machine.</summary>
    [JsonIgnore] public static string BackupDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gta-assistant-backups");
    [JsonIgnore] public string EffectiveBackupDir => !string.IsNullOrWhiteSpace(BackupsFolder) ? BackupsFolder! : BackupDir;

    public static AppSettings Load()
    {
        // Migration runs before the read, so a user who only has the older local folder gets those
        // settings on this first load.
        MigrateLegacySettingsFolder();
        AppSettings s;
        try
        {
            // A missing file, a JSON "null" body or any read or parse failure all yield default
            // settings, so a corrupt settings.json is replaced with defaults on the next Save
            // rather than stopping startup.
            s = File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new() : new AppSettings();
        } catch { s = new AppSettings(); }
        s.FillBlanks(); return s;
    }
    /// <summary>Settings + the offline license cache used to live under %LocalAppData% (settings.json and license.key). Everything now keeps in %AppData% — the settings folder is what travels between machines. If someone already has settings in the old LOCAL folder, pull them into their new home before reading.</summary>
    static void MigrateLegacySettingsFolder()
    {
        try
        {
            // If both special folders resolve to the same path, copying would target the same
            // files, so migration is skipped.
            if (LegacyDataDir.Equals(DataDir, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(LegacyDataDir)) return;
            Directory.CreateDirectory(DataDir);
            foreach (var file in new[] { "settings.json", "license.key", "license.cache.json" })
            {
                var from = Path.Combine(LegacyDataDir, file); var to = Path.Combine(DataDir, file);
                // An existing file in the new folder is never overwritten, so running migration on
                // every load is harmless once the copy has happened.
                if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
            }
        }
        catch { /* migration is best-effort */ }
    }
    /// <summary>
    /// Creates the data folder first so the first save works on a machine that never had one.
    /// </summary>
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }

    /// <summary>
    /// Enums are written as names rather than numbers, so reordering ConflictStrategy members does
    /// not change what older files mean.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>Fill anything left blank with a sensible default (Downloads folder, auto-detected FiveM mods folder, detected GTA V install, package name ending in .rpf).</summary>
    public void FillBlanks()
    {
        if (string.IsNullOrWhiteSpace(DownloadsFolder)) DownloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The first detected FiveM location wins; without one, the standard FiveM.app\mods path
        // under Local AppData is used even if it does not exist.
        if (string.IsNullOrWhiteSpace(ModsFolder)) { var loc = FiveMLocator.Find().FirstOrDefault(); ModsFolder = loc?.ModsFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app", "mods"); }
        // Stays "" when no install is found, so this lookup runs again on every later load until a
        // folder is set.
        if (string.IsNullOrWhiteSpace(GameFolder)) GameFolder = FindGtaInstall() ?? "";
        if (string.IsNullOrWhiteSpace(PackageName)) PackageName = "gta-assistant.rpf";
        // This runs after the default is applied, so a user-typed name such as "mymods" is stored
        // as "mymods.rpf"; a name already ending in ".RPF" is left as it is.
        if (!PackageName.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)) PackageName += ".rpf";
        // WorkFolder deliberately left as chosen; "" means the temp work folder is used
    }

    [JsonIgnore] public string EffectiveWorkFolder => !string.IsNullOrWhiteSpace(WorkFolder) ? WorkFolder! : Path.Combine(Path.GetTempPath(), "gta-assistant-work");

    /// <summary>Where to look for mods: the main mods folder plus any extra ones (Rockstar vs Epic vs Legacy installs each have their own).</summary>
    [JsonIgnore] public IEnumerable<string> AllModsFolders => new[] { ModsFolder }.Concat(ExtraModsFolders).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Best-guess GTA V install folder. Checks the Epic Games Launcher manifests first, then falls back to a folder guess across Program Files and every fixed drive.</summary>
    static string? FindGtaInstall()
    {
        var fromEpic = FindFromEpicManifests();
        if (fromEpic is not null) return fromEpic;

        // guessing fallback
        var roots = new List<string>();
        foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) { var r = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(r)) roots.Add(r); }
        // Each ready fixed drive adds its Program Files, Games and bare root, so D:\GTAV and
        // D:\Games\Grand Theft Auto V are both probed.
        foreach (var d in DriveInfo.GetDrives().Where(d => d is { IsReady: true, DriveType: DriveType.Fixed })) { roots.Add(Path.Combine(d.RootDirectory.FullName, "Program Files")); roots.Add(Path.Combine(d.RootDirectory.FullName, "Games")); roots.Add(d.RootDirectory.FullName); }

        string[] subfolders = { "Rockstar Games\\Grand Theft Auto V", "Epic Games\\GTAV", "Steam\\steamapps\\common\\Grand Theft Auto V", "Grand Theft Auto V", "GTAV" };
        // Roots are de-duplicated because the C: Program Files path usually repeats the
        // ProgramFiles special folder.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var sf in subfolders)
            {
                var dir = Path.Combine(root, sf);
                // A probe that throws, for example on an unreadable drive, only skips that folder.
                try { if (File.Exists(Path.Combine(dir, "GTA5.exe")) || File.Exists(Path.Combine(dir, "GTA5_Enhanced.exe"))) return dir; } catch { }
            }
        return null;
    }

    /// <summary>Reads the Epic Games Launcher install manifests and returns the GTA V install location if one holds GTA5.exe.</summary>
    static string? FindFromEpicManifests()
    {
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests)) return null;
        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                if (!root.TryGetProperty("DisplayName", out var name) || !string.Equals(name.GetString(), "Grand Theft Auto V", StringComparison.OrdinalIgnoreCase)) continue;
                if (!root.TryGetProperty("InstallLocation", out var location)) continue;
                var dir = location.GetString();
                // Unlike the guessing fallback, a manifest hit needs GTA5.exe here; a folder
                // holding only GTA5_Enhanced.exe is not accepted from Epic.
                if (!string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "GTA5.exe"))) return dir;
            }
            catch { }
        }
        return null;
    }

    [JsonPropertyName("downloadsFolder")] public string DownloadsFolder { get; set; } = "";
    [JsonPropertyName("modsFolder")] public string ModsFolder { get; set; } = "";
    [JsonPropertyName("gameFolder")] public string GameFolder { get; set; } = "";
    [JsonPropertyName("keysFolder")] public string KeysFolder { get; set; } = "";
    [JsonPropertyName("workFolder")] public string WorkFolder { get; set; } = "";
    [JsonPropertyName("backupsFolder")] public string BackupsFolder { get; set; } = "";
    [JsonPropertyName("extraModsFolders")] public List<string> ExtraModsFolders { get; set; } = new();
    [JsonPropertyName("packageName")] public string PackageName { get; set; } = "gta-assistant.rpf";
    /// <summary>
    /// The default of 3 applies only when the key is absent from the file.
    /// </summary>
    [JsonPropertyName("backupsToKeep")] public int BackupsToKeep { get; set; } = 3;
    [JsonPropertyName("compressPackage")] public bool CompressPackage { get; set; } = true;
    [JsonPropertyName("includeExtensions")] public List<string> IncludeExtensions { get; set; } = new();
    [JsonPropertyName("disabledMods")] public List<string> DisabledMods { get; set; } = new();
    [JsonPropertyName("autoOpenReadme")] public bool AutoOpenReadme { get; set; } = true;
    [JsonPropertyName("disableStrayPacks")] public bool DisableStrayPacks { get; set; } = true;
    [JsonPropertyName("accent")] public string Accent { get; set; } = "";
}
