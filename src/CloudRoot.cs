namespace Causeway;

/// <summary>A cloud root found on this machine, labelled by its provider (or "Name (Account)").</summary>
internal sealed record CloudRoot(string Provider, string Path);
