namespace CylaVan.Installer;

/// <summary>
/// Receipt for a profile configuration handoff.
/// </summary>
/// <param name="Protocol">Receipt protocol identifier.</param>
/// <param name="UpdateId">Profile-update identity.</param>
/// <param name="BindingSha256">SHA-256 of the binding.</param>
/// <param name="Previous">Profile configuration state before the handoff.</param>
/// <param name="Current">Profile configuration state after the handoff.</param>
/// <param name="Status">Receipt status token.</param>
public sealed record ConfigurationHandoffReceipt(
    string Protocol,
    Guid UpdateId,
    string BindingSha256,
    ProfileUpdateConfiguration Previous,
    ProfileUpdateConfiguration Current,
    string Status);
