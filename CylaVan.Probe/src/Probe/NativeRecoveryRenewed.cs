/*
 * Builds a renewed set of uninstall recovery evidence on Windows. It reads the original uninstall
 * request, identity intents and combined inventory. For each request member it re-signs the
 * revocation receipt and identity roster with the issuer key, and the approval with the release
 * key, all stamped with the current time. Each member also gets a release-signed renewal document
 * that pins hashes of both the original and the renewed evidence. The members are sealed into a
 * renewal-inputs manifest in a fresh temp directory, and the installer's inspection must admit
 * exactly two profiles without granting removal before the bundle is returned.
 */
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Probe;
using System.Security.Cryptography;
using System.Text.Json;

namespace Probe;

internal sealed record NativeRecoveryRenewalBundle(string Directory, string ManifestPath, string ManifestSha256, int Members);

internal static class NativeRecoveryRenewedWindowsChecks
{
    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the bytes; every hash pinned into the renewed approval, the
    /// renewal documents, the member inputs and the returned bundle comes from here.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// CreateNew makes the write fail if the path already exists, so no artifact is ever
    /// overwritten; Flush(true) pushes the bytes to disk before later steps read or hash them.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    internal static NativeRecoveryRenewalBundle Prepare(
        NativeRecoveryApprovalPhase approval, NativeRecoveryDataPhase data, string identityIntents,
        ECDsa issuer, ECDsa release, bool controlLateExpiry = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("native_recovery_renewed_fixture_requires_windows");
        // The random GUID in "N" format gives each call its own empty directory, which the
        // CreateNew writes below depend on.
        string directory = Path.Combine(Path.GetTempPath(), "ralbevia-recovery-renewal-" + Guid.NewGuid().ToString("N"));
        CylaVan.Enroll.EnrollmentOrigin.CreateWindowsDirectory(directory);
        var request = JsonSerializer.Deserialize<InstallationUninstallRequest>(File.ReadAllBytes(approval.RequestPath))
            ?? throw new InvalidDataException("fixture_renewal_original_request");
        byte[] intentsBytes = File.ReadAllBytes(identityIntents);
        var originalIntents = JsonSerializer.Deserialize<IdentityRemovalIntents>(intentsBytes) ?? throw new InvalidDataException("fixture_renewal_original_identity_intents");
        var inventory = JsonSerializer.Deserialize<UninstallCombinedInventory>(File.ReadAllBytes(request.Inventory.Path)) ?? throw new InvalidDataException("fixture_renewal_original_inventory");
        var members = new List<RecoveryRenewalMemberInput>();
        // One timestamp is shared by every member, so all renewed artifacts carry identical
        // IssuedAt and ExpiresAt values.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // For example, index 0 with suffix "-approval.json" yields member-0-approval.json inside
        // the bundle directory.
        string MemberPath(int index, string suffix) => Path.Combine(directory, "member-" + index + suffix);
        foreach (UninstallProfileInput old in request.Members)
        {
            // Taken before the Add at the end of the loop, so it equals the member's position in
            // request order: 0, then 1.
            int index = members.Count;
            var oldApproval = JsonSerializer.Deserialize<UninstallApprovalDocument>(File.ReadAllBytes(old.ApprovalPath))
                ?? throw new InvalidDataException("fixture_renewal_original_approval");
            var oldReceipt = JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(
                    File.ReadAllBytes(old.RevocationReceiptPath), SourceRevocationProof.Json)
                ?? throw new InvalidDataException("fixture_renewal_original_revocation");
            // Single throws if no roster, or more than one roster, matches this approval's scope.
            var roster = inventory.IdentityPlan.Inputs.Rosters.Single(r => r.Scope == oldApproval.Scope);
            var oldRoster = JsonSerializer.Deserialize<SignedSourceIdentityRoster>(
                    File.ReadAllBytes(roster.Path), SourceIdentityRosterProof.Json)
                ?? throw new InvalidDataException("fixture_renewal_original_roster");
            // The renewal must be strictly later than every original issuance; a clock equal to or
            // behind any of them stops the fixture here.
            if (now <= oldApproval.IssuedAt || now <= oldReceipt.Receipt.IssuedAt || now <= oldRoster.Roster.IssuedAt)
                throw new InvalidDataException("fixture_renewal_requires_later_actual_issuance");
            var issued = now;
            // With controlLateExpiry the window is 15 minutes instead of 55, e.g. issued at 10:00
            // expires at 10:15 rather than 10:55.
            var expires = now.AddMinutes(controlLateExpiry ? 15 : 55);
            byte[] receipt = SourceRevocationProof.EncodeSigned(SourceRevocationProof.Sign(
                oldReceipt.Receipt with { IssuedAt = issued, ExpiresAt = expires }, issuer));
            // Besides the new times, the renewed roster is marked SourceRevoked.
            byte[] signedRoster = SourceIdentityRosterProof.EncodeSigned(SourceIdentityRosterProof.Sign(
                oldRoster.Roster with { SourceRevoked = true, IssuedAt = issued, ExpiresAt = expires }, issuer));
            // The approval pins the hash of the renewed receipt, so the receipt must be built
            // first; the approval gets a fresh id and its detached release signature is written
            // separately.
            byte[] approvalBytes = SignedUninstallApproval.Encode(oldApproval with
            {
                ApprovalId = Guid.NewGuid(), RevocationReceiptSha256 = Hash(receipt),
                IssuedAt = issued, ExpiresAt = expires
            });
            string approvalPath = MemberPath(index, "-approval.json");
            string approvalSignature = MemberPath(index, "-approval.sig");
            string revocationPath = MemberPath(index, "-revocation.json");
            string rosterPath = MemberPath(index, "-roster.json");
            string renewalPath = MemberPath(index, "-renewal.json");
            string renewalSignature = MemberPath(index, "-renewal.sig");
            Write(approvalPath, approvalBytes);
            // Detached ECDSA signature over the exact approval bytes, in IEEE P1363 fixed-field
            // form rather than DER.
            Write(approvalSignature, release.SignData(approvalBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            Write(revocationPath, receipt);
            Write(rosterPath, signedRoster);
            // The renewal document binds the original intents' Binding and pins, in order, the
            // data intents, identity intents, original approval, receipt and roster as read from
            // disk, then the renewed approval, receipt and roster.
            byte[] document = UninstallRecoveryRenewal.EncodeCore(new RecoveryRenewalDocument(
                "cylavan.uninstall-recovery-renewal.v1", Guid.NewGuid(), originalIntents.Binding,
                Hash(File.ReadAllBytes(data.IntentsPath)), Hash(intentsBytes), Hash(File.ReadAllBytes(old.ApprovalPath)),
                Hash(File.ReadAllBytes(old.RevocationReceiptPath)), Hash(File.ReadAllBytes(roster.Path)),
                Hash(approvalBytes), Hash(receipt), Hash(signedRoster), issued, expires,
                "EXPLICIT_REAPPROVAL_OF_ORIGINAL_RECOVERY_SCOPE_NO_NATIVE_GRANT"));
            Write(renewalPath, document);
            Write(renewalSignature, release.SignData(document, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            // The member entry records the renewal document's hash so the manifest pins its exact
            // bytes.
            members.Add(new RecoveryRenewalMemberInput(oldApproval.Scope, renewalPath, Hash(document), renewalSignature, approvalPath, approvalSignature, revocationPath, rosterPath));
        }
        // The manifest ties the members to the original request hash, the attempt, the data
        // intents, the operation directory and the identity intents path.
        byte[] inputsBytes = InstallationUninstallRenewal.EncodeCore(new RecoveryRenewalInputs("cylavan.uninstall-recovery-renewal-inputs.v1", approval.RequestSha256, approval.AttemptPath, data.IntentsPath, data.OperationDirectory, identityIntents, members.ToArray()));
        string inputsPath = Path.Combine(directory, "renewal-inputs.json");
        Write(inputsPath, inputsBytes);
        // Inspection re-reads the manifest from disk and checks it against the hash of the bytes
        // just written.
        var inspection = InstallationUninstallRenewal.InspectWindows(approval.RequestPath, approval.RequestSha256, inputsPath, Hash(inputsBytes));
        // The fixture accepts only an admission of exactly two profiles that leaves removal
        // authorization at NOT_GRANTED.
        if (inspection.Profiles != 2 || inspection.RemovalAuthorization != "NOT_GRANTED") throw new InvalidDataException("fixture_full_member_renewal_admission");
        Write(Path.Combine(directory, "fixture-renewal-inspection.json"), JsonSerializer.SerializeToUtf8Bytes(inspection));
        return new NativeRecoveryRenewalBundle(directory, inputsPath, Hash(inputsBytes), members.Count);
    }
}
