/*
 * Checks that each refused licensing call returns false and leaves a previously cached token
 * intact.
 */
using Causeway;

/// <summary>Against the stand-in licensing API, which always refuses.</summary>
public class LicenseClientTests
{
    [Fact]
    public async Task EveryCallIsRefused_AndTheCachedTokenStays()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseClient.LicenseFile)!);
        // Seeds a cached token so the test can show that refusals do not erase it.
        File.WriteAllText(LicenseClient.LicenseFile, """{ "token": "payload.signature" }""");

        Assert.False(await LicenseClient.ActivateAsync("install-1", "ORGKEY", "1.0.0"));
        Assert.False(await LicenseClient.RefreshAsync("install-1", "ORGKEY"));
        Assert.False(await LicenseClient.FreeForHubAsync("install-1", "example-hub"));
        Assert.False(await LicenseClient.StartEvalAsync("install-1", "someone@example.com"));
        Assert.Equal("payload.signature", LicenseClient.LoadCachedToken());

        // An unparsable license file reads as no token at all.
        File.WriteAllText(LicenseClient.LicenseFile, "{ not json");
        Assert.Null(LicenseClient.LoadCachedToken());
    }
}
