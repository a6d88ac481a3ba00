/*
 * Immutable record of counts and status strings for keys and certificates remaining, absent or
 * preserved, with optional interruption details; only ReconciledAbsences is dropped from
 * System.Text.Json output, and only when zero.
 */
namespace CylaVan.Installer;

/// <summary>
/// The ReconciledAbsences parameter defaults to 0 and initializes the explicit property below, so
/// callers that omit it serialize without that field.
/// </summary>
public sealed record ResidualIdentityObservation(
    string Protocol,
    string PlanSha256,
    int RecordedOutcomes,
    int? InterruptedStep,
    bool? InterruptedOriginalPresent,
    int RemainingKeys,
    int RemainingCertificates,
    int AbsentKeys,
    int AbsentCertificates,
    int PreservedKeys,
    int PreservedCertificates,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    string CaptureAuthorization,
    int ReconciledAbsences = 0)
{
    /// <summary>
    /// Omit this property when it is zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int ReconciledAbsences { get; init; } = ReconciledAbsences;
}
