namespace Causeway;

/// <summary>The provider list that CloudProviders loads: one adapter per cloud-sync client.</summary>
internal sealed class ProviderManifest
{
    public List<ProviderAdapter> Providers { get; set; } = new();
}

/// <summary>
/// One manifest entry. The lists default to empty, because Detect loops over them without a null
/// check and an entry may leave any of them out.
/// </summary>
internal sealed class ProviderAdapter
{
    public string Name { get; set; } = "";
    public List<string> EnvVars { get; set; } = new();
    public List<string> InfoJson { get; set; } = new();
    public List<string> Paths { get; set; } = new();
    public string? UserProfileGlob { get; set; }
    public List<string> VolumeLabels { get; set; } = new();
    public string? VolumeSubPath { get; set; }
    /// <summary>Regex over the forward-slash form of a path (ClassifyPath).</summary>
    public string? Match { get; set; }
}
