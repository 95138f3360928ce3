/*
 * Handlers behind the web UI's messages for model export, extra mods folders, auto-install, server
 * reports, RPF diffs, entry previews, nested archive trees, license checks and updates. Most
 * handlers put the request into a small context object, return silently when a required path or
 * query is blank, and run blocking work through Task.Run or RunCancellableAsync. Results and
 * errors go back to the web page through PostToWeb under a message name. Folder and file dialogs
 * run through Invoke on the UI thread, and the handler ends when nothing was picked.
 */
using System.Text.Json;
using Bridge;
using GtaAssistant.Pipeline;
using GtaAssistant.Search;
using Velopack;

namespace GtaAssistant.Gui;

public sealed partial class MainForm
{
    // --- Handlers: preview exports (file save dialog) ---
    private async Task ExportObjAsync(ArchiveRequest msg)
    {
        var ctx = new ModelExportContext { msg = msg, Owner = this };
        if (string.IsNullOrWhiteSpace(ctx.msg.Query)) return;
        // Invoke blocks until the save dialog closes, so ctx.dest can be checked on the next line;
        // a null dest ends the handler without exporting.
        Invoke(ctx.ChooseModelDestination);
        if (ctx.dest == null) return;
        try
        {
            // The export runs on the thread pool; its exceptions come back through the await and
            // are posted as editorError.
            await Task.Run(ctx.ExportModel);
            PostToWeb("modelExported", new { path = ctx.dest });
            BridgeApi.RevealInExplorer(ctx.dest); // explorer shows the file
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task AddExtraModsFolderAsync()
    {
        var pick = new FolderPickState { Owner = this };
        Invoke(pick.PickModsFolder);
        if (pick.picked == null) return;
        // The comparison ignores case, so a folder picked again with different casing is not added
        // twice; settings are still saved and re-sent in that case.
        if (!_settings.ExtraModsFolders.Contains(pick.picked, StringComparer.OrdinalIgnoreCase))
            _settings.ExtraModsFolders.Add(pick.picked);
        _settings.Save();
        SendSettings();
        // Awaits an already finished task, since the method itself does no asynchronous work.
        await Task.CompletedTask;
    }

    private async Task AutoInstallAsync()
    {
        // The checks run in order and stop at the first failure, so only one error reaches the UI;
        // the install starts only after all three pass.
        if (string.IsNullOrWhiteSpace(_settings.ModsFolder))
        { PostToWeb("editorError", new { message = "FiveM mods mapa ni nastavljena — odpri Nastavitve." }); return; }
        if (!Directory.Exists(_settings.DownloadsFolder))
        { PostToWeb("editorError", new { message = "Mapa s prenosi ne obstaja: " + _settings.DownloadsFolder + ". Odpri Nastavitve." }); return; }
        if (IsFiveMRunning())
        { PostToWeb("editorError", new { message = "FiveM je odprt — zapri ga in poskusi znova. Dokler teče, paketa v mods mapi ne morem prepisati." }); return; }
        await RunCancellableAsync(RunAutoInstallAsync);
    }

    private async Task RunServerReportAsync(ArchiveRequest msg)
    {
        var ctx = new ServerReportContext { msg = msg, Owner = this };
        if (string.IsNullOrWhiteSpace(ctx.msg.Path)) return;
        await RunCancellableAsync(ctx.RunServerReport);
    }

    private async Task ComputeRpfDiffAsync(ArchiveRequest msg)
    {
        var ctx = new DiffContext { msg = msg, target = GetPackagePath() };
        // Returns without any message when either archive is missing, including a blank target
        // from GetPackagePath.
        if (string.IsNullOrWhiteSpace(ctx.msg.Path) || !File.Exists(ctx.msg.Path) || !File.Exists(ctx.target)) return;
        try
        {
            var result = await Task.Run(ctx.RunComparison);
            // Each list is cut to 300 entries while the counts keep the full totals; with 450
            // added files, 300 paths are sent and addedCount is 450. Removed entries are listed by
            // Name, the others by Path.
            PostToWeb("diffResult", new
            {
                file = Path.GetFileName(ctx.msg.Path),
                added = result.Added.Select(c => c.Path).Take(300).ToArray(),
                removed = result.Removed.Select(c => c.Name).Take(300).ToArray(),
                changed = result.Changed.Select(c => new { path = c.Path, oldSize = c.OldSize, newSize = c.NewSize }).Take(300).ToArray(),
                addedCount = result.Added.Count,
                removedCount = result.Removed.Count,
                changedCount = result.Changed.Count,
                unchanged = result.Unchanged
            });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = $"Primerjava ni uspela: {ex.Message}" }); }
    }

