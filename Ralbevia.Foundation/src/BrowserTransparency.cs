/*
 * Ties a browser profile's public key and collector certificate fingerprint to a verified policy,
 * proves possession of that key through a single-use, time-limited signed challenge, and keeps a
 * bounded, hash-indexed set of verified policies for one scope. BrowserProfileBinding.Bind is the
 * shared key check. The history runs it again for every entry, and BrowserProfileProof takes the
 * binding it produces and returns that binding on success. BrowserPolicyHistory is built through
 * Verify and then routes observation payloads and deletion-control checks to the policy whose hash
 * they name.
 */
namespace Ralbevia.Foundation;

using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Records compare by value, and BrowserPolicyHistory relies on this when it binds an entry again
/// and compares the result.
/// </summary>
public sealed record BrowserProfileBinding(
    SourceScope Scope,
    Guid ProfileId,
    string ExtensionId,
    string PublicKeySpki,
    string PolicyHash,
    string CollectorCertificateSha256)
{
    public static BrowserProfileBinding Bind(BrowserPolicy policy, string publicKeySpki,
        string collectorCertificateSha256)
    {
        policy.Validate();
        // Ordinal string comparison, so a fingerprint that differs only in letter case is
        // rejected.
        if (collectorCertificateSha256 != policy.CollectorCertificateSha256)
            throw new ContractException("browser_collector_binding");
        // The 256-character cap bounds decoding work before any base64 or ASN.1 parsing runs.
        if (publicKeySpki is null || publicKeySpki.Length > 256) throw new ContractException("browser_profile_key");
        using ECDsa key = ECDsa.Create();
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(publicKeySpki);
            key.ImportSubjectPublicKeyInfo(bytes, out int consumed);
            // The whole buffer must be the SPKI with no trailing bytes, the key must be 256-bit on
            // the fixed named curve, and re-exporting must give back identical bytes, which
            // rejects alternate encodings so the hash below stays stable.
            if (consumed != bytes.Length || key.KeySize != 256
                || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7"
                || !bytes.AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                throw new ContractException("browser_profile_key");
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException
            or ArgumentException)
        {
            // Decoding and import failures share the error code of the explicit checks, so callers
            // see one reason for any bad key.
            throw new ContractException("browser_profile_key");
        }

        // The policy pins the key by the lowercase hex SHA-256 of the raw SPKI bytes, not of the
        // base64 text.
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != policy.ProfilePublicKeySha256)
            throw new ContractException("browser_profile_key");
        return new(policy.Scope, policy.BrowserProfileId, policy.ExtensionId, publicKeySpki,
            policy.Hash(), collectorCertificateSha256);
    }
}

/// <summary>
/// This is the exact value a profile signs; Bytes encodes it as canonical JSON, so every field,
/// including Session and Nonce, is covered by the signature.
/// </summary>
public sealed record BrowserProfileChallenge(string Protocol, SourceScope Scope, Guid ProfileId,
    string ExtensionId, string PolicyHash, string Session, string Nonce);

/// <summary>
/// Holds at most one outstanding challenge, guarded by gate; Begin issues it and Complete consumes
/// it whether or not verification succeeds.
/// </summary>
public sealed class BrowserProfileProof : IDisposable
{
    private readonly BrowserProfileBinding binding;
    private readonly ECDsa key;
    private readonly TimeProvider clock;
    /// <summary>
    /// Consulted on every Begin and Complete, so withdrawn access takes effect on the next call,
    /// even mid-handshake.
    /// </summary>
    private readonly Func<BrowserProfileBinding, bool> authorized;
    private readonly object gate = new();
    /// <summary>
    /// Fixed for the instance's lifetime and repeated in every challenge, while the nonce changes
    /// on each Begin.
    /// </summary>
    private readonly string session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    private BrowserProfileChallenge? pending;
    /// <summary>
    /// Clock timestamp of when pending was issued; only meaningful while pending is non-null.
    /// </summary>
    private long issued;
    private bool disposed;

