/*
 * Carries out requests from the web interface. Each handler shows any native dialog on the UI
 * thread through Invoke, does the heavy archive or file work inside Task.Run, and reports the
 * outcome to the page with PostToWeb and a named message. Failures become "editorError" (or
 * "jobError") messages and are not rethrown. The handlers share _editorArchive, _settings and the
 * work token from RenewWorkToken, which each cancellable job renews before it starts.
 */
using System.Text.Json;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using GtaAssistant.Search;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GtaAssistant.Gui;

/// <summary>
/// Native Windows window that hosts the HTML/TS UI inside a WebView2 surface
/// and bridges its web messages to the .NET core.
/// </summary>
public sealed partial class MainForm : Form
{
    private async Task OpenEditorAsync(string path)
    {
        // A blank or missing path ends the call quietly and posts no message.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        try
        {
            // Resource files take a separate branch that only reports "resourceInfo" and leaves
            // _editorArchive unchanged.
            if (RageResource.IsResourceFile(path))
            {
                var info = await Task.Run(() => RageResource.Identify(path));
                PostToWeb("resourceInfo", new { info });
                return;
            }
            var (tree, total, freeTail, align, legacy) = await Task.Run(() => GtaAssistant.Pipeline.ArchiveTree.ReadTreeOnly(path));
            // Set only after the tree read succeeds, so a failed read keeps the previously opened
            // archive.
            _editorArchive = path;
            PostToWeb("archiveTree", new { path, tree, total, freeTail, align, legacy });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task PackFilesAsync(ArchiveRequest msg)
    {
        var paths = msg.Paths;
        if (paths is null || paths.Length == 0) return;
        // Native save-file dialog (runs on the UI thread).
        string? outPath = null;
        // Invoke blocks until the dialog closes, and the closure writes the chosen path into
        // outPath.
        Invoke(() =>
        {
            using var dlg = new SaveFileDialog
            {
                Title = "Shrani datoteko",
                FileName = "vrata.rpf",
                Filter = RpfFilter,
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) outPath = dlg.FileName;
        });
        if (outPath is null) return;

        try
        {
            var result = await Task.Run(() =>
                GtaAssistant.Pipeline.ModInstaller.PackTo(outPath!, paths));
            PostToWeb("saveDone", new { result });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task PickFolderAsync(ArchiveRequest msg)
    {
        // The value picks which setting changes. An unknown value still opens the dialog under the
        // fallback title and still saves and resends the settings, but it changes no field.
        var which = msg.Path ?? "";
        string? picked = null;
        Invoke(() =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = which == "downloads" ? "Mapa Downloads" : which == "mods" ? "Mapa mods" : "GTA GaX",
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) picked = dlg.SelectedPath;
        });
        if (picked is null) return;
        switch (which)
        {
            case "downloads": _settings.DownloadsFolder = picked; break;
            case "mods": _settings.ModsFolder = picked; break;
            case "game": _settings.GameFolder = picked; break;
        }
        _settings.Save();
        SendSettings();
        // Everything above runs synchronously, and this line only completes the task.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Decode the script text carrying a WebMessage. Try the string channel first, then the
    /// native JSON object.
    /// </summary>
    private static IEnumerable<string?> ReadWebMessages(CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? s = null;
        // Both channels are tried and either one's exception is swallowed, so the caller gets
        // zero, one or two strings, with the string form first.
        try { s = e.TryGetWebMessageAsString(); } catch { }
        if (!string.IsNullOrWhiteSpace(s)) yield return s;
        string? j = null;
        try { j = e.WebMessageAsJson; } catch { }
        if (!string.IsNullOrWhiteSpace(j)) yield return j;
    }

    private async Task RecoverKeysFromGameAsync()
    {
        string? folder = null;
        Invoke(() =>
        {
            using var dlg = new FolderBrowserDialog
            {
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) folder = dlg.SelectedPath;
        });
        if (folder is null) return;
        // Posted only after a folder is chosen. Cancellation and errors are then reported by
        // RunCancellableAsync.
        PostToWeb("keysBusy", new { busy = true });
        await RunCancellableAsync(ct => RecoverKeysAsync(folder, ct));
    }

    private async Task ReplaceTextureAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Query) || string.IsNullOrWhiteSpace(msg.Texture)) return;
        string? image = null;
        Invoke(() =>
        {
            using var dlg = new OpenFileDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK) image = dlg.FileName;
        });
        if (image is null) return;

