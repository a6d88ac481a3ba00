/*
 * Verifies a signed rollback approval and then checks it again at each later install step. Verify
 * checks the byte bounds and the P-256 ECDSA signature, and parses the JSON strictly. It then
 * requires the bytes to match their canonical re-encoding and binds the document to the previous
 * UpdateContext. The result keeps defensive copies of the key, bytes and signature, plus an
 * authorized context stamped with the approval's SHA-256. The internal Require methods each
 * compare one part of the approval with the operation in progress, and the context and update
 * checks also recheck expiry and signature.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralbevia.Foundation;
using Ralbevia.Updates;

namespace CylaVan.Installer;

// Source-service-neutral signed authorization to move one exact active install
// from a later package/profile/catalog to an older exact package.
public sealed record RollbackApprovalDocument(
    string Protocol,
    Guid ApprovalId,
    Guid InstallationId,
    string CatalogSha256,
    Guid AttemptId,
    Guid UpdateId,
    SourceScope Scope,
    string PolicySha256,
    string FromPackageSha256,
    string FromVersion,
    long LastSequence,
    string TargetPackageSha256,
    string TargetVersion,
    long Sequence,
    string Ring,
    string TrustedKeyId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt);

public sealed class SignedRollbackApproval
{
    /// <summary>
    /// Strict options: every required constructor parameter must be present and nullability is
    /// enforced. Unknown JSON members are rejected, so the signed document cannot carry extra
    /// fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly RollbackApprovalDocument value;
    private readonly UpdateContext previous;
    private readonly UpdateContext authorized;
    private readonly byte[] raw;
    private readonly byte[] signature;
    private readonly byte[] publicKey;
    /// <summary>
    /// Lowercase hex SHA-256 of the signer's SubjectPublicKeyInfo, compared in RequireContext with
    /// the pin of the key used later.
    /// </summary>
    private readonly string keyPin;

    public string ApprovalSha256 { get; }
    public UpdateContext AuthorizedContext => authorized;
    // Approval proves who authorized rollback; it is not permission to run an
    // elevated install.
    public string InstallAuthorization => "NOT_GRANTED";

    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]
        bool ok, string code) =>
        InstallationProfileCatalogStore.Require(ok, code);
    /// <summary>
    /// Accepts only exactly 64 lowercase hex characters, so null, uppercase or a 63-character value
    /// fails.
    /// </summary>
    private static bool Hash(string? s) => s?.Length == 64 && s.All(c => c is
        >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Validates every field and then serializes it. Verify reuses this output as the canonical
    /// form the signed bytes must equal.
    /// </summary>
    internal static byte[] Encode(RollbackApprovalDocument? value)
    {
        Require(value is not null && value.Protocol == "cylavan.rollback-approval.v1"
            && value.ApprovalId != Guid.Empty && value.InstallationId != Guid.Empty
            && value.AttemptId != Guid.Empty && value.UpdateId != Guid.Empty,
            "rollback_approval_protocol");
        Require(value!.Scope is not null, "rollback_approval_scope");
        value.Scope.Validate();
        Require(Hash(value.CatalogSha256) && Hash(value.PolicySha256)
            && Hash(value.FromPackageSha256) && Hash(value.TargetPackageSha256)
            && value.FromPackageSha256 != value.TargetPackageSha256,
            "rollback_approval_hash");
        // Versions must round-trip exactly: "1.2.0" passes, but "01.2" parses to 1.2 and prints
        // "1.2", so it fails. The target must be strictly older, for example 1.2.0 to 1.1.9.
        Require(value.FromVersion is { Length: > 0 and <= 64 }
            && value.TargetVersion is { Length: > 0 and <= 64 }
            && Version.TryParse(value.FromVersion, out var fromVersion)
            && fromVersion.ToString() == value.FromVersion
            && Version.TryParse(value.TargetVersion, out var targetVersion)
            && targetVersion.ToString() == value.TargetVersion
            && targetVersion < fromVersion, "rollback_approval_version");
        // The rollout sequence must still move forward while the version moves back, for example
        // LastSequence 7 to Sequence 8.
        Require(value.LastSequence >= 0 && value.Sequence > value.LastSequence
            && value.Ring is "lab" or "pilot" or "approved"
            && !string.IsNullOrWhiteSpace(value.TrustedKeyId) && value.TrustedKeyId.Length <= 128,
            "rollback_approval_rollout");
        // Both times must be UTC, and the validity window must be positive and no longer than 24
        // hours.
        Require(value.IssuedAt.Offset == TimeSpan.Zero && value.ExpiresAt.Offset == TimeSpan.Zero
            && value.ExpiresAt > value.IssuedAt && value.ExpiresAt - value.IssuedAt <= TimeSpan.FromHours(24),
            "rollback_approval_time");
        var encoded = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        Require(encoded.Length <= 65536,
            "rollback_approval_bound");
        return encoded;
    }
    private SignedRollbackApproval(RollbackApprovalDocument value, UpdateContext previous,
        byte[] raw, byte[] signature, byte[] publicKey)
    {
        this.value = value;
        this.previous = previous;
        // Copies the arrays so later changes by the caller cannot alter what RequireFresh
        // re-verifies.
        this.raw = raw.ToArray(); this.signature = signature.ToArray(); this.publicKey = publicKey.ToArray();
        keyPin = Convert.ToHexStringLower(SHA256.HashData(publicKey));
        ApprovalSha256 = Convert.ToHexStringLower(SHA256.HashData(raw));
        // Verify requires previous to have no approval hash, so this context always differs from
        // previous by exactly this approval.
        authorized = previous with { RollbackApprovalSha256 = ApprovalSha256 };
    }
    public static SignedRollbackApproval Verify(byte[] raw, byte[] signature, ECDsa trustedKey,
        UpdateContext previous, DateTimeOffset now)
    {
        // A 64-byte signature is the IEEE P1363 r||s form for P-256, with 32 bytes for each half.
        Require(raw is { Length: > 0 and <= 65536 }
            && signature is { Length: 64 }, "rollback_approval_bound");
        raw = raw.ToArray(); signature = signature.ToArray();
        // Round-trips the key through SubjectPublicKeyInfo so the curve can be checked as the
        // named P-256 OID and the exported bytes can be pinned.
        var publicKey = trustedKey.ExportSubjectPublicKeyInfo();
        using var pinned = ECDsa.Create();
        pinned.ImportSubjectPublicKeyInfo(publicKey, out var read);
        Require(read == publicKey.Length && pinned.ExportParameters(false).Curve.Oid.Value
            == "1.2.840.10045.3.1.7" && pinned.VerifyData(raw, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation), "rollback_approval_signature");
        var document = JsonSerializer.Deserialize<RollbackApprovalDocument>(raw, Json)
            ?? throw new InvalidDataException("rollback_approval_protocol");
        // Byte-for-byte equality with Encode rejects other whitespace, member order or escaping of
        // the same data. It also applies all of Encode's field rules to the parsed document.
        Require(raw.AsSpan().SequenceEqual(Encode(document)), "rollback_approval_encoding");
        // Ties the approval to the exact active install: scope, policy, current package, version,
        // sequence, ring and key id must all match previous.
        Require(previous is not null && previous.RollbackApprovalSha256 is null
            && previous.CurrentVersion is not null
            && document.Scope == new SourceScope(previous.TenantId, previous.ProjectId,
                previous.CampaignId, previous.SourceId)
            && document.PolicySha256 == previous.PolicySha256
            && document.FromPackageSha256 == previous.CurrentPackageSha256
            && document.FromVersion == previous.CurrentVersion.ToString()
            && document.LastSequence == previous.LastSequence
            && document.Ring == previous.Ring && document.TrustedKeyId == previous.TrustedKeyId,
            "rollback_approval_parent");
        var result = new SignedRollbackApproval(document, previous, raw, signature, publicKey);
        // Freshness is checked last, through the same path that later steps use.
        result.RequireFresh(now);
        return result;
    }
    internal void RequireFresh(DateTimeOffset now)
    {
        // The window is half-open: valid from IssuedAt inclusive until ExpiresAt exclusive, and
        // now must be given in UTC.
        Require(now.Offset == TimeSpan.Zero && value.IssuedAt <= now && now < value.ExpiresAt,
            "rollback_approval_expiry");
        // Re-verifies the signature from the stored copies rather than trusting the earlier check.
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKey, out var read);
        Require(read == publicKey.Length && key.VerifyData(raw, signature,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
            "rollback_approval_signature");
    }
    internal void RequireContext(UpdateContext context, ECDsa key, DateTimeOffset now)
    {
        RequireFresh(now);
        // The context must equal the stamped authorized context, and the key presented now must
        // pin to the same key that signed.
        Require(context == authorized && ProfileConfigurationStore.PublicKeyPin(key) == keyPin,
            "rollback_approval_context");
    }
    internal void RequireInstallation(InstallationProfileCatalog catalog) =>
        Require(catalog.InstallationId == value.InstallationId
            && InstallationActiveAttemptStore.CatalogPin(catalog) == value.CatalogSha256,
            "rollback_approval_installation");
    internal void RequireAttempt(Guid attemptId) =>
        Require(value.AttemptId == attemptId, "rollback_approval_attempt");
    internal void RequireUpdate(VerifiedUpdate update, DateTimeOffset now)
    {
        RequireFresh(now);
        // The update must be a rollback whose id, package hash, version string, sequence and
        // policy all match the approved target.
        Require(update.Action == "rollback" && update.UpdateId == value.UpdateId
            && update.PackageSha256 == value.TargetPackageSha256
            && update.TargetVersion.ToString() == value.TargetVersion
            && update.Sequence == value.Sequence && update.PolicySha256 == value.PolicySha256,
            "rollback_approval_target");
    }
}