    public BrowserProfileProof(BrowserProfileBinding binding,
        Func<BrowserProfileBinding, bool> authorized, TimeProvider? clock = null)
    {
        binding.Scope.Validate();
        ArgumentNullException.ThrowIfNull(authorized);
        // Formats are checked again because a binding record can be constructed without Bind;
        // unlike Bind, this does not compare the key hash with a policy.
        if (binding.ProfileId == Guid.Empty
            || !System.Text.RegularExpressions.Regex.IsMatch(binding.ExtensionId, "^[a-p]{32}$")
            || !System.Text.RegularExpressions.Regex.IsMatch(binding.PolicyHash, "^[a-f0-9]{64}$")
            || !System.Text.RegularExpressions.Regex.IsMatch(binding.CollectorCertificateSha256,
                "^[a-f0-9]{64}$")
            || binding.PublicKeySpki.Length > 256)
            throw new ContractException("browser_registration");
        this.key = ECDsa.Create();
        try
        {
            byte[] bytes = Convert.FromBase64String(binding.PublicKeySpki);
            key.ImportSubjectPublicKeyInfo(bytes, out int consumed);
            if (consumed != bytes.Length || key.KeySize != 256
                || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7"
                || !bytes.AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                throw new ContractException("browser_registration_key");
        }
        catch
        {
            // The instance owns the key, so it is disposed before rethrowing and a failed
            // constructor leaves nothing open.
            key.Dispose();
            throw;
        }
        this.binding = binding;
        this.authorized = authorized;
        this.clock = clock ?? TimeProvider.System;
    }

    private void Require(string? connectionOrigin, string? collectorFingerprint)
    {
        if (connectionOrigin is null || collectorFingerprint is null
            || connectionOrigin != "chrome-extension://" + binding.ExtensionId + "/"
            || collectorFingerprint != binding.CollectorCertificateSha256
            || !authorized(binding))
            throw new ContractException("browser_profile_denied");
    }

    /// <summary>
    /// Does not check disposal; any later Complete then fails with browser_profile_challenge.
    /// </summary>
    public void Invalidate()
    {
        lock (gate) pending = null;
    }

    public BrowserProfileChallenge Begin(string? connectionOrigin, string? collectorFingerprint)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Cleared before Require, so a denied Begin also cancels a challenge issued earlier.
            pending = null;
            Require(connectionOrigin, collectorFingerprint);
            pending = new BrowserProfileChallenge("ralbevia.browser.profile-proof.v1", binding.Scope,
                binding.ProfileId, binding.ExtensionId, binding.PolicyHash, session,
                Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
            // Recorded after the challenge is built, so the ten-second window starts at issue.
            issued = clock.GetTimestamp();
            return pending;
        }
    }

    /// <summary>
    /// Static and deterministic, so the signer and the verifier derive identical bytes from the
    /// same challenge.
    /// </summary>
    public static byte[] Bytes(BrowserProfileChallenge challenge)
        => CanonicalJson.Encode(JsonSerializer.Serialize(challenge, PolicyVerifier.JsonOptions));

    public BrowserProfileBinding Complete(string? connectionOrigin,
        string? collectorFingerprint, string? signature)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            BrowserProfileChallenge? challenge = pending;
            // Clearing before any check makes each challenge single-use: a wrong signature, late
            // reply or denied origin all require a new Begin.
            pending = null;
            // The window is strict: at exactly 10 seconds elapsed the challenge has already
            // expired.
            if (challenge is null || clock.GetElapsedTime(issued) >= TimeSpan.FromSeconds(10))
                throw new ContractException("browser_profile_challenge");
            Require(connectionOrigin, collectorFingerprint);
            if (signature is null || signature.Length > 128)
                throw new ContractException("browser_profile_signature");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(signature); }
            catch (FormatException) { throw new ContractException("browser_profile_signature"); }
            // With a 256-bit key the fixed-field format is r and s at 32 bytes each, so exactly 64
            // bytes, which is 88 base64 characters, under the 128-character cap.
            if (bytes.Length != 64 || !key.VerifyData(Bytes(challenge), bytes,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new ContractException("browser_profile_signature");
            return binding;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeat calls do nothing; disposed is set inside the lock, so Begin and Complete see
            // it before touching the key.
            if (disposed) return;
            pending = null;
            key.Dispose();
            disposed = true;
        }
    }
}

/// <summary>
/// Holds up to 64 verified policies for one scope, keyed by policy hash, with their signed
/// documents and the issuer key used again for deletion history.
/// </summary>
public sealed class BrowserPolicyHistory
{
    private readonly byte[] issuerSpki;
    private readonly ImmutableDictionary<string, SignedPolicy> documents;
    private readonly ImmutableDictionary<string, (BrowserPolicy Policy, BrowserProfileBinding Binding)> entries;
    public SourceScope Scope { get; }
    public string Digest { get; }

