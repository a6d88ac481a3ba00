/*
 * Checks a signed uninstall approval, which is a UTF-8 JSON document with a 64-byte ECDSA
 * signature, and binds it to the collector profile, configuration and release key in use at the
 * time. Verify is the entry point. It checks size bounds and the signature, deserializes the
 * document and re-encodes it to confirm canonical form, matches every field against the current
 * context, and then checks the approval's time window. The resulting object keeps private copies
 * of the signed bytes, the signature and the key. Later calls to RequireFresh, RequireCurrent,
 * RequireInstallation and RequireOperation recheck the approval against the clock, the same
 * profile, configuration and key, the installation catalog, and one specific uninstall operation.
 * Encode produces the canonical bytes that a signer must sign.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>
/// The signed payload. Verify only accepts bytes that Encode would produce from this record.
/// </summary>
public sealed record UninstallApprovalDocument(
  string Protocol, Guid ApprovalId, Guid InstallationId, string CatalogSha256, Guid UninstallId, SourceScope Scope,
  string PolicySha256, string PackageSha256, string Version, long LastSequence, string Ring, string TrustedKeyId,
  string SourceKeyId, string ClientCertificateSha256, string CleanupManifestSha256, string RevocationReceiptSha256,
  string DataDisposition, string IdentityDisposition, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);
public sealed class SignedUninstallApproval
{ private static readonly JsonSerializerOptions Json = new() { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
  internal const string RemoveData = "REMOVE_ALL_LOCAL_PROFILE_DATA", RemoveIdentity = "REVOKE_REMOTE_REMOVE_LOCAL_CERTIFICATE_AND_KEY";
  private readonly UninstallApprovalDocument value; private readonly CylaVan.Windows.CollectorProfile profile; private readonly ProfileUpdateConfiguration configuration;
  private readonly byte[] raw, signature, publicKey; private readonly string keyPin;
  public string ApprovalSha256 { get; } internal UninstallApprovalDocument Document => value;
  public string DataDeletionAuthorization => "NOT_GRANTED"; public string IdentityRemovalAuthorization => "NOT_GRANTED";
  public string CaptureAuthorization => "NOT_GRANTED";
  private static void Require([DoesNotReturnIf(false)] bool ok, string code) => InstallationProfileCatalogStore.Require(ok, code);
  /// <summary>
  /// This accepts exactly 64 lowercase hex characters. Null, uppercase hex, or 63 characters all
  /// return false.
  /// </summary>
  private static bool Pin(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
  internal static byte[] Encode(UninstallApprovalDocument value)
  { Require(value is not null && value.Protocol == "cylavan.uninstall-approval.v1" && value.ApprovalId != Guid.Empty && value.InstallationId != Guid.Empty && value.UninstallId != Guid.Empty, "uninstall_approval_protocol");
    Require(value.Scope is not null, "uninstall_approval_scope"); value.Scope.Validate();
    Require(new[] { value.CatalogSha256, value.PolicySha256, value.PackageSha256, value.ClientCertificateSha256, value.CleanupManifestSha256, value.RevocationReceiptSha256 }.All(Pin), "uninstall_approval_pin");
    Require(value.Version is { Length: > 0 and <= 64 } && Version.TryParse(value.Version, out var version) && version.Build >= 0 && version.Revision < 0 && version.ToString(3) == value.Version && value.LastSequence >= 0, "uninstall_approval_version");
    // The SourceKeyId must start with a letter and contain at most 96 characters, which both the
    // length check and the regex enforce.
    Require(value.Ring is "lab" or "pilot" or "approved" && value.TrustedKeyId is { Length: > 0 and <= 128 } && !string.IsNullOrWhiteSpace(value.TrustedKeyId) && value.SourceKeyId is { Length: > 0 and <= 96 } && Regex.IsMatch(value.SourceKeyId, @"\A[A-Za-z][A-Za-z0-9_.:-]{0,95}\z"), "uninstall_approval_identity");
    Require(value.DataDisposition == RemoveData && value.IdentityDisposition == RemoveIdentity, "uninstall_approval_disposition");
    // Both timestamps must be UTC and the window must be positive and at most 24 hours. Issued at
    // 00:00 and expiring at 24:00 passes, while expiring at 24:00:01 fails.
    Require(value.IssuedAt.Offset == TimeSpan.Zero && value.ExpiresAt.Offset == TimeSpan.Zero && value.ExpiresAt > value.IssuedAt && value.ExpiresAt - value.IssuedAt <= TimeSpan.FromHours(24), "uninstall_approval_time");
    // The same 64 KiB bound is applied to incoming raw bytes in Verify, so any document Encode
    // accepts also fits that check.
    var bytes = JsonSerializer.SerializeToUtf8Bytes(value, SignedUninstallApproval.Json); Require(bytes.Length <= 65536, "uninstall_approval_bound"); return bytes;
  }
  /// <summary>
  /// The arrays are copied so that later changes by the caller cannot alter what RequireFresh
  /// re-verifies. Both pins are lowercase hex SHA-256 values.
  /// </summary>
  private SignedUninstallApproval(UninstallApprovalDocument value, CylaVan.Windows.CollectorProfile profile, ProfileUpdateConfiguration configuration, byte[] raw, byte[] signature, byte[] publicKey)
  { this.value = value; this.profile = profile; this.configuration = configuration; this.raw = raw.ToArray(); this.signature = signature.ToArray(); this.publicKey = publicKey.ToArray(); keyPin = Convert.ToHexStringLower(SHA256.HashData(publicKey)); ApprovalSha256 = Convert.ToHexStringLower(SHA256.HashData(raw)); }
  public static SignedUninstallApproval Verify(byte[] raw, byte[] signature, ECDsa trustedKey, CylaVan.Windows.CollectorProfile profile, ProfileUpdateConfiguration current, DateTimeOffset now)
  { Require(raw is { Length: > 0 and <= 65536 } && signature is { Length: 64 }, "uninstall_approval_bound"); raw = raw.ToArray(); signature = signature.ToArray();
    // The trusted key is round-tripped through SubjectPublicKeyInfo. The whole encoding must be
    // consumed, the curve must match the pinned OID, and the signature must be a fixed-field
    // concatenation of r and s.
    var publicKey = trustedKey.ExportSubjectPublicKeyInfo(); using var verifier = ECDsa.Create(); verifier.ImportSubjectPublicKeyInfo(publicKey, out var consumed); Require(consumed == publicKey.Length && verifier.ExportParameters(includePrivateParameters: false).Curve.Oid.Value == "1.2.840.10045.3.1.7" && verifier.VerifyData(raw, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), "uninstall_approval_signature");
    var value = JsonSerializer.Deserialize<UninstallApprovalDocument>(raw, SignedUninstallApproval.Json) ?? throw new InvalidDataException("uninstall_approval_protocol");
    // Re-encoding the parsed record must reproduce the signed bytes exactly. This rejects
    // reordered properties, extra whitespace, and any document that fails Encode's field rules.
    Require(raw.AsSpan().SequenceEqual(SignedUninstallApproval.Encode(value)), "uninstall_approval_encoding");
    ProfileConfigurationStore.RequireValue(current); Require(profile is not null && profile.Scope is not null, "uninstall_approval_profile");
    var context = current.Context; var scope = new SourceScope(context.TenantId, context.ProjectId, context.CampaignId, context.SourceId);
    // Every bound value must equal the current context. The client certificate pin is compared
    // case-insensitively, but Encode already requires the approval's copy to be lowercase.
    Require(profile.Scope == scope && current.Current.Scope == scope && current.Current.PolicyPath == profile.PolicyPath && current.ReleaseKeySha256 == ProfileConfigurationStore.PublicKeyPin(verifier) && value.Scope == scope && value.PolicySha256 == context.PolicySha256 && value.PackageSha256 == current.Current.PackageSha256 && value.Version == current.Current.Version && value.LastSequence == context.LastSequence && value.Ring == context.Ring && value.TrustedKeyId == context.TrustedKeyId && value.SourceKeyId == profile.SourceKeyId && string.Equals(value.ClientCertificateSha256, profile.ClientCertificateSha256, StringComparison.OrdinalIgnoreCase), "uninstall_approval_current");
    // The freshness check runs last, so a stale approval fails only after all binding checks have
    // passed.
    var result = new SignedUninstallApproval(value, profile, current, raw, signature, publicKey); result.RequireFresh(now); return result;
  }
  internal void RequireFresh(DateTimeOffset now)
  { Require(now.Offset == TimeSpan.Zero && value.IssuedAt <= now && now < value.ExpiresAt, "uninstall_approval_expiry");
    // The signature is verified again from the stored copies on every freshness check.
    using var verifier = ECDsa.Create(); verifier.ImportSubjectPublicKeyInfo(publicKey, out var consumed); Require(consumed == publicKey.Length && verifier.VerifyData(raw, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation), "uninstall_approval_signature");
  }
  /// <summary>
  /// This requires the same profile and configuration captured by Verify, compared with ==, and the
  /// same release key pin, in addition to freshness.
  /// </summary>
  internal void RequireCurrent(CylaVan.Windows.CollectorProfile actual, ProfileUpdateConfiguration current, ECDsa key, DateTimeOffset now)
  { RequireFresh(now); ProfileConfigurationStore.RequireValue(current); Require(profile == actual && configuration == current && ProfileConfigurationStore.PublicKeyPin(key) == keyPin, "uninstall_approval_current"); }
  /// <summary>
  /// Exactly one catalog profile may match the approved scope and policy path. Zero matches or
  /// duplicates both fail.
  /// </summary>
  internal void RequireInstallation(InstallationProfileCatalog catalog)
  { Require(catalog is not null, "uninstall_approval_installation"); InstallationProfileCatalogStore.Validate(catalog, catalog.VersionsRoot, catalog.OwnerSid); Require(catalog.InstallationId == value.InstallationId && InstallationActiveAttemptStore.CatalogPin(catalog) == value.CatalogSha256 && catalog.Profiles.Count(p => p.Scope == value.Scope && p.PolicyPath == this.profile.PolicyPath) == 1, "uninstall_approval_installation"); }
  /// <summary>
  /// This ties the approval to one uninstall operation. The comparisons are ordinal, so the
  /// supplied pins must be lowercase to match.
  /// </summary>
  internal void RequireOperation(Guid uninstallId, string cleanupPin, string revocationPin) => Require(uninstallId == value.UninstallId && cleanupPin == value.CleanupManifestSha256 && revocationPin == value.RevocationReceiptSha256, "uninstall_approval_operation");
}
