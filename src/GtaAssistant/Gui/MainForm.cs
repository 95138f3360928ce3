/*
 * Runs the automatic install and the mod-list scan as background jobs, then posts each result to
 * the web UI as a named message ("autoDone" or "modList"). Each job object gets this form as owner
 * plus the caller's cancellation token. For the scan, the conflict and duplicate maps are filled
 * on the job after scanning and before rows are built from it.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using GtaAssistant.Core;
using GtaAssistant.FiveM;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;
using GtaAssistant.Search;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Models;

namespace GtaAssistant.Gui;

/// <summary>
/// The whole GTA Assistant, in one window. Every feature is a button in the web
/// UI (<c>ui/index.html</c>) that calls a .NET method here through the WebView2
/// bridge, and gets results back as JSON.
/// </summary>
public sealed partial class MainForm : Form
{
    private sealed record EditDto(string LogicalPath, string? Src = null, bool Delete = false);

    /// <summary>
    /// Being async void, this can be fired from a handler, but no caller can await it or catch its
    /// exceptions.
    /// </summary>
    private async void Reinitialize()
    {
        await InitializeAsync();
    }

    private async Task RunAutoInstallAsync(CancellationToken token)
    {
        var installJob = new InstallJob
        {
            Owner = this,
            token = token,
            progress = new Progress<string>(ReportAutoProgress)
        };
        // The token only stops the task from starting; once InstallAll runs, cancelling depends on
        // the job checking its own token.
        AutoInstallResult result = await Task.Run(() => installJob.InstallAll(), installJob.token);
        // The installed-mod count is scanned mods minus user skips, so 10 scanned and 2 skipped
        // reports 8. The last field lists distinct names of ASI-loader and ScriptHook packages.
        PostToWeb("autoDone", new InstallReport<string, int, long, int, int, string[], string[], string[], string, string[]>(
            result.Package,
            result.FilesInstalled,
            result.Bytes,
            result.Scan.Mods.Count - result.SkippedByUser.Count,
            result.Superseded.Count,
            result.Disabled.ToArray(),
            result.SkippedByUser.Distinct().ToArray(),
            result.AlsoCopiedTo.ToArray(),
            result.ReadmePath,
            result.Scan.Mods
                .Where(m => m.Package.Kind is ModKind.AsiLoader or ModKind.ScriptHook)
                .Select(m => m.Package.DisplayName)
                .Distinct()
                .ToArray()));

        // Any failure to launch the readme is ignored, since the result has already been posted.
        if (_settings.AutoOpenReadme && result.ReadmePath != null && File.Exists(result.ReadmePath))
        {
            try
            {
                Process.Start(new ProcessStartInfo(result.ReadmePath) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private async Task ScanModListAsync(CancellationToken token)
    {
        var scanJob = new ModScanJob
        {
            Owner = this,
            token = token,
            disabled = _settings.DisabledMods.ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
        ScanReport report = await Task.Run(() => scanJob.ScanMods(), scanJob.token);

        // Each conflict target must be unique, or ToDictionary throws.
        scanJob.contest = report.Conflicts.ToDictionary(
            c => c.Target,
            c => c.Packages.Select(p => Path.GetFileName(p.SourcePath)).ToArray());
        scanJob.dupeOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each redundant file name to the kept one, so Keep "a.zip" with Rest "b.zip" and
        // "c.zip" gives b→a and c→a.
        foreach (ModDuplicate duplicate in report.Duplicates)
        {
            string keep = Path.GetFileName(duplicate.Keep.SourcePath);
            foreach (ModPackage rest in duplicate.Rest)
                scanJob.dupeOf[Path.GetFileName(rest.SourcePath)] = keep;
        }

        // BuildModRow runs only after contest and dupeOf are set, so rows can use them.
        PostToWeb("modList", new ModsResult<ModRow<string, string, string, string[], string, string, string[], string, bool>[], string[]>(
            report.Mods
                .OrderBy(m => m.Package.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(m => scanJob.BuildModRow(m))
                .ToArray(),
            report.Unreadable.ToArray()));
    }
}