    private BrowserPolicyHistory(SourceScope scope,
        IEnumerable<(BrowserPolicy Policy, BrowserProfileBinding Binding, SignedPolicy Document)> values,
        byte[] issuerSpki)
    {
        scope.Validate();
        Scope = scope;
        // Copied so later changes to the caller's array cannot alter the key that VerifyControl
        // imports.
        this.issuerSpki = (byte[])issuerSpki.Clone();
        var documentBuilder = ImmutableDictionary.CreateBuilder<string, SignedPolicy>(StringComparer.Ordinal);
        var builder = ImmutableDictionary.CreateBuilder<string,
            (BrowserPolicy Policy, BrowserProfileBinding Binding)>(StringComparer.Ordinal);
        foreach ((BrowserPolicy policy, BrowserProfileBinding binding, SignedPolicy document) in values)
        {
            policy.RequireDurableEvidence();
            // Each entry is bound again from its own policy and compared by value with the
            // supplied binding; a mismatched binding, a duplicate hash or a 65th entry fails here.
            if (policy.Scope != scope || BrowserProfileBinding.Bind(policy, binding.PublicKeySpki,
                    binding.CollectorCertificateSha256) != binding || builder.Count >= 64
                || !builder.TryAdd(policy.Hash(), (policy, binding)))
                throw new ContractException("browser_history_binding");
            // Uses the same key as entries, so both dictionaries hold identical key sets.
            documentBuilder.Add(policy.Hash(), document);
        }
        if (builder.Count == 0) throw new ContractException("browser_history_empty");
        entries = builder.ToImmutable();
        documents = documentBuilder.ToImmutable();
        // Covers only the ordinally sorted hash list, so input order and the bindings do not
        // affect the digest.
        Digest = CanonicalJson.Hash(new JsonArray(entries.Keys.Order(StringComparer.Ordinal)
            .Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()));
    }

    public static BrowserPolicyHistory Verify(ECDsa issuer, SourceScope scope,
        IEnumerable<(SignedPolicy Document, string PublicKeySpki, string CollectorCertificateSha256)> documents)
    {
        var values = new List<(BrowserPolicy, BrowserProfileBinding, SignedPolicy)>();
        foreach ((SignedPolicy document, string key, string collector) in documents)
        {
            // Checked before verification, so a 65th document is rejected without doing its
            // signature work.
            if (values.Count >= 64) throw new ContractException("browser_history_limit");
            // Each document must verify against this issuer and scope under the given policy
            // version.
            BrowserPolicy policy = BrowserPolicyVerifier.VerifyDocument(document, issuer, scope, "1.1.0").Policy;
            values.Add((policy, BrowserProfileBinding.Bind(policy, key, collector), document));
        }
        return new(scope, values, issuer.ExportSubjectPublicKeyInfo());
    }

    public BrowserPolicy RequirePolicy(string hash)
        => entries.TryGetValue(hash, out var value) ? value.Policy
            : throw new ContractException("browser_history_unknown_policy");
    /// <summary>
    /// Rebuilds the issuer key from the stored SPKI on each call and disposes it afterwards.
    /// </summary>
    public BrowserDeletionApproval VerifyControl(JsonObject history, Guid job, string expectedHash,
        string policyHash)
    {
        if (!documents.TryGetValue(policyHash, out SignedPolicy? document))
            throw new ContractException("browser_history_unknown_policy");
        using ECDsa issuer = ECDsa.Create();
        issuer.ImportSubjectPublicKeyInfo(issuerSpki, out _);
        return BrowserDeletionHistory.Verify(history, Scope, job, expectedHash, document, issuer);
    }

    public (BrowserObservation Observation, BrowserPolicy Policy, BrowserProfileBinding Binding) Parse(string payload)
    {
        // The character count gives a cheap first bound; bytes are checked again because non-ASCII
        // text expands, e.g. 40000 three-byte characters encode to 120000 bytes.
        if (payload is null || payload.Length > 65536) throw new ContractException("browser_observation_size");
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        if (bytes.Length > 65536) throw new ContractException("browser_observation_size");
        string? hash;
        // Only binding.policy_hash is read here to select an entry; a non-object at either level,
        // a non-string scalar or malformed JSON maps to browser_history_reference.
        try { hash = (JsonNode.Parse(payload)?["binding"]?["policy_hash"] as JsonValue)?.GetValue<string>(); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        { throw new ContractException("browser_history_reference"); }
        if (hash is null || !entries.TryGetValue(hash, out var entry))
            throw new ContractException("browser_history_unknown_policy");
        // Full parsing is left to BrowserObservation.Parse, which receives the raw bytes together
        // with the policy and binding chosen by hash.
        return (BrowserObservation.Parse(bytes, entry.Policy, entry.Binding), entry.Policy, entry.Binding);
    }
}

/// <summary>
/// Pairs a source hash and revocation flag with the evidence receipt for that source.
/// </summary>
public sealed record BrowserSourceSemanticReceipt(string SourceSha256, bool Revoked,
    BrowserEvidenceSemanticReceipt Evidence);
