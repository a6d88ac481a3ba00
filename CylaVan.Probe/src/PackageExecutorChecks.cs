/*
 * Runs the package uninstall executor against a step tree built on disk from scratch, using the
 * intent bytes and inventory that PackageIntentChecks passes to its callback. Run first drives
 * PackageIntentChecks with PreparedAfterIntent, whose Pass and Fail calls record into this
 * method's own list; the result PackageIntentChecks returns is ignored. Then, off Windows only, it
 * confirms that both Windows executor entry points throw PlatformNotSupportedException when every
 * argument is null. Pass throws on a false condition and Fail throws unless the action throws
 * InvalidDataException, so the first unmet expectation ends the run. The returned object marks
 * checks that need a real system as NOT_RUN.
 */
using CylaVan.Installer;
using System.Text.Json;
internal static class PackageExecutorChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        PackageIntentChecks.Run(PreparedAfterIntent);
        // The guard loop runs only off Windows, once for the original entry point and once for the
        // renewed one; on Windows it is skipped and records nothing. Any exception other than
        // PlatformNotSupportedException escapes and fails the run.
        if (!OperatingSystem.IsWindows()) foreach (bool renewed in new[] { false, true })
        {
            var rejected = false;
            try
            {
                if (!renewed) UninstallPackageOperation.ApplyWindows(null, null, null, null, null, null, null, null, null, null);
                else UninstallPackageOperation.ApplyRenewedWindows(null, null, null, null, null, null, null, null);
            }
            catch (PlatformNotSupportedException) { rejected = true; }
            Pass(rejected, "actual package executor refuses Linux before paths " + renewed);
        }
        // GetConstructors without binding flags lists only public instance constructors, so the
        // non-public constructor called further down does not count here.
        Pass(typeof(NativePackageRemovalConfirmation).GetConstructors().Length == 0, "native confirmation exposes no public constructor");
        return new { result = "PACKAGE_EXECUTOR_COMPONENT_PASS", checks, recoveryDropCreate = "NOT_RUN", wholeInventory = "NOT_RUN", otherVersionsRemain = "NOT_RUN", releaseVersionRemains = "NOT_RUN" };
        void Pass(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Only InvalidDataException counts as a refusal; any other exception escapes unchanged,
        // and an action that completes normally is itself a failure.
        void Fail(Action run, string label)
        {
            try { run(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // Builds step 1 and step 2 in a throwaway root and checks each inspection result. Once
        // both steps have outcomes, it damages one record at a time and restores it before the
        // next case, so each refusal case starts from the valid two-step tree.
        void PreparedAfterIntent(byte[] bytes, UninstallPackageInventoryObservation packages)
        {
            // The GUID in N format (32 hex digits, no dashes) makes each run's root unique; the
            // finally block deletes it recursively even when a check throws.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-package-prefix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // The plan is kept for the native confirmation checks at the end.
                var plan = UninstallPackageOperation.PlanCore(bytes, packages);
                UninstallPackageOperation.PrepareCore(root, bytes, packages, () => { });
                // Step 1 gets a directory, an ARM record from ArmExistingCore and then the outcome
                // bytes from OutcomeBytes, which gives one resolved step.
                var first = UninstallPackageOperation.StepDirectory(root, 1); Directory.CreateDirectory(first);
                UninstallPackageOperation.ArmExistingCore(root, bytes, packages, 1, () => { });
                var firstTerminal = UninstallPackageOperation.OutcomeBytes(bytes, packages, 1);
                File.WriteAllBytes(Path.Combine(first, "outcome.json"), firstTerminal);
                var prefix = UninstallPackageOperation.InspectCore(root, bytes, packages, () => { });
                Pass(prefix.RecordedOutcomes == 1 && prefix.InterruptedStep is null, "canonical synthetic outcome remains local prefix only");
                Pass(prefix.Status == "LOCAL_RECORDED_PACKAGE_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF" && prefix.RemovalAuthorization == "NOT_GRANTED" && prefix.UninstallCompletion == "NOT_CONFIRMED" && prefix.CaptureAuthorization == "NOT_GRANTED", "outcome metadata grants no native proof completion or capture");
                var second = UninstallPackageOperation.StepDirectory(root, 2); Directory.CreateDirectory(second);
                // An empty step 2 directory after a resolved step 1 is reported as the interrupted
                // step rather than refused.
                Pass(UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }).InterruptedStep == 2, "second empty child follows resolved metadata predecessor");
                UninstallPackageOperation.ArmExistingCore(root, bytes, packages, 2, () => { });
                Pass(UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }).Status == "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED", "archive ARM follows file terminal prefix");
                // Arming step 2 a second time must throw InvalidDataException instead of replacing
                // the record just written.
                Fail(() => UninstallPackageOperation.ArmExistingCore(root, bytes, packages, 2, () => { }), "repeat second ARM cannot overwrite");
                var secondTerminal = UninstallPackageOperation.OutcomeBytes(bytes, packages, 2); File.WriteAllBytes(Path.Combine(second, "outcome.json"), secondTerminal);
                var whole = UninstallPackageOperation.InspectCore(root, bytes, packages, () => { });
                // Two recorded outcomes and no interrupted step still leave UninstallCompletion at
                // NOT_CONFIRMED.
                Pass(whole.RecordedOutcomes == 2 && whole.InterruptedStep is null && whole.UninstallCompletion == "NOT_CONFIRMED", "full synthetic outcome prefix is not whole completion");
                // One trailing space makes the file differ from the OutcomeBytes output, and
                // inspection must refuse it; the next write restores it.
                File.AppendAllText(Path.Combine(second, "outcome.json"), " ");
                Fail(() => UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }), "noncanonical terminal bytes refused");
                File.WriteAllBytes(Path.Combine(second, "outcome.json"), secondTerminal);
                // Placing step 1's outcome in step 2's directory checks that each outcome record
                // is bound to its own step number.
                File.WriteAllBytes(Path.Combine(second, "outcome.json"), firstTerminal);
                Fail(() => UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }), "wrong step terminal record refused");
                File.WriteAllBytes(Path.Combine(second, "outcome.json"), secondTerminal);
                // With step 1's outcome removed, step 2's outcome is left without a resolved
                // predecessor.
                File.Delete(Path.Combine(first, "outcome.json"));
                Fail(() => UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }), "later terminal step cannot skip unresolved predecessor");
                File.WriteAllBytes(Path.Combine(first, "outcome.json"), firstTerminal);
                // Removing step 1's armed.json leaves an outcome with no ARM record; the file is
                // then rewritten from ArmedBytes for step 1.
                File.Delete(Path.Combine(first, "armed.json"));
                Fail(() => UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }), "outcome without original ARM refused");
                File.WriteAllBytes(Path.Combine(first, "armed.json"), UninstallPackageOperation.ArmedBytes(bytes, packages, 1));
                // An extra absence.json next to a valid outcome must be refused; its text content
                // is arbitrary.
                File.WriteAllText(Path.Combine(first, "absence.json"), "ABSENT");
                Fail(() => UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }), "absence cannot substitute native outcome without residual protocol");
                File.Delete(Path.Combine(first, "absence.json"));
                // With outcomes for steps 1 and 2 already counted, a step 3 directory lies beyond
                // the plan.
                Directory.CreateDirectory(UninstallPackageOperation.StepDirectory(root, 3));
                Fail(() => UninstallPackageOperation.InspectCore(root, bytes, packages, () => { }), "extra sequence beyond original plan refused");
                Directory.Delete(UninstallPackageOperation.StepDirectory(root, 3));
                var changed = JsonSerializer.Deserialize<ManagedPackageRemovalIntents>(bytes)!;
                // The tree stays unchanged, but intents re-encoded with IdentityPhaseSha256 set to
                // 64 'f' characters must make inspection refuse it.
                Fail(() => UninstallPackageOperation.InspectCore(root, JsonSerializer.SerializeToUtf8Bytes(changed with { IdentityPhaseSha256 = new('f', 64) }), packages, () => { }), "terminal prefix cannot reuse changed identity checkpoint");
                var mutated = false; var calls = 0;
                // The callback counts its calls and appends a space to step 1's outcome on the
                // second call, so the change happens while InspectCore is running. If InspectCore
                // calls it fewer than two times, nothing changes and the check fails.
                try { UninstallPackageOperation.InspectCore(root, bytes, packages, () => { if (++calls == 2) File.AppendAllText(Path.Combine(first, "outcome.json"), " "); }); }
                catch (InvalidDataException) { mutated = true; }
                Pass(mutated, "terminal bytes mutation during current callback refused");
                // Restores step 1's outcome so the tree is valid again before the native checks
                // and cleanup.
                File.WriteAllBytes(Path.Combine(first, "outcome.json"), firstTerminal);
                // Off Windows, the native outcome writer and the confirmation must both throw
                // PlatformNotSupportedException even though their path and graph arguments are
                // null.
                if (!OperatingSystem.IsWindows())
                {
                    var rejected = false;
                    try { UninstallPackageOperation.ConfirmWindows(root, bytes, packages, 1, null, () => { }, null); }
                    catch (PlatformNotSupportedException) { rejected = true; }
                    Pass(rejected, "actual native outcome writer refuses Linux before proof paths");
                    rejected = false;
                    // The first argument is null! only to silence the nullable warning; the step,
                    // intents hash and plan hash come from this run.
                    var confirmation = new NativePackageRemovalConfirmation(null!, plan.Steps[0], plan.IntentsSha256, whole.PlanSha256);
                    try { confirmation.RequireWindows(plan.Steps[0], plan.IntentsSha256, whole.PlanSha256); }
                    catch (PlatformNotSupportedException) { rejected = true; }
                    Pass(rejected, "actual native confirmation refuses Linux before fake graph access");
                }
            }
            finally { Directory.Delete(root, recursive: true); }
        }
    }
}
