/*
 * Exercises uninstall recovery renewal from start to finish with synthetic keys and files. It
 * builds a signed policy, an original set of approval, revocation and roster evidence whose
 * windows have already closed, and a fresh re-signed set, then binds both sets into one renewal
 * document checked by UninstallRecoveryRenewal.VerifyCore. The local Observe helper supplies the
 * passing inputs, so each negative case overrides just one document field, evidence bundle, clock
 * or signer and must fail with a recognised validation exception. Each passing step appends its
 * label to the returned list. The temporary directory holding the policy and issuer key is deleted
 * even when a check throws.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class RecoveryRenewalChecks
{
    /// <summary>
    /// consume receives a verifier that runs the valid bundle with a caller-supplied issuer and
    /// policy reader, along with the profile, the issuer key and the loaded policy. consumeLate
    /// receives the assembled fixture. Both run before the built-in checks, so an exception from
    /// either ends the run before any label is recorded.
    /// </summary>
    internal static object Run(Action<Func<Func<(ECDsa Issuer, SignedPolicy Policy)>, RecoveryRenewalObservation>, CollectorProfile, ECDsa, SignedPolicy>? consume = null,
        Action<RecoveryRenewalFixture>? consumeLate = null)
    {
        var checks = new List<string>();
        // release signs approvals and renewal envelopes, and issuer signs the policy, revocations
        // and rosters. other appears only in negative cases, to show that a signature from an
        // unexpected key fails.
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This is the positive assertion: a false condition aborts the whole run, with the label
        // as the exception message.
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Only InvalidDataException, ContractException or JsonException count as a rejection. Any
        // other exception type propagates, and an action that completes without throwing becomes a
        // failure carrying the label.
        void Reject(Action run, string label) { try { run(); } catch (Exception error) when (error is InvalidDataException or ContractException or JsonException) { checks.Add(label); return; } throw new Exception(label); }
        string Sha256(byte[] raw) => Convert.ToHexStringLower(SHA256.HashData(raw));
        // Rev and Roster sign with issuer unless another key is given, and return the encoded
        // signed bytes whose hashes the documents pin.
        byte[] Rev(SourceRevocationReceipt receipt, ECDsa? signer = null) => SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(receipt, signer ?? issuer));
        byte[] Roster(SourceIdentityRoster value, ECDsa? signer = null) => SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(value, signer ?? issuer));
        // Encodes the approval once and signs those exact bytes with release, or with the
        // override, in fixed-width P1363 form, so the signature and every hash pin refer to the
        // same encoding.
        RecoveryRenewalEvidence Evidence(UninstallApprovalDocument approval, byte[] revocation, byte[] rosterBytes, ECDsa? signer = null)
        {
            var approvalBytes = SignedUninstallApproval.Encode(approval);
            return new RecoveryRenewalEvidence(approvalBytes, (signer ?? release)
                .SignData(approvalBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), revocation, rosterBytes);
        }
        // A fresh GUID per run keeps concurrent runs from sharing policy or key files.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-recovery-renewal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // Three time points drive the scenario. originalTime, two hours back, stamps evidence
            // whose 20-minute windows closed 100 minutes ago. freshTime, one minute back, stamps
            // reissued evidence. now is both the renewal issuance time and the verification clock.
            var now = DateTimeOffset.UtcNow;
            var originalTime = now.AddHours(-2);
            var freshTime = now.AddMinutes(-1);
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // Authenticate the actual trust store used for profile validation,
            // not a temporary signer that merely resembles it.
            var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope,
                Path.Combine(root, "policy.json"), Path.Combine(root, "issuer.pem"),
                new string('a', 64), "source-key", "https://localhost/v1/ingest/batches");
            var policy = new P1Policy(scope, "1.0.0", originalTime, originalTime, now.AddHours(1), now.AddHours(1),
                "Europe/Zagreb", 0, 24, Enum.GetValues<DayOfWeek>().ToImmutableArray(), "ralbevia.lab",
                ImmutableArray.Create("order.save"), Guid.NewGuid(), new string('b', 64), "P1");
            // Both files must exist before ReadPolicy is called. policySha comes from verifying
            // the stored file against issuer, so every later policySha pin matches what the
            // profile actually loads.
            File.WriteAllText(profile.IssuerPublicKeyPath, issuer.ExportSubjectPublicKeyInfoPem());
            File.WriteAllBytes(profile.PolicyPath, JsonSerializer.SerializeToUtf8Bytes(
                PolicyVerifier.Sign(policy, issuer), PolicyVerifier.JsonOptions));
            var policySha = PolicyVerifier.VerifyDocument(
                profile.ReadPolicy(), issuer, scope, "0.0.0").Item2;
            var artifactSha = new string('c', 64);
            var context = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId,
                policySha, artifactSha, new Version(1, 0, 0), 11, "lab", "release.key", null);
            var version = new ProfileVersion("cylavan.profile-version.v1", scope,
                profile.PolicyPath, artifactSha, "1.0.0", 11, Path.Combine(root, artifactSha));
            // PublicKeyPin(release) ties the configuration to the same key that signs approvals
            // and envelopes below.
            var configuration = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", version,
                Path.Combine(root, "acceptance.sqlite"), ProfileConfigurationStore.PublicKeyPin(release),
                context, "CONFIGURED_CAPTURE_PAUSED");

            // The binding and the three intent digests are filler hex values. The renewal document
            // must reproduce them exactly, which the changed-document cases test.
            var binding = new UninstallCleanupAttemptBinding(
                "cylavan.uninstall-cleanup-attempt-binding.v1", Guid.NewGuid(), Guid.NewGuid(),
                new string('d', 64), new string('e', 64), new string('f', 64), new string('1', 64),
                "S-1-5-21-1-2-3-1001", 1);
            var cleanupManifest = new string('2', 64);
            var dataIntents = new string('3', 64);
            var identityIntents = new string('4', 64);
            var rr = new SourceRevocationRequest("cylavan.source-revocation-request.v1",
                binding.UninstallId, binding.InstallationId, binding.CatalogSha256, scope, policySha,
                profile.SourceKeyId, profile.ClientCertificateSha256, cleanupManifest);
            var oldRevocationReceipt = new SourceRevocationReceipt("cylavan.source-revocation-receipt.v1",
                rr, Guid.NewGuid(), originalTime, originalTime, originalTime.AddMinutes(20),
                "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED");
            // The reissued receipt keeps the request, audit id and revocation time of the original
            // and only moves its issuance window. The bad-revocation cases show that changing any
            // of those other fields is refused.
            var revocationReceipt = oldRevocationReceipt with { IssuedAt = freshTime, ExpiresAt = now.AddMinutes(20) };
            var rosterRequest = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1",
                binding.UninstallId, binding.InstallationId, binding.CatalogSha256, scope, policySha,
                profile.SourceKeyId, profile.ClientCertificateSha256);
            var oldRoster = new SourceIdentityRoster("cylavan.source-identity-roster.v1", rosterRequest,
                false, profile.SourceKeyId, [new SourceCertificateIdentity(profile.SourceKeyId, profile.ClientCertificateSha256, new string('5', 64))],
                [], originalTime, originalTime.AddMinutes(20), "REMOTE_RECORDED_IDENTITIES_NO_LOCAL_REMOVAL_GRANT");
            // The renewed roster differs from the original only in marking the source revoked and
            // in its new window.
            var renewedRoster = oldRoster with { SourceRevoked = true, IssuedAt = freshTime, ExpiresAt = now.AddMinutes(20) };
            var oldApprovalDocument = new UninstallApprovalDocument("cylavan.uninstall-approval.v1",
                Guid.NewGuid(), binding.InstallationId, binding.CatalogSha256, binding.UninstallId, scope,
                policySha, artifactSha, "1.0.0", 11, "lab", "release.key", profile.SourceKeyId,
                profile.ClientCertificateSha256, cleanupManifest, Sha256(Rev(oldRevocationReceipt)),
                "REMOVE_ALL_LOCAL_PROFILE_DATA", "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY",
                originalTime, originalTime.AddMinutes(20));
            var revocationRaw = Rev(oldRevocationReceipt);
            var rosterRaw = Roster(oldRoster);
            // Re-pins the approval to the exact bytes in revocationRaw, because each Rev call
            // signs anew and the approval must reference the revocation carried in the same
            // evidence bundle.
            var oldApprovalDocument_Pinned = oldApprovalDocument with { RevocationReceiptSha256 = Sha256(revocationRaw) };
            var revocationRawFresh = Rev(revocationReceipt);
            var rosterRawFresh = Roster(renewedRoster);
            // The renewed approval gets a new id and a fresh window but keeps every other field of
            // the original; the changed-approval cases rely on this.
            var approvalDocument = oldApprovalDocument_Pinned with { ApprovalId = Guid.NewGuid(),
                RevocationReceiptSha256 = Sha256(revocationRawFresh), IssuedAt = freshTime, ExpiresAt = now.AddMinutes(20) };
            var original = Evidence(oldApprovalDocument_Pinned, revocationRaw, rosterRaw);
            var renewed = Evidence(approvalDocument, revocationRawFresh, rosterRawFresh);
            // The renewal pins raw hashes of all six evidence blobs. It is valid from now for ten
            // minutes, inside the twenty minutes the fresh evidence lasts.
            var doc = new RecoveryRenewalDocument("cylavan.uninstall-recovery-renewal.v1", Guid.NewGuid(), binding,
                dataIntents, identityIntents, Sha256(original.Approval), Sha256(original.Revocation),
                Sha256(original.Roster), Sha256(renewed.Approval), Sha256(renewed.Revocation),
                Sha256(renewed.Roster), now, now.AddMinutes(10), "EXPLICIT_REAPPROVAL_OF_ORIGINAL_RECOVERY_SCOPE_NO_NATIVE_GRANT");
            // Every parameter defaults to the passing case: doc signed by release, both evidence
            // bundles, and now. The document hash is taken from the same encoding that is signed,
            // so only the overridden input can cause a rejection.
            RecoveryRenewalObservation Observe(RecoveryRenewalDocument? document = null,
                RecoveryRenewalEvidence? old = null, RecoveryRenewalEvidence? fresh = null,
                DateTimeOffset? at = null, ECDsa? signer = null)
            {
                var rawDocument = UninstallRecoveryRenewal.EncodeCore(document ?? doc);
                return UninstallRecoveryRenewal.VerifyCore(
                    rawDocument, Sha256(rawDocument), (signer ?? release).SignData(rawDocument,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), release, profile,
                    configuration, binding, dataIntents, identityIntents,
                    Sha256(original.Approval), Sha256(original.Revocation), Sha256(original.Roster),
                    old ?? original, fresh ?? renewed, at ?? now, null);
            }

            // This is the same call Observe makes with its defaults, except that the last argument
            // is the caller's reader instead of null.
            if (consume != null)
                consume(reader =>
                    {
                        var raw = UninstallRecoveryRenewal.EncodeCore(doc);
                        return UninstallRecoveryRenewal.VerifyCore(
                            raw, Sha256(raw), release.SignData(raw,
                            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), release, profile,
                            configuration, binding, dataIntents, identityIntents,
                            Sha256(original.Approval), Sha256(original.Revocation), Sha256(original.Roster),
                            original, renewed, now, reader);
                    },
                    profile, issuer, profile.ReadPolicy());
            if (consumeLate != null) consumeLate(new RecoveryRenewalFixture(release, issuer, profile,
                configuration, binding, original, renewed, doc, now));
            // Success means VerifyCore accepts the bundle and reports the profile scope, while the
            // removal, capture and completion fields stay unset. Any other outcome aborts the run.
            var observation = Observe();
            Check(observation.Scope == scope && observation.RemovalAuthorization == "NOT_GRANTED"
                && observation.UninstallCompletion == "NOT_CONFIRMED" && observation.CaptureAuthorization == "NOT_GRANTED",
                "explicit current signed bundle authenticates expired originals without native grants");
            // Each original still fails on its own, since its window ended 100 minutes before now,
            // so the acceptance above comes only from the renewal path.
            Reject(() => SignedUninstallApproval.Verify(original.Approval, original.ApprovalSignature,
                release, profile, configuration, now), "ordinary expired approval remains rejected");
            Reject(() => SourceRevocationProof.Verify(original.Revocation, Sha256(original.Revocation),
                issuer, rr, now), "ordinary expired revocation remains rejected");
            Reject(() => SourceIdentityRosterProof.Verify(original.Roster, Sha256(original.Roster),
                issuer, rosterRequest, now), "ordinary expired roster remains rejected");
            // doc is valid from now until now plus ten minutes. The end instant itself fails, one
            // tick before issuance fails, and the same instant expressed at a +01:00 offset fails,
            // so the clock must be in UTC.
            Reject(() => Observe(at: doc.ExpiresAt), "renewal expiry exclusive");
            Reject(() => Observe(at: now.AddTicks(-1)), "future renewal rejected");
            Reject(() => Observe(at: now.ToOffset(TimeSpan.FromHours(1))), "non UTC observation rejected");
            Reject(() => Observe(signer: other), "foreign envelope signer rejected");
            // Observe re-encodes each variant and signs it correctly with release. Any failure
            // must therefore come from comparing the binding, intent and original pins against the
            // expected values passed separately.
            RecoveryRenewalDocument[] changedDocuments =
            [
                doc with { Binding = binding with { RequestSha256 = new string('9', 64) } },
                doc with { Binding = binding with { InventorySha256 = new string('9', 64) } },
                doc with { Binding = binding with { FenceSha256 = new string('9', 64) } },
                doc with { Binding = binding with { OwnerSid = "S-1-5-21-9" } },
                doc with { DataIntentsSha256 = new string('9', 64) },
                doc with { IdentityIntentsSha256 = new string('9', 64) },
                doc with { OriginalApprovalSha256 = new string('9', 64) },
                doc with { OriginalRevocationSha256 = new string('9', 64) },
                doc with { OriginalRosterSha256 = new string('9', 64) }
            ];
            // checks.Count grows by one for each passed rejection, which gives every label a
            // distinct suffix.
            foreach (var changed in changedDocuments)
                Reject(() => Observe(changed), "resigned envelope cannot replace original binding or evidence pin " + checks.Count);
            // A zeroed 64-byte value has the fixed P1363 length for P-256 but cannot verify.
            Reject(() => Observe(old: original with { ApprovalSignature = new byte[64] }), "original approval signature must remain authentic");
            Reject(() => Observe(fresh: renewed with { ApprovalSignature = new byte[64] }), "fresh approval signature required");
            // Swapping in the original roster leaves the document still pinning the renewed roster
            // hash, so the raw-hash comparison must catch the swap.
            Reject(() => Observe(fresh: renewed with { Roster = original.Roster }), "renewed evidence raw SHA must match envelope");
            // The variants are: a reused approval id; a changed cleanup manifest, installation,
            // uninstall or catalog; issuance back at originalTime; and a window that ends when the
            // original did.
            UninstallApprovalDocument[] changedApproval =
            [
                approvalDocument with { ApprovalId = oldApprovalDocument.ApprovalId },
                approvalDocument with { CleanupManifestSha256 = new string('9', 64) },
                approvalDocument with { InstallationId = Guid.NewGuid() },
                approvalDocument with { UninstallId = Guid.NewGuid() },
                approvalDocument with { CatalogSha256 = new string('9', 64) },
                approvalDocument with { IssuedAt = originalTime },
                approvalDocument with { IssuedAt = originalTime.AddMinutes(1), ExpiresAt = oldApprovalDocument.ExpiresAt }
            ];
            foreach (var changed in changedApproval)
            {
                // Each variant is properly signed and its hashes are re-pinned in the document,
                // which leaves the approval content rules as the only reason to fail.
                var e = Evidence(changed, revocationRawFresh, renewed.Roster);
                Reject(() => Observe(doc with { RenewedApprovalSha256 = Sha256(e.Approval),
                    RenewedRevocationSha256 = Sha256(e.Revocation), RenewedRosterSha256 = Sha256(e.Roster) },
                    fresh: e), "reapproval cannot reuse approval id change original scope or retain expired window " + checks.Count);
            }
            // The variants are a new audit id, a moved revocation time, and an altered cleanup
            // manifest inside the embedded request.
            SourceRevocationReceipt[] badRevocations =
            [
                revocationReceipt with { RevocationAuditId = Guid.NewGuid() },
                revocationReceipt with { RevokedAt = originalTime.AddTicks(1) },
                revocationReceipt with { Request = rr with { CleanupManifestSha256 = new string('9', 64) } }
            ];
            foreach (var receipt in badRevocations)
            {
                var raw = Rev(receipt);
                // The approval is re-pinned to each receipt's bytes, so the only mismatch lies in
                // the receipt content.
                var e = Evidence(approvalDocument with { RevocationReceiptSha256 = Sha256(raw) }, raw, renewed.Roster);
                Reject(() => Observe(doc with { RenewedApprovalSha256 = Sha256(e.Approval),
                    RenewedRevocationSha256 = Sha256(e.Revocation), RenewedRosterSha256 = Sha256(e.Roster) },
                    fresh: e), "reissued revocation must preserve original event and cleanup binding " + checks.Count);
            }
            // The variants are a roster not marked revoked, a changed certificate SPKI digest, and
            // an added rotation entry absent from the original.
            SourceIdentityRoster[] badRosters =
            [
                renewedRoster with { SourceRevoked = false },
                renewedRoster with { Certificates = [renewedRoster.Certificates[0] with { SpkiSha256 = new string('9', 64) }] },
                renewedRoster with { Rotations = [new SourceRotationIdentity(Guid.NewGuid(), profile.SourceKeyId, null,
                    new string('9', 64), null, "cancelled_without_certificate")] }
            ];
            foreach (var badRoster in badRosters)
            {
                var e = renewed with { Roster = Roster(badRoster) };
                Reject(() => Observe(doc with { RenewedApprovalSha256 = Sha256(e.Approval),
                    RenewedRevocationSha256 = Sha256(e.Revocation), RenewedRosterSha256 = Sha256(e.Roster) },
                    fresh: e), "renewed roster must attest revoked unchanged original identity partition " + checks.Count);
            }
            // This roster is well formed but signed by other. Only the roster pin is updated, so
            // the signer check against the issuer key in issuer.pem must fail it.
            var badIssuer = renewed with { Roster = Roster(renewedRoster, other) };
            Reject(() => Observe(doc with { RenewedRosterSha256 = Sha256(badIssuer.Roster) }, fresh: badIssuer), "issuer must match actual profile public trust");
            // Fresh evidence expires at now plus 20 minutes, so plus 21 overruns it. freshTime
            // minus one tick precedes the fresh evidence issuance.
            Reject(() => Observe(doc with { ExpiresAt = now.AddMinutes(21) }), "bundle cannot outlive any fresh evidence");
            Reject(() => Observe(doc with { IssuedAt = freshTime.AddTicks(-1) }), "bundle issuance cannot precede its evidence");
            var rawDocument = UninstallRecoveryRenewal.EncodeCore(doc);
            var sig = release.SignData(rawDocument, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The bytes and signature are valid but the expected raw hash is wrong, so the
            // explicit pin argument is checked independently of the signature.
            Reject(() => UninstallRecoveryRenewal.VerifyCore(rawDocument, new string('9', 64), sig,
                release, profile, configuration, binding, dataIntents, identityIntents,
                Sha256(original.Approval), Sha256(original.Revocation), Sha256(original.Roster), original, renewed, now, null), "envelope raw pin mismatch rejected");
            // The status is replaced by a value other than the no-grant marker the document
            // carries.
            Reject(() => Observe(doc with { Status = "REMOVE_NOW" }), "renewal cannot encode destructive grant");
            // The result lists every passed label and reports destructive removal, completion and
            // capture as not exercised.
            return new { Result = "EXPLICIT_RECOVERY_REAPPROVAL_COMPONENT_PASS", Checks = checks,
                DestructiveRemoval = "NOT_IMPLEMENTED", Completion = "NOT_RUN", Capture = "NOT_RUN" };
        }
        finally { Directory.Delete(root, true); }
    }
}
