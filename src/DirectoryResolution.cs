namespace Causeway;

/// <summary>
/// Result from a directory resolution attempt.
/// </summary>
internal sealed record DirectoryResolution(
    string FullPath,
    string MatchedBase,
    string RelativePath,
    bool TimedOut,
    bool Blocked,
    bool Ambiguous,
    bool FromCache,
    double ElapsedMs
);
