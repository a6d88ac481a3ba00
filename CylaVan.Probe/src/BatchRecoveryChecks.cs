/*
 * Drives the batch data-removal recovery inspector in UninstallSingleDataRemoval against a
 * throwaway operation directory under the temp path. It builds one binding, three synthetic
 * original files and a plan that selects all three. It then rebuilds the directory into many
 * prefix shapes by writing the plan, creating step directories, arming steps and forging outcome
 * markers. For each shape it either asserts the observation InspectBatchRecoveryCore returns or
 * requires it to throw InvalidDataException. Passing checks append their label, the first failure
 * aborts the run, and the temp root is removed whichever way the method exits.
 */
using CylaVan.Installer;
using Ralbevia.Updates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

internal static class BatchRecoveryChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        // The GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own root
        // and runs cannot share state.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-batch-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var op = Path.Combine(root, "operation");
        // The digest fields are 64 repeated characters, the length of a lowercase SHA-256 hex
        // string.
        var binding = new UninstallCleanupAttemptBinding(
            "cylavan.uninstall-cleanup-attempt-binding.v1", Guid.NewGuid(), Guid.NewGuid(),
            new('a', 64), new('b', 64), new('c', 64), new('d', 64), "S-1-5-21-101-102-103-1001",
            UninstallCleanupAttemptBinding.SingleProfile);
        // Three entries, original1 to original3, each declared as 4 bytes to match the "data"
        // written below. i.ToString("x32") pads the index, so 1 becomes 31 zeros followed by "1".
        var files = Enumerable.Range(1, 3)
            .Select(i => new InventoryDataFile(Path.Combine(root, "original" + i), 4, new('a', 64), new('0', 16), i.ToString("x32")))
            .ToArray();
        foreach (var file in files) File.WriteAllText(file.Path, "data");
        // All three files are selected and the preserved list is empty.
        var plan = new BatchDataRemovalPlan("cylavan.batch-data-removal-plan.v1", binding, new('e', 64), files, []);
        try
        {
            // A label is recorded only when its condition holds; otherwise the thrown Exception
            // ends the whole run.
            void check(bool ok, string label)
            {
                if (!ok) throw new Exception(label);
                checks.Add(label);
            }
            // Passes only when the action throws InvalidDataException. Any other exception
            // propagates, and returning normally fails with the label.
            void reject(Action run, string label)
            {
                try { run(); }
                catch (InvalidDataException)
                {
                    checks.Add(label);
                    return;
                }
                throw new Exception(label);
            }
            // Step indexes are 1-based, so step 1 describes files[0]. The descriptor is tied to
            // the plan through its digest.
            SingleDataRemovalDescriptor descriptor(int index) =>
                new("cylavan.single-data-removal-descriptor.v1", binding, plan.PlanSha256, files[index - 1]);
            // Step directories are named by an 8-digit zero-padded index, so step 1 is "00000001".
            string Step(int index) => Path.Combine(op, index.ToString("D8"));
            // Every scenario starts from this state: the operation directory holds only the
            // recorded plan and no steps.
            void Reset()
            {
                if (Directory.Exists(op)) Directory.Delete(op, true);
                Directory.CreateDirectory(op);
                UninstallSingleDataRemoval.WriteBatchPlanCore(op, plan, () => { });
            }
            void ArmStep(int index)
            {
                Directory.CreateDirectory(Step(index));
                UninstallSingleDataRemoval.ArmCore(Step(index), descriptor(index), () => { });
            }
            // Forges a well-formed outcome without touching the original file. The digest is the
            // lowercase hex SHA-256 of the encoded descriptor for that step.
            void WriteOutcomeForStep(int index)
            {
                var descriptorBytes = UninstallSingleDataRemoval.Encode(descriptor(index));
                var digest = Convert.ToHexStringLower(SHA256.HashData(descriptorBytes));
                var marker = new SingleDataRemovalMarker("cylavan.single-data-removal-marker.v1", digest, "ORIGINAL_HANDLE_CLOSED_FILE_REMOVED");
                File.WriteAllBytes(Path.Combine(Step(index), "outcome.json"), JsonSerializer.SerializeToUtf8Bytes(marker));
            }
            Reset();
            var observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.RecordedOutcomes == 0 && observation.InterruptedStep is null && observation.Status == "PLAN_RECORDED_NO_STEPS", "flushed plan without steps survives restart without completion");
            // The plan is read back against the same binding, roster and plan digest, and must
            // yield all three files as selected with none preserved.
            var recovered = UninstallSingleDataRemoval.ReadRecordedBatchPlanCore(op, binding, files, plan.PlanSha256);
            check(recovered.Selected.SequenceEqual(files) && recovered.Preserved.Length == 0, "restart reads complete canonical original partition");
            reject(() => UninstallSingleDataRemoval.ReadRecordedBatchPlanCore(op, binding, files, new('f', 64)), "intent plan commitment mismatch rejected");
            // files[..2] omits the third entry, so the roster no longer matches the recorded plan.
            reject(() => UninstallSingleDataRemoval.ReadRecordedBatchPlanCore(op, binding, files[..2], plan.PlanSha256), "incomplete original roster rejected");
            var foreign = binding with { UninstallId = Guid.NewGuid() };
            reject(() => UninstallSingleDataRemoval.ReadRecordedBatchPlanCore(op, foreign, files, plan.PlanSha256), "foreign original binding rejected before prefix inspection");
            // An empty step directory models a crash after the step was created but before it was
            // armed.
            Directory.CreateDirectory(Step(1));
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.InterruptedStep == 1 && observation.Status == "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED", "crash after private step creation is identified");
            Reset(); ArmStep(1);
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.InterruptedStep == 1 && observation.RecordedOutcomes == 0, "crash after ARMED retains ambiguous step");
            File.Delete(files[0].Path);
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.InterruptedStep == 1 && observation.RecordedOutcomes == 0, "missing original after ARMED does not manufacture outcome");
            File.WriteAllText(files[0].Path, "data");
            WriteOutcomeForStep(1);
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            // Even a well-formed outcome leaves removal authorization and uninstall completion
            // unconfirmed.
            check(observation.RecordedOutcomes == 1 && observation.RemovalAuthorization == "NOT_GRANTED" && observation.UninstallCompletion == "NOT_CONFIRMED", "forged valid local outcome remains diagnostic with no deletion grant");
            ArmStep(2);
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.RecordedOutcomes == 1 && observation.InterruptedStep == 2, "completed prefix plus final ARMED step is recognized");
            WriteOutcomeForStep(2);
            Directory.CreateDirectory(Step(3));
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.RecordedOutcomes == 2 && observation.InterruptedStep == 3, "completed prefix plus final empty step is recognized");
            UninstallSingleDataRemoval.ArmCore(Step(3), descriptor(3), () => { });
            WriteOutcomeForStep(3);
            observation = UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(observation.RecordedOutcomes == 3 && observation.InterruptedStep is null && observation.UninstallCompletion == "NOT_CONFIRMED", "all local outcomes still cannot confirm uninstall");
            // Step 2 exists without step 1, so the sequence has a gap.
            Reset(); ArmStep(2);
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "gap in step sequence rejected");
            Reset(); ArmStep(1); ArmStep(2);
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "later step after unresolved ARMED prefix rejected");
            Reset(); Directory.CreateDirectory(Step(1)); ArmStep(2);
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "later step after empty interrupted step rejected");
            // The step has an outcome marker but its armed.json has been removed.
            Reset(); ArmStep(1); File.Delete(Path.Combine(Step(1), "armed.json")); WriteOutcomeForStep(1);
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "outcome without ARMED rejected");
            Reset(); ArmStep(1); File.WriteAllText(Path.Combine(Step(1), "unknown"), "opaque");
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "unknown per-step file rejected");
            Reset(); File.WriteAllText(Path.Combine(op, "unknown"), "opaque");
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "unknown root file rejected");
            // A regular file occupies the step 1 name where a directory is expected.
            Reset(); File.WriteAllText(Step(1), "wrong kind");
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "step file cannot impersonate directory");
            // A single trailing space is enough to make the stored bytes differ from their
            // canonical encoding.
            Reset(); ArmStep(1); File.AppendAllText(Path.Combine(Step(1), "armed.json"), " ");
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "noncanonical armed bytes rejected");
            Reset(); ArmStep(1); WriteOutcomeForStep(1); File.AppendAllText(Path.Combine(Step(1), "outcome.json"), " ");
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "noncanonical outcome bytes rejected");
            Reset(); ArmStep(1);
            // The directory was armed under the original binding, and inspection is asked to
            // proceed with a fresh UninstallId.
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan with { Binding = binding with { UninstallId = Guid.NewGuid() } }, () => { }), "foreign operation cannot read existing recovery prefix");
            Reset(); int calls = 0;
            // The callback counts its invocations. On the second one it adds a root file, so the
            // inspector must notice the namespace changing between its own checks.
            reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { if (++calls == 2) File.WriteAllText(Path.Combine(op, "late"), "unexpected"); }), "namespace mutation during current checks rejected");
            Reset(); ArmStep(1);
            // Snapshots every file under the operation directory by path and content, so the check
            // after inspection can prove nothing was rewritten.
            var initial = Directory.EnumerateFiles(op, "*", SearchOption.AllDirectories).ToDictionary(p => p, p => File.ReadAllBytes(p));
            UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { });
            check(initial.All(p => File.ReadAllBytes(p.Key).AsSpan().SequenceEqual(p.Value)) && files.All(f => File.ReadAllText(f.Path) == "data"), "inspection preserves plan markers and all synthetic originals");
            // These checks run only off Windows: the native entry point must refuse first, and a
            // step that is a symbolic link must be rejected.
            if (!OperatingSystem.IsWindows())
            {
                var refused = false;
                try { UninstallSingleDataRemoval.InspectBatchWindows("absent", "pin", "attempt", "intents", op); }
                catch (PlatformNotSupportedException) { refused = true; }
                check(refused, "native recovery inspection refuses Linux before evidence access");
                Reset();
                var external = Path.Combine(root, "external"); Directory.CreateDirectory(external);
                // Step 1 becomes a link to a directory outside the operation directory.
                Directory.CreateSymbolicLink(Step(1), external);
                reject(() => UninstallSingleDataRemoval.InspectBatchRecoveryCore(op, plan, () => { }), "reparse step rejected before traversing external namespace");
                // A non-recursive delete removes the link entry itself rather than the contents of
                // its target.
                Directory.Delete(Step(1));
            }
            // Besides the check labels, the result reports fixed status strings marking
            // integration and authorization as not run or not granted.
            return new
            {
                PrototypeDigest = "BATCH_RECOVERY_PREFIX_COMPONENT_PASS",
                Checks = checks,
                ProductionIntegration = "NOT_RUN",
                CurrentNativeNamespaceProof = "NOT_IMPLEMENTED",
                RemovalAuthorization = "NOT_GRANTED",
                ProductAcceptance = "NOT_RUN"
            };
        }
        finally
        {
            // Runs on success and on failure, removing the operation directory, the originals and
            // any link target.
            Directory.Delete(root, true);
        }
    }
}
