namespace Causeway;

/// <summary>Diagnostic outcome of an Explorer invocation attempt. Fields:
/// <list type="bullet">
/// <item><c>LaunchedNew</c> = a fresh <c>explorer.exe</c> process was spawned;</item>
/// <item><c>WindowFound</c> = a suitable Explorer window was located (existing or
///   newly opened) before the timeout;</item>
/// <item><c>Focused</c> = we successfully requested foreground focus.</item>
/// <item><c>ElapsedMs</c> = how long the whole operation took.</item>
/// </list></summary>
internal sealed record ExplorerLaunchResult(
    bool LaunchedNew,
    bool WindowFound,
    bool Focused,
    double ElapsedMs);
