/*
 * Record holding an installation's protocol tag, identifier and catalog SHA-256.
 */
namespace CylaVan.Installer;

public sealed record InstallationRegistry(string Protocol,Guid InstallationId,string CatalogSha256);
