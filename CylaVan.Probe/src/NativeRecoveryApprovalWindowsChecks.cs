/*
 * Builds, on Windows, a full pre-removal uninstall evidence set for the given installation members
 * and runs it through the native draft, fence and attempt-journal steps without deleting anything.
 * Each artifact is written once into a new private temporary directory. Later steps are handed it
 * by path plus lowercase SHA-256, so each one reads back bytes produced earlier. Identity rosters
 * and revocation receipts are signed with the issuer key and approvals with the release key. Each
 * native result must pass a labelled check before the next step runs, and a failure leaves an
 * incomplete marker and rethrows.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CylaVan.Enroll;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

/// <summary>
/// Result of a completed preparation: where the evidence lives, the hashes binding request, attempt
/// journal and combined inventory, the labels of the checks that passed in order, and fixed strings
/// recording which later stages were not run.
/// </summary>
internal sealed record NativeRecoveryApprovalPhase(
    string EvidenceDirectory,
    string RequestPath,
    string RequestSha256,
    string AttemptPath,
    string AttemptBindingSha256,
    string InventorySha256,
    string[] Checks,
    string Status,
    string RemoteRevocationAcceptance,
    string DataRemoval,
    string IdentityRecovery,
    string FullAT041);

internal static class NativeRecoveryApprovalWindowsChecks
{
    /// <summary>
    /// Disposition the combined inventory's identity plan must give each member's key and
    /// certificate; Prepare counts entries carrying exactly this string.
    /// </summary>
    private const string CandidateRemoval = "CANDIDATE_REMOVE_AFTER_ALL_MEMBER_APPROVALS_REVOCATION_AND_FRESH_NATIVE_PROOFS";

    /// <summary>
    /// Lowercase hex SHA-256; each path passed to a native step is paired with this hash of the
    /// bytes written there.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static void Write(string path, byte[] bytes)
    {
        // CreateNew throws IOException if the file already exists, so no evidence file is
        // overwritten; names are unique within a run and the directory is new per call.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // Flush(true) asks the OS to push the bytes to disk before closing, so the native steps
        // that read these files back get the complete content.
        stream.Flush(true);
    }

    /// <summary>
    /// Members supply profile, state and configuration paths. The issuer key signs rosters and
    /// revocation receipts, and the release key signs approvals and is exported for verification.
    /// The two expiry flags only shorten the signed statements' validity window.
    /// </summary>
    internal static NativeRecoveryApprovalPhase Prepare(
        string installationRoot,
        InstallationProfileCatalog catalog,
        IReadOnlyList<InstallationSetupMember> members,
        string packagePath,
        string publisherPin,
        ECDsa issuer,
        ECDsa release,
        bool lateExpiry = false,
        bool controlLateExpiry = false)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("native_recovery_approval_fixture_requires_windows");

        // A fresh GUID in the name gives each call its own directory, which keeps CreateNew from
        // colliding with files from earlier runs.
        var evidence = Path.Combine(Path.GetTempPath(), "ralbevia-recovery-evidence-" + Guid.NewGuid().ToString("N"));
        EnrollmentOrigin.CreateWindowsDirectory(evidence);
        // The new directory must validate as private to the catalog owner SID before any evidence
        // is placed in it.
        WindowsPrivateDirectory.Validate(evidence, catalog.OwnerSid);

        var checks = new List<string>();
        // Throws InvalidDataException carrying the label, or appends the label to checks, so the
        // returned list is the ordered record of passed checks and a failure names the first one
        // that did not hold.
        void Check(bool ok, string label)
        {
            if (!ok) throw new InvalidDataException(label);
            checks.Add(label);
        }

        // Runs before the try block, so if the evidence directory lies inside the installation
        // root the method throws without writing the incomplete marker.
        Check(!UninstallPackageInventory.Inside(evidence, installationRoot), "external evidence namespace");
        try
        {
            var uninstallId = Guid.NewGuid();
            // One context per member in member order; index i in contexts, profiles,
            // configurations, expected and rosters refers to the same member.
            var contexts = members
                .Select(m => new InstalledCollectorContext(m.ProfilePath, m.StatePath, catalog.VersionsRoot, packagePath, catalog.OwnerSid, publisherPin, m.ConfigurationPath))
                .ToArray();
            var catalogPin = InstallationActiveAttemptStore.CatalogPin(catalog);
            var draftRequest = new UninstallDraftRequest("cylavan.uninstall-draft-request.v1", uninstallId, catalog.InstallationId, catalog.VersionsRoot, catalog.OwnerSid, catalogPin, contexts);
            var draftBytes = InstallationUninstallDraft.Encode(draftRequest);
            var draftPath = Path.Combine(evidence, "draft.json");
            Write(draftPath, draftBytes);

            var profiles = members.Select(m => CollectorProfile.Load(m.ProfilePath)).ToArray();
            var configurations = members
                .Select((m, i) => ProfileConfigurationStore.Read(m.ConfigurationPath, profiles[i].Scope, profiles[i].PolicyPath))
                .ToArray();
            // Holds one expected identity per profile, used by index when each roster is signed
            // and verified.
            var expected = InstallationUninstallIdentityInventory.Expected(draftRequest, profiles, configurations);

            var rosters = new List<UninstallIdentityRosterInput>();
            var now = DateTimeOffset.UtcNow;
            // controlLateExpiry takes precedence: with both flags true the window is 15 minutes,
            // with only lateExpiry 5, otherwise 45. The same expiry is reused for revocation
            // receipts and approvals.
            var expires = now.AddMinutes(controlLateExpiry ? 15 : lateExpiry ? 5 : 45);
            for (int i = 0; i < profiles.Length; i++)
            {
                using var certificate = profiles[i].OpenClientCertificate();
                using var publicKey = certificate.GetECDsaPublicKey() ?? throw new InvalidDataException("fixture_client_public_key");
                // The roster records the hash of the certificate's actual SubjectPublicKeyInfo,
                // binding it to the key in the profile certificate as well as to the certificate
                // hash.
                var publicKeySha256 = Hash(publicKey.ExportSubjectPublicKeyInfo());
                var roster = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(
                    new SourceIdentityRoster(
                        "cylavan.source-identity-roster.v1",
                        expected[i],
                        true,
                        profiles[i].SourceKeyId,
                        new[] { new SourceCertificateIdentity(profiles[i].SourceKeyId, profiles[i].ClientCertificateSha256.ToLowerInvariant(), publicKeySha256) },
                        Array.Empty<SourceRotationIdentity>(),
                        now.AddSeconds(-1),
                        expires,
                        "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT"),
                    issuer));
                var rosterPath = Path.Combine(evidence, "roster-" + i + ".json");
                Write(rosterPath, roster);
                rosters.Add(new UninstallIdentityRosterInput(profiles[i].Scope, rosterPath, Hash(roster)));
                // Verifies the bytes just written against the issuer key and expected identity at
                // now, inside the window that began one second earlier, and requires a revoked
                // result.
                Check(SourceIdentityRosterProof.Verify(roster, Hash(roster), issuer, expected[i], now).SourceRevoked,
                    "synthetic signed revoked roster bound to actual client certificate " + i);
            }

            var inventoryRequest = InstallationUninstallIdentityInventory.EncodeRequest(
                new UninstallIdentityInventoryRequest("cylavan.uninstall-identity-inventory-request.v1", draftPath, Hash(draftBytes), rosters.ToArray()));
            var inventoryRequestPath = Path.Combine(evidence, "identity-inventory-request.json");
            Write(inventoryRequestPath, inventoryRequest);

            // The native step reads the inventory request from disk against the supplied hash and
            // returns the whole cleanup draft as JSON.
            var fullDraftBytes = InstallationUninstallIdentityInventory.PrepareCleanupDraftWindows(inventoryRequestPath, Hash(inventoryRequest));
            var fullDraft = JsonSerializer.Deserialize<UninstallFullCleanupDraftObservation>(fullDraftBytes)
                ?? throw new InvalidDataException("fixture_full_cleanup_draft");
            // The draft must match this installation and uninstall id, hold one manifest per
            // member, and have inventory bytes hashing to its stated inventory hash.
            Check(fullDraft.InstallationId == catalog.InstallationId && fullDraft.UninstallId == uninstallId
                && fullDraft.Manifests.Length == members.Count && Hash(fullDraft.InventoryCanonicalBytes) == fullDraft.InventorySha256,
                "actual whole native draft matches registered installation");

            var inventory = JsonSerializer.Deserialize<UninstallCombinedInventory>(fullDraft.InventoryCanonicalBytes)
                ?? throw new InvalidDataException("fixture_combined_inventory");
            var plan = inventory.IdentityPlan;
            // Exactly members.Count keys and members.Count certificates must carry the
            // candidate-removal disposition; with two members, a plan marking three keys fails.
            Check(plan is not null
                && plan.Keys.Count(k => k.Disposition == CandidateRemoval) == members.Count
                && plan.Certificates.Count(c => c.Disposition == CandidateRemoval) == members.Count,
                "both actual synthetic key and certificate tuples selected by native origin membership");

            // The draft and its inventory are written only after both checks pass.
            Write(Path.Combine(evidence, "full-cleanup-draft.json"), fullDraftBytes);
            var inventoryPath = Path.Combine(evidence, "combined-inventory.json");
            Write(inventoryPath, fullDraft.InventoryCanonicalBytes);

            var profileInputs = new List<UninstallProfileInput>();
            var releasePublicPath = Path.Combine(evidence, "release-public.der");
            // Exported once as DER SubjectPublicKeyInfo and shared by every profile input.
            Write(releasePublicPath, release.ExportSubjectPublicKeyInfo());
            for (int i = 0; i < members.Count; i++)
            {
                // Single throws if no manifest, or more than one, has this profile's scope; that
                // exception reaches the catch like a failed check.
                var manifest = fullDraft.Manifests.Single(m => m.Scope == profiles[i].Scope);
                var configuration = configurations[i];
                var context = configuration.Context;

                var cleanupPath = Path.Combine(evidence, "cleanup-" + i + ".json");
                Write(cleanupPath, manifest.CanonicalBytes);

                // Binds the revocation to the uninstall, catalog pin, scope, policy hash, source
                // key, certificate hash and this scope's cleanup manifest hash.
                var revocationRequest = new SourceRevocationRequest(
                    "cylavan.source-revocation-request.v1", uninstallId, catalog.InstallationId, catalogPin, profiles[i].Scope,
                    context.PolicySha256, profiles[i].SourceKeyId, profiles[i].ClientCertificateSha256.ToLowerInvariant(), manifest.Sha256);
                var revocation = SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(
                    new SourceRevocationReceipt("cylavan.source-revocation-receipt.v1", revocationRequest, Guid.NewGuid(), now.AddSeconds(-1), now, expires,
                        "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED"),
                    issuer));
                var revocationPath = Path.Combine(evidence, "revocation-" + i + ".json");
                Write(revocationPath, revocation);

                // The approval includes the hash of the revocation bytes written above, tying it
                // to both the receipt and the manifest.
                var approval = SignedUninstallApproval.Encode(new UninstallApprovalDocument(
                    "cylavan.uninstall-approval.v1", Guid.NewGuid(), catalog.InstallationId, catalogPin, uninstallId, profiles[i].Scope,
                    context.PolicySha256, context.CurrentPackageSha256, configuration.Current.Version, context.LastSequence, context.Ring, context.TrustedKeyId,
                    profiles[i].SourceKeyId, profiles[i].ClientCertificateSha256.ToLowerInvariant(), manifest.Sha256, Hash(revocation),
                    "REMOVE_ALL_LOCAL_PROFILE_DATA", "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY", now, expires));
                var approvalPath = Path.Combine(evidence, "approval-" + i + ".json");
                var signaturePath = Path.Combine(evidence, "approval-" + i + ".sig");
                Write(approvalPath, approval);
                // Signs exactly the approval bytes written to approvalPath, using SHA-256 and
                // fixed-length IEEE P1363 r-then-s encoding.
                Write(signaturePath, release.SignData(approval, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

                profileInputs.Add(new UninstallProfileInput(contexts[i], releasePublicPath, approvalPath, Hash(approval), signaturePath, cleanupPath, manifest.Sha256, revocationPath, Hash(revocation)));
            }

            var request = InstallationUninstall.Encode(new InstallationUninstallRequest(
                "cylavan.uninstall-request.v2", uninstallId, catalog.InstallationId, catalog.VersionsRoot, catalog.OwnerSid, catalogPin,
                profileInputs.ToArray(), new UninstallCombinedInventoryInput(inventoryPath, fullDraft.InventorySha256)));
            var requestPath = Path.Combine(evidence, "uninstall-request.json");
            Write(requestPath, request);
            var requestSha256 = Hash(request);

            // Before fencing, the current inventory must equal the drafted one and removal must
            // still be ungranted.
            var current = InstallationUninstallCurrentInventory.InspectWindows(requestPath, requestSha256);
            Check(current.InventorySha256 == fullDraft.InventorySha256 && current.IdentityRemovalAuthorization == "NOT_GRANTED",
                "actual fresh approved pre-fence graph has no removal grant");

            // The fence must cover every member profile and grant no capture.
            var fence = InstallationUninstallFenceStore.FenceIdleWindows(requestPath, requestSha256);
            Check(fence.Profiles == members.Count && fence.CaptureAuthorization == "NOT_GRANTED",
                "actual all-profile uninstall fence reserved");

            // Reinspects after fencing; any difference from the drafted inventory hash fails this
            // check.
            var fenced = InstallationUninstallCurrentInventory.InspectFencedWindows(requestPath, requestSha256);
            Check(fenced.InventorySha256 == fullDraft.InventorySha256 && fenced.DataDeletionAuthorization == "NOT_GRANTED",
                "actual post-fence graph matches original approved inventory");

            var attemptPath = Path.Combine(evidence, "cleanup-attempt.sqlite");
            // The journal is created inside the evidence directory, and its binding must echo both
            // the request hash and the drafted inventory hash.
            var attempt = UninstallCleanupAttemptJournal.PrepareWindows(requestPath, requestSha256, attemptPath);
            Check(attempt.Binding.RequestSha256 == requestSha256 && attempt.Binding.InventorySha256 == fullDraft.InventorySha256,
                "actual durable cleanup attempt binds original request inventory and fence");

            // The status strings are constants recording that removal, data deletion, identity
            // recovery and the revocation server were not run.
            var phase = new NativeRecoveryApprovalPhase(
                evidence, requestPath, requestSha256, attemptPath, attempt.BindingSha256, fullDraft.InventorySha256, checks.ToArray(),
                "NATIVE_DRAFT_APPROVAL_FENCE_AND_ATTEMPT_PREPARED_NO_REMOVAL",
                "SYNTHETIC_ISSUER_STATEMENTS_HTTP_SERVER_REVOCATION_NOT_RUN",
                "NOT_RUN", "NOT_RUN", "NOT_RUN");
            // Written last, after every check has passed.
            Write(Path.Combine(evidence, "fixture-approval.json"), JsonSerializer.SerializeToUtf8Bytes(phase));
            return phase;
        }
        catch
        {
            // Any exception inside the try leaves this marker alongside files already written; the
            // evidence directory is retained, not deleted.
            Write(Path.Combine(evidence, "fixture-approval-incomplete.json"), JsonSerializer.SerializeToUtf8Bytes(new
            {
                InstallationRoot = installationRoot,
                EvidenceDirectory = evidence,
                Status = "INCOMPLETE_RETAINED_NO_RETRY_OR_REMOVAL_GRANT",
                DataRemoval = "NOT_RUN"
            }));
            Console.Error.WriteLine("Synthetic recovery evidence retained at: " + evidence);
            // Rethrows the original exception so the caller still sees which check or step failed.
            throw;
        }
    }
}
