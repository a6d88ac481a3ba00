/*
 * Checks a signed recovery-renewal document and its evidence, and returns only metadata.
 * VerifyCore copies its inputs and checks the document hash pin and the release-key signature. It
 * then requires canonical JSON, ties the document to the caller's binding and original evidence
 * pins, and checks the time window. VerifyEvidenceCore hashes each original and renewed evidence
 * blob against the pins and verifies both approvals, revocation receipts and rosters. Each renewed
 * item must equal its original except for ids and timestamps, and the roster's revoked flag. The
 * observation always reports removal, uninstall completion and capture as not granted or not
 * confirmed.
 */
namespace CylaVan.Installer;

using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>Metadata-only result of recovery-renewal validation.</summary>
public sealed record RecoveryRenewalObservation(
    string Protocol, string DocumentSha256, Guid RenewalId, SourceScope Scope, string Status,
    string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization);

public static class UninstallRecoveryRenewal
{
    /// <summary>
    /// The document must carry exactly this value, and the observation echoes it back.
    /// </summary>
    internal const string Status = "EXPLICIT_REAPPROVAL_OF_ORIGINAL_RECOVERY_SCOPE_NO_NATIVE_GRANT";

    /// <summary>
    /// Every failed check surfaces as an InvalidDataException whose message is the given code
    /// string, so callers can tell which check failed.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Accepts only 64 lowercase hex characters, the form Hash produces through ToHexStringLower.
    /// Null, uppercase or shorter input returns false.
    /// </summary>
    private static bool Pin(string? pin)
        => pin is { Length: 64 } && pin.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// VerifyCore reuses this to require that the signed bytes are the canonical encoding, so every
    /// field rule here also applies on verification.
    /// </summary>
    internal static byte[] EncodeCore(RecoveryRenewalDocument document)
    {
        Require(document is not null && document.Protocol == "cylavan.uninstall-recovery-renewal.v1" &&
            document.RenewalId != Guid.Empty && document.Status == Status,
            "recovery_renewal_document");
        // Validates the binding; the encoded bytes are not used here.
        UninstallCleanupAttemptJournal.Encode(document.Binding);
        // All eight digests must be well-formed pins; their values are compared to real hashes
        // only in VerifyCore and VerifyEvidenceCore.
        Require(new[] { document.DataIntentsSha256, document.IdentityIntentsSha256,
                document.OriginalApprovalSha256, document.OriginalRevocationSha256, document.OriginalRosterSha256,
                document.RenewedApprovalSha256, document.RenewedRevocationSha256, document.RenewedRosterSha256 }
            .All(Pin), "recovery_renewal_pin");
        // Both times must be UTC and the window must be positive and at most one hour. For
        // example, 10:00Z to 11:00Z passes, but 10:00Z to 11:00:01Z fails.
        Require(document.IssuedAt.Offset == TimeSpan.Zero && document.ExpiresAt.Offset == TimeSpan.Zero &&
            document.IssuedAt < document.ExpiresAt && document.ExpiresAt - document.IssuedAt <= TimeSpan.FromHours(1),
            "recovery_renewal_time");

        var raw = JsonSerializer.SerializeToUtf8Bytes(document, SourceRevocationProof.Json);
        // Uses the same 16384-byte limit that VerifyCore applies to incoming documents.
        Require(raw.Length <= 16384, "recovery_renewal_bound");
        return raw;
    }

    /// <summary>
    /// Checks the size of each blob and the 64-byte approval signature, then returns copies. Later
    /// hashing and verification therefore work on arrays the caller can no longer change.
    /// </summary>
    private static RecoveryRenewalEvidence Snapshot(RecoveryRenewalEvidence? evidence)
    {
        Require(evidence is { Approval.Length: > 0 and <= 65536, ApprovalSignature.Length: 64,
            Revocation.Length: > 0 and <= 65536, Roster.Length: > 0 and <= 1048576 },
            "recovery_renewal_evidence_bound");
        // The null-forgiving operator is safe to use here because the pattern above already
        // rejected a null evidence object.
        return new(evidence!.Approval.ToArray(), evidence.ApprovalSignature.ToArray(), evidence.Revocation.ToArray(), evidence.Roster.ToArray());
    }

