/*
 * Runs ExplorerLauncher on an STA thread driven by a WPF Dispatcher and waits up to a minute. It
 * then checks that a new Explorer window was launched and that open-timing.log has a launch line
 * carrying this request's Id.
 */
using System.Windows.Threading;
using Causeway;

public class ExplorerLauncherTests
{
    [Fact]
    public void OpenFolderInFocus_LaunchesExplorerAndMarksTheRequest()
    {
        var folder = Directory.CreateTempSubdirectory("causeway-").FullName;
        var request = new OpenRequest("causeway-test");
        ExplorerLaunchResult? result = null;

        // As in the window: an STA thread whose synchronization context is WPF's Dispatcher.
        var ui = new Thread(() =>
        {
            // Shutting the dispatcher down in finally lets Dispatcher.Run return even if the
            // launch throws, so Join can finish.
            Dispatcher.CurrentDispatcher.InvokeAsync(async () =>
            {
                try { result = await ExplorerLauncher.OpenFolderInFocusAsync(folder, request); }
                finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
            });
            Dispatcher.Run();
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(60)));

        // result stays null if the thread never finished, and then this assertion fails.
        Assert.True(result?.LaunchedNew);
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Causeway", "open-timing.log");
        // Matching on the request Id ignores lines left by other requests in the shared log.
        Assert.Contains(File.ReadLines(log), line => line.Contains(request.Id) && line.Contains("explorer-launch-requested"));
    }
}
