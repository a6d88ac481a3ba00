/*
 * Exercises the batch data-removal plan component against synthetic files in a fresh temp
 * directory and returns a status object listing every passed check. Run builds one plan with two
 * selected files and one preserved file, writes it through WriteBatchPlanCore, then reads it back,
 * retries the write, feeds it altered plans and corrupted bytes, interrupts a write, and arms
 * per-file steps. Off Windows it also calls the native batch entry point. Check and Rejects record
 * labels in order, the first failed expectation throws, and the finally block removes the
 * directory either way.
 */
using System.Text.Json;
using CylaVan.Installer;

internal static class BatchDataRemovalChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // A new GUID in the folder name keeps repeated or parallel runs from sharing state.
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-batch-data-removal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);

        // A false condition aborts the run with the label as the message; a true one appends the
        // label, so checks holds only passed labels, in order.
        void Check(bool value, string label)
        {
            if (!value) throw new Exception(label);
            checks.Add(label);
        }

        // Passes only when the action throws InvalidDataException. Returning normally fails the
        // run, and any other exception type is not caught, so it also fails the run.
        void Rejects(Action action, string label)
        {
            try
            {
                action();
            }
            catch (InvalidDataException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }

        var binding = new UninstallCleanupAttemptBinding("cylavan.uninstall-cleanup-attempt-binding.v1", Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), new string('b', 64), new string('c', 64), new string('d', 64), "S-1-5-21-101-102-103-1001", 2);
        // Each file is declared as 18 bytes, the length of the payload written below, with ids
        // from i formatted as 32 hex digits, so 1 becomes 31 zeros then 1 and the three ids
        // differ.
        InventoryDataFile[] files = Enumerable.Range(1, 3)
            .Select(i => new InventoryDataFile(Path.Combine(root, "original" + i.ToString() + ".bin"), 18L, new string('a', 64), new string('0', 16), i.ToString("x32")))
            .ToArray();
        // Files 1 and 2 are selected and file 3 is preserved.
        var plan = new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1", binding, new string('e', 64), new[] { files[0], files[1] }, new[] { files[2] });
        foreach (InventoryDataFile file in files)
            File.WriteAllBytes(file.Path, "OWN SYNTHETIC DATA"u8.ToArray());

        try
        {
            int calls = 0;
            // The callback counts flushes. The check expects exactly three for this plan and
            // expects every source file to still exist afterwards.
            UninstallSingleDataRemoval.WriteBatchPlanCore(root, plan, () => calls++);
            Check(calls == 3 && files.All(f => File.Exists(f.Path)), "durable whole batch plan records selected and preserved files before any source deletion");

            string batchPath = Path.Combine(root, "batch.json");
            byte[] original = File.ReadAllBytes(batchPath);
            // Reading must not rewrite the stored file, so its bytes are compared with the copy
            // taken just before.
            UninstallSingleDataRemoval.ReadBatchPlanCore(root, plan);
            Check(File.ReadAllBytes(batchPath).AsSpan().SequenceEqual(original), "canonical complete batch plan readonly readback preserves bytes");

            bool refused = false;
            try
            {
                // A second write into the same directory must fail with IOException and leave the
                // stored bytes as they were.
                UninstallSingleDataRemoval.WriteBatchPlanCore(root, plan, () => { });
            }
            catch (IOException)
            {
                refused = true;
            }
            Check(refused && File.ReadAllBytes(batchPath).AsSpan().SequenceEqual(original), "batch retry cannot overwrite or reset selected/preserved manifest");

            // Each variant differs from the stored plan in one respect: the uninstall id, the plan
            // hash, or file 2 moved from selected to preserved. Each must fail to match on read.
            BatchDataRemovalPlan[] changedPlans =
            {
                plan with { Binding = binding with { UninstallId = Guid.NewGuid() } },
                plan with { PlanSha256 = new string('9', 64) },
                plan with { Selected = new[] { files[0] }, Preserved = new[] { files[1], files[2] } },
            };
            foreach (BatchDataRemovalPlan changed in changedPlans)
                Rejects(() => UninstallSingleDataRemoval.ReadBatchPlanCore(root, changed), "foreign operation/plan or changed selection cannot match original durable batch");

            // Each must be refused by encoding before any write: reversed order, a duplicate
            // entry, a selected file also preserved, a preserved entry reusing a selected FileId,
            // and 8193 selected entries.
            BatchDataRemovalPlan[] invalidPlans =
            {
                plan with { Selected = new[] { files[1], files[0] } },
                plan with { Selected = new[] { files[0], files[0] } },
                plan with { Preserved = new[] { files[0] } },
                plan with { Preserved = new[] { files[2] with { FileId = files[0].FileId } } },
                plan with { Selected = Enumerable.Repeat(files[0], 8193).ToArray() },
            };
            foreach (BatchDataRemovalPlan invalid in invalidPlans)
                Rejects(() => UninstallSingleDataRemoval.EncodeBatchPlan(invalid), "reordered/duplicate/overlapping/oversized batch selection rejected before write");

            // The stored bytes plus one trailing space, 1048577 zero bytes, and a plain
            // JsonSerializer encoding of a plan with no preserved files.
            byte[][] corruptions =
            {
                original.Concat(new byte[] { 32 }).ToArray(),
                new byte[1048577],
                JsonSerializer.SerializeToUtf8Bytes(plan with { Preserved = Array.Empty<InventoryDataFile>() }),
            };
            foreach (byte[] corrupt in corruptions)
            {
                File.WriteAllBytes(batchPath, corrupt);
                Rejects(() => UninstallSingleDataRemoval.ReadBatchPlanCore(root, plan), "noncanonical/oversized/changed batch bytes refused");
                // Restoring the canonical bytes after each case keeps the next case and the later
                // steps independent.
                File.WriteAllBytes(batchPath, original);
            }

            // A separate directory is needed because root already holds batch.json, and a second
            // write there is refused.
            string interrupted = Path.Combine(root, "interrupted");
            Directory.CreateDirectory(interrupted);
            calls = 0;
            bool cancelled = false;
            try
            {
                UninstallSingleDataRemoval.WriteBatchPlanCore(interrupted, plan, () =>
                {
                    // Cancelling on the second flush must still leave a readable plan. The
                    // ReadBatchPlanCore call after the catch throws and fails the probe otherwise,
                    // and no outcome.json may appear.
                    if (++calls == 2) throw new OperationCanceledException();
                });
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            UninstallSingleDataRemoval.ReadBatchPlanCore(interrupted, plan);
            Check(cancelled && !File.Exists(Path.Combine(interrupted, "outcome.json")), "lost response after whole-plan flush leaves plan without fabricated outcome");

            // Creates steps 00000001 and 00000002, one per selected file. Each descriptor ties the
            // binding and plan hash to its file.
            for (int w = 0; w < 2; w++)
            {
                string step = Path.Combine(root, (w + 1).ToString("D8"));
                Directory.CreateDirectory(step);
                var descriptor = new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1", binding, plan.PlanSha256, files[w]);
                UninstallSingleDataRemoval.ArmCore(step, descriptor, () => { });
                Check(UninstallSingleDataRemoval.InspectMarkersCore(step, descriptor) == "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED", "per-file batch step remains independent ARMED evidence without native confirmation");
            }

            // After the first original is deleted, its step must still report armed-not-confirmed
            // and preserved file 3 must be untouched.
            File.Delete(files[0].Path);
            Check(UninstallSingleDataRemoval.InspectMarkersCore(Path.Combine(root, "00000001"), new SingleDataRemovalDescriptor("cylavan.single-data-removal-descriptor.v1", binding, plan.PlanSha256, files[0])) == "ARMED_NOT_CONFIRMED_RECOVERY_REQUIRED" && File.Exists(files[2].Path), "missing selected original does not upgrade batch progress or touch preserved file");

            // On Windows this block is skipped, so the native path is not exercised here.
            if (!OperatingSystem.IsWindows())
            {
                bool unsupported = false;
                try
                {
                    // Expected to throw PlatformNotSupportedException, after which batch.json must
                    // still hold its original bytes.
                    UninstallSingleDataRemoval.ApplyBatchWindows("absent", "pin", "attempt", "intents", root);
                }
                catch (PlatformNotSupportedException)
                {
                    unsupported = true;
                }
                Check(unsupported && File.ReadAllBytes(batchPath).AsSpan().SequenceEqual(original), "actual multi-file native path refuses Linux before access or destructive operations");
            }

            // File 2 is selected but is never deleted in this run, so it must still be present.
            Check(File.Exists(files[1].Path) && File.Exists(files[2].Path), "component corpus preserves all other synthetic originals");
            // Reaching this point means every check passed. The fixed strings report which parts
            // this run did not exercise.
            return new
            {
                Status = "BATCH_DATA_REMOVAL_PLAN_COMPONENT_PASS",
                Checks = checks,
                WindowsNative = "NOT_RUN",
                PowerLoss = "NOT_RUN",
                BatchApply = "NOT_IMPLEMENTED",
                Elevated = "NOT_RUN",
                Release = "NOT_CONFIRMED",
            };
        }
        finally
        {
            // The recursive delete runs whether the checks passed or threw.
            Directory.Delete(root, true);
        }
    }
}
