/*
 * Runs a self-contained series of checks on the single-data-removal resume logic, using a
 * throwaway temp directory that holds three synthetic originals and a batch plan that selects the
 * first two and preserves the third. Local helpers rebuild the operation directory, arm numbered
 * step folders and inspect recovery state. Each check either passes a condition through Require or
 * expects an InvalidDataException through Expect, and adds its label to the list of passed checks.
 * The scenarios run in order and use Reset between groups, because later checks depend on the step
 * folders that earlier ones leave behind. The temp root is deleted in finally whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CylaVan.Installer;

internal static class ResumeDataChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // Require records the label only when the condition holds; otherwise it throws with the
        // label as its message, so the first failing check stops the run and its label names the
        // failure.
        void Require(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Expect passes only when the action throws InvalidDataException; if the action completes,
        // it throws with the label, and any other exception type propagates unchanged.
        void Expect(Action run, string label)
        {
            try { run(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // A GUID suffix gives each run its own root, so repeated runs never share files.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-resume-component-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var operation = Path.Combine(root, "operation");
        var binding = new UninstallCleanupAttemptBinding(
            "cylavan.uninstall-cleanup-attempt-binding.v1",
            Guid.NewGuid(),
            Guid.NewGuid(),
            new string('a', 64),
            new string('b', 64),
            new string('c', 64),
            new string('d', 64),
            "S-1-5-21-101-102-103-1001",
            1);
        // Original i is named "original" plus i, and its id is i as 32 hex digits, so file 1 gets
        // thirty-one zeros followed by 1.
        InventoryDataFile File(int i) => new(Path.Combine(root, "original" + i), 4,
            new string('a', 64), new string('0', 16), i.ToString("x32"));
        var files = Enumerable.Range(1, 3).Select(File).ToArray();
        foreach (var file in files) System.IO.File.WriteAllText(file.Path, "data");
        // Files 1 and 2 (files[..2]) are selected for removal, and file 3 is passed separately as
        // the preserved one.
        var plan = new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1", binding,
            new string('e', 64), files[..2], new[] { files[2] });

        // Reset deletes the whole operation directory and writes the plan again, so a scenario
        // never sees steps left by an earlier one.
        void Reset()
        {
            if (Directory.Exists(operation)) Directory.Delete(operation, true);
            Directory.CreateDirectory(operation);
            UninstallSingleDataRemoval.WriteBatchPlanCore(
                operation, plan, () => { });
        }
        // Step folders use the 1-based step number padded to eight digits, so step 1 becomes
        // 00000001.
        string Item(int n) => Path.Combine(operation, n.ToString("D8"));
        // Descriptor n ties step n to files[n - 1] and to this plan's hash; step 1 therefore maps
        // to files[0].
        SingleDataRemovalDescriptor Descriptor(int n) => new(
            "cylavan.single-data-removal-descriptor.v1", binding, plan.PlanSha256, files[n - 1]);
        void Armed(int n)
        {
            Directory.CreateDirectory(Item(n));
            UninstallSingleDataRemoval.ArmCore(Item(n), Descriptor(n), () => { });
        }
        BatchRemovalRecoveryObservation Inspect() =>
            UninstallSingleDataRemoval.InspectBatchRecoveryCore(
                operation, plan, () => { });
        // Content gives every present file the same status and fills in the binding's ids and
        // inventory hash.
        UninstallDataContentObservation Content(InventoryDataFile[] present, string status) => new(
            "cylavan.uninstall-data-content.v1", binding.InstallationId, binding.UninstallId,
            binding.InventorySha256, present.Select(f => new UninstallDataContentEntry(f, status)).ToArray(),
            "NOT_GRANTED", "NOT_GRANTED");

        try
        {
            Reset();
            Armed(1);
            // The callback counts its own invocations; the check below requires exactly three
            // during one absence write.
            var calls = 0;
            UninstallSingleDataRemoval.WriteAbsenceCore(
                Item(1), Descriptor(1), () => calls++);
            var progress = Inspect();
            Require(calls == 3 && progress.RecordedOutcomes == 0 &&
                    progress.ReconciledAbsences == 1 &&
                    progress.Status == "LOCAL_RECONCILED_ABSENCE_PREFIX_NOT_REMOVAL_PROOF",
                "flushed diagnostic absence remains distinct from native outcome");
            Require(progress.RemovalAuthorization == "NOT_GRANTED" &&
                    progress.UninstallCompletion == "NOT_CONFIRMED" &&
                    !System.IO.File.Exists(Path.Combine(Item(1), "outcome.json")),
                "absence record never manufactures native outcome or completion");
            // All three originals are still present, so one absence at step 1 cannot account for
            // file 1, and resume must reject it.
            Expect(() => UninstallSingleDataRemoval.ResumeStartCore(
                plan, progress, files), "forged local absence cannot explain original still present");
            // With file 1 gone, resume returns 1: the reconciled absence at step 1 is skipped, and
            // the cursor starts after it.
            Require(UninstallSingleDataRemoval.ResumeStartCore(plan, progress, files[1..]) == 1,
                "restart skips only reconciled prefix after actual remaining tuple check");
            Armed(2);
            progress = Inspect();
            Require(progress.InterruptedStep == 2 && progress.ReconciledAbsences == 1,
                "reconciled prefix can be followed by final ARMED step");
            // Step 2 is only ARMED, so the cursor stays at 1 and step 2 still needs
            // reconciliation.
            Require(UninstallSingleDataRemoval.ResumeStartCore(plan, progress, new[] { files[2] }) == 1,
                "last ARMED absence remains pending reconciliation rather than skipped");
            UninstallSingleDataRemoval.WriteAbsenceCore(
                Item(2), Descriptor(2), () => { });
            progress = Inspect();
            // With absences at both selected steps, the cursor reaches 2, the selected count,
            // while RecordedOutcomes stays 0.
            Require(progress.ReconciledAbsences == 2 && progress.RecordedOutcomes == 0 &&
                    UninstallSingleDataRemoval.ResumeStartCore(plan, progress, new[] { files[2] }) == 2,
                "all selected absences allow terminal cursor without claiming removals");
            // A second absence write at a step that already has one must end in IOException rather
            // than replace the record.
            var duplicate = false;
            try { UninstallSingleDataRemoval.WriteAbsenceCore(
                Item(2), Descriptor(2), () => { }); }
            catch (IOException) { duplicate = true; }
            Require(duplicate, "reconciliation retry cannot overwrite existing absence record");
            // The bytes are saved so the whitespace tamper can be undone, leaving the next check
            // to test only the outcome conflict.
            var original = System.IO.File.ReadAllBytes(Path.Combine(Item(2), "absence.json"));
            System.IO.File.AppendAllText(Path.Combine(Item(2), "absence.json"), " ");
            Expect(() => Inspect(), "noncanonical absence bytes rejected");
            System.IO.File.WriteAllBytes(Path.Combine(Item(2), "absence.json"), original);
            System.IO.File.WriteAllText(Path.Combine(Item(2), "outcome.json"), "conflicting");
            Expect(() => Inspect(), "both absence and native outcome at same step rejected");

            Reset();
            Armed(1);
            UninstallSingleDataRemoval.WriteAbsenceCore(
                Item(1), Descriptor(1), () => { });
            // Deleting armed.json after the absence is written leaves an absence with no ARMED
            // descriptor at that step.
            System.IO.File.Delete(Path.Combine(Item(1), "armed.json"));
            Expect(() => Inspect(), "absence without original ARMED descriptor rejected");

            Reset();
            Armed(1);
            calls = 0;
            var lostResponse = false;
            try
            {
                UninstallSingleDataRemoval.WriteAbsenceCore(
                    Item(1), Descriptor(1), () =>
                {
                    // The callback throws on its second call, which mimics a response lost partway
                    // through the write; Inspect must still count the absence.
                    if (++calls == 2) throw new OperationCanceledException();
                });
            }
            catch (OperationCanceledException) { lostResponse = true; }
            progress = Inspect();
            Require(lostResponse && progress.ReconciledAbsences == 1 &&
                    progress.RecordedOutcomes == 0,
                "lost response after absence flush remains recoverable and distinct");
            // Only PlanSha256 differs from the genuine descriptor, which is enough to make the
            // read fail.
            Expect(() => UninstallSingleDataRemoval.ReadAbsenceCore(
                Item(1), Descriptor(1) with { PlanSha256 = new string('f', 64) }),
                "foreign plan cannot consume absence marker");
            // An empty present list would mean that file 2 and the preserved file 3 both vanished,
            // which the one reconciled step cannot explain.
            Expect(() => UninstallSingleDataRemoval.ResumeStartCore(
                plan, progress, Array.Empty<InventoryDataFile>()),
                "reconciled prefix cannot justify missing preserved or later files");
            // Each tampered copy alters one thing: a negative count, both counts at int.MaxValue,
            // the status string from the outcome path, or a completion claimed as CONFIRMED.
            foreach (var invalid in new[]
            {
                progress with { ReconciledAbsences = -1 },
                progress with { ReconciledAbsences = int.MaxValue, RecordedOutcomes = int.MaxValue },
                progress with { Status = "LOCAL_OUTCOME_PREFIX_NOT_FRESH_NATIVE_PROOF" },
                progress with { UninstallCompletion = "CONFIRMED" },
            })
            {
                Expect(() => UninstallSingleDataRemoval.ResumeStartCore(
                    plan, invalid, files[1..]),
                    "invalid reconciled count/status/completion rejected");
            }
            // Cursor 1 with files 2 and 3 present: file 2 is the remaining selected file and file
            // 3 is preserved.
            var start = 1;
            var present = files[1..];
            var content = Content(present, "EMPTY_PRODUCER_LOCK_NO_GRANT");
            // A return without an exception is the pass here; the Require(true) below only records
            // the label.
            UninstallSingleDataRemoval.RequireResumeContentCore(plan, start, present, content);
            Require(true, "selected remaining content must pass actual content classification");
            var opaque = Content(present, "UNPROVEN_AUXILIARY_CONTENT_PRESERVE");
            Expect(() => UninstallSingleDataRemoval.RequireResumeContentCore(plan, start, present, opaque),
                "opaque selected suffix rejected before any native disposition");
            // Only file 3's entry, the preserved original, is marked opaque, and the call must
            // still succeed.
            UninstallSingleDataRemoval.RequireResumeContentCore(plan, start, present,
                content with
                {
                    Files =
                    [
                        content.Files[0],
                        content.Files[1] with { Status = "UNPROVEN_AUXILIARY_CONTENT_PRESERVE" },
                    ],
                });
            Require(true, "opaque preserved original is never selected for removal");
            // The mismatches are reversed order, a missing entry, and a changed FileId on the
            // first entry.
            var mismatches = new[]
            {
                content with { Files = content.Files.Reverse().ToArray() },
                content with { Files = [content.Files[0]] },
                content with
                {
                    Files =
                    [
                        content.Files[0] with
                        {
                            File = files[1] with { FileId = new string('f', 32) },
                        },
                        content.Files[1],
                    ],
                },
            };
            foreach (var bad in mismatches)
            {
                Expect(() => UninstallSingleDataRemoval.RequireResumeContentCore(
                    plan, start, present, bad),
                    "content tuple/order/count cannot substitute surviving native originals");
            }
            // -1 lies below zero and 3 lies past the two selected steps.
            foreach (var invalid in new[] { -1, 3 })
            {
                Expect(() => UninstallSingleDataRemoval.RequireResumeContentCore(
                    plan, invalid, present, content), "out of range content cursor rejected");
            }
            Reset();
            // With no steps written, the serialized observation must not contain
            // ReconciledAbsences.
            var legacy = Inspect();
            Require(!JsonSerializer.Serialize(legacy, null as JsonSerializerOptions)
                    .Contains("ReconciledAbsences"),
                "legacy zero-absence observation retains previous JSON fields");
            // Null arguments are enough here, since the check expects
            // PlatformNotSupportedException off Windows.
            if (!OperatingSystem.IsWindows())
            {
                var native = false;
                try
                {
                    UninstallSingleDataRemoval.ResumeBatchWindows(
                        null!, null!, null!, null!, null!);
                }
                catch (PlatformNotSupportedException) { native = true; }
                Require(native, "actual native resume refuses Linux before evidence access");
            }
            // Every original must still read "data", showing that no call in the run deleted or
            // changed a synthetic file.
            Require(files.All(f => System.IO.File.ReadAllText(f.Path) == "data"),
                "portable corpus leaves every synthetic original intact");
            // The component pass is reported alongside fields that stay NOT_RUN or NOT_CONFIRMED.
            return new
            {
                status = "RESUME_DATA_RECOVERY_COMPONENT_PASS",
                checks,
                authority = "NOT_RUN",
                platformEnforcement = "NOT_RUN",
                adversarialRisk = "NOT_RUN",
                uninstallCompletion = "NOT_CONFIRMED",
            };
        }
        finally { Directory.Delete(root, true); }
    }
}
