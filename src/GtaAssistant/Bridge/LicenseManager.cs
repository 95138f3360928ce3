/*
 * Holds the app's licence status and keeps it in step with a licence server. A key is normalised,
 * posted with a hashed machine id to the server's verify endpoint, and on acceptance saved to a
 * file and the registry. Each accepted status is also written to a timestamped cache file.
 * RefreshFromCache restores Current from that cache at start-up, and ValidateAsync re-checks
 * online, falling back to the cache while it is inside its grace window. An explicit rejection
 * deletes the stored key and the cache together.
 */
using System.Net.Http.Json;
using GtaAssistant.Pipeline;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge;

/// <summary>
/// App-side licensing: the stored key is verified against <see cref="ApiBase"/>
/// (bound to this machine's hwid) and the last good status is cached locally so the
/// app keeps working offline for the granted grace period. <see cref="ApiBase"/> is
/// never empty, so licensing is always on.
/// </summary>
internal sealed class LicenseManager
{
    // The server address: GTA_ASSISTANT_API when set and not empty (e.g. the licence stand-in), else the built-in one.
    public static readonly string ApiBase = Environment.GetEnvironmentVariable("GTA_ASSISTANT_API") is { Length: > 0 } api ? api : "https://gta-assistant-api.example";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// These are web defaults (camelCase, case-insensitive), used to read responses and to write
    /// and read the cache file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- state ----
    public LicenseStatus Current { get; private set; } = new(true, "full", null, new[] { "skins", "server" });
    /// <summary>
    /// ApiBase is never empty, so this is true exactly when the current status is not ok.
    /// </summary>
    public bool Gated => ApiBase.Length > 0 && !Current.Ok;
    /// <summary>
    /// Reads the file or registry on every access; nothing is held in memory.
    /// </summary>
    public bool HasKey => ReadKey() is not null;
    public string? StoredKey => ReadKey();
    /// <summary>
    /// Shows the first 8 of the 32 hex characters that Hwid returns, plus an ellipsis, for display.
    /// </summary>
    public string HwidShort => Hwid()[..8] + "…";

    // An empty ApiBase grants every feature.
    public bool HasFeature(string name)
        => ApiBase.Length == 0 || (Current.Ok && Current.Features?.Contains(name) == true);

    // ---- local persistence + HKCU fallback ----
    private static string Dir => AppSettings.DataDir;
    private static string KeyPath => Path.Combine(Dir, "license.key");
    private static string CachePath => Path.Combine(Dir, "license.cache.json");
    private const string RegPath = @"Software\gta-assistant";

    // ---- API ----

    // At app start: restore the stored key's status from the local cache.
    public bool RefreshFromCache()
    {
        if (ApiBase.Length == 0) return true; // licensing disabled
        if (ReadKey() is null) return false;
        // When the cache is missing, stale or unreadable, Current keeps whatever value it already
        // had.
        if (TryCached(out var c)) { Current = c!; return true; }
        return false;
    }

    // Verify and store a key. Returns an error message, or null on success.
    public async Task<string?> VerifyKeyAsync(string key, CancellationToken ct = default)
    {
        if (ApiBase.Length == 0) return null; // licensing disabled
        // "  abcd-1234 " becomes "ABCD-1234". The length check, the request and the saved key all
        // use this form.
        key = key.Trim().ToUpperInvariant();
        if (key.Length < 8) return "Ključ je prekratek.";
        try
        {
            using var resp = await Http.PostAsJsonAsync(ApiBase + "/verify", new { key, hwid = Hwid() }, ct);
            // A body that is not JSON throws here and ends in the connection message below.
            var body = await resp.Content.ReadFromJsonAsync<VerifyResponse>(Json, ct);
            // Both a success status code and ok=true are required before anything is saved.
            if (resp.IsSuccessStatusCode && body?.Ok == true)
            {
                SaveKey(key);
                // Missing fields become tier "full" and features ["skins"]. A missing graceDays
                // arrives as 0, which TryCached raises to one day.
                Current = new LicenseStatus(true, body.Tier ?? "full", null,
                                     body.Features ?? new[] { "skins" }, body.GraceDays,
                                     body.Note, body.Created);
                // The cache timestamp taken here starts the offline grace window.
                SaveCache(Current);
                return null;
            }
            // explicit rejection: forget a locally-stored key so we stop retrying it
            if (body is { Ok: false }) ClearKey();
            // A null reason covers a missing body and maps to the generic message.
            return ReasonMessage(body?.Reason);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Any other failure, such as DNS, a refused connection or invalid JSON, gives this
            // connection message.
            return "Ni povezave s strežnikom. Preveri internet in poskusi znova.";
        }
    }

    /// <summary>
    /// Re-checks the stored key online and assigns Current on every path. Exceptions from the
    /// request and parsing are caught, and no cancellation token is taken.
    /// </summary>
    public async Task ValidateAsync()
    {
        if (ApiBase.Length == 0) return;
        var key = ReadKey();
        // ReasonMessage turns "nokey" into a prompt to enter a key.
        if (key is null) { Current = new LicenseStatus(false, "full", "nokey", null); return; }
        try
        {
            using var resp = await Http.PostAsJsonAsync(ApiBase + "/verify", new { key, hwid = Hwid() });
            var body = await resp.Content.ReadFromJsonAsync<VerifyResponse>(Json);
            if (resp.IsSuccessStatusCode && body?.Ok == true)
            {
                // Re-saving copies a key that was found only in the registry back into the file.
                SaveKey(key);
                Current = new LicenseStatus(true, body.Tier ?? "full", null,
                                     body.Features ?? new[] { "skins" }, body.GraceDays, body.Note, body.Created);
                SaveCache(Current);
                return;
            }
            int http = (int)resp.StatusCode;
            // Only a 4xx with an explicit ok=false counts as a denial. A 200 with ok=false, or a
            // 5xx, takes the cache path instead.
            if (http is >= 400 and < 500 && body is { Ok: false })
            {
                ClearKey(); // definitive "no" — don't keep offering to re-verify
                // A null reason becomes "denied", which ReasonMessage shows as the generic
                // message.
                Current = new LicenseStatus(false, "full", body.Reason ?? "denied", null);
            }
            else
            {
                // 5xx etc. — treat as transient, fall back to a recent cache
                if (!TryCached(out var c)) Current = new LicenseStatus(false, "full", "offline-expired", null);
                else Current = c! with { Reason = "offline" };
            }
        }
        catch
        {
            // Timeouts, network errors and unparsable bodies land here. A cached status keeps
            // Ok=true and only has its reason set to "offline".
            if (!TryCached(out var c)) Current = new LicenseStatus(false, "full", "offline-expired", null);
            else Current = c! with { Reason = "offline" };
        }
    }

