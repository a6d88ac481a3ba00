/*
 * Data-only records for a request to revoke a source installation's access, the receipt issued for
 * that request, and the receipt paired with a signature string.
 */
using Ralbevia.BusinessLog;

namespace Ralbevia.Foundation;

public sealed record SourceRevocationRequest(
    string Protocol,
    Guid UninstallId,
    Guid InstallationId,
    string CatalogSha256,
    SourceScope Scope,
    string PolicySha256,
    string SourceKeyId,
    string ClientCertificateSha256,
    string CleanupManifestSha256);

public sealed record SourceRevocationReceipt(
    string Protocol,
    SourceRevocationRequest Request,
    Guid RevocationAuditId,
    DateTimeOffset RevokedAt,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string Status);

public sealed record SignedSourceRevocationReceipt(
    string Protocol,
    SourceRevocationReceipt Receipt,
    string Signature);
