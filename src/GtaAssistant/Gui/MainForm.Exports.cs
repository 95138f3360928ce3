/*
 * Handles requests from the web page to install, export packs and resources, extract entries,
 * export textures, merge mods and open archives, and also starts WebView2 and loads mod lists and
 * FiveM locations. Most handlers build a per-request context object holding this form as Owner and
 * the request, and return silently when required fields are missing. They show a dialog through
 * Invoke and stop if the dialog leaves its result field null. Work then runs on the thread pool or
 * through RunCancellableAsync, and the outcome goes back to the page with PostToWeb, where
 * exceptions are reported as an editorError message.
 */
using System.Drawing.Imaging;
using System.Text.Json;
using Bridge;
using GtaAssistant.Core;
using GtaAssistant.FiveM;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using GtaAssistant.Search;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Models;

namespace GtaAssistant.Gui;

// Glavno okno: gosti vmesnik v WebView2.
public sealed partial class MainForm : Form
{
    private async Task RunInstallAsync(ArchiveRequest msg)
    {
        var install = new InstallContext();
        install.msg = msg;
        install.Owner = this;
        // An empty path or an empty Paths list ends the request without any message to the page.
        if (string.IsNullOrWhiteSpace(install.msg.Path) || install.msg.Paths is null || install.msg.Paths.Length <= 0) return;
        // Missing flags get defaults: loose files are left out, and merging into existing content
        // is on.
        install.includeLoose = install.msg.IncludeLoose ?? false;
        install.merge = install.msg.MergeExisting ?? true;
        // The preview is computed off the UI thread before confirmation, so the confirm dialog can
        // show the plan.
        install.plan = await Task.Run(install.PreviewInstall);
        // Control.Invoke runs the confirmation on the form's UI thread and returns only when it
        // finishes, so Confirmed is already set when the next line reads it.
        Invoke(install.ConfirmInstall);
        if (!install.Confirmed) return;
        try
        {
            var save = await Task.Run(install.RunInstall);
            PostToWeb("installDone", new DoneEvent<SaveResult>(save));
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task ExportPackAsync(ArchiveRequest msg)
    {
        var export = new ExportContext();
        export.Owner = this;
        export.msg = msg;
        // The .rpf suffix is added only when it is missing, so "mypack" becomes "mypack.rpf",
        // while "Pack.RPF" is kept as it is because the check ignores case.
        export.name = _settings.PackageName.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) ? _settings.PackageName : _settings.PackageName + ".rpf";
        // A null ModsFolder becomes an empty string, which leaves just the file name as a path
        // relative to the current directory.
        export.packageRpf = Path.Combine(_settings.ModsFolder ?? "", export.name);
        // Export needs the installed package on disk, so when it is missing the page is told to
        // run the install step first.
        if (!File.Exists(export.packageRpf)) { PostToWeb("editorError", new { message = $"Paketa ni: {export.packageRpf}. Najprej zaženi »Namesti«."}); return; }
        Invoke(export.ShowSaveDialog);
        // A null outPath means the save dialog was cancelled.
        if (export.outPath is null) return;
        try
        {
            var res = await Task.Run(export.Export);
            PostToWeb("packExported", new { zipPath = res.ZipPath, bytes = res.Bytes, packageName = res.PackageName });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = "Izvoz ni uspel: " + ex.Message }); }
    }

    private async Task ExportResourceAsync(ArchiveRequest msg)
    {
        var export = new ResourceExportContext();
        export.Owner = this;
        export.msg = msg;
        if (export.msg.Paths is null || export.msg.Paths.Length <= 0) return;
        // Without an archive name, the resource is named my_skins.
        export.name = string.IsNullOrWhiteSpace(export.msg.ArchiveName) ? "my_skins" : export.msg.ArchiveName;
        Invoke(export.ShowFolderDialog);
        if (export.folder is null) return;
        // The page is put into its busy state before the cancellable export starts.
        PostToWeb("mergeBusy", new BusyState<bool>(true));
        await RunCancellableAsync(export.RunExportAsync);
    }

    private async Task ExtractEntriesAsync(ArchiveRequest msg)
    {
        var extract = new ExtractContext();
        extract.Owner = this;
        extract.msg = msg;
        if (string.IsNullOrWhiteSpace(extract.msg.Path) || extract.msg.Entries is null || extract.msg.Entries.Length <= 0) return;
        Invoke(extract.ShowExtractDialog);
        if (extract.outDir is null) return;
        try
        {
            int wrote = await Task.Run(extract.ExtractEntries);
            PostToWeb("extractDone", new { count = wrote, outDir = extract.outDir });
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task ExportTexturesAsync(ArchiveRequest msg)
    {
        var textures = new TextureExportContext();
        textures.Owner = this;
        textures.msg = msg;
        if (string.IsNullOrWhiteSpace(textures.msg.Path) || string.IsNullOrWhiteSpace(textures.msg.Query)) return;
        // DDS output is chosen only for the format "dds" in any letter case; any other value,
        // including null, gives false.
        textures.asDds = string.Equals(textures.msg.Format, "dds", StringComparison.OrdinalIgnoreCase);
        Invoke(textures.ChooseFolder);
        if (textures.folder is null) return;
        try
        {
            int n = await Task.Run(textures.ExportTextures);
            PostToWeb("texturesExported", new { count = n, folder = textures.folder });
            // After a successful export, the folder is opened in Explorer.
            BridgeApi.RevealInExplorer(textures.folder);
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task LoadFiveMLocationsAsync()
    {
        try
        {
            var locations = await Task.Run(DelegateCache.Instance.FindFiveMLocations);
            PostToWeb("fiveMLocations", new LocationList<IReadOnlyList<FiveMLocation>>(locations));
        }
        catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); }
    }

    private async Task InitializeAsync()
    {
        try
        {
            var view = new WebViewContext { Owner = this };
            // The WebView2 user data lives in a fixed folder under the system temp path.
            string userData = Path.Combine(Path.GetTempPath(), "gta-assistant-webview");
            // The only extra browser argument disables GPU compositing.
            var options = new CoreWebView2EnvironmentOptions("--disable-gpu-compositing", null, null, false, null);
            var env = await CoreWebView2Environment.CreateAsync(null, userData, options);
            await _web.EnsureCoreWebView2Async(env);
            _web.AllowExternalDrop = false;
            view.core = _web.CoreWebView2;
            view.core.Settings.AreDefaultContextMenusEnabled = false;
            view.core.Settings.IsStatusBarEnabled = false;
            view.core.Settings.AreDevToolsEnabled = true;
            view.core.Settings.IsGeneralAutofillEnabled = false;
            view.core.Settings.IsPasswordAutosaveEnabled = false;
            // The UI files are extracted to a temp folder and served under the virtual host
            // app.local, which is what the Source set below loads.
            view.core.SetVirtualHostNameToFolderMapping("app.local", ExtractUiToTemp(), CoreWebView2HostResourceAccessKind.Allow);
            view.core.WebMessageReceived += OnWebMessageReceived;
            view.core.NewWindowRequested += DelegateCache.Instance.OnNewWindowRequested;
            view.core.NavigationStarting += DelegateCache.Instance.OnNavigationStarting;
            view.core.NavigationCompleted += OnNavigationCompleted;
            view.core.ProcessFailed += view.OnProcessFailed;
            _web.Source = new Uri("https://app.local/index.html");
            RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            // If WebView2 cannot start, the error is logged, the splash and main form are taken
            // down, and a native fallback form is opened in their place.
            DiagnosticLog.LogException(ex, "webview2-init");
            _splash.Close();
            Hide();
            // The warning box is wrapped in its own try block so that a failure to show it does
            // not stop the fallback form from opening.
            try
            {
                MessageBox.Show("WebView2 se ni zagnal, zato teče poenostavljena različica programa (manj funkcij, brez licenčnega preverjanja).\n\nNajverjetneje manjka ali je pokvarjen \"Microsoft Edge WebView2 Runtime\" — namesti ga z https://developer.microsoft.com/microsoft-edge/webview2/ in znova zaženi program.\n\nPodrobnosti: " + ex.Message, "gta-assistant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
            var fallback = new NativeFallbackForm();
            // OnFormClosed is attached to the fallback form because the hidden main form is no
            // longer the window the user closes.
            fallback.FormClosed += OnFormClosed;
            fallback.Show();
        }
    }

    private async Task LoadModListAsync()
    {
        // A missing downloads folder sends an empty modList rather than starting a scan.
        if (!Directory.Exists(_settings.DownloadsFolder)) { PostToWeb("modList", new ModList<object[]>(Array.Empty<object>())); return; }
        await RunCancellableAsync(ScanModListAsync);
    }

    private async Task MergeModsAsync(ArchiveRequest msg)
    {
        var merge = new MergeArchiveContext();
        merge.Owner = this;
        merge.msg = msg;
        if (merge.msg.Paths is null || merge.msg.Paths.Length <= 0) return;
        // Without an archive name, the merged archive is named merged_mods.
        merge.device = string.IsNullOrWhiteSpace(merge.msg.ArchiveName) ? "merged_mods" : merge.msg.ArchiveName;
        Invoke(merge.ShowMergeSaveDialog);
        if (merge.outPath is null) return;
        // An existing file at the chosen path is deleted before merging. If the delete fails, an
        // error is posted and the handler returns before the busy state is sent.
        if (File.Exists(merge.outPath))
        {
            try { File.Delete(merge.outPath); }
            catch (Exception ex) { PostToWeb("editorError", new { message = ex.Message }); return; }
        }
        PostToWeb("mergeBusy", new BusyState<bool>(true));
        await RunCancellableAsync(merge.RunMergeAsync);
    }

    private async Task OpenArchiveAsync()
    {
        var pick = new ArchiveOpenDialog();
        pick.Owner = this;
        Invoke(pick.PickArchive);
        if (pick.path is null) return;
        // The chosen path is handed to the editor, which does the opening.
        await OpenEditorAsync(pick.path);
    }
}
