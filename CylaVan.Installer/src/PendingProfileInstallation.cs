/*
 * Carries everything needed to apply one pending profile update: paths, identifiers, digests,
 * manifest, signature and package bytes, trusted keys, context and optional rollback approval.
 */
using System.Security.Cryptography;
using Ralbevia.Updates;

namespace CylaVan.Installer;

public sealed record PendingProfileInstallation(
    string ProfilePath,
    string JournalPath,
    Guid UpdateId,
    string ManifestSha256,
    string ReceiptSha256,
    byte[] Manifest,
    byte[] Signature,
    byte[] Package,
    ECDsa TrustedReleaseKey,
    ECDsa TrustedPolicyKey,
    UpdateContext Context,
    SignedRollbackApproval? RollbackApproval = null);
