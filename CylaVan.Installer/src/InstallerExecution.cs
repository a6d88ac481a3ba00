using System;

namespace CylaVan.Installer;

/// <summary>
/// Identifies one cleanup attempt by installation, uninstall request, content hashes, owner account
/// and profile count.
/// </summary>
public sealed record UninstallCleanupAttemptBinding(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    string CatalogSha256,
    string RequestSha256,
    string InventorySha256,
    string FenceSha256,
    string OwnerSid,
    int Profiles)
{
    /// <summary>
    /// Profile count of an attempt that grants cleanup for a single registered profile.
    /// </summary>
    internal const int SingleProfile = 1;
}

/// <summary>
/// Outcome record for an attempt; it carries the full binding alongside its hash.
/// </summary>
public sealed record UninstallCleanupAttemptReceipt(
    string Protocol,
    string BindingSha256,
    UninstallCleanupAttemptBinding Binding,
    string Status,
    string RemovalAuthorization,
    string CaptureAuthorization);
