using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Causeway;

/// <summary>
/// Provider awareness, manifest-driven: load the provider list, detect which cloud roots exist on
/// this machine, and classify a scanned path against the known roots.
///
/// Data-driven on purpose — adding an adapter is a JSON entry, not a rebuild. Loads the live
/// manifest URL (4s timeout) with a local-cache-first fallback chain, so an offline machine never
/// stalls on startup.
///
/// Detection order (per adapter): env var > info-JSON > well-known per-user path >
/// user-profile directory match > volume-label scan.
/// </summary>
internal static class CloudProviders
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Fetch the live manifest, falling back to the on-disk cache → local snapshot → built-in
    /// default. Never throws. A successful fetch is also written back to the cache.
    /// </summary>
    public static async Task<ProviderManifest> LoadManifestAsync()
    {
        // An empty or missing setting skips the network entirely and goes straight to the local
        // chain.
        var url = System.Configuration.ConfigurationManager.AppSettings["ProviderManifestUrl"];
        if (!string.IsNullOrWhiteSpace(url))
        {
            try
            {
                // The 4-second timeout covers the whole request. A timeout surfaces as an
                // exception and lands in the catch below like any other failure.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                var json = await http.GetStringAsync(url.Trim());
                var manifest = Parse(json);
                // This also rejects a manifest whose Providers is null, because a property pattern
                // never matches through a null. An empty list is not cached and falls through to
                // local sources.
                if (manifest?.Providers is { Count: > 0 })
                {
                    // The raw response text is cached, not a re-serialization, so the cache holds
                    // exactly what was fetched.
                    TryWrite(CachePath, json); // keep the cache warm for offline starts
                    return manifest;
                }
            }
            catch { /* unreachable / malformed — fall through to local sources */ }
        }
        return LoadLocalManifest();
    }

    /// <summary>Local-only load: on-disk cache → bundled snapshot → built-in default. No network.</summary>
    public static ProviderManifest LoadLocalManifest()
    {
        // Prefer the on-disk cache — it tracks the latest fetch. The bundle is a fallback for a
        // machine with neither a network nor a cache (e.g. first run offline).
        foreach (var path in new[] { CachePath, BundledPath })
        {
            try
            {
                // A file that parses but lists no providers counts as missing, and the next source
                // is tried.
                if (File.Exists(path) && Parse(File.ReadAllText(path)) is { Providers.Count: > 0 } m)
                    return m;
            }
            catch { /* malformed — try the next source */ }
        }
        // When no source yields providers, Detect and ClassifyPath both find nothing.
        return new ProviderManifest();
    }

    /// <summary>
    /// Locate every known cloud root present on this machine. Returns one entry per adapter that
    /// resolved an existing path; an adapter can contribute more than one root. Duplicates by
    /// resolved path are dropped.
    /// </summary>
    public static IReadOnlyList<CloudRoot> Detect(ProviderManifest manifest)
    {
        // Candidates are collected in detection order before filtering. The dedupe below keeps the
        // first occurrence, so an earlier source decides the label. An info-JSON account label
        // beats a plain well-known path for the same folder.
        var roots = new List<CloudRoot>();
        foreach (var p in manifest.Providers)
        {
            foreach (var v in p.EnvVars)
                Add(roots, p.Name, Environment.GetEnvironmentVariable(v));

            foreach (var f in p.InfoJson)
                ReadInfoJson(roots, p.Name, Expand(f));

            foreach (var raw in p.Paths)
                Add(roots, p.Name, Expand(raw));

            if (!string.IsNullOrWhiteSpace(p.UserProfileGlob))
                ScanUserProfile(roots, p.Name, p.UserProfileGlob);

            foreach (var label in p.VolumeLabels)
                ScanVolumes(roots, p.Name, label, p.VolumeSubPath);
        }

        // Dedupe by normalized path; keep only paths that actually exist.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The normalized form is only the dedupe key; the stored Path keeps its original spelling.
        // "C:\Box\" and "C:\Box" collide, and the first one wins.
        return roots.Where(r => !string.IsNullOrWhiteSpace(r.Path)
                                && SafeExists(r.Path)
                                && seen.Add(Normalize(r.Path))).ToList();
    }

    /// <summary>
    /// Which provider a path belongs to, by regex match over its normalized (forward-slash) form.
    /// A path that sits under a detected root almost always embeds the root's name, so the match
    /// rules hold without per-location scraping. Returns null for a non-cloud path (local drive).
    /// </summary>
    public static string? ClassifyPath(ProviderManifest manifest, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Patterns in the manifest are written against forward slashes. Matching is case-sensitive
        // unless a pattern says otherwise.
        var norm = path.Replace('\\', '/');
        foreach (var p in manifest.Providers)
        {
            if (string.IsNullOrWhiteSpace(p.Match)) continue;
            try
            {
                // Providers are tried in manifest order, and the first matching pattern wins.
                if (System.Text.RegularExpressions.Regex.IsMatch(norm, p.Match))
                    return p.Name;
            }
            catch { /* bad pattern in the manifest — skip it */ }
        }
        return null;
    }

    private static ProviderManifest? Parse(string json) =>
        JsonSerializer.Deserialize<ProviderManifest>(json, JsonOpts);

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Causeway", "providers.json");

    private static string BundledPath => Path.Combine(AppContext.BaseDirectory, "providers.json");

    private static void TryWrite(string path, string content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        catch { /* caching is best-effort */ }
    }

    private static void Add(List<CloudRoot> roots, string provider, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            roots.Add(new CloudRoot(provider, path.Trim()));
    }

    /// <summary>
    /// A null entry becomes "", which Add and File.Exists then ignore.
    /// </summary>
    private static string Expand(string path) => Environment.ExpandEnvironmentVariables(path ?? "");

    private static bool SafeExists(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    private static string Normalize(string path)
    {
        // GetFullPath throws on malformed input. The raw string is then used as its own key.
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch { return path.TrimEnd('\\', '/'); }
    }

    /// <summary>Info-JSON shape: { "account": { "path": "C:\\…" }, … }.</summary>
    private static void ReadInfoJson(List<CloudRoot> roots, string provider, string file)
    {
        try
        {
            if (!File.Exists(file)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            // A non-object value or one without a string "path" is skipped, not treated as an
            // error.
            foreach (var entry in doc.RootElement.EnumerateObject())          // one per account
            {
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                if (entry.Value.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String)
                {
                    // Tag each account by its key so accounts are distinguishable in the list.
                    var label = entry.Name.Length > 0 ? provider + " (" + Capitalize(entry.Name) + ")" : provider;
                    Add(roots, label, p.GetString());
                }
            }
        }
        catch { /* missing / locked / unknown shape — not an error */ }
    }

    /// <summary>Match a *directory name* under the user profile, e.g. "Box-Box*" or "Nextcloud*".</summary>
    private static void ScanUserProfile(List<CloudRoot> roots, string provider, string glob)
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) return;
            foreach (var dir in Directory.EnumerateDirectories(home, glob))
                Add(roots, provider, dir);
        }
        catch { /* no profile / access denied */ }
    }

    /// <summary>
    /// Enumerate drives and match the volume label. A volume can hold its root in a sub-folder,
    /// selected by the adapter's VolumeSubPath.
    /// </summary>
    private static void ScanVolumes(List<CloudRoot> roots, string provider, string label, string? subPath)
    {
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (!string.Equals(d.VolumeLabel, label, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only drives whose label equals the adapter's label, ignoring case, reach
                    // this point.
                    var vol = d.RootDirectory.FullName;                       // e.g. "G:\"
                    var candidate = string.IsNullOrWhiteSpace(subPath)
                        ? vol
                        : Path.Combine(vol, subPath);                          // e.g. "G:\My Drive"
                    // Prefer the sub-path root; fall back to the bare volume root if it isn't
                    // present in this arrangement.
                    Add(roots, provider, SafeExists(candidate) ? candidate : vol);
                }
                catch { /* per-drive access errors are not fatal */ }
            }
        }
        catch { /* drive enumeration failure is not fatal */ }
    }

    /// <summary>
    /// Only the first character is changed: "work" becomes "Work" and "" stays "".
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
