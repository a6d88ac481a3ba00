/*
 * Reconciles recorded uninstall identity progress against the CNG keys and certificates now
 * present, throwing InvalidDataException with a short code whenever a binding, bound, uniqueness,
 * partition or presence rule fails. ReconcileCore is the pure check: it rebuilds the plan from the
 * removal intents, binds the progress to that plan by SHA-256 digest and step counts, and compares
 * the original inventory with the current one. InspectWindows and ReconcileAbsenceWindows gather
 * evidence through nested callbacks that call freshness actions around each observation.
 * ReconcileAbsenceWindows also records that an armed interrupted step's original is absent and
 * returns the re-inspected progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Ralbevia.Updates;

namespace CylaVan.Installer;

public static partial class UninstallResidualIdentities
{
    /// <summary>
    /// Throws with the code as the message, so each failed check reports which rule it broke.
    /// </summary>
    private static void Require(bool value, string code)
    {
        if (!value) throw new InvalidDataException(code);
    }

    internal static ResidualIdentityObservation ReconcileCore(
        IdentityInventoryMetadata original,
        IdentityRemovalIntents intents,
        IdentityOperationObservation progress,
        NativeKeyIdentity[] currentKeys,
        NativeCertificateIdentity[] currentCertificates)
    {
        var plan = UninstallIdentityOperation.PlanCore(intents);
        var expectedPlanDigest = Convert.ToHexStringLower(SHA256.HashData(UninstallIdentityOperation.PlanBytes(intents)));
        // Progress must belong to exactly this plan: same digest of PlanBytes, same step count,
        // non-negative counters whose sum fits in the plan, and no removal grant or completion.
        // The sum is widened to long so two large ints cannot wrap before the comparison.
        Require(progress.Protocol == "cylavan.identity-operation-observation.v1" &&
            progress.PlanSha256 == expectedPlanDigest &&
            progress.PlannedSteps == plan.Steps.Length &&
            progress.RecordedOutcomes >= 0 &&
            (long)progress.RecordedOutcomes + progress.ReconciledAbsences <= plan.Steps.Length &&
            progress.ReconciledAbsences >= 0 &&
            progress.RemovalAuthorization == "NOT_GRANTED" &&
            progress.UninstallCompletion == "NOT_CONFIRMED",
            "residual_identity_progress_binding");
        // An interrupted step must carry one of these two recovery statuses: armed, or created but
        // not armed.
        var armed = progress.Status == "ARMED_NOT_REMOVED_RECOVERY_REQUIRED";
        var unarmed = progress.Status == "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED";
        if (progress.InterruptedStep is int interrupted)
        {
            // Steps are 1-based and the interrupted one follows the finished prefix: with 2
            // recorded outcomes and 1 reconciled absence it must be step 4, and at most the plan
            // length.
            Require(interrupted == progress.RecordedOutcomes + progress.ReconciledAbsences + 1 &&
                interrupted <= plan.Steps.Length && (armed || unarmed),
                "residual_identity_interrupted_step");
        }
        else
        {
            // Without an interruption the status is fixed by the counters. Any reconciled absence
            // gives the absence-prefix status, zero recorded outcomes gives nothing-removed,
            // otherwise the outcome-prefix status.
            var expectedStatus = progress.ReconciledAbsences > 0
                ? "LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF"
                : progress.RecordedOutcomes == 0
                    ? "PLAN_RECORDED_NOTHING_REMOVED"
                    : "LOCAL_RECORDED_IDENTITY_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF";
            Require(progress.Status == expectedStatus, "residual_identity_progress_status");
        }
        // The null checks come before any use of the arrays, and the size caps bound the sorting
        // and set work below.
        Require(original.Keys is not null && original.Keys.Length <= 4096 &&
            original.Certificates is not null && original.Certificates.Length <= 8192 &&
            currentKeys is not null && currentKeys.Length <= 4096 &&
            currentCertificates is not null && currentCertificates.Length <= 8192, "residual_identity_bound");
        var keys = original.Keys.Select(static k => k.Key).ToArray();
        var certificates = original.Certificates.Select(static c => c.Certificate).ToArray();
        // Names and pins must be unique by ordinal comparison on both sides. Otherwise the
        // ToDictionary calls below would throw and the presence sets would hide repeats.
        Require(keys.Select(static k => k.Descriptor.Name).Distinct(StringComparer.Ordinal).Count() == keys.Length &&
            currentKeys.Select(static k => k.Descriptor.Name).Distinct(StringComparer.Ordinal).Count() == currentKeys.Length &&
            certificates.Select(static c => c.Sha256).Distinct(StringComparer.Ordinal).Count() == certificates.Length &&
            currentCertificates.Select(static c => c.Sha256).Distinct(StringComparer.Ordinal).Count() == currentCertificates.Length,
            "residual_identity_duplicate");
        // The original inventory must split exactly into selected and preserved entries, compared
        // as sorted sequences. Original keys {a,b,c} match selected {a,c} plus preserved {b}, but
        // not selected {a} plus preserved {b}.
        Require(keys.Select(static k => k.Descriptor.Name).Order(StringComparer.Ordinal).SequenceEqual(intents.Keys.Select(static k => k.Key.Descriptor.Name).Concat(intents.PreservedKeys).Order(StringComparer.Ordinal)) &&
            certificates.Select(static c => c.Sha256).Order(StringComparer.Ordinal).SequenceEqual(intents.Certificates.Select(static c => c.Certificate.Sha256).Concat(intents.PreservedCertificates).Order(StringComparer.Ordinal)),
            "residual_identity_complete_partition");
        // Each selected tuple must equal an original tuple as a whole, not just share its name or
        // pin.
        Require(intents.Keys.All(k => keys.Contains(k.Key)) && intents.Certificates.All(c => certificates.Contains(c.Certificate)), "residual_identity_original_selected_tuple");
        var keyNames = keys.ToDictionary(static k => k.Descriptor.Name, StringComparer.Ordinal);
        var certificatePins = certificates.ToDictionary(static c => c.Sha256, StringComparer.Ordinal);
        // Every current entry must be an original entry with an equal tuple. A new name fails, and
        // so does a changed tuple under a known name.
        Require(currentKeys.All(k => keyNames.TryGetValue(k.Descriptor.Name, out var original) && k == original) &&
            currentCertificates.All(c => certificatePins.TryGetValue(c.Sha256, out var original) && c == original),
            "residual_identity_foreign_or_replaced_tuple");
        var presentKeys = currentKeys.Select(static k => k.Descriptor.Name).ToHashSet(StringComparer.Ordinal);
        var presentCertificates = currentCertificates.Select(static c => c.Sha256).ToHashSet(StringComparer.Ordinal);
        // A step's Name is a key name for CNG_KEY and a certificate pin otherwise. Any other kind
        // is looked up among certificates.
        bool TerminalOriginalPresent(IdentityOperationStep step)
        {
            return step.Kind == "CNG_KEY" ? presentKeys.Contains(step.Name) : presentCertificates.Contains(step.Name);
        }
        // Every step in the finished prefix must have its original gone from the machine.
        foreach (var completed in plan.Steps.Take(progress.RecordedOutcomes + progress.ReconciledAbsences))
            Require(!TerminalOriginalPresent(completed), "residual_identity_terminal_original_present");
        var recorded = plan.Steps.Take(progress.RecordedOutcomes + progress.ReconciledAbsences);
        // These sets hold the identities whose absence the recorded steps explain.
        var terminalKeys = recorded.Where(static s => s.Kind == "CNG_KEY").Select(static s => s.Name).ToHashSet(StringComparer.Ordinal);
        var terminalCertificates = recorded.Where(static s => s.Kind == "CERTIFICATE").Select(static s => s.Name).ToHashSet(StringComparer.Ordinal);
        bool? interruptedOriginalPresent = null;
        if (progress.InterruptedStep is int sequence)
        {
            // The 1-based sequence becomes a 0-based index.
            var interruptedStep = plan.Steps[sequence - 1];
            var present = TerminalOriginalPresent(interruptedStep);
            interruptedOriginalPresent = present;
            // An unarmed step never started removal, so its original must still exist. An armed
            // step may or may not have removed it, so its absence is allowed without being
            // required.
            if (unarmed) Require(present, "residual_identity_unarmed_original_missing");
            if (armed)
            {
                if (interruptedStep.Kind == "CNG_KEY") terminalKeys.Add(interruptedStep.Name);
                else terminalCertificates.Add(interruptedStep.Name);
            }
        }
        // These are original entries missing from the current inventory. Each must be explained by
        // the prefix or by the armed interrupted step, so an unexplained loss fails.
        var preservedKeys = keys.Where(k => !presentKeys.Contains(k.Descriptor.Name)).Select(static k => k.Descriptor.Name).ToArray();
        var preservedCertificates = certificates.Where(c => !presentCertificates.Contains(c.Sha256)).Select(static c => c.Sha256).ToArray();
        Require(preservedKeys.All(terminalKeys.Contains) && preservedCertificates.All(terminalCertificates.Contains), "residual_identity_preserved_or_suffix_missing");
        // The observation carries counts only, and every grant and completion field stays
        // NOT_GRANTED or NOT_CONFIRMED.
        return new ResidualIdentityObservation(
            "cylavan.residual-identity-observation.v1", expectedPlanDigest, progress.RecordedOutcomes, progress.InterruptedStep, interruptedOriginalPresent,
            currentKeys.Length, currentCertificates.Length, preservedKeys.Length, preservedCertificates.Length,
            intents.PreservedKeys.Length, intents.PreservedCertificates.Length,
            "REMAINING_IDENTITY_TUPLES_AND_ALLOWED_ABSENCES_RECONCILED_NO_REMOVAL_GRANT", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED",
            progress.ReconciledAbsences);
    }

    /// <summary>
    /// Records that the original identity of an armed interrupted step is gone, then returns the
    /// progress read back from the journal.
    /// </summary>
    public static IdentityOperationObservation ReconcileAbsenceWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string directory)
    {
        // The checks rely on native Windows inventory, so other platforms fail before any evidence
        // is read.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("identity_absence_requires_native_windows");
        return UninstallIdentityIntents.WithOriginalEvidenceWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, (context, approved, raw, batch, dataProgress, intents, originalCurrent) =>
        {
            // The operation journal directory must lie outside the data roots being observed.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory, dataDirectory);
            // Assigned by the final callback given to WithOperationEvidenceWindows and invoked
            // after the absence is recorded. The null-forgiving call assumes that assignment has
            // already happened.
            Action<IdentityOperationObservation>? acknowledge = null;
            return WithOperationEvidenceWindows(context, approved, intents, identityIntents, directory, originalCurrent, (progress, evidenceCurrent) =>
            {
                // Only an armed interrupted step may be reconciled as absent.
                if (progress.InterruptedStep is not int interrupted || progress.Status != "ARMED_NOT_REMOVED_RECOVERY_REQUIRED")
                    throw new InvalidDataException("identity_absence_original_arm_required");
                // The plan is rebuilt from the same intents, so the 1-based sequence maps to the
                // same step.
                var step = UninstallIdentityOperation.PlanCore(intents).Steps[interrupted - 1];
                using var graph = NativeUninstallCurrentInventory.OpenWindows(context, approved, false, false, null);
                IdentityOperationObservation? result = null;
                graph.WithApprovedResidualIdentitiesWindows(raw, approved, intents, progress, (graphCurrent, observation) =>
                    NativeResidualDataInventory.WithWindows(context, approved.Data, batch, dataProgress,
                        () => { evidenceCurrent(); graphCurrent(); },
                        (_, dataCurrent) =>
                        {
                            // The freshness action combines the data checks with a check that this
                            // step's original identity is absent. It runs before recording, is
                            // passed into RecordAbsenceCore, and runs again afterwards.
                            Action current = () => { dataCurrent(); graph.RequireAbsentOriginalIdentityWindows(step); };
                            current();
                            UninstallIdentityOperation.RecordAbsenceCore(directory, intents, interrupted,
                                current,
                                () =>
                                {
                                    // Re-reads the journal after recording, acknowledges the
                                    // reconciled progress and keeps it as the result.
                                    var reconciled = UninstallIdentityOperation.InspectCore(directory, intents, originalCurrent);
                                    acknowledge!(reconciled);
                                    result = reconciled;
                                });
                            current();
                        }));
                // If the nested callbacks never reached the record step, no result exists and the
                // call fails.
                return result ?? throw new InvalidDataException("identity_absence_record_required");
            }, acknowledgement => acknowledge = acknowledgement);
        });
    }

    /// <summary>
    /// Returns the residual identity observation produced by the native graph, without writing to
    /// the journal.
    /// </summary>
    public static ResidualIdentityObservation InspectWindows(string request, string pin, string attempt, string dataIntents, string dataDirectory, string identityIntents, string directory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("residual_identity_requires_native_windows");
        return UninstallIdentityIntents.WithOriginalEvidenceWindows(request, pin, attempt, dataIntents, dataDirectory, identityIntents, (context, approved, raw, batch, dataProgress, intents, originalCurrent) =>
        {
            // The journal directory must lie outside the observed data roots, as in the absence
            // path.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(directory, dataDirectory);
            return WithOperationEvidenceWindows(context, approved, intents, identityIntents, directory, originalCurrent, (progress, evidenceCurrent) =>
            {
                using var graph = NativeUninstallCurrentInventory.OpenWindows(context, approved, false, false, null);
                ResidualIdentityObservation? result = null;
                graph.WithApprovedResidualIdentitiesWindows(raw, approved, intents, progress, (graphCurrent, observation) =>
                    NativeResidualDataInventory.WithWindows(context, approved.Data, batch, dataProgress,
                        () => { evidenceCurrent(); graphCurrent(); },
                        (_, dataCurrent) => { dataCurrent(); result = observation; dataCurrent(); }));
                // A null result means the graph callback never ran, which is treated as invalid
                // data.
                return result ?? throw new InvalidDataException("residual_identity_observation_required");
            }, null);
        });
    }
}
