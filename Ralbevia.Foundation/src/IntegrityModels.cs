/*
 * Declares two immutable records: a roster request carrying installation, catalog, policy and
 * client-certificate details, and a source certificate identity.
 */
namespace Ralbevia.Foundation;

public sealed record SourceIdentityRosterRequest(
    string Protocol,
    Guid UninstallId,
    Guid InstallationId,
    string CatalogSha256,
    SourceScope Scope,
    string PolicySha256,
    string SourceKeyId,
    string ClientCertificateSha256);

public sealed record SourceCertificateIdentity(string SourceKeyId, string CertificateSha256, string SpkiSha256);
