/*
 * Produces and checks signed renewal documents and their input lists for the uninstall path, using
 * canonical JSON throughout. EncodeCore validates a document and serializes it. VerifyCore checks
 * the raw bytes against a hash pin and a P-256 signature, then deserializes them and requires that
 * re-encoding gives the identical bytes. It then binds the result to the expected anchors, the
 * profile scope and the original evidence pins, and hands the evidence to
 * UninstallRecoveryRenewal.VerifyEvidenceCore. EncodeInputsCore and DecodeInputsCore do the same
 * pinned round trip for the member list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Windows;
using Ralbevia.Foundation;
namespace CylaVan.Installer;
sealed record LateControlRenewalInputs(string Protocol,string RequestSha256,string TrustManifestSha256,string RootBindingSha256,string ControlPlanSha256,RecoveryRenewalMemberInput[] Members);
public sealed record LateControlRenewalObservation(string Protocol,string DocumentSha256,Guid RenewalId,SourceScope Scope,string Status,string NativeGraphAdmission,string RemovalAuthorization,string UninstallCompletion,string CaptureAuthorization);
static class UninstallLateControlRenewal{
/// <summary>
/// Maximum caps the encoded document at 16384 bytes. A document passes only if its Status carries
/// exactly this text.
/// </summary>
internal const string Protocol="cylavan.uninstall-late-control-renewal.v1",InputsProtocol="cylavan.uninstall-late-control-renewal-inputs.v1",Status="EXPLICIT_REAPPROVAL_OF_ORIGINAL_TERMINAL_CONTROL_SCOPE_NO_NATIVE_GRANT";internal const int Maximum=16384;
/// <summary>
/// Pin accepts exactly 64 lowercase hex characters, so an uppercase digest fails. That is why Hash
/// emits lowercase hex, so the two can be compared as plain strings.
/// </summary>
static void Require([DoesNotReturnIf(false)] bool ok,string code){if(!ok)throw new InvalidDataException(code);}static bool Pin(string? value)=>value is {Length:64} && value.All(static c=>c is>='0'and<='9' or>='a'and<='f');static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
/// <summary>
/// The Binding is passed through UninstallCleanupAttemptJournal.Encode and the result is discarded,
/// so only that call's own checks apply. All eight anchor digests must be well-formed pins.
/// </summary>
static void AnchorsCore(LateControlRenewalAnchors anchors){Require(anchors!=null,"late_control_renewal_anchors");UninstallCleanupAttemptJournal.Encode(anchors.Binding);Require(new[]{anchors.TrustManifestSha256,anchors.RootBindingSha256,anchors.ControlIntentsSha256,anchors.ControlPlanSha256,anchors.TerminalBatchSha256,anchors.TerminalDataPhaseSha256,anchors.TerminalIdentityPhaseSha256,anchors.TerminalPackagePhaseSha256}.All(Pin),"late_control_renewal_anchor_pin");}
/// <summary>
/// Both times must carry a zero UTC offset, and IssuedAt must be strictly earlier than ExpiresAt by
/// at most one hour. For example, 10:00 to 11:00 passes and 10:00 to 11:00:01 fails. VerifyCore
/// compares raw input with this output byte for byte, so serialization must stay deterministic.
/// </summary>
internal static byte[] EncodeCore(LateControlRenewalDocument document){Require(document is {Protocol:Protocol,Scope: not null,Evidence: not null,Status:Status}&&document.RenewalId!=Guid.Empty,"late_control_renewal_document");document.Scope.Validate();AnchorsCore(document.Anchors);var evidence=document.Evidence;Require(new[]{evidence.OriginalApprovalSha256,evidence.OriginalRevocationSha256,evidence.OriginalRosterSha256,evidence.RenewedApprovalSha256,evidence.RenewedRevocationSha256,evidence.RenewedRosterSha256}.All(Pin),"late_control_renewal_evidence_pin");Require(document.IssuedAt.Offset==TimeSpan.Zero && document.ExpiresAt.Offset==TimeSpan.Zero && document.IssuedAt<document.ExpiresAt && document.ExpiresAt-document.IssuedAt<=TimeSpan.FromHours(1),"late_control_renewal_time");var bytes=JsonSerializer.SerializeToUtf8Bytes(document,SourceRevocationProof.Json);Require(bytes.Length<=Maximum,"late_control_renewal_bound");return bytes;}
/// <summary>
/// Raw and signature are copied first, so the pin, the signature check and the parse all see one
/// snapshot. The OID is the P-256 curve, whose IEEE P1363 signatures are exactly 64 bytes (r and s,
/// 32 bytes each). The re-encode comparison rejects any other JSON spelling of the same content,
/// such as changed whitespace or key order. The now value must be UTC and fall within IssuedAt
/// inclusive to ExpiresAt exclusive. Every returned authorization field reports a denial.
/// </summary>
internal static LateControlRenewalObservation VerifyCore(byte[] raw,string pin,byte[] signature,ECDsa release,CollectorProfile profile,ProfileUpdateConfiguration configuration,LateControlRenewalAnchors expected,string originalApprovalPin,string originalRevocationPin,string originalRosterPin,RecoveryRenewalEvidence original,RecoveryRenewalEvidence renewed,DateTimeOffset now,Func<(ECDsa Key,SignedPolicy Issuer)> copiedIssuer){Require(raw is {Length:>0 and <=Maximum} && signature is {Length:64},"late_control_renewal_bound");raw=raw.ToArray();signature=signature.ToArray();Require(Pin(pin) && Hash(raw)==pin,"late_control_renewal_pin");using var trust=CopiedUninstallTrust.ReleaseCore(release.ExportSubjectPublicKeyInfo(),configuration);var parameters=trust.ExportParameters(false);Require(parameters.Curve.Oid.Value=="1.2.840.10045.3.1.7" && trust.VerifyData(raw,signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation),"late_control_renewal_signature");var document=JsonSerializer.Deserialize<LateControlRenewalDocument>(raw,SourceRevocationProof.Json)??throw new InvalidDataException("late_control_renewal_document");Require(raw.AsSpan().SequenceEqual(EncodeCore(document)),"late_control_renewal_encoding");AnchorsCore(expected);Require(document.Anchors==expected && document.Scope==profile.Scope && document.Evidence.OriginalApprovalSha256==originalApprovalPin && document.Evidence.OriginalRevocationSha256==originalRevocationPin && document.Evidence.OriginalRosterSha256==originalRosterPin,"late_control_renewal_original_binding");Require(now.Offset==TimeSpan.Zero && document.IssuedAt<=now && now<document.ExpiresAt,"late_control_renewal_expiry");Require(copiedIssuer!=null,"late_control_renewal_copied_issuer_required");UninstallRecoveryRenewal.VerifyEvidenceCore(trust,profile,configuration,expected.Binding,document.Evidence,document.IssuedAt,document.ExpiresAt,original,renewed,now,copiedIssuer);return new("cylavan.late-control-renewal-observation.v1",pin,document.RenewalId,document.Scope,Status,"NOT_ADMITTED","NOT_GRANTED","NOT_CONFIRMED","NOT_GRANTED");}
/// <summary>
/// Flattens six paths per member in a fixed order, so a list of n members yields 6n paths.
/// </summary>
internal static string[] PathsCore(LateControlRenewalInputs value)=>value.Members.SelectMany(m=>new[]{m.DocumentPath,m.SignaturePath,m.ApprovalPath,m.ApprovalSignaturePath,m.RevocationPath,m.RosterPath}).ToArray();
/// <summary>
/// Allows between 1 and 64 members, each with a distinct scope under default equality. Every path
/// must pass PathValue and be distinct under the catalog's Paths comparer. The serialized list is
/// capped at 1048576 bytes.
/// </summary>
internal static byte[] EncodeInputsCore(LateControlRenewalInputs value){Require(value is {Protocol:InputsProtocol} && new[]{value.RequestSha256,value.TrustManifestSha256,value.RootBindingSha256,value.ControlPlanSha256}.All(Pin) && value.Members is {Length:>0 and <=64},"late_control_renewal_inputs");Require(value.Members.All(m=>m!=null && m.Scope!=null && Pin(m.DocumentSha256)),"late_control_renewal_members");foreach(var member in value.Members)member.Scope.Validate();Require(value.Members.Select(m=>m.Scope).Distinct().Count()==value.Members.Length,"late_control_renewal_unique_scope");var paths=PathsCore(value);foreach(var path in paths)InstallationProfileCatalogStore.PathValue(path);Require(paths.Distinct(InstallationProfileCatalogStore.Paths).Count()==paths.Length,"late_control_renewal_unique_path");var bytes=JsonSerializer.SerializeToUtf8Bytes(value,SourceRevocationProof.Json);Require(bytes.Length<=1048576,"late_control_renewal_inputs_bound");return bytes;}
/// <summary>
/// Member scopes must match originalScopes in the same order. The original scope count must also
/// equal the binding's Profiles count, so an extra, missing or reordered member fails.
/// </summary>
internal static LateControlRenewalInputs DecodeInputsCore(byte[] raw,string trustedPin,LateControlRenewalAnchors expected,SourceScope[] originalScopes){Require(raw is {Length:>0 and <=1048576},"late_control_renewal_inputs_bound");raw=raw.ToArray();Require(Pin(trustedPin) && Hash(raw)==trustedPin,"late_control_renewal_inputs_pin");var inputs=JsonSerializer.Deserialize<LateControlRenewalInputs>(raw,SourceRevocationProof.Json)??throw new InvalidDataException("late_control_renewal_inputs");Require(raw.AsSpan().SequenceEqual(EncodeInputsCore(inputs)),"late_control_renewal_inputs_encoding");AnchorsCore(expected);Require(inputs.RequestSha256==expected.Binding.RequestSha256 && inputs.TrustManifestSha256==expected.TrustManifestSha256 && inputs.RootBindingSha256==expected.RootBindingSha256 && inputs.ControlPlanSha256==expected.ControlPlanSha256 && originalScopes.Length==expected.Binding.Profiles && inputs.Members.Select(m=>m.Scope).SequenceEqual(originalScopes),"late_control_renewal_inputs_original_binding");return inputs;}
}