        try
        {
            // Loose means Query names an existing file with a .ytd extension in any letter case,
            // so "a.YTD" counts.
            var loose = File.Exists(msg.Query) && Path.GetExtension(msg.Query).Equals(".ytd", StringComparison.OrdinalIgnoreCase);
            await Task.Run(new TextureSaveJob { loose = loose, Source = new TextureReplaceJob { msg = msg, Owner = this, image = image } }.ReplaceTexture);
            PostToWeb("textureReplaced", new { texture = msg.Texture });
            // The preview is read from the archive entry only when Path is set and the texture is
            // not loose. Every other case, including a blank Path with a non-loose Query, reads it
            // as a loose texture.
            if (!string.IsNullOrWhiteSpace(msg.Path) && !loose)
            {
                var preview = await Task.Run<object>(new TextureReplaceJob { msg = msg }.ReadTextureEntry);
                PostToWeb("entryPreview", preview);
            }
            else
            {
                var preview = await Task.Run<object>(new TextureReplaceJob { msg = msg }.ReadLooseTexture);
                PostToWeb("entryPreview", preview);
            }
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task ReadResourceXmlAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path)) return;
        try
        {
            var xml = await Task.Run<object>(() => ReadXml(msg));
            PostToWeb("resourceXml", new { result = xml });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task RestoreBackupAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path) || !File.Exists(msg.Path)) return;
        // Only file names containing ".backup-" are accepted, and the match is ordinal and
        // case-sensitive.
        if (!Path.GetFileName(msg.Path).Contains(".backup-", StringComparison.Ordinal))
        {
            PostToWeb("editorError", new { message = "To ni varnostna kopija." });
            return;
        }
        var target = GetPackagePath();
        try
        {
            await Task.Run(() => CopyAndVerify(msg.Path, target));
            PostToWeb("restored", new { target, source = Path.GetFileName(msg.Path) });
            // The backup list is resent only after the copy succeeds.
            SendBackups();
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = "Obnova ni uspela: " + ex.Message }); }
    }

    private async Task RunCancellableAsync(Func<CancellationToken, Task> job)
    {
        // Each run gets a fresh token from RenewWorkToken.
        var token = RenewWorkToken();
        try
        {
            await job(token);
        }
        catch (OperationCanceledException) { PostToWeb("cancelled", new { ok = true }); }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task RunJobsAsync(ArchiveRequest msg)
    {
        var paths = msg.Paths ?? Array.Empty<string>();
        // Nested removal defaults to true when the request leaves it out.
        var removeNested = msg.RemoveNested ?? true;
        for (var i = 0; i < paths.Length; i++)
        {
            var input = paths[i];
            // The id joins the current tick count and the loop index, such as "job<ticks>_0", so
            // jobs in one batch stay distinct.
            var jobId = $"job{DateTime.Now.Ticks}_{i}";
            // For a folder, output goes to its parent after trailing separators are trimmed, so
            // "D:\mods\pack\" gives "D:\mods". For a file it goes to the containing folder, or "."
            // when there is none.
            var dest = Directory.Exists(input)
                ? Path.GetDirectoryName(input.TrimEnd('\\', '/')) ?? input
                : Path.GetDirectoryName(input) ?? ".";
            PostToWeb("jobStart", new { jobId, input, kind = AutoPipeline.Classify(input).ToString() });
            // Progress captures the UI synchronization context when it is created, so OnJobEvent
            // runs on the UI thread.
            var progress = new Progress<PipelineEvent>(ev => OnJobEvent(jobId, ev));
            try
            {
                var token = RenewWorkToken();
                // The token also goes to Task.Run, so a job cancelled before it starts throws
                // OperationCanceledException.
                var result = await Task.Run(() => RunJob(input, dest, removeNested, progress, token), token);
                PostToWeb("jobDone", new { jobId, result });
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole batch and skips "allDone", while any other error
                // moves on to the next path.
                PostToWeb("jobError", new { jobId, message = "Preklicano." });
                return;
            }
            catch (Exception ex)
            {
                PostToWeb("jobError", new { jobId, message = ex.Message });
            }
        }
        // An empty path list posts this at once.
        PostToWeb("allDone", new { ok = true });
    }
}
