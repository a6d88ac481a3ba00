/*
 * Immutable result of a rollback recovery: phase, status, attempt, member count, receipt pin and
 * authorizations.
 */
namespace CylaVan.Installer;

public sealed record InstallationRollbackRecoveryObservation(
    string Protocol,
    string Phase,
    string Status,
    Guid AttemptId,
    int ProfileCount,
    string ReceiptSha256,
    string InstallAuthorization,
    string CaptureAuthorization);
