namespace CylaVan.Installer;

/// <summary>
/// Local journal progress of the package removal plan. RecordedOutcomes and ReconciledAbsences
/// count separately, and none of the status fields grants removal, completion or capture. A zero
/// ReconciledAbsences is left out of JSON, so observations from before absences stay byte-equal.
/// </summary>
public sealed record PackageOperationObservation(string Protocol, string PlanSha256, int PlannedFiles, int? InterruptedStep,
    string Status, string RemovalAuthorization, string UninstallCompletion, string CaptureAuthorization,
    int RecordedOutcomes, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] int ReconciledAbsences);

/// <summary>
/// Outcome of one native package removal session; the counts come from the plan, and other
/// version trees are only reported as preserved.
/// </summary>
public sealed record PackageRemovalReceipt(string Protocol, string PlanSha256, int RemovedFiles, int RemovedArchives,
    int PreservedOtherVersionTrees, string Status, string RemovalAuthorization, string UninstallCompletion,
    string CaptureAuthorization);
