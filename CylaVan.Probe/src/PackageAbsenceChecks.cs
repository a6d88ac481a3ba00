/*
 * Exercises the package uninstall operation's absence recording with fixtures supplied by
 * PackageIntentChecks.Run, which calls the lambda with raw intent bytes and the package list. Each
 * call gets its own temp root and walks the step sequence: plan, prepare, arm step 1, record an
 * absence, arm step 2, then write an outcome. After each change it re-reads progress through
 * InspectCore to check counts, status strings and rejections. It also tampers with the absence,
 * outcome and armed files and restores each one, and the root is deleted in finally. Non-Windows
 * hosts then confirm that the native reconcile APIs refuse with PlatformNotSupportedException.
 */
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;

internal static class PackageAbsenceChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        PackageIntentChecks.Run((raw, packages) =>
        {
            // The GUID suffix keeps repeated invocations from sharing on-disk state.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-package-absence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var plan = UninstallPackageOperation.PlanCore(raw, packages);
                // At least two steps are needed because step 2 is armed and completed further
                // down.
                Require(plan.Steps.Length > 1, "fixture has distinct original steps without native proofs");
                UninstallPackageOperation.PrepareCore(root, raw, packages, () => { });
                // Right after prepare no absence exists, and a zero count must leave the property
                // out of the serialized observation entirely.
                Require(!JsonSerializer.Serialize(Progress()).Contains("ReconciledAbsences"), "zero absence field preserves previous serialized observations");
                // Recording is refused twice before arming: first with no step directory, then
                // with an empty one.
                ExpectReject(() => UninstallPackageOperation.RecordAbsenceCore(root, raw, packages, 1, () => { }, () => { }), "plan only cannot record absence");
                var step1 = UninstallPackageOperation.StepDirectory(root, 1);
                Directory.CreateDirectory(step1);
                ExpectReject(() => UninstallPackageOperation.RecordAbsenceCore(root, raw, packages, 1, () => { }, () => { }), "empty current step cannot record absence");
                UninstallPackageOperation.ArmExistingCore(root, raw, packages, 1, () => { }, null);
                var absence = Path.Combine(step1, "absence.json");
                ExpectReject(() => UninstallPackageOperation.RecordAbsenceCore(root, raw, packages, 1, () => throw new InvalidDataException("synthetic fresh check denied"), () => { }), "failed fresh observation denies before record mutation");
                Require(!File.Exists(absence) && Progress().InterruptedStep == 1, "failed check preserves exact last ARM");
                // Step 2 cannot be recorded while step 1 is the armed, unfinished step.
                ExpectReject(() => UninstallPackageOperation.RecordAbsenceCore(root, raw, packages, 2, () => { }, () => { }), "later step cannot skip current ARM");
                var written = false;
                var currentCalls = 0;
                // The second callback flips written, and every later call of the first callback
                // asserts that the record file already exists on disk.
                UninstallPackageOperation.RecordAbsenceCore(root, raw, packages, 1, () => { currentCalls++; if (written) Require(File.Exists(absence), "postwrite callback sees durable absence record"); }, () => written = true);
                var progress = Progress();
                // Absences are counted apart from outcomes: this gives 0 outcomes, 1 absence and
                // no interrupted step.
                Require(written && currentCalls >= 4 && progress.RecordedOutcomes == 0 && progress.ReconciledAbsences == 1 && !progress.InterruptedStep.HasValue, "durable absence advances separate terminal count");
                Require(File.ReadAllBytes(absence).SequenceEqual(UninstallPackageOperation.AbsenceBytes(raw, packages, 1)), "absence record exact canonical plan and original tuple bytes");
                Require(progress.Status == "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF" &&
                    progress.RemovalAuthorization == "NOT_GRANTED" && progress.UninstallCompletion == "NOT_CONFIRMED" &&
                    progress.CaptureAuthorization == "NOT_GRANTED", "reconciled absence grants no native proof completion or capture");
                Require(NativeUninstallPackageInventory.PresenceCore(plan, progress, plan.Steps[0].File, false).Contains("NO_FRESH_NATIVE_REMOVAL_PROOF"), "residual admission accepts reconciled absence as historical metadata only");
                ExpectReject(() => NativeUninstallPackageInventory.PresenceCore(plan, progress, plan.Steps[0].File, true), "reconciled original reappearance refused");
                var first = File.ReadAllBytes(absence);
                // A second recording on the same step is refused, and the bytes on disk stay
                // identical.
                ExpectReject(() => UninstallPackageOperation.RecordAbsenceCore(root, raw, packages, 1, () => { }, () => { }), "repeat reconciliation cannot overwrite terminal record");
                Require(File.ReadAllBytes(absence).SequenceEqual(first), "repeat denial preserves original record bytes");
                // Each tamper below is undone before the next one, so every rejection has a single
                // cause.
                File.WriteAllBytes(Path.Combine(step1, "outcome.json"), UninstallPackageOperation.OutcomeBytes(raw, packages, 1));
                ExpectReject(() => Progress(), "absence plus outcome cannot claim two terminal proofs");
                File.Delete(Path.Combine(step1, "outcome.json"));
                // Swapping NOT_CONFIRMED for CONFIRMED leaves the JSON well formed, so only
                // content validation can catch it.
                File.WriteAllText(absence, System.Text.Encoding.UTF8.GetString(first).Replace("NOT_CONFIRMED", "CONFIRMED"));
                ExpectReject(() => Progress(), "tampered completion in absence refused");
                File.WriteAllBytes(absence, first);
                // A single trailing newline byte is enough to make the record noncanonical.
                File.WriteAllBytes(absence, first.Concat(new byte[] { 10 }).ToArray());
                ExpectReject(() => Progress(), "noncanonical absence bytes refused");
                File.WriteAllBytes(absence, first);
                var armed = Path.Combine(step1, "armed.json");
                var armedBytes = File.ReadAllBytes(armed);
                File.Delete(armed);
                ExpectReject(() => Progress(), "absence without original ARM refused");
                File.WriteAllBytes(armed, armedBytes);
                // Arming step 2 must succeed on top of the reconciled step 1 and leave the absence
                // count at 1.
                var step2 = UninstallPackageOperation.StepDirectory(root, 2);
                Directory.CreateDirectory(step2);
                UninstallPackageOperation.ArmExistingCore(root, raw, packages, 2, () => { }, null);
                Require(Progress().ReconciledAbsences == 1 && Progress().InterruptedStep == 2, "next ARM follows reconciled terminal prefix");
                // The outcome is written directly to disk, not through the operation, to show that
                // outcome and absence counts coexist.
                File.WriteAllBytes(Path.Combine(step2, "outcome.json"), UninstallPackageOperation.OutcomeBytes(raw, packages, 2));
                Require(Progress().RecordedOutcomes == 1 && Progress().ReconciledAbsences == 1 && !Progress().InterruptedStep.HasValue, "mixed outcome and absence prefix keeps separate counts");
                // The real record is moved outside root and replaced by a symbolic link to it; the
                // record is moved back afterwards.
                if (!OperatingSystem.IsWindows())
                {
                    var link = Path.Combine(Path.GetTempPath(), "ralbevia-absence-link-" + Guid.NewGuid().ToString("N"));
                    File.Move(absence, link);
                    try
                    {
                        File.CreateSymbolicLink(absence, link);
                        ExpectReject(() => Progress(), "reparse absence record refused");
                        File.Delete(absence);
                        File.Move(link, absence);
                    }
                    finally
                    {
                        // The moved file sits outside root, so it is deleted here only when
                        // restoring it failed.
                        if (File.Exists(link)) File.Delete(link);
                    }
                }
                PackageOperationObservation Progress() => UninstallPackageOperation.InspectCore(root, raw, packages, () => { });
            }
            finally { Directory.Delete(root, true); }
        });
        if (!OperatingSystem.IsWindows())
        {
            // Null arguments ensure the platform guard runs before any argument is touched.
            foreach (var action in new Action[]
            {
                () => UninstallPackageAbsence.ReconcileWindows(null!, null!, null!, null!, null!, null!, null!, null!, null!, null!),
                () => UninstallPackageAbsence.ReconcileRenewedWindows(null!, null!, null!, null!, null!, null!, null!, null!),
            })
            {
                var rejected = false;
                try { action(); }
                catch (PlatformNotSupportedException) { rejected = true; }
                Require(rejected, "native absence API rejects Linux before context and paths " + checks.Count);
            }
        }
        return new { Status = "PACKAGE_ABSENCE_COMPONENT_PASS", Checks = checks, NativeAbsence = "NOT_RUN", GeneralUpdate = "NOT_RUN", AcceptanceClosure = "NOT_RUN", ReleaseClaim = "NOT_RUN" };

        void Require(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        // Unlike the renewal checks, only InvalidDataException counts as a rejection here; any
        // other exception fails the run.
        void ExpectReject(Action action, string label)
        {
            try { action(); }
            catch (InvalidDataException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }
    }
}
