/*
 * Checks and drives the resumption of an uninstall package-removal journal on Windows. StartCore
 * checks a recorded observation against its plan (plan hash, counts, fixed denial fields, status)
 * and returns where work resumes. TransitionCore checks that a single journal write changed the
 * observation exactly as a create, arm or outcome step would. RequireRemainingCore checks that two
 * inventory sets are equal. The public entry points hand ResumeHeld to UninstallPackageResidual,
 * which records any pending absence, then arms, removes and records each remaining step in plan
 * order, and returns a receipt only once every step is accounted for.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVan.Installer;

/// <summary>
/// Rebuilds the only safe mutation state: original package journal plus
/// original remaining inventory, with a new native holder before decisive I/O.
/// Directories are never deleted here.
/// </summary>
public static class UninstallPackageResume {
    /// <summary>
    /// Every failed check throws InvalidDataException carrying a short code, so the message tells
    /// which rule broke.
    /// </summary>
    private static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }

    /// <summary>
    /// Returns how many steps are already accounted for, which is also the zero-based index of the
    /// first step still to run. pendingPresent must be given exactly when the observation reports
    /// an interrupted step.
    /// </summary>
    internal static int StartCore(
        PackageOperationPlan plan, PackageOperationObservation progress, bool? pendingPresent = null) {
        // The plan hash is recomputed from the plan's JSON serialization, so any change to the
        // plan's serialized form breaks the binding. The sum is taken as long so that two large
        // counts cannot overflow past the bound.
        Require(
            progress.PlannedFiles == plan.Steps.Length &&
            progress.PlanSha256 == Convert.ToHexStringLower(
                SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plan))) &&
            progress.RecordedOutcomes >= 0 &&
            progress.ReconciledAbsences >= 0 &&
            (long)progress.RecordedOutcomes + progress.ReconciledAbsences <= plan.Steps.Length &&
            progress.RemovalAuthorization == "NOT_GRANTED" &&
            progress.UninstallCompletion == "NOT_CONFIRMED" &&
            progress.CaptureAuthorization == "NOT_GRANTED",
            "package_resume_prefix_binding");
        // For example, 2 recorded outcomes and 1 reconciled absence give 3, so the next step to
        // touch has sequence 4.
        int start = progress.RecordedOutcomes + progress.ReconciledAbsences;
        // Interrupted steps are one-based, so with start 3 the pending step must be 4, directly
        // after the finished prefix.
        if (progress.InterruptedStep is int pending) {
            Require(pending == start + 1 && pending <= plan.Steps.Length &&
                pendingPresent.HasValue,
                "package_resume_pending_cursor");
            // A pending target reported as not present is rejected, so its absence must be written
            // to the journal before resuming.
            Require(pendingPresent.Value, "package_resume_absence_must_be_recorded_first");
            Require(progress.Status is "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED" or
                "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED",
                "package_resume_pending_status");
        } else {
            // Without an interrupted step no presence flag is allowed, and the status must fit the
            // prefix: any reconciled absence wins, then any recorded outcome, else nothing was
            // removed. For example, 2 outcomes and 0 absences need the NO_FRESH_NATIVE_PROOF
            // status.
            Require(pendingPresent is null, "package_resume_unexpected_presence");
            string expected = progress.ReconciledAbsences > 0 ?
                "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF" :
                progress.RecordedOutcomes > 0 ?
                "LOCAL_RECORDED_PACKAGE_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF" :
                "PACKAGE_PLAN_RECORDED_NOTHING_REMOVED";
            Require(progress.Status == expected, "package_resume_terminal_status");
        }
        return start;
    }
    /// <summary>
    /// Both sides must have the same length and no repeated records or paths (compared with the
    /// catalog's path comparer), and every expected file must appear in actual. Together these make
    /// the two sets equal regardless of order.
    /// </summary>
    internal static void RequireRemainingCore(InventoryDataFile[] expected, InventoryDataFile[] actual) {
        Require(expected.Length == actual.Length &&
            expected.Distinct().Count() == expected.Length &&
            actual.Distinct().Count() == actual.Length &&
            expected.Select(f => f.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() ==
                expected.Length &&
            actual.Select(f => f.Path).Distinct(InstallationProfileCatalogStore.Paths).Count() ==
                actual.Length &&
            expected.All(file => actual.Contains(file)), "package_resume_exact_original_remaining_set");
    }
    /// <summary>
    /// sequence is the one-based step being touched, and before must already account for exactly
    /// sequence - 1 steps.
    /// </summary>
    internal static void TransitionCore(
        PackageOperationObservation before, PackageOperationObservation after,
        PackageJournalTransition kind, int sequence) {
        Require(
            before.RecordedOutcomes >= 0 && before.ReconciledAbsences >= 0 &&
            (long)before.RecordedOutcomes + before.ReconciledAbsences == sequence - 1 &&
            sequence >= 1 && sequence <= before.PlannedFiles &&
            before.RemovalAuthorization == "NOT_GRANTED" &&
            before.UninstallCompletion == "NOT_CONFIRMED" &&
            before.CaptureAuthorization == "NOT_GRANTED",
            "package_resume_transition_cursor");
        // Because expected is built with with-expressions from before, every field not named here
        // must be unchanged in after. A create sets the interrupted step, an arm changes only the
        // status, and an outcome adds one outcome and clears the interrupted step.
        PackageOperationObservation expected = kind switch {
            PackageJournalTransition.CreateStep => before with {
                InterruptedStep = sequence,
                Status = "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED"
            },
            PackageJournalTransition.ArmStep => before with {
                Status = "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED"
            },
            PackageJournalTransition.NativeOutcome => before with {
                RecordedOutcomes = before.RecordedOutcomes + 1,
                InterruptedStep = null,
                Status = before.ReconciledAbsences > 0 ?
                    "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF" :
                    "LOCAL_RECORDED_PACKAGE_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF"
            },
            _ => throw new InvalidDataException("package_resume_unknown_transition")
        };
        // These guards enforce create, then arm, then outcome for the same sequence, and no new
        // step while one is open.
        if (kind == PackageJournalTransition.CreateStep) Require(
            before.InterruptedStep is null, "package_resume_create_existing_step");
        if (kind == PackageJournalTransition.ArmStep) Require(
            before.InterruptedStep == sequence && before.Status ==
                "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED",
            "package_resume_arm_empty_step_required");
        if (kind == PackageJournalTransition.NativeOutcome) Require(
            before.InterruptedStep == sequence && before.Status ==
                "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED",
            "package_resume_outcome_original_arm_required");
        // Record equality compares every member, so any extra change to the journal fails here.
        Require(after == expected, "package_resume_exact_journal_transition");
    }
    /// <summary>
    /// Throws on platforms other than Windows; otherwise passes every path and pin to
    /// UninstallPackageResidual.WithWindows with ResumeHeld as the callback.
    /// </summary>
    public static PackageResumeReceipt ResumeWindows(
        string request, string pin, string attempt,
        string dataIntents, string dataDirectory,
        string identityIntents, string identityDirectory,
        string phase, string packageIntents, string directory)
        => OperatingSystem.IsWindows() ? UninstallPackageResidual.WithWindows(
            request, pin, attempt, dataIntents, dataDirectory,
            identityIntents, identityDirectory, phase,
            packageIntents, directory, ResumeHeld) :
            throw new PlatformNotSupportedException("package_resume_requires_native_windows");
    /// <summary>
    /// Same as ResumeWindows, but with a manifest and its pin in place of the data and identity
    /// intents.
    /// </summary>
    public static PackageResumeReceipt ResumeRenewedWindows(
        string request, string pin, string manifest, string manifestPin,
        string identityDirectory, string phase, string packageIntents, string directory)
        => OperatingSystem.IsWindows() ? UninstallPackageResidual.WithRenewedWindows(
            request, pin, manifest, manifestPin, identityDirectory,
            phase, packageIntents, directory, ResumeHeld) :
            throw new PlatformNotSupportedException("package_resume_requires_native_windows");
    /// <summary>
    /// current is called before reading the journal, between every I/O step and before the final
    /// check.
    /// </summary>
    private static PackageResumeReceipt ResumeHeld(
        NativeUninstallCurrentInventory graph,
        NativePackageResidualJournal journal, Action current) {
        current();
        PackageOperationObservation initial = journal.Progress;
        // Only the absence flag is used. When it is false, one absence is recorded before the
        // removal session and counted in reconciled.
        var (_, _, _, absence, _) = graph.PackageResidualCountsWindows();
        int reconciled = 0;
        if (absence == false) {
            journal.RecordAbsenceWindows(graph);
            reconciled = 1; current();
        }
        int files = 0; int archives = 0;
        graph.WithResidualPackageRemovalSessionWindows(journal, () => {
            // The start is read inside the session from the live journal, so it includes an
            // absence recorded just above.
            int start = journal.Progress.RecordedOutcomes + journal.Progress.ReconciledAbsences;
            foreach (var pending in journal.Plan.Steps.Skip(start)) {
                current();
                var recovery = journal.ArmStepWindows(graph, pending.Sequence);
                current();
                var outcome = graph.RemoveNextPackageWindows(pending, recovery);
                current();
                journal.RecordOutcomeWindows(graph, pending.Sequence, outcome);
                current();
                // Any step kind other than ARCHIVE is counted as a file.
                if (pending.Kind == "ARCHIVE") archives++;
                else files++;
            }
        });
        current();
        PackageOperationObservation final = journal.Progress;
        // The run must end with no open step and every planned step accounted for; otherwise no
        // receipt is returned.
        Require(final.InterruptedStep is null &&
            final.RecordedOutcomes + final.ReconciledAbsences == journal.Plan.Steps.Length,
            "package_resume_incomplete_prefix");
        // Initial counts describe the state before this run, while reconciled, files and archives
        // count only this run's work.
        return new("cylavan.package-resume-receipt.v1",
            final.PlanSha256, initial.RecordedOutcomes, initial.ReconciledAbsences,
            reconciled, files, archives, journal.Approved.Identity.Packages.OtherVersionTrees.Length,
            "REMAINING_ORIGINAL_PACKAGE_FILES_PROCESSED_WITH_FRESH_NATIVE_HOLDERS_DIRECTORIES_RETAINED",
            "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
    }
}
