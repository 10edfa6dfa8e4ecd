/*
 * Resolves a relative directory path against a list of allowed base directories and reports where
 * it landed. BuildAllowedBases turns configured and detected roots into full paths with trailing
 * separators trimmed and duplicates removed. ResolveAsync runs ResolveCore on the thread pool
 * under a two-slot semaphore and a time budget. ResolveCore validates the path, checks a shared
 * cache guarded by CacheGate, then tries candidate spellings under each base in order. It accepts
 * either an existing directory or the single sibling whose name is the leaf plus a dot suffix.
 */
using System.Diagnostics;

namespace Causeway;

internal static class DirectoryResolver
{
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Once the cache grows past this count, AddCache evicts the entries with the oldest SeenUtc.
    /// </summary>
    private const int MaxCacheEntries = 256;
    private static readonly object CacheGate = new();
    /// <summary>
    /// At most two ResolveCore workers run at once. A worker that overran its budget keeps its slot
    /// until it actually finishes.
    /// </summary>
    private static readonly SemaphoreSlim ResolutionSlots = new(2, 2);
    /// <summary>
    /// Keys combine the ordered base list with the normalized relative path. A cache hit refreshes
    /// SeenUtc, so eviction removes the least recently seen entry.
    /// </summary>
    private static readonly Dictionary<string, (string Path, DateTimeOffset SeenUtc)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Order matters: the configured root comes first, and ResolveCore returns the first match in
    /// base order. Blank or unresolvable roots are skipped, and duplicates are compared ignoring
    /// case.
    /// </summary>
    public static IReadOnlyList<string> BuildAllowedBases(string configuredRoot, IEnumerable<string> detectedRoots)
    {
        var bases = new List<string>();
        Add(configuredRoot);
        foreach (var detected in detectedRoots) Add(detected);
        return bases;

        void Add(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return;
            AddPath(root);
        }

        void AddPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Trailing separators are trimmed so that duplicate detection and the containment
            // prefix checks compare root forms consistently. A drive root keeps its separator,
            // since "C:" alone means the current folder on that drive.
            try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim())); }
            catch { return; }
            if (path.Length == 0 || bases.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
            bases.Add(path);
        }
    }

    /// <summary>
    /// Waiting for a slot and running the resolution share one budget. With the default one second,
    /// a 300 ms wait leaves 700 ms for ResolveCore before a timeout result is returned.
    /// </summary>
    public static async Task<DirectoryResolution> ResolveAsync(string relative, IReadOnlyList<string> allowedBases, TimeSpan? budget = null)
    {
        var limit = budget ?? DefaultBudget;
        var timer = Stopwatch.StartNew();
        if (!await ResolutionSlots.WaitAsync(limit).ConfigureAwait(false)) return Timeout(relative, timer);
        // Tracks whether this method still owns the semaphore slot, so it is released exactly
        // once.
        var releaseHere = true;
        try
        {
            var remaining = limit - timer.Elapsed;
            if (remaining <= TimeSpan.Zero) return Timeout(relative, timer);
            // Directory.Exists and enumeration are synchronous and can block, so they run off the
            // caller's thread where the delay race can abandon them.
            var work = Task.Run(() => ResolveCore(relative, allowedBases));
            if (await Task.WhenAny(work, Task.Delay(remaining)).ConfigureAwait(false) == work)
                return await work.ConfigureAwait(false);

            // The worker may still be inside Directory.Exists. Keep
            // the slot until it returns, rather than accumulating more.
            releaseHere = false;
            // The continuation runs once the worker completes, whether it succeeded or faulted,
            // and only then frees the slot.
            _ = work.ContinueWith(_ => ResolutionSlots.Release(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return Timeout(relative, timer);
        }
        finally
        {
            if (releaseHere) ResolutionSlots.Release();
        }
    }

    /// <summary>
    /// Elapsed time here includes the wait for a slot.
    /// </summary>
    private static DirectoryResolution Timeout(string relative, Stopwatch timer)
        => new(null, null, NormalizeForDisplay(relative), true, false, false, false, Math.Round(timer.Elapsed.TotalMilliseconds, 1));

    internal static DirectoryResolution ResolveCore(string relative, IReadOnlyList<string> allowedBases)
    {
        var timer = Stopwatch.StartNew();
        // An invalid relative path is reported as blocked, not just as not found.
        if (!TryNormalizeRelative(relative, out var normalized))
            return Finish(null, null, NormalizeForDisplay(relative), false, true, false, false, timer);

        var normalizedBases = allowedBases.Select(TryFullPath).Where(p => p is not null).Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (normalizedBases.Length == 0)
            return Finish(null, null, normalized, false, false, false, false, timer);

        // The key depends on base order, so the same bases listed in another order get separate
        // entries.
        var cacheKey = string.Join("|", normalizedBases) + "::" + normalized;
        lock (CacheGate)
        {
            if (Cache.TryGetValue(cacheKey, out var hit))
            {
                // A cached path is re-checked for existence and containment before reuse. A stale
                // entry is dropped and the full search runs.
                if (SafeDirectoryExists(hit.Path) && IsWithinAny(hit.Path, normalizedBases))
                {
                    Cache[cacheKey] = (hit.Path, DateTimeOffset.UtcNow);
                    return Finish(hit.Path, FindContainingBase(hit.Path, normalizedBases), normalized, false, false, false, true, timer);
                }
                Cache.Remove(cacheKey);
            }
        }

        // A blocked result is reported only if every candidate escaped the bases and none landed
        // inside.
        var blocked = false;
        var attemptedInside = false;
        foreach (var baseDir in normalizedBases)
        {
            foreach (var candidate in BuildRelativeCandidates(normalized, baseDir))
            {
                var full = TryFullPath(Path.Combine(baseDir, candidate));
                // For example, "..\..\x" under a shallow base resolves outside every base and is
                // skipped.
                if (full is null || !IsWithinAny(full, normalizedBases)) { blocked = true; continue; }
                attemptedInside = true;
                var matched = MatchExactOrSuffixed(full, normalizedBases, out var ambiguous, out var suffixMatched);
                // Ambiguity ends the search at once, even if a later base could have matched.
                if (ambiguous) return Finish(null, null, candidate, false, false, true, false, timer);
                if (matched is not null)
                {
                    // Suffix matches are not cached, so later calls search again and can notice a
                    // second sibling.
                    if (!suffixMatched) AddCache(cacheKey, matched);
                    return Finish(matched, FindContainingBase(matched, normalizedBases), candidate, false, false, false, false, timer);
                }
            }
        }

        return Finish(null, null, normalized, false, blocked && !attemptedInside, false, false, timer);
    }

    internal static bool IsWithinAny(string path, IReadOnlyList<string> allowedBases)
    {
        var full = TryFullPath(path);
        if (full is null) return false;
        // The trailing separator stops "C:\Data" from matching "C:\Database". Roots were already
        // trimmed of trailing slashes, except a drive root's, so an exact match covers the root itself.
        return allowedBases.Select(TryFullPath).Where(p => p is not null).Any(root => string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root!.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds candidates from the path as given, from the path with a repeated first segment
    /// collapsed, and from each with leading segments equal to the base's folder name stripped. For
    /// base C:\Work\proj and "proj\proj\src", this yields "proj\proj\src", "proj\src" and "src".
    /// </summary>
    private static IEnumerable<string> BuildRelativeCandidates(string normalized, string baseDir)
    {
        var candidates = new List<string>();
        Add(normalized);
        Add(CollapseDuplicatedLeadingAnchor(normalized));

        var baseName = Path.GetFileName(baseDir.TrimEnd('\\', '/'));
        // Iterates a snapshot because Add appends to the list during the loop.
        foreach (var original in candidates.ToArray())
        {
            var candidate = original;
            while (!string.IsNullOrEmpty(baseName) && FirstSegment(candidate).Equals(baseName, StringComparison.OrdinalIgnoreCase))
            {
                var split = candidate.IndexOf('\\');
                // A lone segment equal to the base name is kept as is.
                if (split < 0) break;
                candidate = candidate[(split + 1)..];
                Add(candidate);
            }
        }

        return candidates;

        void Add(string value)
        {
            value = value.TrimStart('\\');
            if (value.Length > 0 && !candidates.Contains(value, StringComparer.OrdinalIgnoreCase))
                candidates.Add(value);
        }
    }

    /// <summary>
    /// Dot segments are left alone, so "..\..\x" keeps its depth and is never shortened to "..\x".
    /// </summary>
    private static string CollapseDuplicatedLeadingAnchor(string relative)
    {
        var parts = relative.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] == "." || parts[0] == ".." || !parts[0].Equals(parts[1], StringComparison.OrdinalIgnoreCase))
            return relative;
        return string.Join("\\", parts.Skip(1));
    }

    private static string FirstSegment(string path)
    {
        var index = path.IndexOf('\\');
        return index < 0 ? path : path[..index];
    }

    /// <summary>
    /// If the exact directory is missing, looks in its parent for directories named leaf plus "."
    /// and anything after it, such as "reports.old" for "reports". Exactly one inside the bases is
    /// accepted, and two or more mark the result ambiguous.
    /// </summary>
    private static string? MatchExactOrSuffixed(string candidate, IReadOnlyList<string> allowedBases, out bool ambiguous, out bool suffixMatched)
    {
        ambiguous = false;
        suffixMatched = false;
        if (SafeDirectoryExists(candidate)) return candidate;

        var parent = Path.GetDirectoryName(candidate);
        var leaf = Path.GetFileName(candidate);
        // A leaf of "." or ".." has no sibling to match, so it yields nothing.
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(leaf) || !SafeDirectoryExists(parent) || leaf is "." or "..") return null;
        try
        {
            // Counting stops at two matches.
            var matches = Directory.EnumerateDirectories(parent, leaf + ".*", SearchOption.TopDirectoryOnly)
                .Where(match => Path.GetFileName(match).StartsWith(leaf + ".", StringComparison.OrdinalIgnoreCase))
                .Where(match => IsWithinAny(match, allowedBases))
                .Take(2).ToArray();
            // Each returned name is filtered again by an explicit case-insensitive prefix check
            // before it can count.
            if (matches.Length == 1) { suffixMatched = true; return TryFullPath(matches[0]); }
            ambiguous = matches.Length > 1;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// ".." segments pass here; ResolveCore rejects escapes later through IsWithinAny.
    /// </summary>
    private static bool TryNormalizeRelative(string relative, out string normalized)
    {
        normalized = NormalizeForDisplay(relative);
        if (normalized.Length == 0 || Path.IsPathRooted(normalized) || normalized.IndexOf('\0') >= 0)
            return false;
        var invalidChars = Path.GetInvalidFileNameChars();
        foreach (var part in normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            if (part is not "." and not ".." && part.IndexOfAny(invalidChars) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Null becomes empty. Forward slashes become backslashes, then surrounding whitespace and
    /// outer backslashes are removed.
    /// </summary>
    private static string NormalizeForDisplay(string relative) => (relative ?? string.Empty).Replace('/', '\\').Trim().Trim('\\');

    /// <summary>
    /// Returns null if GetFullPath throws, and callers treat that as unresolvable. A relative input
    /// resolves against the current directory.
    /// </summary>
    private static string? TryFullPath(string path)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return null; }
    }

    private static bool SafeDirectoryExists(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    /// <summary>
    /// The longest base is tried first, so with nested bases the innermost one containing the path
    /// is reported.
    /// </summary>
    private static string? FindContainingBase(string path, IReadOnlyList<string> bases)
        => bases.OrderByDescending(b => b.Length).FirstOrDefault(b => IsWithinAny(path, [b]));

    private static void AddCache(string key, string path)
    {
        lock (CacheGate)
        {
            Cache[key] = (path, DateTimeOffset.UtcNow);
            // Usually removes one entry, found by scanning all entries for the oldest SeenUtc.
            while (Cache.Count > MaxCacheEntries)
            {
                var oldest = Cache.OrderBy(x => x.Value.SeenUtc).First().Key;
                Cache.Remove(oldest);
            }
        }
    }

    private static DirectoryResolution Finish(string? fullPath, string? matchedBase, string? relative,
        bool timedOut, bool blocked, bool ambiguous, bool fromCache, Stopwatch timer)
    {
        timer.Stop();
        // Elapsed milliseconds are rounded to one decimal place.
        return new DirectoryResolution(fullPath, matchedBase, relative, timedOut, blocked, ambiguous, fromCache,
            Math.Round(timer.Elapsed.TotalMilliseconds, 1));
    }
}
