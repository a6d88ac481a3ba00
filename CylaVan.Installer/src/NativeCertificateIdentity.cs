/*
 * Declares an immutable record that holds string and numeric identity fields and compares by
 * value.
 */
namespace CylaVan.Installer;

internal sealed record NativeCertificateIdentity(
    string Sha256,
    string SpkiSha256,
    string SimpleName,
    string Provider,
    string Container,
    uint ProviderType,
    uint Flags,
    uint LegacySpec);
