/*
 * Immutable result records for batch data removal: one for a removal run, one for a resumed run,
 * and one for an observation taken during recovery.
 */
namespace CylaVan.Installer;

public sealed record BatchDataRemovalReceipt(string Protocol, string PlanSha256, SingleDataRemovalReceipt[] Removed, InventoryDataFile[] Preserved, string Status, string UninstallCompletion, string CaptureAuthorization);
/// <summary>
/// Splits the outcome counts into those already recorded before this session and those produced in
/// it.
/// </summary>
public sealed record BatchDataResumeReceipt(string Protocol, string PlanSha256, int PreviouslyRecordedOutcomes, int PreviouslyReconciledAbsences, SingleDataRemovalReceipt[] RemovedInThisSession, int ReconciledAbsencesInThisSession, InventoryDataFile[] Preserved, string Status, string UninstallCompletion, string CaptureAuthorization);
/// <summary>
/// When ReconciledAbsences is 0, its default, System.Text.Json leaves it out of the output.
/// </summary>
public sealed record BatchRemovalRecoveryObservation(int RecordedOutcomes, int? InterruptedStep, string Status, string RemovalAuthorization, string UninstallCompletion, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] int ReconciledAbsences = 0);
