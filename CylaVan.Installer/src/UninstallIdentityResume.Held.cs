/*
 * Resumes an interrupted removal of original identity steps (certificates and CNG keys) on
 * Windows, nested inside operation evidence, a held inventory graph and a residual data inventory.
 * A single local progress observation is shared by every layer: the graph reads it through a
 * delegate, and it is replaced only after the evidence has acknowledged each re-inspected journal
 * state. The dataCurrent, evidenceCurrent and graphCurrent callbacks are called between steps to
 * re-check that the held state still matches. Results are returned as a receipt that separates
 * prior journal counts from the work done in this run.
 */
using CylaVan.Windows;
using Ralbevia.Updates;

namespace CylaVan.Installer;

public static partial class UninstallIdentityResume
{
    /// <summary>
    /// Continues the original identity plan inside the held evidence. An armed step whose original
    /// is already gone is first journaled as a reconciled absence; every remaining step is then
    /// created, armed, removed natively and confirmed in plan order, each journal change being
    /// acknowledged to the operation evidence. Only a complete plan reaches the terminal callbacks:
    /// terminal runs on the removal inventory, while graphTerminal runs on a fresh inventory that
    /// holds the packages for removal, opened with the residual package journal when
    /// openPackageJournal supplies one.
    /// </summary>
    internal static IdentityResumeReceipt ResumeHeldWindows(
        NativeUninstallInventoryContext context, UninstallCombinedInventory approved, byte[] raw,
        BatchDataRemovalPlan batch, BatchRemovalRecoveryObservation dataProgress, IdentityRemovalIntents intents,
        Action current, string dataDirectory, string identityIntents, string directory,
        Action<IdentityRemovalIntents, IdentityOperationObservation, Action>? terminal = null,
        Action<NativeUninstallCurrentInventory, IdentityRemovalIntents, IdentityOperationObservation, Action>? graphTerminal = null,
        Func<IdentityRemovalIntents, IdentityOperationObservation, Action, NativePackageResidualJournal>? openPackageJournal = null)
    {
        // Checked before any directory or journal is touched, so other platforms fail without side
        // effects.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_resume_requires_native_windows");
        UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory, dataDirectory);
        var plan = UninstallIdentityOperation.PlanCore(intents);
        var owner = intents.Binding.OwnerSid;
        // Assigned only when WithOperationEvidenceWindows invokes the final a => acknowledge = a
        // lambda. Advance and the absence callback dereference it with !, so they depend on that
        // assignment having happened first.
        Action<IdentityOperationObservation>? acknowledge = null;
        return UninstallResidualIdentities.WithOperationEvidenceWindows(context, approved, intents, identityIntents, directory, current, (initial, evidenceCurrent) =>
        {
            // The graph reads this variable through () => progress, so it always sees the latest
            // acknowledged state rather than a copy.
            var progress = initial;
            // These count only the steps removed in this run, not outcomes already in the journal.
            int certificates = 0, keys = 0;
            // Journal writes run under the outer evidence only; the operation evidence accepts the
            // new state once it is acknowledged.
            void Advance()
            {
                // The state is re-read from the journal on disk, not derived from what was just
                // written.
                var next = UninstallIdentityOperation.InspectCore(directory, intents, current);
                acknowledge!(next);
                progress = next;
            }
            using (var graph = NativeUninstallCurrentInventory.OpenWindows(context, approved, true))
                graph.WithApprovedResidualIdentityProgressWindows(raw, approved, intents, () => progress, (graphCurrent, observation) =>
                    NativeResidualDataInventory.WithWindows(context, approved.Data, batch, dataProgress, () => { evidenceCurrent(); graphCurrent(); }, (_, dataCurrent) =>
                    {
                        // InterruptedStep is 1-based: an interrupted step 3 maps to plan.Steps[2].
                        // This branch runs only when InterruptedOriginalPresent is exactly false.
                        // When it is true or null, the armed step is left to the normal removal
                        // loop.
                        if (progress.Status == "ARMED_NOT_REMOVED_RECOVERY_REQUIRED" && observation.InterruptedOriginalPresent == false && progress.InterruptedStep is int interrupted)
                        {
                            var armed = plan.Steps[interrupted - 1];
                            // Absent is run once before recording and passed to RecordAbsenceCore,
                            // so absence is re-checked under the record as well.
                            void Absent() { dataCurrent(); graph.RequireAbsentOriginalIdentityWindows(armed); }
                            IdentityOperationObservation? reconciled = null;
                            Absent();
                            UninstallIdentityOperation.RecordAbsenceCore(directory, intents, interrupted, Absent, () =>
                            {
                                reconciled = UninstallIdentityOperation.InspectCore(directory, intents, current);
                                acknowledge!(reconciled);
                            });
                            // The graph keeps reconciling against the armed progress until the
                            // absence record is complete.
                            progress = reconciled ?? throw new InvalidDataException("identity_resume_absence_record_required");
                            dataCurrent();
                        }
                        // start is the number of plan steps to skip, and the same value is passed
                        // to the removal session.
                        var start = graph.RequireIdentityResumeStartWindows(approved.Identity.Inventory, intents, progress);
                        graph.WithIdentityRemovalSessionWindows(intents, dataCurrent, () =>
                        {
                            foreach (var step in plan.Steps.Skip(start))
                            {
                                dataCurrent();
                                var stepDirectory = UninstallIdentityOperation.StepDirectory(directory, step.Sequence);
                                // Both step file paths are validated before the step directory is
                                // created or read.
                                context.RequireIdentityInputPaths(Path.Combine(stepDirectory, "armed.json"), Path.Combine(stepDirectory, "outcome.json"));
                                // This test reads the latest progress. A step resumed midway skips
                                // creation, while each later step passes through creation, arming
                                // and removal in one iteration.
                                if (progress.InterruptedStep is null)
                                {
                                    UserPrivateDirectory.CreateWindows(stepDirectory, create: true);
                                    WindowsPrivateDirectory.Validate(stepDirectory, owner);
                                    Advance();
                                }
                                // After creation, Advance is expected to report created-not-armed,
                                // so arming follows. A step that was already armed goes straight
                                // to removal.
                                if (progress.Status == "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED")
                                {
                                    UninstallIdentityOperation.ArmExistingCore(directory, intents, step.Sequence, current);
                                    Advance();
                                }
                                dataCurrent();
                                var native = graph.RemoveNextIdentityWindows(step);
                                UninstallIdentityOperation.ConfirmWindows(directory, intents, step.Sequence, native, current);
                                Advance();
                                // Any step kind other than CNG_KEY is counted as a certificate.
                                if (step.Kind == "CNG_KEY") keys++; else certificates++;
                                dataCurrent();
                            }
                        }, start);
                        // Completeness requires that no step is left interrupted and that outcomes
                        // plus absences cover the plan. For example, a 5-step plan passes with 3
                        // outcomes and 2 absences.
                        if (progress.InterruptedStep is not null || progress.RecordedOutcomes + progress.ReconciledAbsences != plan.Steps.Length)
                            throw new InvalidDataException("identity_resume_incomplete_prefix");
                        terminal?.Invoke(intents, progress, dataCurrent);
                    }));
            // This runs after the first graph has been disposed, using the final progress from the
            // loop.
            if (graphTerminal is not null)
            {
                // journal stays null when no opener is given, and the using statement accepts
                // that.
                using var journal = openPackageJournal?.Invoke(intents, progress, evidenceCurrent);
                using var graph = NativeUninstallCurrentInventory.OpenWindows(context, approved, false, true, journal);
                graph.WithApprovedResidualIdentitiesWindows(raw, approved, intents, progress, (graphCurrent, residual) =>
                    NativeResidualDataInventory.WithWindows(context, approved.Data, batch, dataProgress, () => { evidenceCurrent(); graphCurrent(); },
                        (_, dataCurrent) => graphTerminal(graph, intents, progress, dataCurrent)));
            }
            // New absences are the final count minus the initial count: an initial 1 and a final 2
            // report 1. The constant fields do not claim that the uninstall has completed.
            return new IdentityResumeReceipt("cylavan.identity-resume-receipt.v1", progress.PlanSha256, initial.RecordedOutcomes,
                initial.ReconciledAbsences, certificates, keys, progress.ReconciledAbsences - initial.ReconciledAbsences,
                "REMAINING_ORIGINAL_IDENTITIES_PROCESSED_NO_UNINSTALL_COMPLETION", "NOT_CONFIRMED", "NOT_GRANTED");
        }, a => acknowledge = a);
    }
}
