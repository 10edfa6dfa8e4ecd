namespace Causeway;

/// <summary>Severity of an activity-log line; the window colours it.</summary>
public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error,
}
