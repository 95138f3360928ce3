/*
 * More handler state of MainForm, in the same shape as MainForm.Jobs.cs: the export, extract and
 * merge contexts with their dialogs and work, the diff, the browser's process-failure handler, and
 * the cached lambdas (DelegateCache).
 */
using System.Diagnostics;
using Bridge;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GtaAssistant.Gui;

public sealed partial class MainForm
{
    private sealed partial class ExportContext
    {
        public MainForm Owner;
        public ArchiveRequest msg;
        public string name;
        public string packageRpf;
        public string? outPath;
    }

    private sealed partial class ArchiveOpenDialog
    {
        internal void PickArchive()
        {
            using var dialog = new OpenFileDialog { Title = "Odpri arhiv", Filter = RpfFilter + "|Vse datoteke (*.*)|*.*" };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                path = dialog.FileName;
            }
        }
    }

    // Export the chosen mods as a FiveM resource into a server's resources folder.
    private sealed class ResourceExportContext
    {
        public MainForm Owner;
        public ArchiveRequest msg;
        public string name;
        public string? folder;

        internal void ShowFolderDialog()
        {
            using var dialog = new FolderBrowserDialog { Description = "Mapa resources FiveM strežnika" };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                folder = dialog.SelectedPath;
            }
        }

        internal Task RunExportAsync(CancellationToken ct) =>
            Owner.RunMergeJobAsync("resourceExported", progress => BridgeApi.ExportResource(msg.Paths!, folder!, name, progress, ct), ct);
    }

    // Extract the chosen archive entries into a folder, keeping their paths.
    private sealed class ExtractContext
    {
        public MainForm Owner;
        public ArchiveRequest msg;
        public string? outDir;

        internal void ShowExtractDialog()
        {
            using var dialog = new FolderBrowserDialog { Description = "Kam izvlečem datoteke?" };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                outDir = dialog.SelectedPath;
            }
        }

        internal int ExtractEntries()
        {
            int wrote = 0;
            foreach (string entry in msg.Entries!)
            {
                byte[]? bytes = ArchiveEditor.ReadEntryBytes(msg.Path!, entry);
                if (bytes == null) continue;
                string target = Path.Combine(outDir!, entry.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, bytes);
                wrote++;
            }
            return wrote;
        }
    }

    // Merge the chosen mods into one dlc pack.
    private sealed class MergeArchiveContext
    {
        public MainForm Owner;
        public ArchiveRequest msg;
        public string device;
        public string? outPath;

        internal void ShowMergeSaveDialog()
        {
            using var dialog = new SaveFileDialog { Title = "Združi mode v en paket", Filter = RpfFilter, FileName = device + ".rpf" };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                outPath = dialog.FileName;
            }
        }

        internal Task RunMergeAsync(CancellationToken ct) =>
            Owner.RunMergeJobAsync("mergeDone", progress => BridgeApi.MergeMods(msg.Paths!, outPath!, device, progress, ct), ct);
    }

    // The merge screen's jobs: progress lines as they come, the result as doneType, and the busy state cleared at the end.
    private async Task RunMergeJobAsync(string doneType, Func<IProgress<string>, object> work, CancellationToken ct)
    {
        var progress = new Progress<string>(line => PostToWeb("mergeProgress", new { message = line }));
        try { PostToWeb(doneType, await Task.Run(() => work(progress), ct)); }
        finally { PostToWeb("mergeBusy", new BusyState<bool>(false)); }
    }

    // The dropped .rpf against the installed package.
    private sealed class DiffContext
    {
        public ArchiveRequest msg;
        public string target;

        internal ArchiveDiff.Result RunComparison() => ArchiveDiff.Compare(msg.Path!, target);
    }

    private sealed class WebViewContext
    {
        public MainForm Owner;
        public CoreWebView2 core;

        // A crashed page reloads; a lost browser process gets a new browser control and starts again.
        internal void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) { core.Reload(); return; }
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
            Owner.BeginInvoke(new Action(() =>
            {
                Owner.Controls.Remove(Owner._web);
                Owner._web.Dispose();
                Owner._web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
                Owner.Controls.Add(Owner._web);
                Owner.Reinitialize();
            }));
        }
    }

    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        internal bool IsYtdEntry(RpfEntry e) => e.Name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase);

        internal IReadOnlyList<FiveMLocation> FindFiveMLocations() => FiveMLocator.Find().ToList();

        // Links that would open a new window open in the default browser instead.
        internal void OnNewWindowRequested(object? s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        // The window only ever shows the page at https://app.local/; any other address goes to the browser.
        internal void OnNavigationStarting(object? s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWith("https://app.local/", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        }

        private static void OpenExternal(string uri)
        {
            if (!uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
        }
    }
}
