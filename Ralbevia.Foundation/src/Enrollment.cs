/*
 * Checks the results of a device key rotation, throwing ContractException with a distinct code for
 * each failed check. ValidatePrepared ties a prepared result to the caller's scope, operation,
 * parent key, deadline and candidate key. ValidateCancellation checks a JSON cancellation receipt
 * against the same inputs, and ValidateReceipt checks an activation receipt against a prepared
 * result. Both receipt checks first require an exact set of keys, then recompute receipt_hash over
 * the receipt with that field removed.
 */
using Ralbevia.BusinessLog;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ralbevia.Foundation;

public sealed record DeviceRotationPrepared(
    SourceScope Scope, Guid OperationId, string ParentKeyId, string KeyId,
    string CertificatePem, string AuthorityPem, DateTimeOffset ExecuteBefore,
    bool ClientQueueDrained);

public static class DeviceRotationProof
{
    public static void ValidatePrepared(
        DeviceRotationPrepared result,
        SourceScope scope,
        Guid operation,
        string parentKey,
        DateTimeOffset deadline,
        ECDsa candidate)
    {
        // KeyId must be rebuilt exactly, with both Guids in "N" form (32 hex digits, no hyphens):
        // "device." + source id + ".r." + operation id. A result whose ClientQueueDrained is false
        // is rejected.
        if (result.Scope != scope
            || result.OperationId != operation
            || result.ParentKeyId != parentKey
            || result.ExecuteBefore != deadline
            || !result.ClientQueueDrained
            || result.KeyId != "device." + scope.SourceId.ToString("N") + ".r." +
                operation.ToString("N"))
        {
            throw new ContractException("rotation_prepared_binding");
        }

        using var authority = X509Certificate2.CreateFromPem(result.AuthorityPem);
        using var leaf = X509Certificate2.CreateFromPem(result.CertificatePem);
        using var key = leaf.GetECDsaPublicKey();
        // Comparing the DER SubjectPublicKeyInfo bytes shows that the leaf certifies the candidate
        // key itself. key is null when the leaf has no EC key. The scope the authority trusts for
        // the leaf must also match.
        if (key is null
            || !key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(
                candidate.ExportSubjectPublicKeyInfo())
            || EnrollmentCertificates.TrustedScope(leaf, authority) != scope)
        {
            throw new ContractException("rotation_certificate_binding");
        }
    }

    public static void ValidateCancellation(
        JsonObject receipt,
        SourceScope scope,
        Guid operation,
        string parentKey,
        string csrPem,
        DateTimeOffset deadline)
    {
        var names = new[]
        {
            "protocol", "operation_id", "scope", "parent_key_id", "spki_hash",
            "execute_before", "status", "cancelled_at", "receipt_hash"
        };
        // An equal count together with every name being present means the receipt has no extra
        // keys and no missing keys.
        if (receipt.Count != names.Length
            || names.Any(x => !receipt.ContainsKey(x)))
        {
            throw new ContractException("rotation_cancel_shape");
        }
        var csr = CertificateRequest.LoadSigningRequestPem(
            csrPem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default);
        // Lowercase hex SHA-256 of the CSR's public key, 64 characters, which must match spki_hash
        // exactly.
        var spki = Convert.ToHexStringLower(SHA256.HashData(
            csr.PublicKey.ExportSubjectPublicKeyInfo()));
        // Works on a clone so that removing receipt_hash leaves the caller's object unchanged. The
        // hash covers every other field.
        var unsigned = (JsonObject)receipt.DeepClone();
        unsigned.Remove("receipt_hash");
        // operation_id uses the hyphenated default Guid form, not the "N" form. DateTimeOffset
        // equality compares instants, so a stored deadline with a different offset still matches.
        // cancelled_at only has to parse. GetValue<string> throws if a field is not a JSON string.
        if (receipt["protocol"]?.GetValue<string>() != "ralbevia.device-key-rotation-cancellation.v1"
            || receipt["operation_id"]?.GetValue<string>() != operation.ToString()
            || receipt["scope"]?.Deserialize<SourceScope>(PolicyVerifier.JsonOptions) != scope
            || receipt["parent_key_id"]?.GetValue<string>() != parentKey
            || receipt["spki_hash"]?.GetValue<string>() != spki
            || !DateTimeOffset.TryParse(
                receipt["execute_before"]?.GetValue<string>(), out var storedDeadline)
            || storedDeadline != deadline
            || receipt["status"]?.GetValue<string>() != "cancelled"
            || !DateTimeOffset.TryParse(
                receipt["cancelled_at"]?.GetValue<string>(), out _)
            || receipt["receipt_hash"]?.GetValue<string>() !=
                CanonicalJson.Hash(unsigned))
        {
            throw new ContractException("rotation_cancel_binding");
        }
    }

    public static void ValidateReceipt(
        JsonObject receipt, DeviceRotationPrepared prepared)
    {
        var names = new[]
        {
            "protocol", "operation_id", "scope", "key_id", "fingerprint",
            "status", "activated_at", "receipt_hash"
        };
        if (receipt.Count != names.Length
            || names.Any(x => !receipt.ContainsKey(x)))
        {
            throw new ContractException("rotation_receipt_shape");
        }
        // GetCertHashString returns uppercase hex of the SHA-256 over the whole certificate. The
        // fingerprint must therefore be uppercase, unlike the lowercase spki_hash.
        using var cert = X509Certificate2.CreateFromPem(prepared.CertificatePem);
        var unsigned = (JsonObject)receipt.DeepClone();
        unsigned.Remove("receipt_hash");
        if (receipt["protocol"]?.GetValue<string>() !=
                "ralbevia.device-key-rotation.v1"
            || receipt["operation_id"]?.GetValue<string>() !=
                prepared.OperationId.ToString()
            || receipt["scope"]?.Deserialize<SourceScope>(
                PolicyVerifier.JsonOptions) != prepared.Scope
            || receipt["key_id"]?.GetValue<string>() != prepared.KeyId
            || receipt["status"]?.GetValue<string>() != "activated"
            || receipt["fingerprint"]?.GetValue<string>() !=
                cert.GetCertHashString(HashAlgorithmName.SHA256)
            || !DateTimeOffset.TryParse(
                receipt["activated_at"]?.GetValue<string>(), out _)
            || receipt["receipt_hash"]?.GetValue<string>() !=
                CanonicalJson.Hash(unsigned))
        {
            throw new ContractException("rotation_receipt_binding");
        }
    }
}
