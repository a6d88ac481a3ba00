/*
 * Two immutable records describe an identity phase: a detailed internal form and a smaller public
 * receipt that share its counts and status fields.
 */
namespace CylaVan.Installer;

/// <summary>
/// Keeps a separate SHA-256 string for each input, plus preserved key and certificate counts that
/// the receipt lacks.
/// </summary>
internal sealed record IdentityPhaseRecord(
    string Protocol,
    string BindingSha256,
    string IntentsSha256,
    string DataPhaseSha256,
    string PlanSha256,
    string StepEvidenceSha256,
    int SelectedKeys,
    int SelectedCertificates,
    int PreservedKeys,
    int PreservedCertificates,
    int RecordedOutcomes,
    int ReconciledAbsences,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);

/// <summary>
/// Carries a single DocumentSha256 value instead of the per-input digests.
/// </summary>
public sealed record IdentityPhaseReceipt(
    string Protocol,
    string DocumentSha256,
    int SelectedKeys,
    int SelectedCertificates,
    int RecordedOutcomes,
    int ReconciledAbsences,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization);
