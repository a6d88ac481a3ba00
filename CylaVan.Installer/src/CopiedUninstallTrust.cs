/*
 * Verifies a copied uninstall trust chain. A DER public release key is imported, checked to be
 * fully consumed and pinned to the configuration's release key hash. It then verifies the signed
 * approval, the cleanup manifest and the source revocation receipt for one registered member. The
 * read callback supplies the bytes for each path the member names.
 */
using System.Security.Cryptography;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

internal static class CopiedUninstallTrust
{
    internal static ECDsa ReleaseCore(byte[] der, ProfileUpdateConfiguration configuration)
    {
        var length = der.Length;
        // Empty input, or input over 4096 bytes, is rejected before any import is attempted.
        if (length <= 0 || length > 4096) throw new InvalidDataException("copied_trust_release_bound");
        // If import or the pin check throws, the key is disposed before rethrowing, so callers own
        // only a returned key.
        var release = ECDsa.Create();
        try
        {
            release.ImportSubjectPublicKeyInfo(der, out var consumed);
            // Comparing consumed with the full length rejects trailing bytes after the key
            // structure.
            if (consumed != der.Length || ProfileConfigurationStore.PublicKeyPin(release) != configuration.ReleaseKeySha256) throw new InvalidDataException("copied_trust_release_pin");
            return release;
        }
        catch { release.Dispose(); throw; }
    }

    internal static UninstallCleanupManifest VerifyOriginalCore(InstallationUninstallRequest request, UninstallProfileInput member, CollectorProfile profile, ProfileUpdateConfiguration configuration, InstallationProfileCatalog catalog, ECDsa issuer, Func<string, byte[]> read, DateTimeOffset approvalTime)
    {
        InstallationUninstall.RequireRegistered(request, catalog);
        // The member must compare equal to exactly one request entry, so a duplicate or foreign
        // member fails.
        if (request.Members.Count(m => m == member) != 1) throw new InvalidDataException("copied_trust_original_member");
        using var release = ReleaseCore(read(member.ReleasePublicKeyPath), configuration);
        var approval = SignedUninstallApproval.Verify(read(member.ApprovalPath), read(member.SignaturePath), release, profile, configuration, approvalTime);
        if (approval.ApprovalSha256 != member.ApprovalSha256) throw new InvalidDataException("copied_trust_approval_pin");
        approval.RequireInstallation(catalog);
        approval.RequireOperation(request.UninstallId, member.CleanupManifestSha256, member.RevocationReceiptSha256);
        var manifest = UninstallCleanupManifest.Decode(read(member.CleanupManifestPath), member.CleanupManifestSha256);
        manifest.RequireCurrentBinding(request, member, profile, configuration);
        // The receipt must match this uninstall, catalog, scope, policy hash, source key,
        // lowercased certificate hash and manifest hash.
        var expected = new SourceRevocationRequest("cylavan.source-revocation-request.v1", request.UninstallId, request.InstallationId, request.CatalogSha256, profile.Scope, configuration.Context.PolicySha256, profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant(), member.CleanupManifestSha256);
        SourceRevocationProof.Verify(read(member.RevocationReceiptPath), member.RevocationReceiptSha256, issuer, expected, approvalTime);
        return manifest;
    }
}
