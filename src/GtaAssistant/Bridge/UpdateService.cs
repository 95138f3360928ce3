/*
 * Wraps a Velopack UpdateManager that reads a web feed. TryPrepareUpdateAsync must run first,
 * because it stores any found update in _pending. PendingVersion reports that update, and
 * ApplyUpdateAsync downloads it and restarts into it.
 */
using Velopack;
using Velopack.Sources;

namespace Bridge;

internal sealed class UpdateService
{
    private const string Repo = "https://git.example/example-owner/gta-assistant";
    private readonly UpdateManager _mgr = new(new SimpleWebSource("https://updates.example"));
    private UpdateInfo? _pending;

    // Verzija najdene posodobitve (za UI obvestilo), ali null.
    public string? PendingVersion => _pending?.TargetFullRelease.Version.ToString();

    // Preveri vir posodobitev in vrne true, če je na voljo nova različica.
    public async Task<bool> TryPrepareUpdateAsync()
    {
        if (!_mgr.IsInstalled) return false; // brez namestitve (dev/portable) preskoči
        try
        {
            _pending = await _mgr.CheckForUpdatesAsync();
        }
        catch
        {
            // Because the assignment never completes, a failed check leaves _pending at its
            // previous value.
            return false; // brez omrežja / brez objav — nič drugega ne naredi
        }
        return _pending != null;
    }

    // Prenese posodobitev in ponovno zažene program v novi različici.
    public async Task ApplyUpdateAsync()
    {
        if (_pending is null) return;
        // If the download is cancelled after three minutes or fails, the exception reaches the
        // caller and the restart is never reached.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        await _mgr.DownloadUpdatesAsync(_pending, cancelToken: cts.Token);
        _mgr.ApplyUpdatesAndRestart(_pending);
    }
}
