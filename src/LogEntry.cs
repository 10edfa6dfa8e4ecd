/*
 * Holds one activity-log line (local timestamp, level, category and message) and builds entries
 * from raw status text. Classify lowercases the text and walks two ordered keyword chains, where
 * the first matching substring decides the level and then the category.
 */
namespace Causeway;

/// <summary>One activity-log line — colored by level, filterable by category.</summary>
public sealed class LogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string TimeText => Timestamp.ToString("HH:mm:ss");
    public LogLevel Level { get; init; } = LogLevel.Info;
    public string LevelText => Level switch
    {
        LogLevel.Success => "Success",
        LogLevel.Warning => "Warning",
        LogLevel.Error => "Error",
        _ => "Info",
    };
    public string Category { get; init; } = "General";
    public string Message { get; init; } = "";

    /// <summary>
    /// Left-aligns the level in 7 characters and the category in 10 so lines form columns; longer
    /// values push the columns right rather than being cut.
    /// </summary>
    public override string ToString() => $"{TimeText}  {LevelText,-7}  {Category,-10}  {Message}";

    /// <summary>Classify a raw status line by its wording, so every existing Status(...) call
    /// gets a level and a category without rewriting each one.</summary>
    public static LogEntry Classify(string message)
    {
        // A null message becomes an empty string, which matches no keyword and so yields Info and
        // General.
        var m = message ?? "";
        var t = m.ToLowerInvariant();

        // The order decides ties: error wording wins over warning wording. For example,
        // "Disconnected." contains "connected." but matches "disconnected" first, so it is a
        // Warning, not a Success.
        LogLevel level =
            (t.Contains("error") || t.Contains("could not") || t.Contains("couldn't") || t.Contains("failed") || t.Contains("cannot")) ? LogLevel.Error
            : (t.Contains("blocked") || t.Contains("refused") || t.Contains("unlicensed") || t.Contains("not found")
               || t.Contains("no cloud") || t.Contains("no server") || t.Contains("cancelled") || t.Contains("unrecognized")
               || t.Contains("lost") || t.Contains("not paired") || t.Contains("did not connect")
               || t.Contains("disconnected") || t.Contains("not connected")) ? LogLevel.Warning
            : (t.Contains("connected.") || t.Contains("licensed:") || t.Contains("paired") || t.Contains("opening:")
               || t.Contains("saved root") || t.Contains("files root set") || t.Contains("downloaded")) ? LogLevel.Success
            : LogLevel.Info;

        // This chain is also first-match. "Pairing code ready" is filed under Test before the
        // "pair" check, and "Licensed: org" under License via "licens".
        string category =
            (t.Contains("test mode") || t.Contains("pairing code") || t.Contains("causeway/try")) ? "Test"
            : (t.Contains("licens") || t.Contains("eval")) ? "License"
            : (t.Contains("pair") || t.Contains("hub anchor") || t.Contains("unrecognized link")) ? "Pairing"
            : (t.Contains("update") || t.Contains("downloaded")) ? "Update"
            : (t.Contains("connect") || t.Contains("offline") || t.Contains("disconnect")) ? "Connection"
            : (t.Contains("open") || t.Contains("locate") || t.Contains("root") || t.Contains("detected") || t.Contains("cloud") || t.Contains("folder")) ? "Files"
            : "General";

        return new LogEntry { Level = level, Category = category, Message = m };
    }
}
