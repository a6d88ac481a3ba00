/*
 * Checks that an uninstall request's evidence files and per-profile approvals line up before any
 * cleanup. InspectWindows opens a lease on the request document by path and expected hash,
 * requires it current, and reports a summary whose last three fields are fixed at NOT_GRANTED.
 * Verify checks one member's signed approval, the SHA-256 of its raw revocation receipt and the
 * profile's policy hash, then passes the same bytes to the revocation proof check. RequireAliases
 * checks that no input file path repeats a catalog, lock, runtime or profile-side path, or another
 * input.
 */
using System.Security.Cryptography;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>Observation packages the already-verified profile approval and source revocation without owning any lifecycle or trust decision.</summary>
public static class InstallationUninstallEvidence
{
    public static UninstallEvidenceObservation InspectWindows(string documentPath, string documentSha256)
    {
        // Throws before the lease is opened, so nothing is read on other platforms.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("uninstall_evidence_requires_native_windows");
        // The lease is disposed when the method returns, and currency is checked once against UTC
        // time before the observation is built.
        using var lease = UninstallEvidenceLease.OpenWindows(documentPath, documentSha256); lease.RequireCurrent(DateTimeOffset.UtcNow);
        // The fifth value depends only on whether an inventory is attached.
        return new("cylavan.uninstall-evidence-observation.v1", lease.Request.InstallationId, lease.Request.UninstallId, lease.Request.Members.Length, lease.Request.Inventory is null ? "PROFILE_APPROVAL_REMOTE_REVOCATION_BOUND_LOCAL_CLEANUP_NOT_GRANTED" : "PROFILE_APPROVAL_REMOTE_REVOCATION_COMBINED_INVENTORY_INTENT_BOUND_NATIVE_STATE_AND_SEMANTICS_REQUIRED", "NOT_GRANTED", "NOT_GRANTED", "NOT_GRANTED");
    }
    internal static SourceRevocationReceipt Verify(InstallationUninstallRequest request, UninstallProfileInput member, CollectorProfile profile,
        ProfileUpdateConfiguration current, InstallationProfileCatalog catalog, SignedUninstallApproval approval, ECDsa release, byte[] raw, DateTimeOffset now)
    {
        InstallationUninstall.RequireRegistered(request, catalog);
        // Counts equal entries, so a member that is missing from the request fails, and so does
        // one listed twice.
        InstallationProfileCatalogStore.Require(request.Members.Count(m => m == member) == 1, "uninstall_evidence_member");
        // The receipt hash is computed once and reused for the pin, the operation binding and the
        // proof, so all three checks cover the same bytes.
        approval.RequireCurrent(profile, current, release, now); approval.RequireInstallation(catalog); string evidenceSha = Convert.ToHexStringLower(SHA256.HashData(raw));
        InstallationProfileCatalogStore.Require(approval.ApprovalSha256 == member.ApprovalSha256 && evidenceSha == member.RevocationReceiptSha256, "uninstall_evidence_pin");
        approval.RequireOperation(request.UninstallId, member.CleanupManifestSha256, evidenceSha);
        using var issuer = profile.OpenIssuer();
        // The policy file is verified again with the profile's issuer, and its hash must equal the
        // one in the current configuration, so a changed policy on disk stops verification.
        InstallationProfileCatalogStore.Require(PolicyVerifier.VerifyDocument(profile.ReadPolicy(), issuer, profile.Scope, "0.0.0").PolicySha256 == current.Context.PolicySha256, "uninstall_evidence_policy");
        // The proof must match a request rebuilt from the uninstall request, the profile and the
        // member; the certificate hash is lowercased, as the receipt hash is.
        var expected = new SourceRevocationRequest("cylavan.source-revocation-request.v1", request.UninstallId, request.InstallationId, request.CatalogSha256,
            profile.Scope, current.Context.PolicySha256, profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant(), member.CleanupManifestSha256);
        return SourceRevocationProof.Verify(raw, evidenceSha, issuer, expected, now);
    }
    internal static void RequireAliases(InstallationUninstallRequest request, string documentPath, IReadOnlyList<CollectorProfile> profiles, IReadOnlyList<ProfileUpdateConfiguration> configurations)
    {
        InstallationUninstall.Encode(request); InstallationProfileCatalogStore.PathValue(documentPath);
        // Profiles and configurations are paired with members by index, so each list needs one
        // entry per member.
        InstallationProfileCatalogStore.Require(profiles.Count == request.Members.Length && configurations.Count == request.Members.Length, "uninstall_evidence_members");
        var fence = new HashSet<string>(InstallationProfileCatalogStore.Paths)
        {request.VersionsRoot, InstallationProfileCatalogStore.PathFor(request.VersionsRoot), InstallationProfileCatalogStore.LockPath(request.VersionsRoot), InstallationActiveAttemptStore.RegistryPath(request.VersionsRoot), InstallationActiveAttemptStore.ActivePath(request.VersionsRoot), InstallationUninstallFenceStore.PathFor(request.VersionsRoot)};
        fence.UnionWith(request.Members.SelectMany(m => new[] { m.Runtime.ProfilePath, m.Runtime.StatePath, m.Runtime.ConfigurationPath, m.Runtime.PackagePath, m.ReleasePublicKeyPath }));
        var profileAliases = new HashSet<string>(InstallationProfileCatalogStore.Paths);
        for (var i = 0; i < profiles.Count; i++)
        {
            var p = profiles[i]; var c = configurations[i]; ProfileConfigurationStore.RequireValue(c);
            foreach (var path in new[] { p.PolicyPath, p.IssuerPublicKeyPath, c.JournalPath, p.PolicyPath + ".use.lock", p.PolicyPath + ".uninstall-pending", p.PolicyPath + ".update-pending", p.PolicyPath + ".update-paused", p.PolicyPath + ".update-resume-pending", p.PolicyPath + ".resume.sqlite" })
            { InstallationProfileCatalogStore.PathValue(path); profileAliases.Add(path); }
        }
        // Any profile-side path equal to a fence path fails; after the check, the profile paths
        // join the fence.
        InstallationProfileCatalogStore.Require(!fence.Any(profileAliases.Contains), "uninstall_evidence_alias"); fence.UnionWith(profileAliases);
        // HashSet.Add returns false for a path already present, so two members sharing an approval
        // path fail, and so does an input equal to the document path or a runtime path.
        foreach (var path in request.Members.SelectMany(m => new[] { m.ApprovalPath, m.SignaturePath, m.CleanupManifestPath, m.RevocationReceiptPath }).Concat(request.Inventory is null ? [] : [request.Inventory.Path]).Append(documentPath))
            InstallationProfileCatalogStore.Require(fence.Add(path), "uninstall_evidence_alias");
        // When an inventory is attached, its path is also checked against a draft request rebuilt
        // from the request's fields and runtime entries.
        if (request.Inventory is { } inventory) InstallationUninstallIdentityInventory.RequireInputSeparation([inventory.Path], new(
            "cylavan.uninstall-draft-request.v1", request.UninstallId, request.InstallationId, request.VersionsRoot, request.OwnerSid, request.CatalogSha256,
            request.Members.Select(m => m.Runtime).ToArray()), profiles, configurations);
    }
}
