namespace CylaVan.Installer;

using Ralbevia.Updates;

/// <summary>
/// Immutable update-profile configuration state.
/// </summary>
/// <param name="Protocol">Update-profile protocol identifier for this configuration state.</param>
/// <param name="Current">Profile version active in this configuration state.</param>
/// <param name="JournalPath">Service-update journal path.</param>
/// <param name="ReleaseKeySha256">SHA-256 fingerprint of the release key.</param>
/// <param name="Context">Update context of this configuration state.</param>
/// <param name="Status">Configuration status token.</param>
public sealed record ProfileUpdateConfiguration(
    string Protocol,
    ProfileVersion Current,
    string JournalPath,
    string ReleaseKeySha256,
    UpdateContext Context,
    string Status);
