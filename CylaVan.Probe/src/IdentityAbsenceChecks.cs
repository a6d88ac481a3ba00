/*
 * Exercises the uninstall identity-absence workflow end to end against a throwaway temp directory,
 * using the intents that IdentityIntentChecks.Run hands to its callback. The order matters: a root
 * is prepared, step 1 is armed, and an absence is recorded and inspected. Residual reconciliation
 * is then run against chosen sets of present keys and certificates. After that, the on-disk
 * markers are tampered with one at a time and restored, and a fresh root is built to test
 * cancellation before and after the write. Each passing check appends its label to a list, and
 * that list is returned in a summary object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Installer;

internal static class IdentityAbsenceChecks {
    internal static object Run() {
        var checks = new List<string>();
        // ok throws an Exception carrying the label when the condition is false, so the first
        // failing check ends Run; labels are recorded only for passing checks, in the order they
        // ran.
        void ok(bool value, string label) { if (!value) throw new Exception(label); checks.Add(label); }
        // rejected passes only when run throws InvalidDataException; a normal return is turned
        // into a failure with the label, and any other exception type propagates unchanged.
        void rejected(Action run, string label) {
            try { run(); } catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        IdentityIntentChecks.Run(intents => {
            // The GUID in "N" format gives each run its own root directory, so leftover or
            // concurrent runs do not share markers.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-identity-absence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var ownKey = intents.Keys[0].Key;
            var ownCert = intents.Certificates[0].Certificate;
            // The foreign key and certificate are built from the preserved entries with mostly
            // null fields, giving identities that are not among the intents' own Keys and
            // Certificates.
            var foreignDescriptor = new NativeKeyDescriptor(intents.PreservedKeys[0], "RSA", 0, 0);
            var foreignKey = new NativeKeyIdentity(foreignDescriptor, null, null, null, null, "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
            var foreignCert = new NativeCertificateIdentity(intents.PreservedCertificates[0], null, "foreign", null, null, 0, 0, 0);
            // The original inventory lists both own and foreign identities with empty association
            // arrays; it is the baseline that every ReconcileCore call below compares against.
            var original = new IdentityInventoryMetadata(
                new[] { ownKey, foreignKey }.Select(k => new KeyInventoryMetadata(k, Array.Empty<IdentityAssociation>(), false, "SYNTHETIC")).ToArray(),
                new[] { ownCert, foreignCert }.Select(c => new CertificateInventoryMetadata(c, Array.Empty<IdentityAssociation>(), "SYNTHETIC")).ToArray(), "SYNTHETIC", "NOT_GRANTED");
            try {
                UninstallIdentityOperation.PrepareCore(root, intents, () => { });
                // Only PrepareCore has run at this point, so recording an absence for step 1 must
                // fail because no armed marker exists yet.
                rejected(() => UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => { }, () => { }),
                    "absence cannot precede original ARMED evidence");
                UninstallIdentityOperation.ArmCore(root, intents, 1, () => { });
                var armedOnly = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                // The serialized inspection result must not contain the ReconciledAbsences
                // property name at all when the count is zero.
                ok(!System.Text.Json.JsonSerializer.Serialize(armedOnly).Contains("ReconciledAbsences"),
                    "zero absence count preserves prior JSON shape");
                // calls counts invocations of the first callback and writes those of the second;
                // the check expects the first callback at least six times and the second exactly
                // once.
                int calls = 0, writes = 0;
                UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => ++calls, () => ++writes);
                var first = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                ok(calls >= 6 && writes == 1 && first.RecordedOutcomes == 0 && first.ReconciledAbsences == 1
                    && first.InterruptedStep == null, "flushed canonical absence is counted separately from native outcome");
                ok(first.Status == "LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF"
                    && first.RemovalAuthorization == "NOT_GRANTED" && first.UninstallCompletion == "NOT_CONFIRMED",
                    "portable no-op absence writer still grants no native capability");
                // Both keys are passed as present but only the foreign certificate, so the own
                // certificate is missing, which gives one absent certificate and no absent keys.
                var residual = UninstallResidualIdentities.ReconcileCore(original, intents, first, new[] { ownKey, foreignKey }, new[] { foreignCert });
                ok(residual.AbsentCertificates == 1 && residual.ReconciledAbsences == 1 && residual.AbsentKeys == 0,
                    "fresh residual check requires missing certificate and intact later key");
                // Passing both certificates as present contradicts the recorded absence of the own
                // certificate, so reconciliation must reject it.
                rejected(() => UninstallResidualIdentities.ReconcileCore(original, intents, first, new[] { ownKey, foreignKey }, new[] { ownCert, foreignCert }),
                    "absence record contradicted by present original denied");
                var dir = UninstallIdentityOperation.StepDirectory(root, 1);
                var marker = Path.Combine(dir, "absence.json");
                // These bytes are kept to restore the marker after each tampering step below, so
                // that each rejection is caused by one change only.
                var firstBytes = File.ReadAllBytes(marker);
                rejected(() => UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => { }, () => { }),
                    "repeat absence never overwrites original immutable evidence");
                ok(File.ReadAllBytes(marker).AsSpan().SequenceEqual(firstBytes), "retry preserves original absence bytes");
                // An outcome marker is written into the same step directory as the absence marker
                // to show that the two are mutually exclusive.
                File.WriteAllBytes(Path.Combine(dir, "outcome.json"), UninstallIdentityOperation.OutcomeBytes(intents, 1));
                rejected(() => UninstallIdentityOperation.InspectCore(root, intents, () => { }),
                    "absence and native-outcome markers cannot coexist");
                File.Delete(Path.Combine(dir, "outcome.json"));
                // Step 2 is armed with no outcome, so inspection reports it as the interrupted
                // step while step 1's absence still counts.
                UninstallIdentityOperation.ArmCore(root, intents, 2, () => { });
                var prefix = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                ok(prefix.ReconciledAbsences == 1 && prefix.InterruptedStep == 2
                    && prefix.Status == "ARMED_NOT_REMOVED_RECOVERY_REQUIRED",
                    "later key arm follows reconciled certificate without fabricating earlier outcome");
                File.WriteAllBytes(Path.Combine(UninstallIdentityOperation.StepDirectory(root, 2), "outcome.json"),
                    UninstallIdentityOperation.OutcomeBytes(intents, 2));
                var mixed = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                ok(mixed.RecordedOutcomes == 1 && mixed.ReconciledAbsences == 1
                    && mixed.Status == "LOCAL_RECONCILED_IDENTITY_ABSENCE_PREFIX_NO_REMOVAL_PROOF",
                    "mixed prefix retains reconciled-absence status after later native marker");
                // Only the foreign key is present here, so the own key counts as absent, giving
                // AbsentKeys of 1.
                ok(UninstallResidualIdentities.ReconcileCore(original, intents, mixed, new[] { foreignKey }, new[] { foreignCert }).AbsentKeys == 1,
                    "mixed prefix reconciles only complete actual original absences");
                // Each with expression copies the mixed result with a forged cursor of -1,
                // int.MaxValue or 0, and every copy must be refused.
                foreach (var changed in new[] { mixed with { ReconciledAbsences = -1 }, mixed with { ReconciledAbsences = int.MaxValue }, mixed with { ReconciledAbsences = 0 } })
                    rejected(() => UninstallResidualIdentities.ReconcileCore(original, intents, changed, new[] { foreignKey }, new[] { foreignCert }),
                        "negative overflowing or hidden absence cursor cannot authorize missing identities");
                // A single trailing space makes the marker bytes differ from the canonical form,
                // so inspection must reject it.
                File.AppendAllText(marker, " ");
                rejected(() => UninstallIdentityOperation.InspectCore(root, intents, () => { }), "noncanonical absence marker denied");
                File.WriteAllBytes(marker, firstBytes);
                File.WriteAllBytes(marker, UninstallIdentityOperation.AbsenceBytes(intents, 2));
                rejected(() => UninstallIdentityOperation.InspectCore(root, intents, () => { }), "certificate absence cannot be replaced with another step");
                File.WriteAllBytes(marker, firstBytes);
                // Deleting armed.json leaves the absence marker without its preceding arm, and
                // inspection must deny it.
                File.Delete(Path.Combine(dir, "armed.json"));
                rejected(() => UninstallIdentityOperation.InspectCore(root, intents, () => { }), "orphan absence without original arm denied");
                // The root is wiped and rebuilt so the cancellation checks start from a freshly
                // armed step 1 with no absence marker.
                Directory.Delete(root, true);
                Directory.CreateDirectory(root);
                UninstallIdentityOperation.PrepareCore(root, intents, () => { });
                UninstallIdentityOperation.ArmCore(root, intents, 1, () => { });
                bool preWriteCancel = false;
                // The first callback throws before anything is written, so no absence.json may
                // exist afterwards.
                try { UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => throw new OperationCanceledException(), () => { }); }
                catch (OperationCanceledException) { preWriteCancel = true; }
                ok(preWriteCancel && !File.Exists(Path.Combine(UninstallIdentityOperation.StepDirectory(root, 1), "absence.json")),
                    "lost live authority before write leaves original arm untouched");
                bool postWriteCancel = false;
                // Here the write callback throws instead, and the check expects a later inspection
                // to count the absence, so the recorded marker survives a cancellation raised
                // there.
                try { UninstallIdentityOperation.RecordAbsenceCore(root, intents, 1, () => { }, () => throw new OperationCanceledException()); }
                catch (OperationCanceledException) { postWriteCancel = true; }
                ok(postWriteCancel && UninstallIdentityOperation.InspectCore(root, intents, () => { }).ReconciledAbsences == 1,
                    "lost response after flush leaves diagnostic absence for next inspection");
                if (!OperatingSystem.IsWindows()) {
                    bool refused = false;
                    // Every argument is null, so the check passes only if
                    // PlatformNotSupportedException is thrown rather than some other exception
                    // from using those arguments.
                    try { UninstallResidualIdentities.ReconcileAbsenceWindows(null!, null!, null!, null!, null!, null!, null!); }
                    catch (PlatformNotSupportedException) { refused = true; }
                    ok(refused, "actual absence reconciliation refuses Linux before evidence access");
                }
            } finally { Directory.Delete(root, true); }
        });
        // Only status and checks reflect what ran; the remaining fields are fixed strings.
        return new { status = "IDENTITY_ABSENCE_COMPONENT_PASS", checks, actualP256 = "ACTUAL_P256", synthetic = "SYNTHETIC",
            acl = "NOT_RUN", trust = "NOT_IMPLEMENTED", install = "NOT_RUN", capability = "NOT_GRANTED" };
    }
}
