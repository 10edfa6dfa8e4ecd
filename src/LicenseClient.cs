using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Causeway;

/// <summary>
/// Talks to the licensing worker and caches the token locally so Causeway can run
/// fully offline once activated.
/// </summary>
internal static class LicenseClient
{
    /// <summary>
    /// Trailing slashes are trimmed so appended paths such as "/license" never produce a double
    /// slash.
    /// </summary>
    private static string ApiBase =>
        (System.Configuration.ConfigurationManager.AppSettings["LicensingApiBase"]
         ?? "https://seltavo.com/api/causeway").TrimEnd('/');

    /// <summary>
    /// One client serves every call; the 10-second timeout sends an unreachable server into the
    /// catch, returning false instead of waiting.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Field names in any casing bind to the record properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Disk path of the cached Causeway token.</summary>
    public static string LicenseFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Causeway", "license.json");

    /// <summary>Returns the cached token, or null if none. Format: "payload.signature".</summary>
    public static string? LoadCachedToken()
    {
        // A missing, unreadable or malformed file all give null, the same as never activated.
        try
        {
            return File.Exists(LicenseFile)
                ? JsonSerializer.Deserialize<Cached>(File.ReadAllText(LicenseFile), Json)?.Token
                : null;
        }
        catch { return null; }
    }

    /// <summary>Activate this install with an org key. Returns true and caches the token on success.</summary>
    public static async Task<bool> ActivateAsync(string installId, string orgKey, string appVersion)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { installId, orgKey, appVersion });
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync($"{ApiBase}/license/activate", content);
            return resp.IsSuccessStatusCode && CacheFrom(await resp.Content.ReadAsStringAsync());
        }
        catch { return false; }
    }

    /// <summary>Re-poll the server for current state (called when online). Updates the cached token.</summary>
    public static async Task<bool> RefreshAsync(string installId, string orgKey)
    {
        try
        {
            // Both values are escaped so characters such as & or = in a key cannot break the query
            // string.
            var url = $"{ApiBase}/license?installId={Uri.EscapeDataString(installId)}&orgKey={Uri.EscapeDataString(orgKey)}";
            return CacheFrom(await Http.GetStringAsync(url));
        }
        catch { return false; }
    }

    /// <summary>True if the given company is on the Free-for-your-company allowlist. Online only.</summary>
    public static async Task<bool> FreeForHubAsync(string installId, string hub)
    {
        try
        {
            var url = $"{ApiBase}/license/hub?installId={Uri.EscapeDataString(installId)}&hub={Uri.EscapeDataString(hub)}";
            // An allowlisted company comes back as a licensed token and is cached like an
            // activation; any other answer or error gives false.
            return CacheFrom(await Http.GetStringAsync(url));
        }
        catch { return false; }
    }

    /// <summary>Start this device's free trial.</summary>
    public static async Task<bool> StartEvalAsync(string installId, string email)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { installId, email });
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync($"{ApiBase}/eval", content);
            return resp.IsSuccessStatusCode && CacheFrom(await resp.Content.ReadAsStringAsync());
        }
        catch { return false; }
    }

    /// <summary>Persist a token from a server response if it carries a valid licensed token.</summary>
    private static bool CacheFrom(string body)
    {
        try
        {
            var res = JsonSerializer.Deserialize<LicenseResp>(body, Json);
            // A missing flag or blank token returns false before any write, so a failed refresh or
            // a refused activation leaves the previously cached token in place for offline use.
            if (res is null || !res.Licensed || string.IsNullOrWhiteSpace(res.Token)) return false;
            // Creates the Causeway folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile)!);
            File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new Cached(res.Token)));
            return true;
        }
        catch { return false; }
    }

    private sealed record LicenseResp(bool Licensed, string? Token);
    private sealed record Cached(string Token);
}
