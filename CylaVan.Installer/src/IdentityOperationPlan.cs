/*
 * Declares immutable records for an identity operation: a step plan carrying an intents hash, an
 * observation of a run's progress, and a receipt counting removed and preserved certificates and
 * keys.
 */
using System.Text.Json.Serialization;

namespace CylaVan.Installer;

internal sealed record IdentityOperationPlan(string Protocol, string IntentsSha256, IdentityOperationStep[] Steps, string RemovalAuthorization, string UninstallCompletion);
/// <summary>
/// The two trailing counts default to zero and are left out of serialized JSON whenever they are
/// zero.
/// </summary>
public sealed record IdentityOperationObservation(
    string Protocol,
    string PlanSha256,
    int PlannedSteps,
    int? InterruptedStep,
    string Status,
    string RemovalAuthorization,
    string UninstallCompletion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int RecordedOutcomes = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int ReconciledAbsences = 0);

public sealed record IdentityRemovalReceipt(
    string Protocol,
    string PlanSha256,
    int RemovedCertificates,
    int RemovedKeys,
    int PreservedCertificates,
    int PreservedKeys,
    string Status,
    string UninstallCompletion,
    string CaptureAuthorization);
