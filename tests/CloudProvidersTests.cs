/*
 * Tests manifest loading, root detection and path classification against the stub server, which
 * serves the providers.json bundled beside the test binary. These tests write the real per-user
 * cache under LocalApplicationData and the test host's exe config. They also move the bundled
 * file, so each change is undone in a finally block.
 */
using System.Configuration;
using System.Text.Json;
using Causeway;

/// <summary>The manifest tests share the cache file and the ProviderManifestUrl setting, so they sit in one class.</summary>
public class CloudProvidersTests
{
    private static readonly string CacheFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Causeway", "providers.json");
    private static readonly string BundledFile = Path.Combine(AppContext.BaseDirectory, "providers.json");

    [Fact]
    public async Task LoadManifest_FetchesFromServerAndCachesTheText()
    {
        // With no cache, the cached text checked below can only have come from the server fetch.
        if (File.Exists(CacheFile)) File.Delete(CacheFile);
        var manifest = await CloudProviders.LoadManifestAsync();
        // The expected names and their order are those of the bundled providers.json.
        Assert.Equal(["OneDrive", "Dropbox", "Box", "Google Drive", "Nextcloud"], manifest.Providers.Select(p => p.Name));
        // The stand-in serves the same file that ships beside the exe.
        Assert.Equal(File.ReadAllText(BundledFile), File.ReadAllText(CacheFile));
    }

    [Fact]
    public async Task LoadManifest_Offline_FallsBackToCacheThenBundleThenEmpty()
    {
        // Rewrites the URL in the host's saved config. RefreshSection makes
        // ConfigurationManager.AppSettings read the new value instead of the one it already
        // loaded.
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        var url = config.AppSettings.Settings["ProviderManifestUrl"].Value;
        config.AppSettings.Settings["ProviderManifestUrl"].Value = "http://127.0.0.1:9/providers.json"; // closed port
        config.Save();
        ConfigurationManager.RefreshSection("appSettings");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            // With the server unreachable, a usable cache wins over the bundle both in
            // LoadManifestAsync and in the network-free LoadLocalManifest.
            File.WriteAllText(CacheFile, """{ "providers": [ { "name": "Cached" } ] }""");
            Assert.Equal("Cached", Assert.Single((await CloudProviders.LoadManifestAsync()).Providers).Name);
            Assert.Equal("Cached", Assert.Single(CloudProviders.LoadLocalManifest().Providers).Name);

            // Unparsable JSON and an empty provider list both count as unusable, so each falls
            // through to the bundled file, whose first entry is OneDrive.
            foreach (var unusable in new[] { "{ not json", """{ "providers": [] }""" })
            {
                File.WriteAllText(CacheFile, unusable);
                Assert.Equal("OneDrive", (await CloudProviders.LoadManifestAsync()).Providers[0].Name);
            }

            // The cache still holds the empty list here, so with the bundle moved away only the
            // empty manifest is left. The bundle is moved back in finally so other tests still
            // find it.
            File.Move(BundledFile, BundledFile + ".away");
            try { Assert.Empty(CloudProviders.LoadLocalManifest().Providers); }
            finally { File.Move(BundledFile + ".away", BundledFile); }
        }
        finally
        {
            config.AppSettings.Settings["ProviderManifestUrl"].Value = url;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // Removing the cache keeps the offline data written here from being read by a later
            // run.
            File.Delete(CacheFile);
        }
    }

    [Fact]
    public void Detect_FindsEverySourceAndDropsMissingAndDuplicatePaths()
    {
        // The tag is unique per run, so its environment variables and profile folder cannot clash
        // with real ones or with earlier runs.
        var temp = Directory.CreateTempSubdirectory("causeway-").FullName;
        var env = Path.Combine(temp, "Env");
        var work = Path.Combine(temp, "Work");
        var known = Path.Combine(temp, "Known");
        foreach (var dir in new[] { env, work, known }) Directory.CreateDirectory(dir);
        var infoJson = Path.Combine(temp, "info.json");
        // The object under "work" gives the label "InfoCloud (Work)", while "broken" is not an
        // object and adds no root.
        File.WriteAllText(infoJson, JsonSerializer.Serialize(new { work = new { path = work }, broken = 5 }));
        var tag = "CausewayTest" + Guid.NewGuid().ToString("N")[..8];
        // The _UNSET variable is never set, so EnvCloud contributes only env.
        Environment.SetEnvironmentVariable(tag + "_ENV", env);
        Environment.SetEnvironmentVariable(tag + "_TEMP", temp);
        // The glob is matched against the real user profile, so this folder is created there and
        // deleted in finally.
        var profileDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), tag + "-Sync")).FullName;
        try
        {
            // KnownCloud's first path expands %tag_TEMP% to reach Known. Missing does not exist
            // and is dropped. work plus a trailing separator repeats InfoCloud's root and is
            // dropped as a duplicate.
            var manifest = new ProviderManifest
            {
                Providers =
                [
                    new() { Name = "EnvCloud", EnvVars = [tag + "_ENV", tag + "_UNSET"] },
                    new() { Name = "InfoCloud", InfoJson = [infoJson] },
                    new() { Name = "KnownCloud", Paths = [$"%{tag}_TEMP%\\Known", Path.Combine(temp, "Missing"), work + "\\"] },
                    new() { Name = "GlobCloud", UserProfileGlob = tag + "*" },
                ],
            };

            var roots = CloudProviders.Detect(manifest);

            // Exactly four roots in manifest order, compared by record equality.
            Assert.Equal(
                [new CloudRoot("EnvCloud", env), new CloudRoot("InfoCloud (Work)", work), new CloudRoot("KnownCloud", known), new CloudRoot("GlobCloud", profileDir)],
                roots);
        }
        finally { Directory.Delete(profileDir); }
    }

    [Fact]
    public void ClassifyPath_FirstMatchingProviderOverForwardSlashes()
    {
        // "(" is an invalid regex; the test expects it to be skipped without throwing. Box
        // precedes AnyBox, and NoPattern has no Match.
        var manifest = new ProviderManifest
        {
            Providers =
            [
                new() { Name = "Broken", Match = "(" },
                new() { Name = "Box", Match = "/Box/" },
                new() { Name = "AnyBox", Match = "Box" },
                new() { Name = "NoPattern" },
            ],
        };

        // C:\Users\me\Box\Plans becomes C:/Users/me/Box/Plans, which "/Box/" matches first, so
        // AnyBox is never reported.
        Assert.Equal("Box", CloudProviders.ClassifyPath(manifest, @"C:\Users\me\Box\Plans"));
        Assert.Null(CloudProviders.ClassifyPath(manifest, @"C:\Data\Plans"));
        Assert.Null(CloudProviders.ClassifyPath(manifest, ""));
    }
}
