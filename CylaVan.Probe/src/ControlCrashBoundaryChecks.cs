/*
 * Checks how recorded control-recovery checkpoints are matched against claimed resume boundaries.
 * For each input that PackagePhaseControlChecks.Run hands to CrashMatrix, the code plans and
 * prepares a job in a temporary directory. It records recovery state three times: after creating
 * the first step directory, after saving the armed marker, and after saving the outcome marker.
 * Every state is paired with every ControlResumeBoundary value and fed to BoundaryCore, which
 * should accept only the matching pairs. It then probes undefined enum values, altered step
 * tuples, ordinals and progress fields, confirms the plan and armed bytes are unchanged, and
 * round-trips NativeControlCrashInput through JSON.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using InventoryDataFile = CylaVan.Installer.InventoryDataFile;
using UninstallSingleDataRemoval = CylaVan.Installer.UninstallSingleDataRemoval;
using UninstallControlInventoryObservation = CylaVan.Installer.UninstallControlInventoryObservation;
using ControlRecoveryProgress = CylaVan.Installer.ControlRecoveryProgress;
using ControlResumeBoundary = CylaVan.Installer.ControlResumeBoundary;
using ControlOperationStep = CylaVan.Installer.ControlOperationStep;
using ControlOperationPlan = CylaVan.Installer.ControlOperationPlan;
using NativeControlResumeIO = CylaVan.Installer.NativeControlResumeIO;
using UninstallControlOperation = CylaVan.Installer.UninstallControlOperation;

internal static class ControlCrashBoundaryChecks
{
    internal static object Run()
    {
        var checks = new List<string>();
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Unlike a code-matching check, any InvalidDataException counts as a denial whatever its
        // message; other exceptions propagate.
        void Deny(Action call, string label)
        {
            try { call(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // Passed as a callback, so it runs once for each input the caller supplies; it indexes
        // Steps[0], so the plan must have at least one step.
        void CrashMatrix(byte[] bytes, UninstallControlInventoryObservation original)
        {
            var plan = UninstallControlOperation.PlanCore(bytes);
            var step = plan.Steps[0];
            var jobRoot = Path.Combine(Path.GetTempPath(), "ralbevia-control-boundaries-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(jobRoot);
            // The u8 literal gives UTF-8 bytes, and the same bytes are passed to prepare and to
            // every inspection.
            var binding = "synthetic original binding, not native authority"u8.ToArray();
            try
            {
                // Preserve the real immutable original externally. After any
                // physical recovery files exist, classification alone can tell
                // the caller which fresh inventory/ARM/outcome it must redo.
                UninstallControlOperation.PrepareCore(jobRoot, bytes, binding);
                // Captured right after preparation and compared at the end, to show that
                // classification did not rewrite the plan.
                var originalPlanBytes = File.ReadAllBytes(Path.Combine(jobRoot, "control-plan.json"));
                // Ordinal 1 is the directory for Steps[0]; ordinals are 1-based, which is why 0 is
                // later denied.
                var stepDirectory = UninstallControlOperation.StepDirectory(jobRoot, 1);
                Directory.CreateDirectory(stepDirectory);
                // Each inspection follows one more file, giving three progressive states:
                // directory only, armed marker (flag false), then outcome marker (flag true).
                var created = UninstallControlOperation.InspectRecoveryCore(jobRoot, bytes, binding);
                UninstallSingleDataRemoval.Save(Path.Combine(stepDirectory, "armed.json"), UninstallControlOperation.MarkerBytes(plan, 1, false));
                var armed = UninstallControlOperation.InspectRecoveryCore(jobRoot, bytes, binding);
                var armedBytes = File.ReadAllBytes(Path.Combine(stepDirectory, "armed.json"));
                UninstallSingleDataRemoval.Save(Path.Combine(stepDirectory, "outcome.json"), UninstallControlOperation.MarkerBytes(plan, 1, true));
                var outcome = UninstallControlOperation.InspectRecoveryCore(jobRoot, bytes, binding);
                foreach (var (state, stage) in new[] { (created, "created"), (armed, "armed"), (outcome, "outcome") })
                    foreach (var boundary in Enum.GetValues<ControlResumeBoundary>())
                    {
                        // Accepted pairs are created with Created, armed with KernelConfirmed or
                        // Armed, and outcome with OutcomeRecorded; every other pair, for example
                        // armed with Created, must be denied.
                        var stepsKnown = (stage == "created" && boundary == ControlResumeBoundary.Created)
                            || (stage == "armed" && (boundary == ControlResumeBoundary.KernelConfirmed || boundary == ControlResumeBoundary.Armed))
                            || (stage == "outcome" && boundary == ControlResumeBoundary.OutcomeRecorded);
                        var label = "actual journal readback " + stage + " versus " + boundary;
                        // Check(true, ...) only records the label; the pass comes from
                        // BoundaryCore returning without throwing.
                        if (stepsKnown) { NativeControlResumeIO.BoundaryCore(plan, state, step, boundary); Check(true, label + " metadata matches; no native authority"); }
                        else Deny(() => NativeControlResumeIO.BoundaryCore(plan, state, step, boundary), label + " denied");
                    }
                foreach (var boundary in Enum.GetValues<ControlResumeBoundary>())
                    Deny(() => NativeControlResumeIO.BoundaryCore(plan, armed, step, (ControlResumeBoundary)(100 + (int)boundary)), "unknown boundary enum denied " + boundary);

                // A changed inventory is never accepted merely because one
                // derived digest still agrees; all original tuple fields count.
                foreach (var file in new[] { step.Control.File with { Path = step.Control.File.Path + ".foreign" }, step.Control.File with { Volume = "foreign" }, step.Control.File with { FileId = "foreign" }, step.Control.File with { Bytes = step.Control.File.Bytes + 1 }, step.Control.File with { Sha256 = new string('d', 64) } })
                    Deny(() => NativeControlResumeIO.BoundaryCore(plan, armed, step with { Control = step.Control with { File = file } }, ControlResumeBoundary.Armed), "changed complete original step tuple denied " + checks.Count);

                // The manual ordinal and struct-visible exposure state are
                // independent escape hatches; both fail before classification.
                foreach (var ordinal in new[] { 0, -1, plan.Steps.Length + 1 })
                    Deny(() => NativeControlResumeIO.BoundaryCore(plan, armed, step with { Sequence = ordinal }, ControlResumeBoundary.Armed), "outside original ordinal denied " + ordinal);
                Deny(() => NativeControlResumeIO.BoundaryCore(plan, armed with { Progress = armed.Progress with { RemovalAuthorization = "GRANTED" } }, step, ControlResumeBoundary.Armed), "caller metadata grant denied before checkpoint");
                Deny(() => NativeControlResumeIO.BoundaryCore(plan, armed with { Progress = armed.Progress with { PlanSha256 = new string('a', 64) } }, step, ControlResumeBoundary.Armed), "foreign plan digest denied before checkpoint");

                // Both files must be byte-identical after all the classifications above.
                Check(originalPlanBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(jobRoot, "control-plan.json"))) && armedBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(stepDirectory, "armed.json"))), "checkpoint classification preserves actual immutable original plan and ARM bytes");

                // Legacy wire is byte-for-byte the old descriptor. The optional
                // member defaults to pre-verification only when absent.
                var descriptor = new NativeControlCrashInput("ralbevia.synthetic-native-control-crash.v1", "r", "p", "q", "m", "j", "s", "k", "i", ControlResumeBoundary.KernelConfirmed);
                var legacy = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(descriptor);
                Check(!System.Text.Json.JsonDocument.Parse(legacy).RootElement.TryGetProperty(nameof(NativeControlCrashInput.Boundary), out _), "legacy kernel crash descriptor omits new default boundary and preserves old protocol");
                // The other three boundaries must be written and read back unchanged.
                foreach (var boundary in new[] { ControlResumeBoundary.Created, ControlResumeBoundary.Armed, ControlResumeBoundary.OutcomeRecorded })
                {
                    var value = System.Text.Json.JsonSerializer.Deserialize<NativeControlCrashInput>(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(descriptor with { Boundary = boundary }))!;
                    Check(value.Boundary == boundary, "typed added crash descriptor roundtrip " + boundary);
                }
            }
            finally { Directory.Delete(jobRoot, true); }
        }

        // CrashMatrix is handed over as a callback, and its checks add to the shared list.
        PackagePhaseControlChecks.Run(CrashMatrix);
        return new { ResultStatus = "CONTROL_CRASH_BOUNDARY_COMPONENT_PASS", Checks = checks, ManualBoundaryAuthorization = "METADATA_MATCH_NEVER_KERNEL_CONFIRMATION", ProductionRunner = "IMPLEMENTED_WINDOWS_NOT_RUN", OriginalRenewedCreatedArmedKernelOutcomeCrashMatrix = "EIGHT_ORIGINAL_RENEWED_CREATED_ARMED_KERNEL_OUTCOME_IMPLEMENTED_WINDOWS_NOT_RUN", WindowsClaim = "NOT_RUN" };
    }
}