    private async Task BuildEntryPreviewAsync(ArchiveRequest msg)
    {
        var loader = new EntryBytesLoader { msg = msg };
        if (string.IsNullOrWhiteSpace(loader.msg.Path) || string.IsNullOrWhiteSpace(loader.msg.Query)) return;
        try
        {
            byte[]? data = await Task.Run(loader.ReadEntryBytes);
            if (data == null)
            { PostToWeb("entryPreview", new { kind = "error", message = "Datoteke ni bilo mogoče prebrati." }); return; }
            string ext = Path.GetExtension(loader.msg.Query).ToLowerInvariant();
            string fileName = Path.GetFileName(loader.msg.Query);
            // Only .ytd and the three model extensions get a preview; other extensions post
            // nothing.
            if (ext == ".ytd")
            {
                PostToWeb("entryPreview", BridgeApi.PreviewTexture(data, fileName));
            }
            else if (ext == ".ydr" || ext == ".yft" || ext == ".ydd")
            {
                var nested = new NestedYtdBytesLoader { Parent = loader };
                string query = nested.Parent.msg.Query;
                // The sibling texture dictionary swaps the extension by length, so "props/car.yft"
                // loses its four-character ".yft" and becomes "props/car.ytd" with the stem's
                // casing kept.
                nested.ytdPath = query.Substring(0, query.Length - ext.Length) + ".ytd";
                byte[]? ytd = await Task.Run(nested.ReadNestedYtdBytes);
                // The ytd bytes may be null, and PreviewModel is still called with them.
                PostToWeb("entryPreview", BridgeApi.PreviewModel(data, fileName, ytd));
            }
        }
        catch (Exception ex) { PostToWeb("entryPreview", new { kind = "error", message = ex.Message }); }
    }

    private async Task BuildEntryPreviewWithYtdAsync(ArchiveRequest msg)
    {
        var ctx = new FileBytesLoader { msg = msg };
        if (string.IsNullOrWhiteSpace(ctx.msg.Path) || !File.Exists(ctx.msg.Path)) return;
        try
        {
            var ytdLoader = new YtdBytesLoader();
            // Reads a loose file on disk rather than an archive entry.
            byte[] data = await Task.Run(ctx.ReadFileBytes);
            string ext = Path.GetExtension(ctx.msg.Path).ToLowerInvariant();
            string fileName = Path.GetFileName(ctx.msg.Path);
            if (ext == ".ytd")
            {
                PostToWeb("entryPreview", BridgeApi.PreviewTexture(data, fileName));
                return;
            }
            string path = ctx.msg.Path;
            ytdLoader.ytd = path.Substring(0, path.Length - ext.Length) + ".ytd";
            // The sibling .ytd is read only when it exists next to the model; otherwise null is
            // passed.
            byte[]? ytd = File.Exists(ytdLoader.ytd) ? await Task.Run(ytdLoader.ReadYtdBytes) : null;
            PostToWeb("entryPreview", BridgeApi.PreviewModel(data, fileName, ytd));
        }
        catch (Exception ex) { PostToWeb("entryPreview", new { kind = "error", message = ex.Message }); }
    }

    private async Task BuildNestedTreeAsync(ArchiveRequest msg)
    {
        var ctx = new ArchiveTreeContext { msg = msg };
        if (string.IsNullOrWhiteSpace(ctx.msg.Path) || string.IsNullOrWhiteSpace(ctx.msg.Query)) return;
        try
        {
            var tree = await Task.Run(ctx.ReadTree);
            PostToWeb("nestedTree", new { path = ctx.msg.Query, tree });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task RefreshLicenseAndUpdatesAsync()
    {
        await Task.Delay(300);
        bool wasGated = _license.RefreshFromCache();
        // A gate message is sent before online validation only when the cache refresh returned
        // false and the license is now gated; the reason is "offline-expired" if a key exists,
        // else "nokey".
        if (!wasGated && _license.Gated)
            PostToWeb("gate", new { reason = _license.HasKey ? "offline-expired" : "nokey" });
        await _license.ValidateAsync();
        // Completes _licenseChecked so code waiting on it can continue; TrySetResult does not
        // throw if it was already set.
        _licenseChecked.TrySetResult(true);
        if (_license.Gated)
            PostToWeb("gate", new { reason = _license.Current.Reason });
        else if (_license.Current.Ok)
        {
            // The flag from the cache step decides between gateCleared and licensed.
            if (wasGated)
                PostToWeb("gateCleared", new { tier = _license.Current.Tier });
            else
                PostToWeb("licensed", new { tier = _license.Current.Tier });
        }
        await Task.Delay(1500);
        // updateAvailable is posted only when TryPrepareUpdateAsync returns true.
        if (await _updates.TryPrepareUpdateAsync())
            PostToWeb("updateAvailable", new { version = _updates.PendingVersion });
    }

    private async Task ApplyUpdateAsync()
    {
        // Failures are logged under "apply-update" and reported to the UI as updateFailed.
        try { await _updates.ApplyUpdateAsync(); }
        catch (Exception ex) { DiagnosticLog.LogException(ex, "apply-update"); PostToWeb("updateFailed", new { message = $"Posodobitev ni uspela: {ex.Message}" }); }
    }
}
