/*
 * Defines a browser collection policy record and the code that signs and verifies it. Validate
 * checks identity hashes, the pairing of version and retention, an HTTPS origin, a UTC time
 * window, route templates and field selectors. Hash and Sign both serialize with
 * PolicyVerifier.JsonOptions and then CanonicalJson, so they work on the same bytes.
 * VerifyDocument undoes Sign: it checks the envelope and key, verifies the signature, deserializes
 * and validates the policy, then enforces scope, a minimum version and byte-exact re-encoding.
 * VerifyCurrentDocument adds a clock check, and every failure raises a ContractException with a
 * code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralbevia.Foundation;

public sealed record BrowserField(string Name, string Selector, int MaxChars);

/// <summary>
/// When PersistedEvidenceRetentionDays is null it is left out of the serialized JSON, so policies
/// below version 1.1.0 encode without that property.
/// </summary>
public sealed record BrowserPolicy(
    SourceScope Scope, string Version, DateTimeOffset IssuedAt, DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil, DateTimeOffset LeaseUntil, Guid BrowserProfileId,
    string ProfilePublicKeySha256, string CollectorCertificateSha256, string ExtensionId,
    string Origin, System.Collections.Immutable.ImmutableArray<string> Routes,
    System.Collections.Immutable.ImmutableArray<BrowserField> Fields, Guid ActivationDecisionId,
    string NoticeSha256, string Profile = "ralbevia.browser.lab.v1",
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    int? PersistedEvidenceRetentionDays = null)
{
    public void Validate()
    {
        Scope.Validate(); if (Profile != "ralbevia.browser.lab.v1" || BrowserProfileId == Guid.Empty || ActivationDecisionId == Guid.Empty ||
            ProfilePublicKeySha256 is null || CollectorCertificateSha256 is null || ExtensionId is null || NoticeSha256 is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(ProfilePublicKeySha256, "^[a-f0-9]{64}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(CollectorCertificateSha256, "^[a-f0-9]{64}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(ExtensionId, "^[a-p]{32}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(NoticeSha256, "^[a-f0-9]{64}$") ||
            !System.Version.TryParse(Version, out var version) || version.Build < 0 || version.Revision >= 0 || version.ToString(3) != Version)
            throw new ContractException("browser_policy_identity");
        // Version 1.1.0 or later needs 1–3650 retention days, and earlier versions must have none.
        // So "1.0.5" with 30 days fails, and so does "1.1.0" with null.
        var retentionEligible = version >= new System.Version(1, 1, 0);
        if ((retentionEligible && PersistedEvidenceRetentionDays is null or < 1 or > 3650) ||
            (!retentionEligible && PersistedEvidenceRetentionDays is not null))
            throw new ContractException("browser_policy_retention");
        // The string must equal its own scheme plus authority. A trailing slash, an explicit
        // default port or an uppercase host fails the final comparison, because GetLeftPart
        // normalizes them away.
        if (!Uri.TryCreate(Origin, UriKind.Absolute, out var origin) || origin.Scheme != Uri.UriSchemeHttps ||
            origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0 ||
            origin.GetLeftPart(UriPartial.Authority) != Origin)
            throw new ContractException("browser_policy_origin");
        // All four instants must carry a zero offset. The lease must end after issue and after
        // validity starts, no later than ValidUntil, and at most 24 hours after IssuedAt: issued
        // 00:00 with lease 24:00 passes, but 24:01 fails.
        if (new[] { IssuedAt, ValidFrom, ValidUntil, LeaseUntil }.Any(t => t.Offset != TimeSpan.Zero) ||
            IssuedAt >= ValidUntil || ValidFrom >= ValidUntil || LeaseUntil <= IssuedAt ||
            LeaseUntil <= ValidFrom || LeaseUntil > ValidUntil || LeaseUntil - IssuedAt > TimeSpan.FromHours(24))
            throw new ContractException("browser_policy_window");
        // A route is one or more segments, each either literal or a lowercase {name} placeholder.
        // "/orders/{order_id}" passes, while "/" and "/orders/" fail because every segment needs
        // at least one character.
        if (Routes.IsDefaultOrEmpty || Routes.Length > 32 || Routes.Distinct().Count() != Routes.Length ||
            Routes.Any(r => r is null || r.Length > 256 || !System.Text.RegularExpressions.Regex.IsMatch(r, "^(?:/[A-Za-z0-9_-]+|/\\{[a-z][a-z0-9_]*\\})+$")))
            throw new ContractException("browser_policy_routes");
        // Names and selectors must each be unique across fields. A selector is limited to a single
        // id form starting with "#".
        if (Fields.IsDefaultOrEmpty || Fields.Length > 32 || Fields.Any(f => f is null || f.Name is null || f.Selector is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(f.Name, "^[a-z][a-z0-9_]{0,63}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(f.Selector, "^#[A-Za-z][A-Za-z0-9_-]{0,63}$") || f.MaxChars is < 1 or > 1024) ||
            Fields.Select(f => f.Name).Distinct().Count() != Fields.Length || Fields.Select(f => f.Selector).Distinct().Count() != Fields.Length)
            throw new ContractException("browser_policy_fields");
    }

    public int RequireDurableEvidence()
    {
        Validate();
        // Returns the approved retention. A policy below version 1.1.0 has none, so it throws
        // here.
        return PersistedEvidenceRetentionDays ?? throw new ContractException("browser_persistence_not_approved");
    }

    public string Hash()
    {
        Validate();
        // Gives the same value as the PolicyHash from VerifyDocument, because that method only
        // accepts payloads equal to this encoding.
        return Convert.ToHexStringLower(SHA256.HashData(CanonicalJson.Encode(JsonSerializer.Serialize(this, PolicyVerifier.JsonOptions))));
    }
}

public static class BrowserPolicyVerifier
{
    public static SignedPolicy Sign(BrowserPolicy policy, ECDsa issuer)
    {
        // Only a 256-bit key on the P-256 curve OID is accepted. The P1363 format yields a fixed
        // 64-byte r||s signature.
        policy.Validate(); if (issuer.KeySize != 256 || issuer.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new ContractException("browser_policy_key");
        var bytes = CanonicalJson.Encode(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions));
        return new SignedPolicy(Convert.ToBase64String(bytes), Convert.ToBase64String(issuer.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    public static (BrowserPolicy Policy, string PolicyHash) VerifyDocument(SignedPolicy envelope, ECDsa issuer, SourceScope scope, string minimumVersion)
    {
        scope.Validate();
        // Size limits are applied before any decoding. A 64-byte signature is 88 Base64
        // characters, which fits within 128.
        if (envelope.Payload is null || envelope.Signature is null || envelope.Payload.Length > 64 * 1024 || envelope.Signature.Length > 128 ||
            issuer.KeySize != 256 || issuer.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new ContractException("browser_policy_envelope");
        byte[] bytes, signature;
        try { bytes = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new ContractException("browser_policy_envelope"); }
        if (!issuer.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new ContractException("browser_policy_signature");
        // The decoder throws on invalid UTF-8. The encoded result is discarded, so this call only
        // screens the text.
        CanonicalJson.Encode(new UTF8Encoding(false, true).GetString(bytes));
        var policy = JsonSerializer.Deserialize<BrowserPolicy>(bytes, PolicyVerifier.JsonOptions) ?? throw new ContractException("browser_policy_envelope");
        policy.Validate(); if (policy.Scope != scope) throw new ContractException("scope_denied");
        // The minimum version follows the same three-part rule. A policy older than the minimum is
        // treated as a rollback.
        if (!Version.TryParse(minimumVersion, out var minimum) || minimum.Build < 0 || minimum.Revision >= 0 || minimum.ToString(3) != minimumVersion ||
            Version.Parse(policy.Version) < minimum) throw new ContractException("policy_rollback");
        // Rejects signed bytes that differ from this code's own encoding of the parsed policy.
        if (!bytes.AsSpan().SequenceEqual(CanonicalJson.Encode(JsonSerializer.Serialize(policy, PolicyVerifier.JsonOptions)))) throw new ContractException("policy_encoding");
        return (policy, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    public static (BrowserPolicy Policy, string PolicyHash) VerifyCurrentDocument(
        SignedPolicy envelope, ECDsa issuer, SourceScope scope, string minimumVersion, DateTimeOffset now)
    {
        var result = VerifyDocument(envelope, issuer, scope, minimumVersion);
        var policy = result.Policy;
        // Because Validate keeps LeaseUntil at or before ValidUntil, the lease end acts as the
        // effective deadline. A time exactly equal to LeaseUntil is already expired.
        if (now < policy.IssuedAt || now < policy.ValidFrom || now >= policy.ValidUntil || now >= policy.LeaseUntil)
            throw new ContractException("policy_expired");
        return result;
    }
}
