/*
 * Exercises the data-phase checkpoint in a throwaway temp directory holding three synthetic
 * four-byte files, two selected for removal and one preserved. Local lambdas rebuild the operation
 * directory from the batch plan, arm per-step subdirectories, and write outcome or absence
 * markers. Together they stage a mixed terminal state, write the checkpoint once, and then alter
 * its bytes or the step evidence to confirm each change is refused. Each passing assertion appends
 * its label to a list that is returned with the result, and any failure throws with that label.
 * The finally block deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using global::CylaVan.Installer;

internal static class DataPhaseChecks
{
    /// <summary>
    /// When supplied, consume receives the plan and the raw checkpoint bytes from the first
    /// successful write, before any assertion on those bytes runs.
    /// </summary>
    internal static object Run(Action<BatchDataRemovalPlan, byte[]> consume = null)
    {
        var checks = new List<string>();
        // A new GUID in the directory name gives each run its own root, so earlier or parallel
        // runs are left alone.
        string root = Path.Combine(Path.GetTempPath(), "ralbevia-data-phase-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string op = Path.Combine(root, "operation");
        // The binding uses fixed fill strings; it is hashed again later so the checkpoint's
        // BindingSha256 can be compared against it.
        var binding = new UninstallCleanupAttemptBinding(
            "cylavan.uninstall-cleanup-attempt-binding.v1",
            Guid.NewGuid(),
            Guid.NewGuid(),
            new string('a', 64),
            new string('b', 64),
            new string('c', 64),
            new string('d', 64),
            "S-1-5-21-101-102-103-1001",
            1
        );
        // Size 4 matches the "data" text written below, and i.ToString("x32") gives each file a
        // distinct 32-digit hex value; for i = 2 that is 31 zeros followed by "2".
        var files = Enumerable.Range(1, 3).Select(i => new InventoryDataFile(
            Path.Combine(root, "original" + i),
            4,
            new string('a', 64),
            "0000000000000000",
            i.ToString("x32")
        )).ToArray();
        foreach (InventoryDataFile file in files) File.WriteAllText(file.Path, "data");
        // files[..2] selects original1 and original2 for removal, and files[2] preserves
        // original3.
        var plan = new BatchDataRemovalPlan(
            "cylavan.batch-data-removal-plan.v1",
            binding,
            new string('e', 64),
            files[..2],
            new[] { files[2] }
        );
        try
        {
            // This empties op and rewrites the batch plan, so each scenario starts with no armed
            // steps. The lambda captures the plan variable, so after plan is reassigned further
            // down it writes the new plan.
            Action ResetOperation = () =>
            {
                if (Directory.Exists(op)) Directory.Delete(op, true);
                Directory.CreateDirectory(op);
                UninstallSingleDataRemoval.WriteBatchPlanCore(op, plan, () => { });
            };
            // Step directories are named by their 1-based index padded to eight digits, so step 1
            // becomes "00000001".
            Func<int, string> DirFor = n => Path.Combine(op, n.ToString("D8"));
            // Step n maps to files[n - 1], so n must be 1 to 3. The descriptor also binds the
            // current plan's hash.
            Func<int, SingleDataRemovalDescriptor> DescriptorFor = n => new SingleDataRemovalDescriptor(
                "cylavan.single-data-removal-descriptor.v1",
                binding,
                plan.PlanSha256,
                files[n - 1]
            );
            Action<int> ArmOne = n =>
            {
                Directory.CreateDirectory(DirFor(n));
                UninstallSingleDataRemoval.ArmCore(DirFor(n), DescriptorFor(n), () => { });
            };
            // The marker carries the lowercase hex SHA-256 of the encoded descriptor, which ties
            // it to step n. It writes into DirFor(n), so ArmOne(n) must run first.
            Action<int> OutcomeOf = n =>
            {
                string descSha = Convert.ToHexStringLower(SHA256.HashData(UninstallSingleDataRemoval.Encode(DescriptorFor(n))));
                File.WriteAllBytes(Path.Combine(DirFor(n), "outcome.json"), JsonSerializer.SerializeToUtf8Bytes(
                    new SingleDataRemovalMarker("cylavan.single-data-removal-marker.v1", descSha, "ORIGINAL_HANDLE_CLOSED_FILE_REMOVED")
                ));
            };
            Func<BatchRemovalRecoveryObservation> ObserveCore = () =>
                UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });

            // Only InvalidDataException counts as a refusal. Any other exception propagates, and a
            // normal return throws with the label.
            Action<Action, string> expectRefusal = (action, label) =>
            {
                try { action(); }
                catch (InvalidDataException) { checks.Add(label); return; }
                throw new Exception(label);
            };
            void Ok(bool ok, string label)
            {
                if (!ok) throw new Exception(label);
                checks.Add(label);
            }

            Action WriteOk = () => UninstallDataPhase.WriteCore(op, plan, ObserveCore(), () => { });

            ResetOperation();
            // Two steps are selected but none is armed.
            expectRefusal(WriteOk, "plan without selected steps cannot produce phase checkpoint");
            ArmOne(1);
            // Step 1 is armed but has no terminal marker yet.
            expectRefusal(WriteOk, "unresolved ARMED cannot produce phase checkpoint");
            // Step 1 ends with an outcome and step 2 with an absence, which gives the counts of
            // one each checked below.
            OutcomeOf(1);
            ArmOne(2);
            UninstallSingleDataRemoval.WriteAbsenceCore(DirFor(2), DescriptorFor(2), () => { });
            var mixed = ObserveCore();
            int calls = 0;
            // calls counts callback invocations, and the assertion below expects exactly 3 for one
            // write.
            byte[] record = UninstallDataPhase.WriteCore(op, plan, mixed, () => calls++);
            var rec = JsonSerializer.Deserialize<UninstallDataPhaseRecord>(record);
            if (consume != null) consume(plan, record);
            Ok(calls == 3 && rec.RecordedOutcomes == 1 && rec.ReconciledAbsences == 1 && rec.SelectedFiles == 2 && rec.PreservedFiles == 1,
               "durable mixed terminal prefix produces complete bound checkpoint");
            Ok(rec.RemovalAuthorization == "NOT_GRANTED" && rec.UninstallCompletion == "NOT_CONFIRMED" && rec.CaptureAuthorization == "NOT_GRANTED",
               "checkpoint has no native removal completion or capture authority");
            Ok(rec.BatchSha256 == Convert.ToHexStringLower(SHA256.HashData(UninstallSingleDataRemoval.EncodeBatchPlan(plan))) &&
               rec.BindingSha256 == Convert.ToHexStringLower(SHA256.HashData(UninstallCleanupAttemptJournal.Encode(binding))),
               "checkpoint commits selected/preserved batch and exact original binding");
            // ReadCore is the local function declared at the end of the try block. It must return
            // the same bytes, and a fresh observation must equal the recorded one.
            Ok(ReadCore(op, plan, mixed).AsSpan().SequenceEqual(record) && ObserveCore() == mixed,
               "strict batch parser accepts exact phase while preserving prior progress");
            // A repeat write is expected to fail with IOException rather than
            // InvalidDataException, and the file on disk must still equal the first record.
            bool retryRefused = false;
            try { UninstallDataPhase.WriteCore(op, plan, mixed, () => { }); }
            catch (IOException) { retryRefused = true; }
            Ok(retryRefused && File.ReadAllBytes(Path.Combine(op, "data-phase.json")).AsSpan().SequenceEqual(record),
               "retry cannot overwrite checkpoint");
            // All three originals are still on disk, so reconciliation must refuse even though a
            // valid checkpoint exists.
            expectRefusal(() => NativeResidualDataInventory.ReconcileCore(
                plan,
                mixed,
                files
            ), "valid forged checkpoint cannot excuse originals still present");

            // Each field is forged on a fresh parse of the record, and the exact bytes are
            // restored afterwards, so only one field differs per probe.
            foreach (string field in new[] { "BatchSha256", "BindingSha256", "PlanSha256", "StepEvidenceSha256", "Status", "RemovalAuthorization", "UninstallCompletion", "CaptureAuthorization" })
            {
                var obj = JsonNode.Parse(record).AsObject();
                obj[field] = "forged";
                File.WriteAllText(Path.Combine(op, "data-phase.json"), obj.ToJsonString());
                expectRefusal(() => ObserveCore(), "changed phase commitment/status/grant rejected");
                File.WriteAllBytes(Path.Combine(op, "data-phase.json"), record);
            }
            foreach (string field in new[] { "SelectedFiles", "PreservedFiles", "RecordedOutcomes", "ReconciledAbsences" })
            {
                var obj = JsonNode.Parse(record).AsObject();
                obj[field] = 99;
                File.WriteAllText(Path.Combine(op, "data-phase.json"), obj.ToJsonString());
                expectRefusal(() => ObserveCore(), "changed phase counts rejected");
                File.WriteAllBytes(Path.Combine(op, "data-phase.json"), record);
            }
            // A single trailing space makes the JSON semantically equal but different in bytes.
            File.AppendAllText(Path.Combine(op, "data-phase.json"), " ");
            expectRefusal(() => ObserveCore(), "noncanonical checkpoint bytes rejected");
            File.WriteAllBytes(Path.Combine(op, "data-phase.json"), record);
            // One byte over 1 MiB, all zeros.
            File.WriteAllBytes(Path.Combine(op, "data-phase.json"), new byte[1024 * 1024 + 1]);
            expectRefusal(() => ObserveCore(), "oversized checkpoint rejected");
            File.WriteAllBytes(Path.Combine(op, "data-phase.json"), record);
            // Replacing step 2's absence with an outcome keeps the step terminal but changes its
            // kind, so the stored evidence commitment no longer matches.
            File.Delete(Path.Combine(DirFor(2), "absence.json"));
            OutcomeOf(2);
            expectRefusal(() => ObserveCore(), "changed terminal kind invalidates phase evidence commitment");
            // Step 2's evidence was altered above, so the same mixed state is rebuilt from scratch
            // before the cancellation scenario.
            ResetOperation(); ArmOne(1); OutcomeOf(1); ArmOne(2);
            UninstallSingleDataRemoval.WriteAbsenceCore(DirFor(2), DescriptorFor(2), () => { });
            mixed = ObserveCore();
            calls = 0;
            bool cancelAfterFlush = false;
            try
            {
                UninstallDataPhase.WriteCore(op, plan, mixed, () =>
                {
                    calls++;
                    // Throwing on the second callback aborts the write partway. The check then
                    // requires the checkpoint to be readable and the observation unchanged, so the
                    // record must already be on disk by that point.
                    if (calls == 2) throw new OperationCanceledException();
                });
            }
            catch (OperationCanceledException) { cancelAfterFlush = true; }
            Ok(cancelAfterFlush && ObserveCore() == mixed && ReadCore(op, plan, mixed).AsSpan().Length != 0,
               "lost response after phase flush survives restart without rewrite");
            // The with expression copies the observation with only Status changed.
            expectRefusal(() => UninstallDataPhase.ExpectedCore(op, plan, mixed with { Status = "CONFIRMED" }),
                "caller status cannot promote phase scope");
            // Both counts are set to int.MaxValue, so their sum cannot fit in an int.
            expectRefusal(() => UninstallDataPhase.ExpectedCore(
                op,
                plan,
                mixed with { RecordedOutcomes = int.MaxValue, ReconciledAbsences = int.MaxValue }
            ), "overflow counts refused without allocation");
            // Changing only the binding's UninstallId models a different operation that presents
            // the same evidence.
            expectRefusal(() => UninstallDataPhase.ExpectedCore(op, plan with { Binding = binding with { UninstallId = Guid.NewGuid() } }, mixed),
                "foreign operation cannot reuse checkpoint evidence");

            ResetOperation();
            // Reassigning plan also changes what the capturing lambdas above use. Here every file
            // is preserved and none is selected.
            plan = plan with { Selected = Array.Empty<InventoryDataFile>(), Preserved = files };
            // The plan is written to a temporary name and then moved over batch.json, replacing
            // the plan that ResetOperation wrote before reassignment.
            UninstallSingleDataRemoval.Save(Path.Combine(op, "batch.json.new"), UninstallSingleDataRemoval.EncodeBatchPlan(plan));
            File.Move(Path.Combine(op, "batch.json.new"), Path.Combine(op, "batch.json"), true);
            mixed = ObserveCore();
            UninstallDataPhase.WriteCore(op, plan, mixed, () => { });
            Ok(ObserveCore() == mixed && JsonSerializer.Deserialize<UninstallDataPhaseRecord>(
                UninstallDataPhase.ReadCore(op, plan, mixed)
            ).SelectedFiles == 0, "zero selection preserves all originals and records no removals");
            // On non-Windows hosts, null arguments are passed to show the platform check throws
            // before any argument is used.
            if (!OperatingSystem.IsWindows())
            {
                bool refused = false;
                try { UninstallSingleDataRemoval.SealDataPhaseWindows(null, null, null, null, null); }
                catch (PlatformNotSupportedException) { refused = true; }
                Ok(refused, "native phase sealing refuses Linux before evidence access");
            }
            // No scenario removes an original, so every file must still read "data".
            Ok(files.All(f => File.ReadAllText(f.Path) == "data"), "portable phase corpus leaves all synthetic originals intact");
            // A local function may be called before its declaration in the enclosing block.
            byte[] ReadCore(string dir, BatchDataRemovalPlan p, BatchRemovalRecoveryObservation observed)
                => UninstallDataPhase.ReadCore(dir, p, observed);
            // Only Result and Checks reflect this run; the remaining fields are fixed strings.
            return new
            {
                Result = "DATA_PHASE_CHECKPOINT_COMPONENT_PASS",
                Checks = checks,
                Sack = "NOT_RUN",
                Linux = "NOT_RUN",
                Windows = "NOT_RUN",
                Ci = "NOT_CONFIRMED"
            };
        }
        finally
        {
            // Runs on success or failure and removes every file created under root.
            Directory.Delete(root, true);
        }
    }
}
