namespace Causeway;

/// <summary>
/// One request to open a folder: the relative path the user asked for, and an id that tells its
/// timing marks apart from those of other requests.
/// </summary>
internal sealed record OpenRequest(string RelativePath)
{
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
}
