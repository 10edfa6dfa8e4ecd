/*
 * Runs the app's single window: on load it fetches the provider manifest, detects cloud roots, and
 * builds the allowed bases from the FilesRoot setting and those roots. It then reports whether a
 * license token is cached. Open resolves the typed path against those bases, names the provider,
 * and asks Explorer to show the folder. The license buttons send this device's install id to
 * LicenseClient. Every message goes through Status, which turns it into a LogEntry; the category
 * box filters the log's default view. _manifest and _allowedBases keep their empty initial values
 * until Window_Loaded has awaited the manifest.
 */
using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Causeway;

/// <summary>
/// The one window: detects the cloud roots on load, opens a folder in front, talks to the
/// licensing API, and shows every status line in the activity log.
/// </summary>
public partial class MainWindow : Window
{
    // "All" plus every category that LogEntry.Classify gives.
    private static readonly string[] Categories = ["All", "General", "Files", "License", "Connection", "Pairing", "Update", "Test"];

    /// <summary>
    /// Bound directly as LogList's ItemsSource, so the default collection view filtered below is
    /// the one the list displays.
    /// </summary>
    private readonly ObservableCollection<LogEntry> _log = new();
    private ProviderManifest _manifest = new();
    private IReadOnlyList<string> _allowedBases = [];

    public MainWindow()
    {
        InitializeComponent();
        LogList.ItemsSource = _log;
        CategoryFilter.ItemsSource = Categories;
        CategoryFilter.SelectedIndex = 0;
        // The filter is set after SelectedIndex = 0, so the SelectionChanged that this raises only
        // refreshes a view with no filter yet. With "Files" selected, only entries whose Category
        // is exactly "Files" stay visible.
        CollectionViewSource.GetDefaultView(_log).Filter =
            e => CategoryFilter.SelectedItem is "All" || ((LogEntry)e).Category == (string)CategoryFilter.SelectedItem;
    }

    /// <summary>
    /// Level and category come from the wording alone: for example "Opening: ..." classifies as
    /// Success in Files, so rewording a message can move it to another filter category.
    /// </summary>
    private void Status(string message) => _log.Add(LogEntry.Classify(message));

    /// <summary>
    /// A view does not re-run its Filter predicate when the combo box changes, so Refresh applies
    /// the new category to entries already logged.
    /// </summary>
    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        CollectionViewSource.GetDefaultView(_log).Refresh();

    /// <summary>
    /// The manifest must be loaded before Detect, which reads its adapters.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The manifest is kept for ClassifyPath; the bases bound every later open.
        _manifest = await CloudProviders.LoadManifestAsync();
        var roots = CloudProviders.Detect(_manifest);
        foreach (var root in roots) Status($"Detected {root.Provider} at {root.Path}");
        if (roots.Count == 0) Status("No cloud roots detected.");
        // A missing FilesRoot setting is passed as an empty string; the test shows
        // BuildAllowedBases dropping trailing separators, duplicates and blank entries.
        _allowedBases = DirectoryResolver.BuildAllowedBases(ConfigurationManager.AppSettings["FilesRoot"] ?? "", roots.Select(r => r.Path));

        // Only the presence of a readable token is reported here; an unparsable license file also
        // yields null.
        Status(LicenseClient.LoadCachedToken() is null
            ? "Unlicensed: no license token is cached on this device."
            : "A license token is cached on this device.");
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // An empty box goes through too: the resolver reports it as blocked.
        var request = new OpenRequest(PathBox.Text);
        // Resolves only within the bases built on load.
        var result = await DirectoryResolver.ResolveAsync(request.RelativePath, _allowedBases);
        // A non-null FullPath means success. Otherwise the flags are checked in this order, and
        // the first one set decides the message.
        if (result.FullPath is not null)
        {
            // Null when no manifest pattern matches, so the suffix is left off.
            var provider = CloudProviders.ClassifyPath(_manifest, result.FullPath);
            Status(provider is null ? $"Opening: {result.FullPath}" : $"Opening: {result.FullPath} ({provider})");
            // The request goes along so that timing marks in open-timing.log carry its Id.
            var launch = await ExplorerLauncher.OpenFolderInFocusAsync(result.FullPath, request);
            Status(launch.WindowFound
                ? $"Explorer window shown for folder {result.FullPath}"
                : $"Could not locate the Explorer window for folder {result.FullPath}");
        }
        else if (result.Blocked) Status($"Blocked: {result.RelativePath} is outside the allowed roots.");
        else if (result.Ambiguous) Status($"Several folders match {result.RelativePath}; none was chosen.");
        else if (result.TimedOut) Status($"Could not locate {result.RelativePath}: timed out.");
        else Status($"Folder not found: {result.RelativePath}");
    }

    /// <summary>
    /// Each license call reads or creates the install id first; ReportLicense only sees a bool.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e) =>
        ReportLicense("activation", await LicenseClient.ActivateAsync(InstallId(), OrgKeyBox.Code, AppVersion));

    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        ReportLicense("refresh", await LicenseClient.RefreshAsync(InstallId(), OrgKeyBox.Code));

    private async void StartTrial_Click(object sender, RoutedEventArgs e) =>
        ReportLicense("trial", await LicenseClient.StartEvalAsync(InstallId(), EmailBox.Text.Trim()));

    private async void FreeForHub_Click(object sender, RoutedEventArgs e) =>
        ReportLicense("free-for-your-company check", await LicenseClient.FreeForHubAsync(InstallId(), HubBox.Text.Trim()));

    /// <summary>
    /// false covers both a refusal and an unreachable server, so the message cannot tell them
    /// apart.
    /// </summary>
    private void ReportLicense(string action, bool ok) => Status(ok
        ? $"Licensed: {action} succeeded."
        : $"License {action} failed: refused by the server, or it could not be reached.");

    /// <summary>
    /// Falls back to an empty string when the assembly carries no version.
    /// </summary>
    private static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>This device's id for the licensing API: a GUID made on first use, kept beside license.json.</summary>
    private static string InstallId()
    {
        // The install id sits in the same folder as LicenseClient.LicenseFile.
        var folder = Path.GetDirectoryName(LicenseClient.LicenseFile)!;
        var file = Path.Combine(folder, "install-id");
        // Trim drops any surrounding whitespace or trailing newline in the saved id. Only the
        // first call on a device generates and writes a GUID; later calls reuse it.
        if (File.Exists(file)) return File.ReadAllText(file).Trim();
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, id);
        return id;
    }
}
