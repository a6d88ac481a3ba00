/*
 * Builds, signs and checks source revocation receipts, throwing ContractException with a short
 * code on every failed check. Validate checks a request, and Encode adds receipt status and time
 * rules before serializing with one shared option set. Sign and EncodeSigned wrap that encoding
 * with a base64 ECDSA signature. Verify runs the path in reverse: the raw bytes must hash to the
 * pin, re-encode identically, verify under the issuer key and carry the expected request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralbevia.Foundation;

public static class SourceRevocationProof
{
    /// <summary>
    /// Signing and verification both serialize through these shared options, so the byte-equality
    /// checks depend on these settings staying the same.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = CreateJson();
    static JsonSerializerOptions CreateJson()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
        };
        // Freezing the options keeps the shared instance from being altered after creation.
        options.MakeReadOnly(true);
        return options;
    }
    static void Require(bool ok, string code = "source_revocation_invalid") { if (!ok) throw new ContractException(code); }
    /// <summary>
    /// Accepts only 64 lowercase hex characters, the text form of a SHA-256 digest; null or
    /// uppercase input fails.
    /// </summary>
    static bool Pin(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static void Validate(SourceRevocationRequest request)
    {
        Require(request is { Protocol: "cylavan.source-revocation-request.v1", Scope: not null } && request.UninstallId != System.Guid.Empty && request.InstallationId != System.Guid.Empty,
            "source_revocation_request");
        request.Scope.Validate();
        // The key id must start with a letter and contain only letters, digits and _ . : - within
        // 96 characters.
        Require(new[] { request.CatalogSha256, request.PolicySha256, request.ClientCertificateSha256, request.CleanupManifestSha256 }.All(Pin)
            && request.SourceKeyId is { Length: > 0 and <= 96 }
            && Regex.IsMatch(request.SourceKeyId, @"\A[A-Za-z][A-Za-z0-9_.:-]{0,95}\z"),
            "source_revocation_request");
    }
    public static byte[] Encode(SourceRevocationReceipt receipt)
    {
        Require(receipt is { Protocol: "cylavan.source-revocation-receipt.v1",
            Status: "REMOTE_SOURCE_REVOKED_LOCAL_CLEANUP_NOT_GRANTED" } && receipt.RevocationAuditId != System.Guid.Empty, "source_revocation_receipt");
        Validate(receipt.Request);
        // All three times must be UTC. For example, issued at 10:00 with expiry at 11:00 passes,
        // while expiry at 11:00:01 fails the one-hour limit.
        Require(receipt.RevokedAt.Offset == TimeSpan.Zero && receipt.IssuedAt.Offset == TimeSpan.Zero
            && receipt.ExpiresAt.Offset == TimeSpan.Zero
            && receipt.RevokedAt <= receipt.IssuedAt && receipt.IssuedAt < receipt.ExpiresAt
            && receipt.ExpiresAt - receipt.IssuedAt <= TimeSpan.FromHours(1), "source_revocation_time");
        byte[] result = JsonSerializer.SerializeToUtf8Bytes(receipt, Json);
        Require(result.Length <= 64 * 1024, "source_revocation_bound");
        return result;
    }
    /// <summary>
    /// Returns the key only if its public half matches the trusted issuer's bytes and a probe
    /// signature verifies under that public key. On any failure the key is disposed; otherwise the
    /// caller owns it.
    /// </summary>
    public static ECDsa CreateSigner(string privatePem, ECDsa trustedIssuer)
    {
        ECDsa key = ECDsa.Create();
        try
        {
            key.ImportFromPem(privatePem.AsSpan());
            byte[] trustedPublic = trustedIssuer.ExportSubjectPublicKeyInfo();
            Require(key.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7"
                && key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(trustedPublic), "source_revocation_signer");
            byte[] check = "cylavan.source-revocation-signer-check.v1"u8.ToArray();
            byte[] signed = key.SignData(check, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            using ECDsa publicKey = ECDsa.Create();
            publicKey.ImportSubjectPublicKeyInfo(trustedPublic, out int published);
            Require(published == trustedPublic.Length && publicKey.VerifyData(check, signed,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), "source_revocation_signer");
            return key;
        }
        catch { key.Dispose(); throw; }
    }
    public static SignedSourceRevocationReceipt Sign(SourceRevocationReceipt receipt, ECDsa issuer)
    {
        Require(issuer.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7", "source_revocation_key");
        byte[] raw = Encode(receipt);
        byte[] sig = issuer.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new("cylavan.signed-source-revocation.v1", receipt, Convert.ToBase64String(sig));
    }
    public static byte[] EncodeSigned(SignedSourceRevocationReceipt value)
    {
        // 88 base64 characters decode to exactly 64 bytes, the size of a fixed-field signature.
        Require(value is { Protocol: "cylavan.signed-source-revocation.v1", Signature.Length: 88 }, "source_revocation_signature");
        // Encode runs only for its receipt checks, and its bytes are discarded.
        Encode(value.Receipt); byte[] sig;
        try { sig = Convert.FromBase64String(value.Signature); } catch (FormatException) { throw new ContractException("source_revocation_signature"); }
        // Re-encoding and comparing rejects base64 text that decodes but is not in canonical form.
        Require(sig.Length == 64 && Convert.ToBase64String(sig) == value.Signature, "source_revocation_signature");
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        Require(raw.Length <= 64 * 1024, "source_revocation_bound");
        return raw;
    }
    public static SourceRevocationReceipt Verify(byte[] raw, string pin, ECDsa issuer, SourceRevocationRequest expected, DateTimeOffset now)
    {
        // The copy keeps later changes to the caller's array from affecting the bytes being
        // checked.
        Require(raw is { Length: > 0 and <= 64 * 1024 }, "source_revocation_bound"); raw = raw.ToArray();
        Require(Convert.ToHexStringLower(SHA256.HashData(raw)) == pin, "source_revocation_pin");
        SignedSourceRevocationReceipt value = JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(raw, Json)
            ?? throw new ContractException("source_revocation_receipt");
        // The input must be exactly what EncodeSigned would produce, so extra whitespace,
        // reordered members or other variants fail.
        Require(raw.AsSpan().SequenceEqual(EncodeSigned(value)), "source_revocation_encoding");
        Validate(expected);
        byte[] publicKey = issuer.ExportSubjectPublicKeyInfo();
        using ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKey, out int read);
        // The signature covers the Encode output of the inner receipt, not the envelope bytes.
        Require(read == publicKey.Length && key.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7"
            && key.VerifyData(Encode(value.Receipt), Convert.FromBase64String(value.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), "source_revocation_signature");
        // Comparing serialized forms requires every request field to match the expected request.
        Require(JsonSerializer.SerializeToUtf8Bytes(expected, Json).AsSpan()
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(value.Receipt.Request, Json)), "source_revocation_binding");
        // now must be UTC and fall within IssuedAt inclusive to ExpiresAt exclusive.
        Require(now.Offset == TimeSpan.Zero && value.Receipt.IssuedAt <= now && now < value.Receipt.ExpiresAt, "source_revocation_expiry");
        return value.Receipt;
    }
}
