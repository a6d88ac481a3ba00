/*
 * Runs a self-test of package uninstall resume logic and returns a summary object listing each
 * check that passed. PackageIntentChecks.Run supplies raw input and packages. From them a plan is
 * built, hashed and paired with observation records, which are fed to StartCore,
 * RequireRemainingCore and TransitionCore; each call must return an expected cursor or throw
 * InvalidDataException. A real journal is then prepared in a temp directory, and ArmExistingCore
 * is driven with refresh and write callbacks. Any unmet expectation throws, so a returned object
 * means every recorded check held.
 */
using CylaVan.Installer;
using System.Security.Cryptography;
using System.Text.Json;

internal static class PackageResumeChecks
{
    internal static object Run()
    {
        // Labels of passed checks, in order; loops append checks.Count to a label so repeated
        // labels stay distinct.
        var checks = new List<string>();
        // Throws with the label when the condition is false, so a label enters checks only after
        // its condition held.
        void Require(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Passes only when the action throws InvalidDataException. A normal return throws with the
        // label, and any other exception type propagates unchanged.
        void Refuse(Action action, string label)
        {
            try { action(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        PackageIntentChecks.Run((raw, packages) =>
        {
            var plan = UninstallPackageOperation.PlanCore(raw, packages);
            // Lowercase hex SHA-256 of the plan's JSON bytes; observations carry it, so one with
            // 64 'f' characters instead can be shown to be refused.
            var hash = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plan)));
            // Baseline observation: no interrupted step, the planned count equal to the step
            // count, nothing granted or confirmed, and both counters at zero.
            var initial = new PackageOperationObservation(
                "cylavan.package-operation-observation.v1", hash, plan.Steps.Length, null,
                "PACKAGE_PLAN_RECORDED_NOTHING_REMOVED", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED", 0, 0);
            // The third argument reports whether the current step's original is actually present;
            // it is null when no step is interrupted.
            Require(UninstallPackageResume.StartCore(plan, initial, null) == 0,
                "initial resume starts with fresh original holders at zero");
            // Step 1 created but not yet armed.
            var empty = initial with { InterruptedStep = 1, Status = "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED" };
            Require(UninstallPackageResume.StartCore(plan, empty, true) == 0,
                "empty step with actual present original resumes without skipping");
            var armed = empty with { Status = "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED" };
            Require(UninstallPackageResume.StartCore(plan, armed, true) == 0,
                "present last ARM reuses current original holder");
            // With the last step armed, an absent original must fail rather than let later steps
            // mutate anything.
            Refuse(() => UninstallPackageResume.StartCore(plan, armed, false),
                "last ARM absence must reconcile before remaining mutation");
            Refuse(() => UninstallPackageResume.StartCore(plan, empty, false),
                "unarmed absence cannot start remaining mutation");
            var reconciled = initial with
            {
                ReconciledAbsences = 1,
                Status = "LOCAL_RECONCILED_PACKAGE_ABSENCE_PREFIX_NO_REMOVAL_PROOF"
            };
            // One reconciled absence moves the expected start cursor from 0 to 1.
            Require(UninstallPackageResume.StartCore(plan, reconciled, null) == 1,
                "reconciled prefix advances cursor without native proof");
            // One reconciled absence plus Steps.Length - 1 recorded outcomes covers every step:
            // with 3 steps, 1 + 2 = 3, which is the expected cursor.
            var allOutcomes = reconciled with { RecordedOutcomes = plan.Steps.Length - 1 };
            Require(UninstallPackageResume.StartCore(plan, allOutcomes, null) == plan.Steps.Length,
                "mixed terminal prefix retries with no remaining holders");
            // Each variant breaks one rule: a plan hash mismatch, a wrong planned count, a
            // negative counter, counters whose sum overflows, an unknown status, a granted or
            // confirmed field, or an interrupted step past the counted prefix.
            foreach (var bad in new[]
            {
                initial with { PlanSha256 = new string('f', 64) },
                initial with { PlannedFiles = 0 },
                initial with { RecordedOutcomes = -1 },
                initial with { ReconciledAbsences = -1 },
                initial with { RecordedOutcomes = int.MaxValue, ReconciledAbsences = int.MaxValue },
                initial with { Status = "CALLER_ASSERTED_COMPLETE" },
                initial with { RemovalAuthorization = "GRANTED" },
                initial with { UninstallCompletion = "CONFIRMED" },
                initial with { CaptureAuthorization = "GRANTED" },
                armed with { InterruptedStep = 2 }
            })
            {
                // Presence is true only when a step is interrupted, as in the valid calls above,
                // so the refusal must come from the observation itself.
                Refuse(() => UninstallPackageResume.StartCore(
                    plan, bad, bad.InterruptedStep is not null ? true : null),
                    "invalid resume prefix or grant refused " + checks.Count);
            }
            // Reporting presence while no step is interrupted must be refused.
            Refuse(() => UninstallPackageResume.StartCore(plan, initial, true),
                "unexpected caller presence outside current step refused");
            // Files of every step after the first, as if step 1 were done; comparing against the
            // reversed copy shows that order does not matter.
            var required = plan.Steps.Skip(1).Select(static s => s.File).ToArray();
            UninstallPackageResume.RequireRemainingCore(required, Enumerable.Reverse(required).ToArray());
            checks.Add("exact remaining tuple set independent of enumeration order");
            // Empty expected and empty actual sets pass without throwing.
            UninstallPackageResume.RequireRemainingCore([], []);
            checks.Add("terminal retry accepts actual empty holder set only");
            Refuse(() => UninstallPackageResume.RequireRemainingCore(required, []),
                "missing remaining original refused");
            // Step 1's file belongs to the finished prefix, so it cannot count as a remaining
            // holder.
            Refuse(() => UninstallPackageResume.RequireRemainingCore(
                required, [.. required, plan.Steps[0].File]),
                "historical absent prefix cannot supply fresh holder");
            // The same entry with a different FileId counts as a different file and is refused.
            Refuse(() => UninstallPackageResume.RequireRemainingCore(
                required, [.. required.Select(static (f, i) => i == 0 ? f with { FileId = "FOREIGN_SYNTHETIC_ID" } : f)]),
                "replacement native tuple cannot supply fresh holder");
            Refuse(() => UninstallPackageResume.RequireRemainingCore(
                required, [.. required, required[0]]),
                "duplicate remaining holder refused");
            // State after step 1's native outcome: one recorded outcome and no interrupted step.
            var outcome = initial with
            {
                RecordedOutcomes = 1,
                Status = "LOCAL_RECORDED_PACKAGE_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF"
            };
            // The legal chain for step 1 is create, then arm, then outcome; each row is also
            // retried with one field altered, which must be refused.
            foreach (var row in new[]
            {
                (initial, empty, PackageJournalTransition.CreateStep),
                (empty, armed, PackageJournalTransition.ArmStep),
                (armed, outcome, PackageJournalTransition.NativeOutcome)
            })
            {
                // The last argument is the step number the transition concerns.
                UninstallPackageResume.TransitionCore(row.Item1, row.Item2, row.Item3, 1);
                checks.Add("exact durable journal transition accepted without claiming native authority " + row.Item3);
                Refuse(() => UninstallPackageResume.TransitionCore(
                    row.Item1, row.Item2 with { PlanSha256 = new string('f', 64) }, row.Item3, 1),
                    "changed plan denied at transition " + row.Item3);
                Refuse(() => UninstallPackageResume.TransitionCore(
                    row.Item1, row.Item2 with { CaptureAuthorization = "GRANTED" }, row.Item3, 1),
                    "capture grant denied at transition " + row.Item3);
                Refuse(() => UninstallPackageResume.TransitionCore(
                    row.Item1, row.Item2 with { ReconciledAbsences = 1 }, row.Item3, 1),
                    "unrelated absence count denied at transition " + row.Item3);
            }
            // Out-of-order transitions: going back from armed, arming without a created step, and
            // recording an outcome without arming.
            Refuse(() => UninstallPackageResume.TransitionCore(armed, empty, PackageJournalTransition.CreateStep, 1),
                "existing ARM cannot be recreated");
            Refuse(() => UninstallPackageResume.TransitionCore(initial, armed, PackageJournalTransition.ArmStep, 1),
                "ARM cannot skip empty step admission");
            Refuse(() => UninstallPackageResume.TransitionCore(empty, outcome, PackageJournalTransition.NativeOutcome, 1),
                "outcome cannot skip durable ARM");
            // Casting 99 gives an enum value outside the named members.
            Refuse(() => UninstallPackageResume.TransitionCore(initial, empty, (PackageJournalTransition)99, 1),
                "unknown journal transition refused");
            // The same chain for step 2, starting after step 1 was reconciled as absent. The
            // outcome adds to RecordedOutcomes while ReconciledAbsences stays 1.
            var nextEmpty = reconciled with
            {
                InterruptedStep = 2,
                Status = "PACKAGE_STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED"
            };
            var nextArmed = nextEmpty with { Status = "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED" };
            var nextOutcome = reconciled with { RecordedOutcomes = 1 };
            UninstallPackageResume.TransitionCore(reconciled, nextEmpty, PackageJournalTransition.CreateStep, 2);
            UninstallPackageResume.TransitionCore(nextEmpty, nextArmed, PackageJournalTransition.ArmStep, 2);
            UninstallPackageResume.TransitionCore(nextArmed, nextOutcome, PackageJournalTransition.NativeOutcome, 2);
            checks.Add("next native outcome preserves separate prior reconciled count");
            // A unique temp directory per run keeps real journal files from colliding; the finally
            // block deletes it whatever happens.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-package-resume-codec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                UninstallPackageOperation.PrepareCore(root, raw, packages, () => { });
                PackageOperationObservation Inspect() => UninstallPackageOperation.InspectCore(root, raw, packages, () => { });
                var expected = Inspect();
                var prepared = expected;
                // Creating step 1's directory changes what Inspect reports, and that change must
                // be a legal CreateStep transition from the prepared state.
                Directory.CreateDirectory(UninstallPackageOperation.StepDirectory(root, 1));
                expected = Inspect();
                UninstallPackageResume.TransitionCore(prepared, expected, PackageJournalTransition.CreateStep, 1);
                var calls = 0;
                var written = false;
                // Counts calls and throws InvalidDataException if the on-disk journal differs from
                // the last accepted observation.
                void Refresh()
                {
                    calls++;
                    if (Inspect() != expected)
                        throw new InvalidDataException("synthetic immutable journal changed");
                }
                // The write callback re-inspects, validates the ArmStep transition and only then
                // advances expected, so later Refresh calls compare against the armed state.
                UninstallPackageOperation.ArmExistingCore(root, raw, packages, 1, Refresh, () =>
                {
                    var current = Inspect();
                    UninstallPackageResume.TransitionCore(expected, current, PackageJournalTransition.ArmStep, 1);
                    expected = current;
                    written = true;
                });
                // Passes only if the write ran, Refresh was called at least four times, and the
                // journal ends armed and unchanged.
                Require(written && calls >= 4 && Inspect() == expected &&
                    expected.Status == "PACKAGE_ARMED_NOT_REMOVED_RECOVERY_REQUIRED",
                    "actual codec refresh callback precedes immutable journal current checks");
                // Arming alone must leave no outcome.json in the step directory.
                Require(!File.Exists(Path.Combine(UninstallPackageOperation.StepDirectory(root, 1), "outcome.json")),
                    "durable ARM refresh never fabricates native outcome");
                // Off Windows, ConfirmWindows must throw PlatformNotSupportedException before its
                // callback runs or any outcome file appears.
                if (!OperatingSystem.IsWindows())
                {
                    var denied = false;
                    var callback = false;
                    try { UninstallPackageOperation.ConfirmWindows(root, raw, packages, 1, null, Refresh, () => { callback = true; }); }
                    catch (PlatformNotSupportedException) { denied = true; }
                    Require(denied && !callback && !File.Exists(Path.Combine(UninstallPackageOperation.StepDirectory(root, 1), "outcome.json")),
                        "native confirmation guard prevents codec callback from creating an outcome");
                }
            }
            finally { Directory.Delete(root, true); }
        });
        if (!OperatingSystem.IsWindows())
        {
            // Null arguments show that the platform check comes before any argument is used.
            foreach (var action in new Action[]
            {
                static () => UninstallPackageResume.ResumeWindows(null!, null!, null!, null!, null!, null, null, null!, null, null),
                static () => UninstallPackageResume.ResumeRenewedWindows(null!, null!, null!, null!, null!, null, null!, null)
            })
            {
                var denied = false;
                try { action(); }
                catch (PlatformNotSupportedException) { denied = true; }
                Require(denied, "native resume API rejects Linux before context and paths " + checks.Count);
            }
        }
        // The NOT_RUN fields record that native removal, the post-check and completion are not
        // exercised here.
        return new
        {
            Component = "PACKAGE_RESUME_COMPONENT_PASS",
            Checks = checks,
            NativeRemovalProven = "NOT_RUN",
            NativePostCheckCorrectlyAbsentProven = "NOT_RUN",
            UninstallCompletion = "NOT_RUN"
        };
    }
}
