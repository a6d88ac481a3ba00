/*
 * Drives negative cases against a renewed recovery manifest on Windows. Each case writes an
 * altered manifest, renewal document, receipt or signature into a negative-cases directory. It
 * then calls the renewed resume and requires it to fail with one specific InvalidDataException
 * message. Snapshot records the operation directory tree with file hashes, the remaining software
 * CNG key names and the pinned certificate in the current user's store; after each case this must
 * equal the baseline, so every denial has to leave that state untouched. The ordered results are
 * written to a file and returned once the valid manifest's hash is confirmed unchanged.
 */
using CylaVan.Installer;
using Ralbevia.Foundation;
using System.Security.Cryptography;
using System.Text.Json;

namespace Probe;

internal sealed record NativeRecoveryTamperCase(string Case, string ManifestPath, string ManifestSha256,
    string ActualDenial, string OriginalState, string NativeAuthorization);

internal static class NativeRecoveryTamperWindowsChecks
{
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static void Write(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    internal static NativeRecoveryTamperCase[] Run(
        NativeRecoveryApprovalPhase approval, NativeRecoveryRenewalBundle bundle,
        string identityIntents, string operation, ECDsa release)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("native_recovery_tamper_fixture_requires_windows");
        // Decoding checks the manifest bytes against both the bundle's manifest hash and the
        // original request hash before any case runs.
        var inputs = InstallationUninstallRenewal.DecodeCore(
            File.ReadAllBytes(bundle.ManifestPath), bundle.ManifestSha256, approval.RequestSha256);
        // Every case below reads members 0 and 1, so the manifest must hold exactly two.
        Require(inputs.Members.Length == 2, "fixture_tamper_exact_members");
        var intents = JsonSerializer.Deserialize<IdentityRemovalIntents>(File.ReadAllBytes(identityIntents))
            ?? throw new InvalidDataException("fixture_tamper_original_intents");
        // Entries are prefixed D:, F:, K: or C: and sorted ordinally, so two snapshots compare
        // equal regardless of enumeration order.
        string[] Snapshot()
        {
            var entries = Directory.GetDirectories(operation, "*", SearchOption.AllDirectories)
                    .Select(p => "D:" + Path.GetRelativePath(operation, p)).ToList()
                .Concat(Directory.GetFiles(operation, "*", SearchOption.AllDirectories)
                    .Select(p => "F:" + Path.GetRelativePath(operation, p) + ":" + Hash(File.ReadAllBytes(p))))
                .ToList();
            // Only intent keys that still exist in the software key storage provider count, and
            // exactly two must remain.
            var keys = intents.Keys.Where(k => CngKey.Exists(k.Key.Descriptor.Name, CngProvider.MicrosoftSoftwareKeyStorageProvider)).ToArray();
            Require(keys.Length == 2, "fixture_tamper_remaining_keys");
            entries.AddRange(keys.Select(k => "K:" + k.Key.Descriptor.Name));
            using var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            // Pins are SHA-256 hashes of raw certificate data, compared ordinally against the
            // lowercase hex from Hash.
            var pins = intents.Certificates.Select(c => c.Certificate.Sha256).ToHashSet(StringComparer.Ordinal);
            var found = new List<string>();
            foreach (var certificate in store.Certificates)
            {
                // Each certificate enumerated from the store is disposed after hashing.
                using (certificate)
                {
                    string hash = Hash(certificate.RawData);
                    if (pins.Contains(hash)) found.Add(hash);
                }
            }
            // Exactly one pinned certificate may remain in the store.
            Require(found.Count == 1, "fixture_tamper_remaining_certificate");
            entries.AddRange(found.Select(p => "C:" + p));
            return entries.Order(StringComparer.Ordinal).ToArray();
        }
        var baseline = Snapshot();
        var results = new List<NativeRecoveryTamperCase>();
        string directory = Path.Combine(bundle.Directory, "negative-cases");
        CylaVan.Enroll.EnrollmentOrigin.CreateWindowsDirectory(directory);
        // The filter catches only the expected message: any other exception propagates, and a
        // resume that succeeds leaves actual null, failing the Require below.
        void Run(string label, RecoveryRenewalInputs value, string expected)
        {
            byte[] encoded = InstallationUninstallRenewal.EncodeCore(value);
            string path = Path.Combine(directory, label + "-inputs.json");
            Write(path, encoded);
            string? actual = null;
            try { UninstallIdentityResume.ResumeRenewedWindows(approval.RequestPath, approval.RequestSha256, path, Hash(encoded), operation); }
            catch (InvalidDataException error) when (error.Message == expected) { actual = error.Message; }
            Require(actual == expected, "fixture_tamper_expected_denial_" + label);
            Require(baseline.AsSpan().SequenceEqual(Snapshot()), "fixture_tamper_unchanged_operation_and_remaining_identities_" + label);
            results.Add(new NativeRecoveryTamperCase(label, path, Hash(encoded), actual, "UNCHANGED_JOURNAL_KEY_NAMES_AND_CERTIFICATE_PINS", "NOT_GRANTED_BY_OBSERVATION"));
        }
        // Replaces member 0 while keeping the genuine member 1 in second place.
        RecoveryRenewalInputs With(RecoveryRenewalMemberInput changed) => inputs with { Members = [changed, inputs.Members[1]] };
        // Dropping a member or swapping their order must be refused at the manifest level with
        // recovery_renewal_inputs.
        Run("missing-member", inputs with { Members = [inputs.Members[0]] }, "recovery_renewal_inputs");
        Run("reordered-members", inputs with { Members = [inputs.Members[1], inputs.Members[0]] }, "recovery_renewal_inputs");
        var firstMember = inputs.Members[0];
        var firstDocument = JsonSerializer.Deserialize<RecoveryRenewalDocument>(File.ReadAllBytes(firstMember.DocumentPath), SourceRevocationProof.Json)
            ?? throw new InvalidDataException("fixture_tamper_renewal_document");
        string alteredEnvelope = Path.Combine(directory, "altered-envelope.json");
        // A new RenewalId changes the document bytes while the member keeps the old signature
        // path, so the manifest hash pin matches but the release signature does not.
        byte[] envelopeBytes = UninstallRecoveryRenewal.EncodeCore(firstDocument with { RenewalId = Guid.NewGuid() });
        Write(alteredEnvelope, envelopeBytes);
        Run("altered-envelope", With(firstMember with { DocumentPath = alteredEnvelope, DocumentSha256 = Hash(envelopeBytes) }), "recovery_renewal_signature");
        // Re-seal the same original document after changing the verified data
        // evidence. The schema and release signature can pass, so the fail-
        // closed boundary must be the original data-recovery intent binding.
        string foreignIntents = Path.Combine(directory, "foreign-intents.json");
        string foreignSignature = Path.Combine(directory, "foreign-intents.sig");
        byte[] foreignDocument = UninstallRecoveryRenewal.EncodeCore(firstDocument with { DataIntentsSha256 = new string('0', 64) });
        Write(foreignIntents, foreignDocument);
        Write(foreignSignature, release.SignData(foreignDocument, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // The expected denial is the original binding, not the signature, because this document
        // carries a fresh valid release signature.
        Run("signed-foreign-intents", With(firstMember with { DocumentPath = foreignIntents, DocumentSha256 = Hash(foreignDocument), SignaturePath = foreignSignature }), "recovery_renewal_original_binding");
        string alteredReceipt = Path.Combine(directory, "altered-receipt.json");
        byte[] receipt = File.ReadAllBytes(firstMember.RevocationPath);
        // Flipping the lowest bit of the last byte keeps the receipt's length but changes its
        // hash, so it no longer matches the hash pinned in the renewal document.
        receipt[^1] ^= 1;
        Write(alteredReceipt, receipt);
        Run("altered-receipt", With(firstMember with { RevocationPath = alteredReceipt }), "recovery_renewal_evidence_pin");
        string alteredApproval = Path.Combine(directory, "altered-approval.sig");
        byte[] approvalBytes = File.ReadAllBytes(firstMember.ApprovalSignaturePath);
        // Flipping one bit of the approval signature leaves the approval bytes and their pins
        // intact, so only signature verification can reject it.
        approvalBytes[0] ^= 1;
        Write(alteredApproval, approvalBytes);
        Run("altered-approval-signature", With(firstMember with { ApprovalSignaturePath = alteredApproval }), "uninstall_approval_signature");
        // The cases only wrote new files, so the valid manifest must still hash to the value
        // recorded in the bundle.
        Require(Hash(File.ReadAllBytes(bundle.ManifestPath)) == bundle.ManifestSha256, "fixture_tamper_valid_manifest_preserved");
        var result = results.ToArray();
        // Written with CreateNew, so a second run against the same bundle directory fails here.
        Write(Path.Combine(directory, "fixture-tamper-results.json"), JsonSerializer.SerializeToUtf8Bytes(result));
        return result;
    }
}
