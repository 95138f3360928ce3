/*
 * The main window itself and its side of the web bridge: the constructor (settings, licence,
 * updates, the browser and the splash over it until the page has loaded), the fields the handlers
 * share, the message the page sends (ArchiveRequest) and the dispatcher that routes each message
 * type to its handler behind the licence gate, PostToWeb and the small helpers the handlers call.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bridge;
using GtaAssistant.Core;
using GtaAssistant.FiveM;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;
using GtaAssistant.Rpf.Meta;
using GtaAssistant.Rpf.Textures;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GtaAssistant.Gui;

public sealed partial class MainForm
{
    private const string RpfFilter = "RPF arhiv (*.rpf)|*.rpf";

    // Replies are camelCase; enums go as names, and a NaN in a model's bounds does not stop a reply.
    private static readonly JsonSerializerOptions WebJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };
    private static readonly JsonSerializerOptions ReadJson = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    // Handled while the licence is gated: the licence, account, settings and update messages.
    private static readonly HashSet<string> Ungated = new(StringComparer.Ordinal)
    {
        "getAccount", "enterKey", "checkLicense", "applyUpdate",
        "getSettings", "saveSettings", "pickFolder", "addExtraModsFolder", "removeExtraModsFolder",
    };

    private AppSettings _settings;
    private readonly LicenseManager _license = new();
    private readonly UpdateService _updates = new();
    private WebView2 _web;
    private readonly SplashOverlay _splash = new();
    private string? _editorArchive;
    private CancellationTokenSource? _work;
    // The start-up licence check (RefreshLicenseAndUpdatesAsync) has answered; the page has loaded.
    private readonly TaskCompletionSource<bool> _licenseChecked = new();
    private readonly TaskCompletionSource<bool> _pageLoaded = new();

    private sealed partial record ArchiveRequest
    {
        public string Type { get; init; } = "";
        public string? Path { get; init; }
        public string? Query { get; init; }
        public string[]? Paths { get; init; }
        public string? ArchiveName { get; init; }
        public bool? IncludeLoose { get; init; }
        public bool? MergeExisting { get; init; }
        public string[]? Entries { get; init; }
        public string? Format { get; init; }
        public string? Texture { get; init; }
        public string? Key { get; init; }
        public bool? RemoveNested { get; init; }
        public string? InnerPath { get; init; }
        public EditDto[]? Edits { get; init; }
        public bool? Enabled { get; init; }
        public JsonObject? Settings { get; init; }
    }

    public MainForm()
    {
        _settings = AppSettings.Load();
        Text = "gta-assistant";
        Icon = AppIcons.Value;
        MinimumSize = new Size(980, 660);
        Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 16, 23);
        // Hidden under the splash until the page has loaded; a browser control that never started paints nothing.
        _web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        Controls.Add(_web);
        Controls.Add(_splash);
        _splash.BringToFront();
        Shown += (_, _) => Reinitialize();
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        _web.Visible = true;
        _splash.Close();
        _pageLoaded.TrySetResult(true);
    }

    // The fallback window is the program once WebView2 has failed: closing it ends the program.
    private void OnFormClosed(object? sender, FormClosedEventArgs e) => Close();

    private async void RefreshStatusAsync()
    {
        await _pageLoaded.Task;
        SendSettings();
        SendBackups();
        await RefreshLicenseAndUpdatesAsync();
    }

    private static string ExtractUiToTemp()
    {
        string folder = Path.Combine(Path.GetTempPath(), "gta-assistant-ui");
        Directory.CreateDirectory(folder);
        using var page = typeof(MainForm).Assembly.GetManifestResourceStream("index.html")
            ?? throw new GtaAssistantException("V programu ni strani index.html.") { Remedy = "Znova namesti program." };
        using var file = File.Create(Path.Combine(folder, "index.html"));
        page.CopyTo(file);
        return folder;
    }

    // Every reply goes out as { "type": …, "data": payload }, on the UI thread.
    private void PostToWeb(string type, object? payload)
    {
        string json = JsonSerializer.Serialize(new { type, data = payload }, WebJson);
        if (InvokeRequired) { BeginInvoke(() => PostJson(json)); return; }
        PostJson(json);
    }

    private void PostJson(string json)
    {
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); }
        catch (Exception ex) { DiagnosticLog.LogException(ex, "post-to-web"); }
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var msg = ReadWebMessages(e).Select(ParseMessage).FirstOrDefault(m => m is not null);
        if (msg is null) return;
        try { await DispatchAsync(msg); }
        catch (Exception ex)
        {
            DiagnosticLog.LogException(ex, "web message " + msg.Type);
            PostToWeb("editorError", new { message = ex.Message });
        }
    }

    private static ArchiveRequest? ParseMessage(string? text)
    {
        try
        {
            var msg = JsonSerializer.Deserialize<ArchiveRequest>(text!, ReadJson);
            return string.IsNullOrEmpty(msg?.Type) ? null : msg;
        }
        catch { return null; }
    }

    private async Task DispatchAsync(ArchiveRequest msg)
    {
        if (!Ungated.Contains(msg.Type))
        {
            // The status a LicenseManager starts with is no answer yet: wait for the start-up check.
            await _licenseChecked.Task;
            if (_license.Gated) { PostToWeb("gate", new { reason = _license.Current.Reason ?? "nokey" }); return; }
            string? feature = msg.Type switch
            {
                "skinArt" or "skinFromImage" or "ytdEdit" or "replaceTexture" => "skins",
                "serverReport" => "server",
                _ => null,
            };
            if (feature != null && !_license.HasFeature(feature)) { PostToWeb("gate", new { reason = "feature", feature }); return; }
        }

        switch (msg.Type)
        {
            case "getAccount": await HandleGetAccountAsync(); break;
            case "enterKey": await EnterKeyAsync(msg); break;
            case "checkLicense": await RefreshLicenseAndUpdatesAsync(); break;
            case "applyUpdate": await ApplyUpdateAsync(); break;
            case "getSettings": SendSettings(); SendBackups(); break;
            case "saveSettings": SaveSettings(msg); break;
            case "pickFolder": await PickFolderAsync(msg); break;
            case "addExtraModsFolder": await AddExtraModsFolderAsync(); break;
            case "removeExtraModsFolder": RemoveExtraModsFolder(msg); break;
            case "modList": await LoadModListAsync(); break;
            case "toggleMod": ToggleMod(msg); break;
            case "autoInstall": await AutoInstallAsync(); break;
            case "install": await RunInstallAsync(msg); break;
            case "pack": await PackFilesAsync(msg); break;
            case "exportPack": await ExportPackAsync(msg); break;
            case "mergeMods": await MergeModsAsync(msg); break;
            case "exportResource": await ExportResourceAsync(msg); break;
            case "diff": await ComputeRpfDiffAsync(msg); break;
            case "restoreBackup": await RestoreBackupAsync(msg); break;
            case "fiveMLocations": await LoadFiveMLocationsAsync(); break;
            case "serverReport": await RunServerReportAsync(msg); break;
            case "scanFolder": await HandleModScanAsync(msg); break;
            case "runJobs": await RunJobsAsync(msg); break;
            case "recoverKeys": await RecoverKeysFromGameAsync(); break;
            case "openArchive": await OpenArchiveAsync(); break;
            case "openFile": await OpenEditorAsync(msg.Path ?? ""); break;
            case "nestedTree": await BuildNestedTreeAsync(msg); break;
            case "previewEntry": await BuildEntryPreviewAsync(msg); break;
            case "previewFile": await BuildEntryPreviewWithYtdAsync(msg); break;
            case "extract": await ExtractEntriesAsync(msg); break;
            case "exportTextures": await ExportTexturesAsync(msg); break;
            case "exportObj": await ExportObjAsync(msg); break;
            case "resourceXml": await ReadResourceXmlAsync(msg); break;
            case "metaToXml": await SaveMetaXmlAsync(msg); break;
            case "search": await SearchArchiveAsync(msg); break;
            case "saveEdits": await SaveEditsAsync(msg); break;
            case "replaceTexture": await ReplaceTextureAsync(msg); break;
            case "ytdEdit": await EditYtdAsync(msg); break;
            case "skinArt": await MakeSkinArtAsync(); break;
            case "skinFromImage": await SkinFromImageAsync(msg); break;
            case "cancel": _work?.Cancel(); break;
            default: PostToWeb("editorError", new { message = "Neznano sporočilo: " + msg.Type }); break;
        }
    }

    private async Task EnterKeyAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Key)) return;
        await _licenseChecked.Task;
        bool wasGated = _license.Gated;
        string? error = await _license.VerifyKeyAsync(msg.Key!);
        if (error != null) { PostToWeb("licenseError", new { message = error }); return; }
        PostToWeb(wasGated ? "gateCleared" : "licensed", new { tier = _license.Current.Tier });
    }

    // The page sends the settings it edits; fields it leaves out keep their value.
    private void SaveSettings(ArchiveRequest msg)
    {
        if (msg.Settings is null) return;
        var merged = JsonSerializer.SerializeToNode(_settings, WebJson)!.AsObject();
        foreach (var field in msg.Settings) merged[field.Key] = field.Value?.DeepClone();
        _settings = merged.Deserialize<AppSettings>(WebJson) ?? _settings;
        _settings.FillBlanks();
        _settings.Save();
        SendSettings();
    }

    private void RemoveExtraModsFolder(ArchiveRequest msg)
    {
        var match = new ExtraFolderMatcher { path = msg.Path ?? "" };
        _settings.ExtraModsFolders.RemoveAll(match.MatchesPath);
        _settings.Save();
        SendSettings();
    }

    // A disabled mod stays in Downloads but is left out of the next install.
    private void ToggleMod(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path)) return;
        var match = new DisabledModMatcher { fileName = msg.Path! };
        _settings.DisabledMods.RemoveAll(match.MatchesFile);
        bool enabled = msg.Enabled ?? true;
        if (!enabled) _settings.DisabledMods.Add(match.fileName);
        _settings.Save();
        PostToWeb("modToggled", new { file = match.fileName, enabled });
        SendSettings();
    }

    private void SendSettings() => PostToWeb("settings", _settings);

    private void SendBackups()
    {
        var folder = new DirectoryInfo(_settings.EffectiveBackupDir);
        var backups = folder.Exists
            ? folder.GetFiles("*.backup-*").OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new { path = f.FullName, name = f.Name, size = f.Length, modified = f.LastWriteTime }).ToArray()
            : [];
        PostToWeb("backups", new { folder = folder.FullName, backups });
    }

    private string GetPackagePath() => Path.Combine(_settings.ModsFolder ?? "", _settings.PackageName);

    // A process that has ended since the list was taken throws on ProcessName; it is not FiveM.
    private static bool IsFiveMRunning() =>
        Process.GetProcesses().Any(p => { try { return p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase); } catch (InvalidOperationException) { return false; } });

    // A new job cancels the one before it.
    private CancellationToken RenewWorkToken()
    {
        _work?.Cancel();
        _work = new CancellationTokenSource();
        return _work.Token;
    }

    private void ReportAutoProgress(string line) => PostToWeb("autoProgress", new { message = line });

    private void ReportScanProgress(string line) => PostToWeb("modListProgress", new { message = line });

    private void OnJobEvent(string jobId, PipelineEvent ev) =>
        PostToWeb("jobEvent", new { jobId, kind = ev.Kind, message = ev.Message, done = ev.Done, total = ev.Total });

    private object RunJob(string input, string dest, bool removeNested, IProgress<PipelineEvent> progress, CancellationToken ct) =>
        new AutoPipeline(removeNested, progress).Process(input, dest, ct);

    private static string DescribeMod(ModPackage package)
    {
        string size = package.ContentSize >= 1 << 20 ? $"{package.ContentSize / (double)(1 << 20):0.#} MB" : $"{package.ContentSize / 1024d:0.#} KB";
        string targets = package.Targets.Count == 0 ? "" : " · " + string.Join(", ", package.Targets.Take(3)) + (package.Targets.Count > 3 ? " …" : "");
        return $"{package.Assets.Count} datotek, {size}{targets}";
    }

    // The texture of a model: the largest image of the .ytd beside it (loose, or in the same archive).
    private static byte[]? ReadTexturePng(ArchiveRequest msg)
    {
        try
        {
            string ytd = Path.ChangeExtension(msg.Query!, ".ytd");
            byte[]? bytes = File.Exists(ytd) ? File.ReadAllBytes(ytd) : ArchiveEditor.ReadEntryBytes(msg.Path!, ytd.Replace('\\', '/'));
            return bytes == null ? null : TextureDictionary.Read(RageResource.Read(bytes, Path.GetFileName(ytd))).LargestPng();
        }
        catch { return null; }
    }

    private static GtaTexture BuildTexture(string textureName, string imagePath) =>
        TexturePatcher.BuildFromImage(textureName, File.ReadAllBytes(imagePath), Path.GetExtension(imagePath));

    // A loose meta resource, or with Query an entry of the archive in Path, as XML.
    private object ReadXml(ArchiveRequest msg)
    {
        string name = string.IsNullOrWhiteSpace(msg.Query) ? Path.GetFileName(msg.Path!) : Path.GetFileName(msg.Query);
        byte[] bytes = string.IsNullOrWhiteSpace(msg.Query)
            ? File.ReadAllBytes(msg.Path!)
            : ArchiveEditor.ReadEntryBytes(msg.Path!, msg.Query!) ?? throw new GtaAssistantException($"V arhivu ni datoteke {msg.Query}.") { SourceName = msg.Path };
        return MetaXml.FromResource(RageResource.Read(bytes, name));
    }

    // The copy lands beside the target first and replaces it only when its bytes match the source.
    private void CopyAndVerify(string source, string target)
    {
        string temp = target + ".restore";
        File.Copy(source, temp, true);
        using (var a = File.OpenRead(source))
        using (var b = File.OpenRead(temp))
        {
            using var sha = SHA256.Create();
            if (!sha.ComputeHash(a).AsSpan().SequenceEqual(sha.ComputeHash(b)))
            {
                b.Dispose();
                File.Delete(temp);
                throw new GtaAssistantException("Kopija se ne ujema z varnostno kopijo.") { SourceName = source, Remedy = "Preveri prostor na disku in poskusi znova." };
            }
        }
        File.Move(temp, target, true);
    }

    // Reads the AES key out of the game's executable and caches it, so encrypted archives open.
    private async Task RecoverKeysAsync(string gameFolder, CancellationToken ct)
    {
        string? keyFolder = string.IsNullOrWhiteSpace(_settings.KeysFolder) ? null : _settings.KeysFolder;
        var keys = await Task.Run(() => GtaKeys.Load(keyFolder, gameFolder), ct);
        ct.ThrowIfCancellationRequested();
        if (keys.CanDecryptAes) GtaKeys.Default = keys;
        PostToWeb("keysDone", new
        {
            aes = keys.CanDecryptAes,
            ng = keys.CanDecryptNg,
            message = keys.CanDecryptAes ? "Ključ najden — šifrirani arhivi se zdaj odprejo." : "V tej mapi ni GTA5.exe s ključem.",
        });
    }
}
