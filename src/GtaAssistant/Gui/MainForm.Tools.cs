/*
 * Handlers for requests from the web page that run file tools: exporting a meta entry to XML,
 * reporting licence status, building skins, scanning a mod folder, searching an archive, editing
 * .ytd textures and saving archive edits. Most handlers validate the request, open any dialog on
 * the UI thread through Invoke, run the slow work with Task.Run, and then post a named result to
 * the page with PostToWeb. Exceptions from that work are sent back as "editorError" with the
 * exception message. The scan and search handlers run through RunCancellableAsync, which supplies
 * the cancellation token they pass on.
 */
using System.IO;
using System.Text.Json;
using Bridge;
using GtaAssistant.Pipeline;
using Microsoft.Web.WebView2.Core;

namespace GtaAssistant.Gui;

public sealed partial class MainForm : Form
{
    // ── Load opravilo ───────────────────────────────────────────────────────
    private async Task SaveMetaXmlAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path)) return;

        string? outPath = null;
        // The dialog runs on the UI thread through Invoke, and the result comes back through the
        // captured local; null means the user cancelled.
        Invoke(() => { outPath = Dialogs.SaveXml("ime_licence.meta"); });
        if (outPath == null) return;

        try
        {
            await Task.Run(() =>
            {
                // When the request carries no inner path, the entry read is
                // common:/data/ime_licence.meta.
                RpfWriteActions.LoadIntoXml(
                    msg.Path,
                    msg.InnerPath ?? "common:/data/ime_licence.meta",
                    outPath);
            });
            PostToWeb("xmlSaved", new { path = outPath });
        }
        catch (Exception ex)
        {
            PostToWeb("editorError", new { message = ex.Message });
        }
    }

    // ── Licence ─────────────────────────────────────────────────────────────
    private async Task HandleGetAccountAsync()
    {
        // A validation failure is only logged, so the page still receives an account message built
        // from whatever _license.Current holds.
        try { await _license.ValidateAsync(); }
        catch (Exception ex) { DiagnosticLog.LogException(ex, "get-account"); }

        var account = _license.Current;
        PostToWeb("account", new
        {
            key = _license.StoredKey,
            tier = account.Tier,
            ok = account.Ok,
            reason = account.Reason,
            note = account.Note,
            created = account.Created,
            graceDays = account.GraceDays,
            hwid = _license.HwidShort
        });
    }
    
    private async Task MakeSkinArtAsync()
    {
        var art = new SkinArtContext { Owner = this };
        Invoke(art.PickSkinFiles);
        // If either pick is missing, the method returns without posting anything, so the page gets
        // no reply.
        if (art.image == null || art.baseFile == null) return;

        try
        {
            // BuildSkin returns the path of the written file, which is used for the message and
            // then revealed in Explorer.
            string f = await Task.Run(art.BuildSkin);
            PostToWeb("skinArtDone", new { message = $"Skin narejen: {Path.GetFileName(f)}" });
            BridgeApi.RevealInExplorer(f);
        }
        catch (Exception ex)
        {
            PostToWeb("editorError", new { message = ex.Message });
        }
    }

    // ── Skin iz slike (z varnostno kopijo) ──────────────────────────────────
    private async Task SkinFromImageAsync(ArchiveRequest msg)
    {
        // msg.Query is treated as a file path here; if it is blank or the file does not exist, the
        // method returns silently.
        if (string.IsNullOrWhiteSpace(msg.Query) || !File.Exists(msg.Query)) return;

        string? image = null;
        bool cover = false;
        Invoke(() => { image = Dialogs.OpenImage("Izberi sliko za skin"); });
        if (image == null) return;

        try
        {
            await Task.Run(new SkinApplyJob { Owner = this, msg = msg, image = image, cover = cover }.ApplySkin);
            PostToWeb("skinDone", new { message = "Skin narejen — varnostna kopija shranjena." });
        }
        catch (Exception ex)
        {
            PostToWeb("editorError", new { message = ex.Message });
        }
    }

    // ── Pregled mod mape ────────────────────────────────────────────────────
    private async Task HandleModScanAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path)) return;
        await RunCancellableAsync(async ct =>
        {
            // Each progress line from the scan is forwarded to the page as a separate scanProgress
            // message before scanDone arrives.
            var result = await BridgeApi.ScanModFolder(
                msg.Path,
                new Progress<string>(line => PostToWeb("scanProgress", new { message = line })),
                ct);
            PostToWeb("scanDone", result);
        });
    }

    // ── Iskanje v arhivu ────────────────────────────────────────────────────
    private async Task SearchArchiveAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path) || string.IsNullOrWhiteSpace(msg.Query)) return;
        await RunCancellableAsync(async ct =>
        {
            var result = await BridgeApi.SearchArchive(msg.Path, msg.Query, msg.Format, ct);
            PostToWeb("searchDone", result);
        });
    }
    
    // ── YTD save ─────────────────────────────────────────────────────────
    private async Task EditYtdAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Query) ||
            !File.Exists(msg.Query)) return;

        // A Format of "add" (in any letter case) selects adding an image; any other value means
        // removing the texture named in msg.Texture.
        bool add = string.Equals(msg.Format, "add", StringComparison.OrdinalIgnoreCase);
        string? image = null;
        if (add)
        {
            Invoke(() => { image = Dialogs.OpenImage("Izberi sliko za dodajanje v .ytd"); });
            if (image == null) return;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(msg.Texture)) return;
        }

        try
        {
            await Task.Run(() =>
            {
                // In remove mode image is still null; the null-forgiving operator only silences
                // the compiler warning.
                new YtdEditJob { Owner = this, msg = msg, image = image!, add = add }.WriteTexture();
            });
            PostToWeb("ytdDone", new { message = $"Tekstura {(add ? "dodana" : "odstranjena")} — testiraj .ytd v FiveM." });
        }
        catch (Exception ex)
        {
            PostToWeb("editorError", new { message = ex.Message });
        }
    }

    // ── Editor save ─────────────────────────────────────────────────────────
    private async Task SaveEditsAsync(ArchiveRequest msg)
    {
        if (string.IsNullOrWhiteSpace(msg.Path) ||
            msg.Edits == null) return;

        // The format is lowercased so the filter switch matches, for example "GXT2" becomes
        // "gxt2"; a blank format falls back to "rpf".
        string format = string.IsNullOrWhiteSpace(msg.Format)
            ? "rpf"
            : msg.Format.ToLowerInvariant();

        string? outPath = null;
        Invoke(() =>
        {
            // The suggested name keeps the source name and adds a suffix, so "mods.rpf" becomes
            // "mods_novo". An unknown format such as "dat" gets the filter ("DAT (*.dat)",
            // "*.dat").
            outPath = Dialogs.SaveFile(
                "Shrani spremenjeno datoteko",
                Path.GetFileNameWithoutExtension(msg.Path) + "_novo",
                format == "rpf"
                    ? new[] { ("RPF arhiv (*.rpf)", "*.rpf") }
                    : format switch
                    {
                        "gxt2" => new[] { ("GTA V text (*.gxt2)", "*.gxt2") },
                        "gxt" => new[] { ("GTA SA/III/VC (*.gxt)", "*.gxt") },
                        "fxt" => new[] { ("FXT (*.fxt)", "*.fxt") },
                        "mo" => new[] { ("Gettext (*.mo)", "*.mo") },
                        _ => new[] { ($"{format.ToUpperInvariant()} (*.{format})", $"*.{format}") },
                    });
        });

        if (outPath == null) return;

        // Convert the edits from the page to pipeline records
        var edits = msg.Edits
            .Select(e => new ArchiveEdit(e.LogicalPath, e.Src, e.Delete))
            .ToList();

        try
        {
            // ArchiveEditor.Save reads the file at msg.Path, applies the converted edits and
            // writes the result to the chosen outPath.
            var result = await Task.Run(() => ArchiveEditor.Save(msg.Path, edits, outPath));

            // The result is wrapped in an anonymous object, so the page reads it from a "result"
            // property rather than from the top level.
            PostToWeb("saveDone", new { result });
        }
        catch (Exception ex)
        {
            PostToWeb("editorError", new { message = ex.Message });
        }
    }
}
