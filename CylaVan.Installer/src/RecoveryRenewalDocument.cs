/*
 * Declares immutable records for a recovery renewal, the SHA-256 hash strings it pins, and the raw
 * evidence bytes.
 */
using System.Text.Json;

namespace CylaVan.Installer;

/// <summary>
/// Pairs original and renewed hashes for approval, revocation and roster, alongside the intent
/// hashes and an IssuedAt to ExpiresAt window.
/// </summary>
internal sealed record RecoveryRenewalDocument(
    string Protocol, Guid RenewalId, UninstallCleanupAttemptBinding Binding,
    string DataIntentsSha256, string IdentityIntentsSha256, string OriginalApprovalSha256,
    string OriginalRevocationSha256, string OriginalRosterSha256, string RenewedApprovalSha256,
    string RenewedRevocationSha256, string RenewedRosterSha256, DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt, string Status);
/// <summary>
/// Holds the same six original and renewed hashes as the document, without protocol, binding, times
/// or status.
/// </summary>
internal sealed record RecoveryRenewalEvidencePins(string OriginalApprovalSha256, string OriginalRevocationSha256, string OriginalRosterSha256, string RenewedApprovalSha256, string RenewedRevocationSha256, string RenewedRosterSha256);
/// <summary>
/// Carries raw approval, approval signature, revocation and roster bytes, with no hash fields of
/// its own.
/// </summary>
internal sealed record RecoveryRenewalEvidence(byte[] Approval, byte[] ApprovalSignature, byte[] Revocation, byte[] Roster);
