using System.Text.Json;

namespace CylaVan.Installer;

internal sealed partial class NativeControlResumeIO
{
    /// <summary>
    /// Returns the original plan steps still to run, in their original ordinals, after checking
    /// that the journaled progress belongs to this plan and grants nothing. A created step and an
    /// interrupted arm can only be the step right after the recorded prefix, and never both.
    /// originalAbsent claims the original is already gone; it is admitted only for an armed
    /// interrupted step, and that step still stays scheduled, because only native confirmation may
    /// settle it.
    /// </summary>
    internal static ControlOperationStep[] PlanCore(ControlOperationPlan plan, ControlRecoveryProgress state, bool originalAbsent)
    {
        var progress = state.Progress;
        Require(progress is { Protocol: "cylavan.control-operation-observation.v1", Status: "LOCAL_MARKERS_NOT_NATIVE_CONFIRMATION",
                RemovalAuthorization: "NOT_GRANTED", UninstallCompletion: "NOT_CONFIRMED", CaptureAuthorization: "NOT_GRANTED" } &&
            progress.PlanSha256 == UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(plan)) &&
            progress.PlannedControls == plan.Steps.Length, "control_resume_plan_binding");
        Require(progress.RecordedOutcomes >= 0 && progress.RecordedOutcomes <= plan.Steps.Length, "control_resume_recorded_prefix");
        var next = progress.RecordedOutcomes + 1;
        Require(state.CreatedStep is null || (state.CreatedStep == next && progress.InterruptedStep is null && next <= plan.Steps.Length), "control_resume_created_step");
        Require(progress.InterruptedStep is null || (progress.InterruptedStep == next && next <= plan.Steps.Length), "control_resume_interrupted_step");
        // Reconciled absences are a strictly ascending subset of the recorded prefix.
        var reconciled = state.Reconciled ?? throw new InvalidDataException("control_resume_reconciled_prefix");
        for (var i = 0; i < reconciled.Length; i++)
            Require(reconciled[i] >= 1 && reconciled[i] <= progress.RecordedOutcomes && (i == 0 || reconciled[i - 1] < reconciled[i]), "control_resume_reconciled_prefix");
        Require(!originalAbsent || progress.InterruptedStep is not null, "control_resume_absence_requires_arm");
        return plan.Steps.Skip(progress.RecordedOutcomes).ToArray();
    }
}
