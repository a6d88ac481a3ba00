/*
 * Signs document source policy snapshots with a P-256 key and checks signed envelopes before a
 * policy is accepted. Sign validates the policy, encodes it as canonical JSON and signs those
 * exact bytes. VerifyDocument reverses this: it decodes the base64 fields and checks the signature
 * on the raw payload before parsing it. It then checks scope, minimum version and configuration
 * hash, and requires the payload to equal the policy's own canonical re-encoding.
 * VerifyCurrentDocument runs VerifyDocument first, then RequireCurrent's UTC time-window check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralbevia.Foundation;

namespace Ralbevia.Documents;

/// <summary>
/// Signs and verifies document source policy snapshots.
/// </summary>
public static class DocumentPolicyVerifier
{
    /// <summary>
    /// Sign and verify both reject a key that is not 256-bit or not on the curve named by this OID,
    /// raising the same error.
    /// </summary>
    private static void Key(ECDsa key)
    {
        if (key.KeySize != 256 ||
            key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new ContractException("document_policy_key");
    }

    /// <summary>Signs one policy snapshot with an ECDSA P-256 authority key.</summary>
    public static SignedPolicy Sign(DocumentSourcePolicy policy, ECDsa issuer)
    {
        policy.Validate();
        Key(issuer);
        var bytes = CanonicalJson.Encode(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions));
        // The P1363 fixed-field format concatenates r and s into 64 bytes for P-256, which is 88
        // base64 characters and fits the verifier's 128-character cap.
        return new SignedPolicy(Convert.ToBase64String(bytes), Convert.ToBase64String(issuer.SignData(
            bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    /// <summary>Verifies trust, canonical bytes, scope, monotonic version, and configuration.</summary>
    public static (DocumentSourcePolicy Policy, string Hash) VerifyDocument(
        SignedPolicy envelope, ECDsa issuer, SourceScope scope, string minimumVersion,
        string expectedConfigurationSha256)
    {
        Key(issuer);
        scope.Validate();
        // The size caps are checked before base64 decoding, so oversized input is refused without
        // decoding work.
        if (envelope.Payload == null || envelope.Signature == null || envelope.Payload.Length > 65536 ||
            envelope.Signature.Length > 128 || !DocumentContract.IsHash(expectedConfigurationSha256))
            throw new ContractException("document_policy_envelope");
        byte[] bytes, signature;
        try
        {
            bytes = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            throw new ContractException("document_policy_envelope");
        }
        // The signature is checked over the raw bytes before any JSON parsing, so an unsigned
        // payload never reaches the deserializer.
        if (!issuer.VerifyData(bytes, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new ContractException("document_policy_signature");
        DocumentSourcePolicy policy;
        try
        {
            // The strict UTF-8 decoder throws DecoderFallbackException on invalid bytes, and the
            // catch maps that to an envelope error.
            CanonicalJson.Encode(new UTF8Encoding(false, true).GetString(bytes));
            policy = JsonSerializer.Deserialize<DocumentSourcePolicy>(bytes, PolicyVerifier.JsonOptions)
                ?? throw new ContractException("document_policy_envelope");
        }
        catch (Exception e) when (e is JsonException || e is DecoderFallbackException)
        {
            throw new ContractException("document_policy_envelope");
        }
        policy.Validate();
        if (policy.Scope != scope)
            throw new ContractException("scope_denied");
        if (!System.Version.TryParse(minimumVersion, out var minimum) || minimum.Build < 0 ||
            minimum.Revision >= 0 || minimum.ToString(3) != minimumVersion ||
            System.Version.Parse(policy.Version) < minimum)
            throw new ContractException("policy_rollback");
        if (policy.ConfigurationSha256 != expectedConfigurationSha256)
            throw new ContractException("document_configuration_conflict");
        var canonical = CanonicalJson.Encode(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions));
        // Byte equality with the re-encoding rejects signed payloads that carry extra fields or
        // another encoding of the same policy, so the hash names one form.
        if (!bytes.AsSpan().SequenceEqual(canonical))
            throw new ContractException("policy_encoding");
        // The returned hash is lowercase hex SHA-256 of the signed payload bytes.
        return (policy, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>Rejects policy history outside an explicit UTC time range.</summary>
    public static void RequireCurrent(DocumentSourcePolicy policy, DateTimeOffset now)
    {
        policy.Validate();
        // The window is half-open. For example, now equal to ValidFrom passes, while now equal to
        // ValidUntil or LeaseUntil fails. A nonzero offset fails even when it names the same
        // instant.
        if (now.Offset != TimeSpan.Zero || now < policy.IssuedAt || now < policy.ValidFrom ||
            now >= policy.ValidUntil || now >= policy.LeaseUntil)
            throw new ContractException("policy_expired");
    }

    /// <summary>Verifies trust and rejects any past or future policy state.</summary>
    public static (DocumentSourcePolicy Policy, string Hash) VerifyCurrentDocument(
        SignedPolicy envelope, ECDsa issuer, SourceScope scope, string minimumVersion,
        string configurationSha256, DateTimeOffset now)
    {
        var result = VerifyDocument(envelope, issuer, scope, minimumVersion, configurationSha256);
        RequireCurrent(result.Policy, now);
        return result;
    }
}