    internal static RecoveryRenewalObservation VerifyCore(byte[] raw, string pin, byte[] signature, ECDsa release,
        CollectorProfile profile, ProfileUpdateConfiguration current, UninstallCleanupAttemptBinding binding,
        string dataIntentsPin, string identityIntentsPin, string originalApprovalPin, string originalRevocationPin,
        string originalRosterPin, RecoveryRenewalEvidence original, RecoveryRenewalEvidence renewed, DateTimeOffset now,
        Func<(ECDsa Issuer, SignedPolicy Policy)>? copiedIssuer = null)
    {
        // Checks the bounds before copying, so oversized input is rejected without being
        // duplicated.
        Require(raw is { Length: > 0 and <= 16384 } && signature is { Length: 64 },
            "recovery_renewal_bound");
        // Copies both arrays so the hash, signature check and deserialization all see the same
        // bytes.
        raw = raw.ToArray();
        signature = signature.ToArray();
        // The caller's pin must be well-formed and equal to the SHA-256 of the raw bytes.
        Require(Pin(pin) && Hash(raw) == pin, "recovery_renewal_pin");
        using var verifier = ECDsa.Create();
        // Round-trips the release public key into a fresh verifier. The consumed byte count must
        // equal the exported length, the curve OID must match, and the key pin must equal the
        // configured release key.
        var exported = release.ExportSubjectPublicKeyInfo();
        verifier.ImportSubjectPublicKeyInfo(exported, out var key);
        Require(key == exported.Length && verifier.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7" &&
            ProfileConfigurationStore.PublicKeyPin(verifier) == current.ReleaseKeySha256 &&
            verifier.VerifyData(raw, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
            "recovery_renewal_signature");
        // Deserializes only after the signature passes, so the parsing and the field checks all
        // run on signed bytes.
        var document = JsonSerializer.Deserialize<RecoveryRenewalDocument>(raw, SourceRevocationProof.Json) ??
            throw new InvalidDataException("recovery_renewal_document");
        // Re-encoding must reproduce the raw bytes exactly, so any other JSON form of the same
        // values is rejected.
        Require(raw.AsSpan().SequenceEqual(EncodeCore(document)), "recovery_renewal_encoding");
        // The original-side pins come from the caller. The renewed-side pins come only from the
        // signed document.
        Require(document.Binding == binding && document.DataIntentsSha256 == dataIntentsPin &&
            document.IdentityIntentsSha256 == identityIntentsPin && document.OriginalApprovalSha256 == originalApprovalPin &&
            document.OriginalRevocationSha256 == originalRevocationPin && document.OriginalRosterSha256 == originalRosterPin,
            "recovery_renewal_original_binding");
        // Now must be UTC and fall in the half-open window from IssuedAt to ExpiresAt.
        Require(now.Offset == TimeSpan.Zero && document.IssuedAt <= now && now < document.ExpiresAt,
            "recovery_renewal_expiry");
        // The same release-key verifier is reused to check both approval signatures.
        VerifyEvidenceCore(verifier, profile, current, binding,
            new RecoveryRenewalEvidencePins(document.OriginalApprovalSha256, document.OriginalRevocationSha256,
                document.OriginalRosterSha256, document.RenewedApprovalSha256, document.RenewedRevocationSha256,
                document.RenewedRosterSha256),
            document.IssuedAt, document.ExpiresAt, original, renewed, now, copiedIssuer);
        return new RecoveryRenewalObservation("cylavan.uninstall-recovery-renewal-observation.v1", pin,
            document.RenewalId, profile.Scope, Status, "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }

    /// <summary>
    /// Runs every evidence check against the six pins and throws on the first failure; it returns
    /// nothing.
    /// </summary>
    internal static void VerifyEvidenceCore(ECDsa verifier, CollectorProfile profile, ProfileUpdateConfiguration current,
        UninstallCleanupAttemptBinding binding, RecoveryRenewalEvidencePins pins, DateTimeOffset issuedAt,
        DateTimeOffset expiresAt, RecoveryRenewalEvidence original, RecoveryRenewalEvidence renewed, DateTimeOffset now,
        Func<(ECDsa Issuer, SignedPolicy Policy)>? copiedIssuer)
    {
        original = Snapshot(original);
        renewed = Snapshot(renewed);
        // Each of the six snapshotted blobs must hash to its matching pin before any of them is
        // parsed.
        Require(Hash(original.Approval) == pins.OriginalApprovalSha256 && Hash(original.Revocation) == pins.OriginalRevocationSha256 &&
            Hash(original.Roster) == pins.OriginalRosterSha256 && Hash(renewed.Approval) == pins.RenewedApprovalSha256 &&
            Hash(renewed.Revocation) == pins.RenewedRevocationSha256 && Hash(renewed.Roster) == pins.RenewedRosterSha256,
            "recovery_renewal_evidence_pin");

        // The original approval is parsed only to read its own IssuedAt. It is then verified as of
        // that time, while the renewed approval is verified as of now.
        var originalApprovalDocument = JsonSerializer.Deserialize<UninstallApprovalDocument>(original.Approval) ??
            throw new InvalidDataException("recovery_renewal_original_approval");
        var originalApproval = SignedUninstallApproval.Verify(original.Approval, original.ApprovalSignature,
            verifier, profile, current, originalApprovalDocument.IssuedAt);
        var renewedApproval = SignedUninstallApproval.Verify(renewed.Approval, renewed.ApprovalSignature,
            verifier, profile, current, now);
        var oldApproval = originalApproval.Document;
        var newApproval = renewedApproval.Document;
        // The original approval must target this installation, uninstall and catalog. Each
        // approval must cite its own revocation receipt.
        Require(oldApproval.InstallationId == binding.InstallationId && oldApproval.UninstallId == binding.UninstallId &&
            oldApproval.CatalogSha256 == binding.CatalogSha256 && oldApproval.RevocationReceiptSha256 == pins.OriginalRevocationSha256 &&
            newApproval.RevocationReceiptSha256 == pins.RenewedRevocationSha256, "recovery_renewal_operation");
        // A real reapproval needs a new id and strictly later issue and expiry times.
        Require(newApproval.ApprovalId != oldApproval.ApprovalId && newApproval.IssuedAt > oldApproval.IssuedAt &&
            newApproval.ExpiresAt > oldApproval.ExpiresAt, "recovery_renewal_reapproval");
        // Copies the old approval with the four renewable fields taken from the new one. The
        // encodings must then match byte for byte, so any other changed field fails.
        Require(SignedUninstallApproval.Encode(oldApproval with
            {
                ApprovalId = newApproval.ApprovalId,
                RevocationReceiptSha256 = newApproval.RevocationReceiptSha256,
                IssuedAt = newApproval.IssuedAt,
                ExpiresAt = newApproval.ExpiresAt,
            }).AsSpan().SequenceEqual(SignedUninstallApproval.Encode(newApproval)),
            "recovery_renewal_approval_scope_changed");

        // The optional delegate replaces both the issuer key and the policy. Otherwise both are
        // read from the profile, and the key is disposed either way.
        var copied = copiedIssuer?.Invoke();
        using var signerRoot = copied?.Issuer ?? profile.OpenIssuer();
        var policy = copied?.Policy ?? profile.ReadPolicy();
        // The verified policy hash must match the one in the current context.
        Require(PolicyVerifier.VerifyDocument(policy, signerRoot, profile.Scope, "0.0.0").PolicySha256 == current.Context.PolicySha256,
            "recovery_renewal_policy");
        // Both revocation receipts are checked against one request, built from the binding, the
        // profile and the original approval's cleanup manifest hash.
        var revocationRequest = new SourceRevocationRequest("cylavan.source-revocation-request.v1", binding.UninstallId,
            binding.InstallationId, binding.CatalogSha256, profile.Scope, current.Context.PolicySha256,
            profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant(), oldApproval.CleanupManifestSha256);
        // As with the approval, the original receipt is verified at its own issue time.
        var oldRevocation = JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(original.Revocation, SourceRevocationProof.Json)
            ?? throw new InvalidDataException("recovery_renewal_original_revocation");
        var originalRevocation = SourceRevocationProof.Verify(original.Revocation, pins.OriginalRevocationSha256, signerRoot,
            revocationRequest, oldRevocation.Receipt.IssuedAt);
        var renewedRevocation = SourceRevocationProof.Verify(renewed.Revocation, pins.RenewedRevocationSha256, signerRoot,
            revocationRequest, now);
        // The renewed receipt must be strictly later in both times and otherwise encode the same
        // as the original.
        Require(renewedRevocation.IssuedAt > originalRevocation.IssuedAt &&
            renewedRevocation.ExpiresAt > originalRevocation.ExpiresAt &&
            SourceRevocationProof.Encode(originalRevocation with { IssuedAt = renewedRevocation.IssuedAt, ExpiresAt = renewedRevocation.ExpiresAt })
                .AsSpan().SequenceEqual(SourceRevocationProof.Encode(renewedRevocation)),
            "recovery_renewal_revocation_changed");

        var rosterRequest = new SourceIdentityRosterRequest("cylavan.source-identity-roster-request.v1", binding.UninstallId,
            binding.InstallationId, binding.CatalogSha256, profile.Scope, current.Context.PolicySha256,
            profile.SourceKeyId, profile.ClientCertificateSha256.ToLowerInvariant());
        var oldRoster = JsonSerializer.Deserialize<SignedSourceIdentityRoster>(original.Roster, SourceIdentityRosterProof.Json)
            ?? throw new InvalidDataException("recovery_renewal_original_roster");
        var originalRoster = SourceIdentityRosterProof.Verify(original.Roster, pins.OriginalRosterSha256, signerRoot,
            rosterRequest, oldRoster.Roster.IssuedAt);
        var renewedRoster = SourceIdentityRosterProof.Verify(renewed.Roster, pins.RenewedRosterSha256, signerRoot,
            rosterRequest, now);
        // The renewed roster must show the source as revoked. It must equal the original once the
        // original's flag is forced true and its times are replaced.
        Require(renewedRoster.SourceRevoked && renewedRoster.IssuedAt > originalRoster.IssuedAt &&
            renewedRoster.ExpiresAt > originalRoster.ExpiresAt &&
            SourceIdentityRosterProof.Encode(originalRoster with { SourceRevoked = true, IssuedAt = renewedRoster.IssuedAt, ExpiresAt = renewedRoster.ExpiresAt })
                .AsSpan().SequenceEqual(SourceIdentityRosterProof.Encode(renewedRoster)),
            "recovery_renewal_roster_changed");
        // Every renewed artifact must be issued no later than the document and expire no earlier.
        // For example, with a 10:00–11:00 document, an approval expiring at 10:59 fails.
        Require(new[] { newApproval.IssuedAt, renewedRevocation.IssuedAt, renewedRoster.IssuedAt }.All(t => t <= issuedAt) &&
            new[] { newApproval.ExpiresAt, renewedRevocation.ExpiresAt, renewedRoster.ExpiresAt }.All(t => expiresAt <= t),
            "recovery_renewal_bundle_window");
    }
}
