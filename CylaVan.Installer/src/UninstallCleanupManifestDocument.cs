/*
 * Holds one uninstall cleanup manifest as an immutable record for System.Text.Json; every
 * positional value is required except the inventory hash, which defaults to null and is then
 * omitted when written.
 */
using Ralbevia.Foundation;
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

/// <summary>
/// Record equality compares each property in turn, so two manifests count as equal only if all
/// their values match.
/// </summary>
public sealed record UninstallCleanupManifestDocument(
    string Protocol,
    Guid InstallationId,
    Guid UninstallId,
    string CatalogSha256,
    string OwnerSid,
    SourceScope Scope,
    string PolicySha256,
    string PackageSha256,
    string Version,
    long LastSequence,
    string Ring,
    string TrustedKeyId,
    string SourceKeyId,
    string ClientCertificateSha256,
    InventoryProfileData Data,
    string DataDisposition,
    string IdentityDisposition,
    string PackageDisposition,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? InstallationInventorySha256 = null);