    // ---- offline cache (valid for the status' grace period) ----

    private sealed record CachedStatus(LicenseStatus Status, DateTimeOffset At);

    /// <summary>
    /// Errors are swallowed, so a failed write only means the next TryCached returns false.
    /// </summary>
    private static void SaveCache(LicenseStatus s)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(new CachedStatus(s, DateTimeOffset.UtcNow), Json));
        }
        catch { }
    }

    private static bool TryCached(out LicenseStatus? s)
    {
        s = null;
        try
        {
            if (!File.Exists(CachePath)) return false;
            var c = JsonSerializer.Deserialize<CachedStatus>(File.ReadAllText(CachePath), Json);
            // A cached status that is not ok is never restored.
            if (c is null || !c.Status.Ok) return false;
            // With GraceDays 7 the cache is usable for 7 days after At. With GraceDays 0 or less
            // it is usable for 1 day.
            var grace = TimeSpan.FromDays(Math.Max(1, c.Status.GraceDays));
            // Fallbacks never rewrite the cache, so offline use cannot stretch the window past the
            // last successful verify.
            if (DateTimeOffset.UtcNow - c.At > grace) return false;
            s = c.Status;
            return true;
        }
        catch { return false; }
    }

    // ---- key storage: license.key in the data directory, falls back to HKCU ----

    private static string? ReadKey()
    {
        // The file wins. A missing, empty or whitespace-only file falls through to the registry
        // value.
        try { if (File.Exists(KeyPath)) { var t = File.ReadAllText(KeyPath).Trim(); if (t.Length > 0) return t; } } catch { }
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(RegPath);
            // A value that is not a string, or is an empty string, yields null.
            return rk?.GetValue("key") as string is { Length: > 0 } v ? v : null;
        }
        catch { return null; }
    }

    private static void SaveKey(string key)
    {
        // The two stores are written independently, so one can succeed when the other fails.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(KeyPath, key); } catch { }
        try { using var rk = Registry.CurrentUser.CreateSubKey(RegPath); rk?.SetValue("key", key); } catch { }
    }

    private static void ClearKey()
    {
        try { if (File.Exists(KeyPath)) File.Delete(KeyPath); } catch { }
        // The cache is deleted as well, so neither RefreshFromCache nor a fallback can restore the
        // rejected status.
        try { if (File.Exists(CachePath)) File.Delete(CachePath); } catch { }
        // Passing false lets a missing value pass without an exception.
        try { using var rk = Registry.CurrentUser.OpenSubKey(RegPath, true); rk?.DeleteValue("key", false); } catch { }
    }

    // ---- machine id & friendly messages ----

    private static string Hwid()
    {
        string raw;
        try
        {
            using var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = rk?.GetValue("MachineGuid") as string ?? "";
        }
        catch { raw = ""; }
        // Without a MachineGuid, the id comes from the machine and user names, so it changes when
        // the user changes.
        if (string.IsNullOrEmpty(raw)) raw = Environment.MachineName + "|" + Environment.UserName;
        // The fixed prefix makes this hash differ from a plain SHA-256 of the same raw id.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes("gta-assistant|" + raw));
        // SHA-256 gives 32 bytes, which is 64 hex characters, and only the first 32 are kept.
        return Convert.ToHexString(h)[..32];
    }

    /// <summary>
    /// Maps server reason codes to the user-facing messages. Null or unrecognised codes get the
    /// default text.
    /// </summary>
    public static string ReasonMessage(string? reason) => reason switch
    {
        "unknown"  => "Ta ključ ne obstaja.",
        "revoked"  => "Ta ključ je bil preklican.",
        "bound"    => "Ta ključ je že vezan na drug računalnik. Lastnik ga mora sprostiti.",
        "offline-expired" => "Preverjanje ni bilo mogoče že več dni. Poveži se z internetom.",
        "nokey"    => "Vnesi svoj licenčni ključ.",
        "bad-request" => "Napačna zahteva.",
        _          => "Ključ ni bil sprejet.",
    };

    // ---- response DTOs ----

    public sealed record LicenseStatus(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("tier")] string Tier,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("features")] string[]? Features,
        [property: JsonPropertyName("graceDays")] int GraceDays = 7,
        [property: JsonPropertyName("note")] string? Note = null,
        [property: JsonPropertyName("created")] long? Created = null);
    /// <summary>
    /// GraceDays has no default here, so a response without it deserialises as 0.
    /// </summary>
    private sealed record VerifyResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("tier")] string? Tier,
        [property: JsonPropertyName("features")] string[]? Features,
        [property: JsonPropertyName("graceDays")] int GraceDays,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("note")] string? Note = null,
        [property: JsonPropertyName("created")] long? Created = null);
}
