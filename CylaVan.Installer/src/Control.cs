/*
 * Validates the decrypted enrollment-origin journal files that sit beside an installation profile,
 * and turns each one into a status value. Inspect is applied to one file. It checks the file's
 * name, its exact JSON encoding, its binding to the current profile, its issuer key and its
 * phase-specific CSR or result against a signed roster. RequireSet then checks that the decoded
 * records form a consistent intent→csr→issued→completed chain. MatchKey compares a record's CSR
 * public-key hash with the observed native keys. Every violation throws InvalidDataException
 * carrying a short code.
 */
using CylaVan.Windows;
using Ralbevia.Foundation;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Installer
{
    internal sealed record EnrollmentOriginBundleObservation(string ProfilePath, SourceScope Scope, InventoryDataFile? Lock, EnrollmentOriginObservation[] Records, string Status);

    internal sealed record EnrollmentOriginDecoded(EnrollmentOriginJournal Journal, EnrollmentOriginValue Value);

    internal static class EnrollmentOriginInventory
    {
        /// <summary>
        /// Upper bound on the plaintext journal size, 256 × 1024 = 262144 bytes.
        /// </summary>
        internal const int Maximum = 256 * 1024;
        /// <summary>
        /// A copy of the shared options with stricter reading: unknown members, missing required
        /// constructor parameters and nulls in non-nullable members are rejected.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(PolicyVerifier.JsonOptions) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true };

        private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }

        /// <summary>
        /// Maps a journal path to its phase name, or to "lock". The prefix match is ordinal, so a
        /// change in case fails. For example, directory + "enrollment-origin.issued.dpapi" yields
        /// "issued" once the six-character ".dpapi" is trimmed.
        /// </summary>
        internal static string Name(string directory, string path)
        {
            InstallationProfileCatalogStore.PathValue(directory);
            var prefix = Path.Combine(directory, "enrollment-origin.");
            Require(path.StartsWith(prefix, StringComparison.Ordinal), "enrollment_origin_name");
            var leaf = path[prefix.Length..];
            if (leaf == "lock") return "lock";
            Require(leaf is "intent.dpapi" or "csr.dpapi" or "issued.dpapi" or "completed.dpapi", "enrollment_origin_name");
            return leaf[..^6];
        }

        internal static EnrollmentOriginDecoded Inspect(
            byte[] plain,
            string path,
            string profilePath,
            string owner,
            CollectorProfile current,
            ECDsa trustedIssuer,
            SourceIdentityRoster roster)
        {
            Require(plain is not null && plain.Length is > 0 and <= Maximum, "enrollment_origin_bound");
            InstallationProfileCatalogStore.PathValue(profilePath);
            var directory = Path.GetDirectoryName(profilePath) ?? throw new InvalidDataException("enrollment_origin_directory");
            var phase = Name(directory, path);
            Require(phase != "lock", "enrollment_origin_lock_not_journal");
            var value = JsonSerializer.Deserialize<EnrollmentOriginJournal>(plain, Json) ?? throw new InvalidDataException("enrollment_origin_journal");
            // Re-serializing must reproduce the input byte for byte, so different whitespace,
            // member order or escaping is rejected, and each journal has a single accepted
            // encoding.
            Require(plain.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(value, PolicyVerifier.JsonOptions)), "enrollment_origin_encoding");
            // Ties the journal to this profile. The profile, policy and issuer key must use fixed
            // leaf names in the same directory. The key name must be derived from the operation id
            // in "N" form, which is 32 hex digits. CreatedUtc must be set with a zero offset. The
            // stored Phase must equal the phase taken from the file name, so a file renamed to
            // another phase fails.
            Require(value.Protocol == "ralbevia.enrollment-origin.v1" && value.OperationId != Guid.Empty && value.Directory == directory && profilePath == Path.Combine(directory, "profile.json") && current.PolicyPath == Path.Combine(directory, "policy.json") && current.IssuerPublicKeyPath == Path.Combine(directory, "issuer-public.pem") && current.ProfileType == "ralbevia.synthetic-lab.v1" && value.OwnerSid == owner && value.TenantId == current.Scope.TenantId && value.ProjectId == current.Scope.ProjectId && value.KeyName == "RALBEVIA-" + value.OperationId.ToString("N") && value.CreatedUtc != default && value.CreatedUtc.Offset == TimeSpan.Zero && value.Phase == phase, "enrollment_origin_binding");
            Require(Uri.TryCreate(value.Origin, UriKind.Absolute, out var origin) && origin.Scheme == "https" && origin.UserInfo.Length == 0 && origin.Query.Length == 0 && origin.Fragment.Length == 0 && origin.AbsolutePath == "/" && new Uri(origin, "/v1/ingest/batches").AbsoluteUri == current.IngestUrl, "enrollment_origin_origin");
            // Only public-key PEM text of at most 16384 characters is accepted.
            Require(value.IssuerPem is { Length: > 0 and <= 16384 } && !value.IssuerPem.Contains("PRIVATE KEY", StringComparison.Ordinal), "enrollment_origin_issuer");
            using var journalIssuer = ECDsa.Create();
            journalIssuer.ImportFromPem(value.IssuerPem.AsSpan());
            // The journal's issuer must be a 256-bit key on the fixed named curve, and its
            // SubjectPublicKeyInfo bytes must be identical to the trusted issuer's.
            Require(journalIssuer.KeySize == 256 && journalIssuer.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7" && journalIssuer.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(trustedIssuer.ExportSubjectPublicKeyInfo()), "enrollment_origin_issuer");
            SourceIdentityRosterProof.Encode(roster);
            Require(roster.Request.Scope == current.Scope, "enrollment_origin_roster_scope");
            // The encoded buffer is zeroed in the finally block even if hashing throws. Only its
            // SHA-256 hex is kept as inputSha.
            var normalized = CanonicalJson.Encode(Encoding.UTF8.GetString(plain));
            string inputSha;
            try { inputSha = Convert.ToHexStringLower(SHA256.HashData(normalized)); }
            finally { CryptographicOperations.ZeroMemory(normalized); }

            // An intent record may carry neither a CSR nor a result, so its public-key hash, key
            // id and certificate hash stay null.
            if (phase == "intent")
            {
                Require(value.CsrPem is null && value.Result is null, "enrollment_origin_phase");
                return new(value, new(current.Scope, value.OperationId, phase, value.KeyName, null, null, null, inputSha, "INTENT_NO_CSR_KEY_PRESENCE_OR_REMOTE_RECORD_UNPROVEN"));
            }
            Require(value.CsrPem is { Length: > 0 and <= 16384 }, "enrollment_origin_csr");
            var requestKey = CertificateRequest.LoadSigningRequestPem(value.CsrPem, HashAlgorithmName.SHA256).PublicKey.ExportSubjectPublicKeyInfo();
            using var csrKey = ECDsa.Create();
            csrKey.ImportSubjectPublicKeyInfo(requestKey, out var used);
            // Requiring that all SPKI bytes are consumed rejects trailing data. The CSR key must
            // also be a 256-bit key on the same fixed curve.
            Require(used == requestKey.Length && csrKey.KeySize == 256 && csrKey.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7", "enrollment_origin_csr");
            // This lowercase hex hash is the value compared against roster entries and, in
            // MatchKey, against native keys.
            var spkiSha = Convert.ToHexStringLower(SHA256.HashData(requestKey));
            if (phase == "csr")
            {
                Require(value.Result is null, "enrollment_origin_phase");
                // A csr record only reports whether some roster certificate shares its public key.
                // It does not require one.
                var state = roster.Certificates.Any(c => c.SpkiSha256 == spkiSha) ? "CSR_PUBLIC_IDENTITY_MATCHED_SIGNED_REMOTE_RECORD_NO_ISSUANCE_OR_REMOVAL_ASSERTION" : "CSR_WITHOUT_SIGNED_REMOTE_IDENTITY_NO_ISSUANCE_OR_REMOVAL_ASSERTION";
                return new(value, new(current.Scope, value.OperationId, phase, value.KeyName, spkiSha, null, null, inputSha, state));
            }
            var result = value.Result ?? throw new InvalidDataException("enrollment_origin_result");
            Require(result.Scope == current.Scope && !string.IsNullOrWhiteSpace(result.KeyId) && result.KeyId.Length <= 1024 && result.CertificatePem is { Length: > 0 and <= 64 * 1024 }, "enrollment_origin_result");
            PolicyVerifier.VerifyDocument(result.Policy, trustedIssuer, current.Scope, "0.0.0");
            using var certificate = X509Certificate2.CreateFromPem(result.CertificatePem.AsSpan());
            using var certificateKey = certificate.GetECDsaPublicKey();
            // The scope GUIDs are formatted as "N", 32 hex digits without hyphens, to build the
            // expected certificate simple name.
            var expectedName = $"ralbevia.{current.Scope.TenantId:N}.{current.Scope.ProjectId:N}.{current.Scope.CampaignId:N}.{current.Scope.SourceId:N}";
            var certSha = certificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
            // The issued certificate must carry the CSR's exact public key and the expected name.
            // A single roster entry must match the key id, certificate hash and SPKI hash
            // together.
            Require(certificateKey is not null && certificateKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(requestKey) && certificate.GetNameInfo(X509NameType.SimpleName, false) == expectedName && roster.Certificates.Any(c => c.SourceKeyId == result.KeyId && c.CertificateSha256 == certSha && c.SpkiSha256 == spkiSha), "enrollment_origin_remote_certificate");
            return new(value, new(current.Scope, value.OperationId, phase, value.KeyName, spkiSha, result.KeyId, certSha, inputSha, "LOCAL_ENROLLMENT_RECORD_MATCHED_SIGNED_REMOTE_IDENTITY_NO_REMOVAL_GRANT"));
        }

        /// <summary>
        /// Accepts zero to four records with distinct phases. Any non-empty set needs an intent
        /// record. Each later phase needs its predecessor, so for example {intent, issued} fails
        /// with enrollment_origin_missing_csr, while {intent, csr} returns the incomplete-chain
        /// status.
        /// </summary>
        internal static string RequireSet(EnrollmentOriginDecoded[] records)
        {
            Require(records.All(r => r.Journal.Phase is "intent" or "csr" or "issued" or "completed"), "enrollment_origin_phase_set");
            Require(records.Length <= 4 && records.Select(r => r.Journal.Phase).Distinct().Count() == records.Length, "enrollment_origin_phase_set");
            if (records.Length == 0) return "NO_ENROLLMENT_RECORD_NO_KEY_OR_REMOTE_ASSERTION";
            // SingleOrDefault cannot see two intents here, because duplicate phases were already
            // rejected.
            var intent = (records.SingleOrDefault(r => r.Journal.Phase == "intent") ?? throw new InvalidDataException("enrollment_origin_missing_intent")).Journal;
            // Every record, with its phase-specific fields reset to intent's, must equal the
            // intent record under record equality. Any header difference is therefore a conflict.
            foreach (var r in records) Require(r.Journal with { Phase = "intent", CsrPem = null, Result = null } == intent, "enrollment_origin_header_conflict");
            var csr = records.SingleOrDefault(r => r.Journal.Phase == "csr");
            var issued = records.SingleOrDefault(r => r.Journal.Phase == "issued");
            var completed = records.SingleOrDefault(r => r.Journal.Phase == "completed");
            Require(issued is null || csr is not null, "enrollment_origin_missing_csr");
            Require(completed is null || issued is not null, "enrollment_origin_missing_issued");
            // The non-null assertions rely on the predecessor checks just above.
            if (issued is not null) Require(issued.Journal.CsrPem == csr!.Journal.CsrPem, "enrollment_origin_csr_conflict");
            if (completed is not null) Require(completed.Journal.CsrPem == issued!.Journal.CsrPem && completed.Journal.Result == issued.Journal.Result, "enrollment_origin_result_conflict");
            return completed is not null ? "COMPLETED_RECORD_CHAIN_NO_NATIVE_EXECUTION_OR_REMOVAL_GRANT" : issued is not null ? "ISSUED_RECORD_CHAIN_LOCAL_COMPLETION_UNPROVEN" : "INCOMPLETE_ENROLLMENT_CHAIN_KEY_OR_REMOTE_OUTCOME_UNPROVEN";
        }

        /// <summary>
        /// Returns a presence status without asserting removal. A record without a CSR hash cannot
        /// be matched. If two native keys share the record's name, SingleOrDefault throws
        /// InvalidOperationException rather than InvalidDataException.
        /// </summary>
        internal static string MatchKey(EnrollmentOriginValue origin, NativeKeyIdentity[] keys)
        {
            if (origin.SpkiSha256 is null) return "NO_CSR_PUBLIC_BINDING_KEY_PRESENCE_UNPROVEN";
            var key = keys.SingleOrDefault(k => k.Descriptor.Name == origin.KeyName);
            Require(key is null || key.SpkiSha256 == origin.SpkiSha256, "enrollment_origin_native_key_mismatch");
            return key is null ? "KEY_NOT_OBSERVED_NO_REMOVAL_ASSERTION" : "NATIVE_KEY_PUBLIC_IDENTITY_MATCH_NO_REMOVAL_GRANT";
        }
    }
}
