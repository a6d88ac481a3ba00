namespace CylaVan.Installer;

internal static partial class NativeResidualDataInventory
{
    /// <summary>
    /// Explains which originals may be gone from the journaled batch progress alone. Every settled
    /// step (outcome or reconciled absence) must be absent, an armed interrupted step may be either,
    /// and every other selected or preserved original must still be present as its exact tuple.
    /// Present files are given and absent ones returned in ordinal path order.
    /// </summary>
    internal static ResidualDataPartition ReconcileCore(BatchDataRemovalPlan plan, BatchRemovalRecoveryObservation progress, InventoryDataFile[] present)
    {
        UninstallSingleDataRemoval.EncodeBatchPlan(plan);
        var selected = plan.Selected.Length;
        var settled = (long)progress.RecordedOutcomes + progress.ReconciledAbsences;
        Require(progress.RecordedOutcomes >= 0 && progress.ReconciledAbsences >= 0 && settled <= selected &&
            progress.RemovalAuthorization == "NOT_GRANTED" && progress.UninstallCompletion == "NOT_CONFIRMED", "residual_data_progress_binding");
        // The status must be the one the batch inspection derives for these counts.
        if (progress.InterruptedStep is int interrupted)
            Require(interrupted == settled + 1 && interrupted <= selected &&
                progress.Status is "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED" or "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED", "residual_data_interrupted_step");
        else
            Require(progress.Status == (progress.ReconciledAbsences > 0 ? "LOCAL_RECONCILED_ABSENCE_PREFIX_NOT_REMOVAL_PROOF"
                : progress.RecordedOutcomes > 0 ? "LOCAL_OUTCOME_PREFIX_NOT_FRESH_NATIVE_PROOF" : "PLAN_RECORDED_NO_STEPS"), "residual_data_progress_status");
        var gone = plan.Selected.Take((int)settled).ToArray();
        var optional = progress.Status == "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED" ? plan.Selected[(int)settled] : null;
        var required = plan.Selected.Skip((int)settled).Concat(plan.Preserved).Where(f => f != optional).ToArray();
        Require(present is not null && present.Distinct().Count() == present.Length &&
            present.SequenceEqual(present.OrderBy(f => f.Path, StringComparer.Ordinal)), "residual_data_present_order");
        Require(required.All(present!.Contains) && present.All(f => required.Contains(f) || f == optional), "residual_data_present_tuple");
        var absent = optional is null || present.Contains(optional) ? gone : [.. gone, optional];
        return new ResidualDataPartition(present, absent.OrderBy(f => f.Path, StringComparer.Ordinal).ToArray());
    }

    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }
}
