using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Causeway;

/// <summary>
/// Makes a requested folder appear in FRONT of the user.
///
/// The flow:
///   1. Enumerate existing Explorer top-level windows through Shell.Application
///      (pure COM, no process launch) and find an exact document-folder match.
///   2. Found          -> ask Windows for focus on that exact HWND: restore if
///                        minimized, allow the focus grab, then
///                        BringWindowToTop + SetForegroundWindow.
///   3. Not found      -> launch Explorer exactly once (new window), then retry
///                        enumeration briefly until it appears and focus it.
///
/// Never keeps a window always-on-top: this is a one-shot focus acquisition.
/// </summary>
internal static class ExplorerLauncher
{
    // ---------------------------------------------------------------- Win32

    private const int SW_RESTORE = 9;
    private const int SW_SHOW = 5;
    private const uint ASFW_ANY = 0xFFFFFFFF;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint dwProcessId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    // ---------------------------------------------------------------- public API

    public static async Task<ExplorerLaunchResult> OpenFolderInFocusAsync(string path, OpenRequest request)
    {
        var total = Stopwatch.StartNew();

        // 1) Does a window for this exact folder already exist?
        var sw = Stopwatch.StartNew();
        var hwnd = FindExplorerWindow(path);
        sw.Stop();
        OpenTiming.Mark(request, hwnd == IntPtr.Zero ? "explorer-existing-window-miss" : "explorer-existing-window-found", null, sw.Elapsed.TotalMilliseconds);

        var launchedNew = false;
        if (hwnd == IntPtr.Zero)
        {
            // 2) Not open yet — launch exactly once. The COM object only learns
            // about a new window once Explorer actually registers one, so we
            // poll (bounded) for it instead of racing it.
            try
            {
                // Quotes are stripped and the path is wrapped in one pair, so a path with spaces
                // stays one argument and cannot close its own quoting early.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path.Replace("\"", string.Empty) + "\"") { UseShellExecute = true })?.Dispose();
                launchedNew = true;
                OpenTiming.Mark(request, "explorer-launch-requested", null, null);
            }
            catch (Exception ex)
            {
                OpenTiming.Mark(request, "explorer-launch-failed", ex.GetType().Name, null);
            }

            // Polls at most 25 times at 120 ms, about 3 s in all. It also runs when the launch
            // threw, so a window that appears anyway is still picked up.
            for (var attempt = 0; attempt < 25 && hwnd == IntPtr.Zero; attempt++)
            {
                await Task.Delay(120);
                hwnd = FindExplorerWindow(path);
            }
        }

        var focused = false;
        if (hwnd != IntPtr.Zero)
        {
            focused = ForceForeground(hwnd);
            // Reports total elapsed since the call began, not just the focus step.
            OpenTiming.Mark(request, focused ? "explorer-focused" : "explorer-focus-best-effort", null, total.Elapsed.TotalMilliseconds);
        }
        else
        {
            OpenTiming.Mark(request, "explorer-window-not-observed", null, total.Elapsed.TotalMilliseconds);
        }

        total.Stop();
        // Best-effort: a window existing/finding is the observable part; true OS
        // foreground acquisition can still be gated by Windows focus rules, so we
        // report `focused` separately and never claim opened==focused.
        return new ExplorerLaunchResult(launchedNew, hwnd != IntPtr.Zero, focused, Math.Round(total.Elapsed.TotalMilliseconds, 1));
    }

    // ---------------------------------------------------------------- window finding

    /// <summary>
    /// Walks open Explorer shell windows via Shell.Application and returns the
    /// HWND whose document folder matches `path`. Uses COM only — no process
    /// launch, nothing opened externally. Returns IntPtr.Zero when absent.
    /// </summary>
    private static nint FindExplorerWindow(string path)
    {
        var target = NormalizePath(path);
        if (target.Length == 0) return IntPtr.Zero;

        object? shell = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return IntPtr.Zero;
            shell = Activator.CreateInstance(shellType);
            if (shell == null) return IntPtr.Zero;

            dynamic windows = ((dynamic)shell).Windows();
            int count = windows.Count;

            for (var i = 0; i < count; i++)
            {
                try
                {
                    dynamic? win = windows.Item(i);
                    if (win == null) continue;

                    string? docPath = null;
                    // Document folder: which folder this Explorer window is showing.
                    try
                    {
                        docPath = (string?)win.Document?.Folder?.Self?.Path;
                    }
                    catch { /* some windows (Desktop, search) have no document folder */ }

                    if (string.IsNullOrEmpty(docPath))
                    {
                        // Fall back to the location URL (file:///C:/...).
                        try
                        {
                            string? url = (string?)win.LocationURL;
                            if (!string.IsNullOrEmpty(url) && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                            {
                                docPath = new Uri(url).LocalPath;
                            }
                        }
                        catch { }
                    }

                    if (!string.IsNullOrEmpty(docPath) && NormalizePath(docPath) == target)
                    {
                        // HWND comes back from COM as a number and goes through long so it
                        // converts to nint on any bitness.
                        return (IntPtr)(long)win.HWND;
                    }
                }
                catch { /* one window failing must not abort the scan */ }
            }
        }
        catch { /* Shell.Application unavailable — treat as no match, caller launches */ }
        finally
        {
            if (shell != null)
            {
                // In finally so the Shell.Application object is released on every early return and
                // exception path.
                try { Marshal.FinalReleaseComObject(shell); } catch { }
            }
        }

        return IntPtr.Zero;
    }

    private static string NormalizePath(string path)
    {
        try
        {
            // Both sides of the match go through this, so "C:\Foo\" and "c:\foo" both become
            // "c:\foo". A drive root "C:\" becomes "c:" on both sides, so it still matches.
            return Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant();
        }
        catch
        {
            // GetFullPath throws on an empty or malformed path. An empty input then yields "",
            // which the caller treats as no match.
            return path.TrimEnd('\\', '/').ToLowerInvariant();
        }
    }

    // ---------------------------------------------------------------- focus

    /// <summary>
    /// Take OS focus for `hWnd`. The classic SetForegroundWindow is allowed to
    /// fail (e.g. focus-stealing prevention), so we layer the recognized
    /// workarounds: restore if minimized, grant focus privilege
    /// (AllowSetForegroundWindow ASFW_ANY), attach thread input to the current
    /// foreground thread, then BringWindowToTop + SetForegroundWindow. We do NOT
    /// set HWND_TOPMOST or toggle always-on-top at any point.
    /// </summary>
    private static bool ForceForeground(nint hWnd)
    {
        // Restore only when minimized, so a maximized window is not resized by SW_RESTORE.
        if (IsIconic(hWnd))
        {
            ShowWindow(hWnd, SW_RESTORE);
        }

        AllowSetForegroundWindow(ASFW_ANY);

        var foreThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var thisThread = GetCurrentThreadId();
        var attachedMine = false;
        // Foreground thread is 0 when no window has focus. Attaching to our own thread is skipped.
        if (foreThread != 0 && foreThread != thisThread)
        {
            attachedMine = AttachThreadInput(thisThread, foreThread, true);
        }

        try
        {
            BringWindowToTop(hWnd);
            var ok = SetForegroundWindow(hWnd);
            // The result reflects SetForegroundWindow alone. Showing afterwards does not change
            // it.
            ShowWindow(hWnd, SW_SHOW);
            return ok;
        }
        finally
        {
            // Detach only when the attach succeeded, and always, so the two input queues never
            // stay joined.
            if (attachedMine)
            {
                AttachThreadInput(thisThread, foreThread, false);
            }
        }
    }
}
