using System.Text.Json;

namespace CylaVan.Installer;

/// <summary>
/// Current-execution, owner-test-only pivot observation. It is neither an uninstall
/// certificate nor an admission grant.
/// </summary>
public sealed record UninstallRemovalAdmissionObservation(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    string InventorySha256,
    int HeldDataFiles,
    string Status,
    string DataDeletionAuthorization,
    string IdentityRemovalAuthorization,
    string CaptureAuthorization);
