/*
 * Checks P1 policies against identity, validity window, schedule and element rules, signs their
 * canonical JSON bytes with a 256-bit ECDSA key, and verifies signed envelopes. Sign validates the
 * policy and the key, then signs the canonical encoding of the snake_case serialization.
 * VerifyDocument first checks the key, the scope and the envelope's sizes and base64, then the
 * signature over the raw bytes, and only then parses. After parsing it applies the same
 * validation, scope equality, a version floor and a byte-for-byte re-encoding check. It returns
 * the policy with the lowercase hex SHA-256 of the signed bytes, and Verify adds the time check on
 * top.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralbevia.Foundation;

/// <summary>
/// Signs and verifies P1 collection policies; BrowserPolicyVerifier and DocumentPolicyVerifier
/// follow the same envelope rules for their policies.
/// </summary>
public static class PolicyVerifier
{
    /// <summary>Wire and storage names are snake_case, e.g. ObjectValues is object_values.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static void Key(ECDsa key)
    {
        // The key must be 256 bits and on the single curve whose OID is compared here; anything
        // else is refused before use.
        if (key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new ContractException("policy_key");
    }

    private static void Validate(P1Policy policy)
    {
        if (policy.Scope is null) throw new ContractException("policy_identity");
        policy.Scope.Validate();
        if (policy.PrivacyProfile != "P1" || policy.ActivationDecisionId == Guid.Empty || policy.NoticeSha256 is null ||
            !Regex.IsMatch(policy.NoticeSha256, "^[a-f0-9]{64}$") || !System.Version.TryParse(policy.Version, out var version) ||
            version.Build < 0 || version.Revision >= 0 || version.ToString(3) != policy.Version)
            throw new ContractException("policy_identity");
        // All four times must carry a zero offset. The lease must end after both issue and start,
        // no later than ValidUntil, and at most 24 hours after IssuedAt. For example, issued at
        // 00:00 allows a lease until 24:00:00 but not 24:00:01.
        if (new[] { policy.IssuedAt, policy.ValidFrom, policy.ValidUntil, policy.LeaseUntil }.Any(t => t.Offset != TimeSpan.Zero) ||
            policy.IssuedAt >= policy.ValidUntil || policy.ValidFrom >= policy.ValidUntil || policy.LeaseUntil <= policy.IssuedAt ||
            policy.LeaseUntil <= policy.ValidFrom || policy.LeaseUntil > policy.ValidUntil || policy.LeaseUntil - policy.IssuedAt > TimeSpan.FromHours(24))
            throw new ContractException("policy_window");
        // Hours are local to TimeZone with EndHour exclusive, so 0 to 24 is the whole day; the zone
        // must resolve here because Events.Validate converts each event into it.
        try { if (policy.TimeZone is null) throw new TimeZoneNotFoundException(); TimeZoneInfo.FindSystemTimeZoneById(policy.TimeZone); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { throw new ContractException("policy_schedule"); }
        // Days must be non-empty, each a defined enum value, with no repeats.
        if (policy.StartHour is < 0 or > 23 || policy.EndHour <= policy.StartHour || policy.EndHour > 24 || policy.Days.IsDefaultOrEmpty ||
            policy.Days.Any(d => !Enum.IsDefined(d)) || policy.Days.Distinct().Count() != policy.Days.Length)
            throw new ContractException("policy_schedule");
        // Element ids are compared ordinally, so "A" and "a" count as two distinct ids.
        if (string.IsNullOrWhiteSpace(policy.ApplicationId) || policy.ApplicationId.Length > 256 || policy.ElementIds.IsDefaultOrEmpty ||
            policy.ElementIds.Any(e => string.IsNullOrWhiteSpace(e) || e.Length > 256) || policy.ElementIds.Distinct(StringComparer.Ordinal).Count() != policy.ElementIds.Length)
            throw new ContractException("policy_elements");
    }

    public static SignedPolicy Sign(P1Policy policy, ECDsa issuer)
    {
        // Both checks run before anything is serialized, so an invalid policy or a wrong key never
        // yields a signature.
        Validate(policy);
        Key(issuer);
        // VerifyDocument rebuilds exactly this encoding and requires it to equal the signed bytes.
        var bytes = CanonicalJson.Encode(JsonSerializer.Serialize(policy, JsonOptions));
        return new SignedPolicy(Convert.ToBase64String(bytes), Convert.ToBase64String(issuer.SignData(
            bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    /// <summary>Verifies trust, canonical bytes, scope and a version floor; the time is not checked.</summary>
    public static (P1Policy Policy, string PolicySha256) VerifyDocument(SignedPolicy envelope, ECDsa issuer, SourceScope scope, string minimumVersion = "0.0.0")
    {
        Key(issuer);
        scope.Validate();
        // Size limits run before base64 decoding; a fixed-field P-256 signature is 64 bytes.
        if (envelope?.Payload is null || envelope.Signature is null || envelope.Payload.Length > 64 * 1024 || envelope.Signature.Length > 128)
            throw new ContractException("policy_envelope");
        byte[] bytes, signature;
        try { bytes = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new ContractException("policy_envelope"); }
        // The signature is checked on the decoded bytes before any JSON parsing, so the parser
        // only ever sees signed content.
        if (!issuer.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new ContractException("policy_signature");
        P1Policy policy;
        try
        {
            // The strict UTF-8 decoder throws on malformed bytes. The encoded result is discarded.
            CanonicalJson.Encode(new UTF8Encoding(false, true).GetString(bytes));
            // A payload of JSON null deserializes to null and is refused as policy_envelope.
            policy = JsonSerializer.Deserialize<P1Policy>(bytes, JsonOptions) ?? throw new ContractException("policy_envelope");
        }
        catch (Exception e) when (e is JsonException or DecoderFallbackException)
        {
            throw new ContractException("policy_envelope");
        }
        Validate(policy);
        // Record equality requires all four scope ids to match.
        if (policy.Scope != scope) throw new ContractException("scope_denied");
        // The floor follows the same three-part rule. A malformed floor is also reported as
        // policy_rollback, and the default "0.0.0" admits every valid version.
        if (!System.Version.TryParse(minimumVersion, out var minimum) || minimum.Build < 0 || minimum.Revision >= 0 ||
            minimum.ToString(3) != minimumVersion || System.Version.Parse(policy.Version) < minimum)
            throw new ContractException("policy_rollback");
        // Re-serializing must reproduce the signed bytes, so extra, reordered or differently
        // written members are refused even under a valid signature.
        if (!bytes.AsSpan().SequenceEqual(CanonicalJson.Encode(JsonSerializer.Serialize(policy, JsonOptions))))
            throw new ContractException("policy_encoding");
        // The hash covers the signed payload bytes, not a re-serialization of the policy.
        return (policy, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>VerifyDocument, then the time must fall inside the validity window and the lease.</summary>
    public static (P1Policy Policy, string PolicySha256) Verify(SignedPolicy envelope, ECDsa issuer, SourceScope scope, DateTimeOffset now, string minimumVersion = "0.0.0")
    {
        var result = VerifyDocument(envelope, issuer, scope, minimumVersion);
        var policy = result.Policy;
        // ValidFrom is inclusive, while ValidUntil and LeaseUntil are exclusive. A time before
        // IssuedAt is refused as well.
        if (now < policy.IssuedAt || now < policy.ValidFrom || now >= policy.ValidUntil || now >= policy.LeaseUntil)
            throw new ContractException("policy_expired");
        return result;
    }
}
