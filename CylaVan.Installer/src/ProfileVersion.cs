using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>Installed profile generation.</summary>
public sealed record ProfileVersion(
    string Protocol,
    SourceScope Scope,
    string PolicyPath,
    string PackageSha256,
    string Version,
    long Sequence,
    string Directory);
