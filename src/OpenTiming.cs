namespace Causeway;

/// <summary>
/// Appends one line per stage of an open request to open-timing.log, beside the manifest cache,
/// so a slow open can be traced afterwards. Best-effort: it never throws.
/// </summary>
internal static class OpenTiming
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Causeway", "open-timing.log");

    public static void Mark(OpenRequest request, string stage, string? detail, double? elapsedMs)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {request.Id}  {stage}  {detail ?? "-"}  {(elapsedMs is { } ms ? Math.Round(ms, 1) + " ms" : "-")}{Environment.NewLine}";
        try
        {
            // Marks from concurrent requests must not interleave within a line.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch { /* timing is diagnostic only */ }
    }
}
