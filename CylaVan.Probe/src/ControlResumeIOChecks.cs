/*
 * Drives an uninstall control journal through successive on-disk states in a temporary directory
 * and checks how the resume planner treats each one. The states are: prepared only, step directory
 * created, step armed, step closed by a reconciled-absence outcome, and every step recorded. After
 * each change the journal is re-read with InspectRecoveryCore and passed to
 * NativeControlResumeIO.PlanCore. Forged variants built with `with` expressions must throw
 * InvalidDataException. Each passing proposition is added to one shared list in order, and the
 * first mismatch throws a plain Exception that ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Installer;

internal static class ControlResumeIOChecks {
    /// <summary>
    /// Returns the recorded propositions in order, together with fixed status labels that are the
    /// same on every run that gets that far.
    /// </summary>
    internal static object Run() {
        var checks = new List<string>();
        // Records a proposition only when it holds; otherwise it throws at once, so later checks
        // never run on a broken state.
        void Check(bool ok, string proposition) {
            if (!ok) throw new Exception(proposition);
            checks.Add(proposition);
        }
        // Counts as a pass only when InvalidDataException is thrown. Any other exception type
        // propagates, and a normal return is turned into a failure.
        void Throws(Action action, string proposition) {
            try { action(); } catch (InvalidDataException) { checks.Add(proposition); return; }
            throw new Exception(proposition);
        }
        // The callback gets the intents from PackagePhaseControlChecks.Run and ignores the second
        // argument; each run works in its own fresh directory.
        PackagePhaseControlChecks.Run((intents, _) => {
            var plan = UninstallControlOperation.PlanCore(intents);
            // The GUID in "N" format, with no hyphens, makes the directory name unique per run;
            // the finally block below removes the whole tree.
            var root = Path.Combine(Path.GetTempPath(),
                "ralbevia-control-resume-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The same binding bytes go to PrepareCore and to every later inspection. Passing
            // different bytes, as done further down, must be refused.
            var binding = "synthetic separately pinned binding, not native authority"u8.ToArray();
            try {
                UninstallControlOperation.PrepareCore(root, intents, binding);
                // At this point nothing beyond the prepared plan exists, so no step is created,
                // armed or recorded.
                var empty = UninstallControlOperation.InspectRecoveryCore(root, intents, binding);
                Check(NativeControlResumeIO.PlanCore(plan, empty, false).Length == plan.Steps.Length,
                    "empty original bound plan retains every step without removal grant");
                // With the flag true and no armed marker present, the planner must refuse rather
                // than schedule the first step as reconciled.
                Throws(() => NativeControlResumeIO.PlanCore(plan, empty, true),
                    "unarmed missing original cannot be scheduled as reconciled");
                var first = plan.Steps[0];
                // The first step's sequence is 1. The code relies on this: Reconciled is later
                // compared with {1}, and the append loop starts at 2.
                var dir = UninstallControlOperation.StepDirectory(root, first.Sequence);
                Directory.CreateDirectory(dir);
                var created = UninstallControlOperation.InspectRecoveryCore(root, intents, binding);
                // A bare step directory with no armed.json is reported as CreatedStep 1, with
                // nothing interrupted and no outcomes recorded.
                Check(created.CreatedStep == 1 && created.Progress.InterruptedStep == null
                          && created.Progress.RecordedOutcomes == 0,
                    "actual empty step directory is created-not-armed, never ARM authority");
                Throws(() => UninstallControlOperation.InspectCore(root, intents, binding),
                    "legacy normal reader cannot claim a created recovery step");
                Throws(() => NativeControlResumeIO.PlanCore(plan, created, true),
                    "created directory alone cannot justify original absence");
                // The reported created ordinal is rewritten to 2 while only step 1's directory
                // exists on disk, so the planner must detect the mismatch.
                Throws(() => NativeControlResumeIO.PlanCore(plan, created with { CreatedStep = 2 }, false),
                    "foreign created ordinal denied");
                // Writing armed.json turns the created step into an interrupted one; the third
                // argument false selects the armed form of the marker.
                UninstallSingleDataRemoval.Save(Path.Combine(dir, "armed.json"),
                    UninstallControlOperation.MarkerBytes(plan, 1, false));
                var armed = UninstallControlOperation.InspectRecoveryCore(root, intents, binding);
                Check(armed.CreatedStep == null && armed.Progress.InterruptedStep == 1,
                    "actual ARM closes created-step state at original ordinal");
                // Even with the flag true, the interrupted step stays first in the returned
                // schedule.
                Check(NativeControlResumeIO.PlanCore(plan, armed, true)[0] == first,
                    "interrupted original step remains scheduled; pure flag is not native authority");
                Throws(() => NativeControlResumeIO.PlanCore(plan, armed with { CreatedStep = 1 }, false),
                    "created and armed states cannot coexist");
                // The reconciled form must differ byte for byte from MarkerBytes with true, which
                // the loop below writes as the ordinary outcome for steps 2 and later.
                var reconciled = UninstallControlOperation.ReconciledMarkerBytes(plan, 1);
                Check(!reconciled.AsSpan().SequenceEqual(
                          UninstallControlOperation.MarkerBytes(plan, 1, true)),
                      "reconciled current absence has distinct canonical bytes from live native confirmation");
                UninstallSingleDataRemoval.Save(Path.Combine(dir, "outcome.json"), reconciled);
                var afterAbsence = UninstallControlOperation.InspectRecoveryCore(root, intents, binding);
                // After the outcome is saved, step 1 counts as a recorded outcome, is listed as
                // reconciled, and is no longer interrupted.
                Check(afterAbsence.Reconciled.SequenceEqual(new[] { 1 })
                          && afterAbsence.Progress.RecordedOutcomes == 1
                          && afterAbsence.Progress.InterruptedStep == null,
                    "actual separate absence outcome retained as local metadata only");
                // The schedule still uses the plan's own step objects and simply drops the
                // completed prefix, here just step 1.
                Check(NativeControlResumeIO.PlanCore(plan, afterAbsence, false).SequenceEqual(plan.Steps.Skip(1)),
                    "remaining schedule preserves original full plan and ordinals");
                Throws(() => UninstallControlOperation.InspectCore(root, intents, binding),
                    "legacy reader cannot relabel reconciled absence as native outcome");
                Throws(() => UninstallControlOperation.InspectRecoveryCore(root, intents,
                              "foreign binding"u8.ToArray()),
                    "changed original binding denied before local progress admission");
                // Four bad reconciled lists: a duplicate {1,1}, {0} (new int[1] holds a single
                // zero), {2}, which skips step 1, and a negative ordinal. The count suffix keeps
                // each label distinct.
                foreach (var wrong in new[] {
                         new[] { 1, 1 }, new int[1], new[] { 2 }, new[] { -1 }
                     })
                    Throws(() => NativeControlResumeIO.PlanCore(
                               plan, afterAbsence with { Reconciled = wrong }, false),
                           "invalid local reconciled prefix denied " + checks.Count);
                // Sixty-four 'a' characters do not match this plan's commitment, so the planner
                // must refuse.
                Throws(() => NativeControlResumeIO.PlanCore(plan, afterAbsence with {
                    Progress = afterAbsence.Progress with { PlanSha256 = new string('a', 64) }
                }, false), "foreign plan commitment denied");
                Throws(() => NativeControlResumeIO.PlanCore(plan, afterAbsence with {
                    Progress = afterAbsence.Progress with { RemovalAuthorization = "GRANTED" }
                }, false), "metadata removal grant cannot enter resume schedule");
                // Snapshots taken before the append loop, so that later writes can be shown to
                // leave the existing files byte-identical.
                var originalPlanBytes = File.ReadAllBytes(Path.Combine(root, "control-plan.json"));
                var firstArmed = File.ReadAllBytes(Path.Combine(dir, "armed.json"));
                // For each later step this writes an armed marker and then the ordinary outcome.
                // With a one-step plan the loop does not run, and the checks after it still expect
                // one outcome and one reconciled step.
                for (var sequence = 2; sequence <= plan.Steps.Length; sequence++) {
                    var next = UninstallControlOperation.StepDirectory(root, sequence);
                    Directory.CreateDirectory(next);
                    UninstallSingleDataRemoval.Save(Path.Combine(next, "armed.json"),
                        UninstallControlOperation.MarkerBytes(plan, sequence, false));
                    UninstallSingleDataRemoval.Save(Path.Combine(next, "outcome.json"),
                        UninstallControlOperation.MarkerBytes(plan, sequence, true));
                }
                var completeLocal = UninstallControlOperation.InspectRecoveryCore(root, intents, binding);
                Check(completeLocal.Progress.RecordedOutcomes == plan.Steps.Length
                          && completeLocal.Reconciled.SequenceEqual(new[] { 1 })
                          && NativeControlResumeIO.PlanCore(plan, completeLocal, false).Length == 0,
                    "mixed local completed prefix preserves separate absence count and zero remaining steps");
                Check(completeLocal.Progress.RemovalAuthorization == "NOT_GRANTED"
                          && completeLocal.Progress.UninstallCompletion == "NOT_CONFIRMED"
                          && completeLocal.Progress.CaptureAuthorization == "NOT_GRANTED",
                    "complete local records never grant whole uninstall or capture");
                Check(originalPlanBytes.AsSpan().SequenceEqual(
                          File.ReadAllBytes(Path.Combine(root, "control-plan.json")))
                          && firstArmed.AsSpan().SequenceEqual(
                                 File.ReadAllBytes(Path.Combine(dir, "armed.json"))),
                    "append preserves original immutable plan and prior ARM bytes");
                // Overwrites the last step's outcome with raw "{}" bytes; an outcome file that is
                // neither marker form must make recovery inspection throw.
                File.WriteAllBytes(
                    Path.Combine(UninstallControlOperation.StepDirectory(root, plan.Steps.Length),
                        "outcome.json"),
                    "{}"u8.ToArray());
                Throws(() => UninstallControlOperation.InspectRecoveryCore(root, intents, binding),
                    "foreign outcome bytes fail closed");
            } finally {
                // Runs even when a check throws, so the temporary journal never outlives the run.
                Directory.Delete(root, true);
            }
        });
        // On Windows these four calls are skipped; there they would do real native work.
        if (!OperatingSystem.IsWindows()) {
            // All arguments are null, so the calls must refuse the platform before touching any
            // argument. Exceptions other than PlatformNotSupportedException are not caught and
            // stop the run.
            foreach (Action action in (Action[])[
                         () => NativeControlResumeIO.OpenWindows(null!, null!, null!, null!, null!, null!, null!, null!),
                         () => UninstallControlOperation.ResumeSignedWindows(null!, null!, null!, null!, null!, null!, null!, null!),
                         () => NativeControlCrashWindowsChecks.Run(null!, null!, 0, 0, false),
                         () => NativeControlCrashWindowsChecks.CrashChild(null!, null!)
                     ]) {
                var refused = false;
                try { action(); } catch (PlatformNotSupportedException) { refused = true; }
                // The check count is appended so that the four propositions stay distinct.
                Check(refused, "native control resume refuses Linux before IO " + checks.Count);
            }
        }
        return new {
            distribution = "CONTROL_RESUME_IO_COMPONENT_PASS",
            observations = checks,
            runtimeMatrix = "IMPLEMENTED_WINDOWS_NOT_RUN",
            nativeCrashFault = "NOT_RECREATED",
            independentServerDecision = "IMPLEMENTED_WINDOWS_NOT_RUN",
            installedDishonestCase = "NOT_RUN"
        };
    }
}
