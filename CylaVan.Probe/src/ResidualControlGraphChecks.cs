/*
 * Checks the residual control graph in two ways. A Windows-only fixture assertion writes a step-1
 * armed marker and compares two residual inspections of the same journal. A platform-neutral Run
 * tests the read-plan partition, its denials and the absent-file test against synthetic package
 * data supplied by PackagePhaseControlChecks.Run. Run's local Guard and Throws helpers share one
 * label list, so a label is added only after its condition held. The first failure ends the run
 * with an exception carrying that label.
 */
using CylaVan.Installer;
using CylaVan.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

internal static class ResidualControlGraphChecks
{
    /// <summary>
    /// Expects a journal whose control-plan.json already exists, arms only step 1 of that plan, and
    /// requires both inspections to agree that nothing is absent and no removal is granted;
    /// expectedOriginals is the held-original count the caller predicts for that state.
    /// </summary>
    internal static void AssertArmedPresentWindows(string recovery, string publisher, string request, string manifest, string journal, string store, byte[] publicKey, string signerPin, int expectedOriginals)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("residual_arm_fixture_requires_windows");
        }
        // The plan is read from the journal itself, so the marker below is built from the same
        // plan the inspections will verify.
        var plan = JsonSerializer.Deserialize<ControlOperationPlan>(File.ReadAllBytes(Path.Combine(journal, "control-plan.json")))!;
        var directory = UninstallControlOperation.StepDirectory(journal, 1);
        // overwrite: true lets the fixture run over a leftover step-1 directory.
        UserPrivateDirectory.CreateWindows(directory, overwrite: true);
        try
        {
            UninstallSingleDataRemoval.Save(Path.Combine(directory, "armed.json"), UninstallControlOperation.MarkerBytes(plan, 1, false));
            var observed = InstallationUninstallResidualRecoveredControls.InspectWindows(recovery, publisher, request, manifest, journal, store, publicKey, signerPin);
            var handoff = InstallationUninstallResidualControlHandoff.InspectWindows(recovery, publisher, request, manifest, journal, store, publicKey, signerPin);
            // The handoff must wrap exactly the residual observation taken just before it, count
            // one delete holder per plan step, and still report no grant and no recreated kernel
            // confirmation.
            if (handoff.Residual != observed
                || handoff.Handoff.ActualDeleteHolders != plan.Steps.Length
                || handoff.Handoff.PreservedDeferredControls != observed.PreservedDeferredControls
                || handoff.Handoff.RemovalAuthorization != "NOT_GRANTED"
                || handoff.OriginalKernelConfirmation != "NOT_RECREATED")
            {
                throw new InvalidDataException("fixture_actual_armed_present_residual_delete_handoff_no_disposition");
            }
            // A second residual inspection must match the first, showing the handoff inspection
            // between them left the originals as they were.
            if (InstallationUninstallResidualRecoveredControls.InspectWindows(recovery, publisher, request, manifest, journal, store, publicKey, signerPin) != observed)
            {
                throw new InvalidDataException("fixture_residual_handoff_disposal_changed_originals");
            }
            // An armed marker with no recorded outcome must leave zero counted absences and the
            // interrupted original present, with every expected original still held.
            if (observed.CurrentAbsencesAfterLocalOutcomes != 0
                || observed.InterruptedOriginalAbsent
                || observed.HeldRemainingOriginals != expectedOriginals
                || observed.RemovalAuthorization != "NOT_GRANTED")
            {
                throw new InvalidDataException("fixture_actual_armed_present_full_residual_resource_no_mutation_grant");
            }
        }
        finally
        {
            // Runs on success and failure alike, so the armed marker never stays in the journal
            // after the assertion.
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// Drives the synthetic checks through PackagePhaseControlChecks.Run, then on non-Windows hosts
    /// confirms every residual entry point refuses the platform. It returns the passed labels with
    /// fixed status strings.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        PackagePhaseControlChecks.Run((bytes, observation) =>
        {
            var doc = JsonSerializer.Deserialize<ControlRemovalIntents>(bytes)!;
            var plan = UninstallControlOperation.PlanCore(bytes);
            // Baseline state: hash of the plan bytes, the plan's step count, zero recorded
            // outcomes and every authorization field left not granted.
            var empty = new ControlOperationObservation("cylavan.control-operation-observation.v1", UninstallPackagePhase.Hash(UninstallControlOperation.PlanBytes(bytes)), plan.Steps.Length, 0, null, "LOCAL_MARKERS_NOT_NATIVE_CONFIRMATION", "NOT_GRANTED", "NOT_CONFIRMED", "NOT_GRANTED");
            // Five accepted states: nothing recorded; one outcome; one outcome with step 2
            // interrupted, with and without preserve; and every step recorded.
            foreach (var replayCase in new[] { (state: empty, preserve: false), (state: empty with { RecordedOutcomes = 1 }, preserve: false), (state: empty with { RecordedOutcomes = 1, InterruptedStep = 2 }, preserve: false), (state: empty with { RecordedOutcomes = 1, InterruptedStep = 2 }, preserve: true), (state: empty with { RecordedOutcomes = plan.Steps.Length }, preserve: false) })
            {
                var read = NativeRecoveredControlFrame.ResidualReadPlanCore(doc, plan, replayCase.state, replayCase.preserve);
                // Rows expected in Item1: recorded outcomes plus one for a preserved interruption,
                // e.g. RecordedOutcomes 1 with preserve true gives 2, leaving all candidate and
                // deferred rows minus 2 in Item2.
                var armed = replayCase.state.RecordedOutcomes + (replayCase.preserve ? 1 : 0);
                Guard(read.Item1.Length == armed && read.Item2.Length == doc.Candidates.Length + doc.Deferred.Length - armed, "synthetic residual read partition matches exact prefix/ARM count " + checks.Count);
                // However far local progress goes, every deferred row stays in the read set and
                // none lands among the progressed rows.
                Guard(doc.Deferred.All(d => read.Item2.Contains(d)) && !read.Item1.Any(p => doc.Deferred.Contains(p)), "deferred and stop-fence originals never omitted by local progress " + checks.Count);
                // Single throws unless exactly one candidate shares the file tuple, so each
                // progressed row must be that very document object, not an equal copy.
                Guard(read.Item1.All(p => ReferenceEquals(p, doc.Candidates.Single(c => c.File == p.File))), "separately decoded plan scopes map back to exact owned document rows " + checks.Count);
            }
            // Preserving an interruption with zero recorded outcomes is rejected; with one
            // outcome, only step 2 may be the interrupted step.
            Throws(() => NativeRecoveredControlFrame.ResidualReadPlanCore(doc, plan, empty, true), "no ARM cannot justify even a proposed current absence");
            Throws(() => NativeRecoveredControlFrame.ResidualReadPlanCore(doc, plan, empty with { RecordedOutcomes = 1, InterruptedStep = 3 }, true), "noncontiguous interrupted absence denied");
            Throws(() => NativeRecoveredControlFrame.ResidualReadPlanCore(doc, plan, empty with { RemovalAuthorization = "GRANTED" }, false), "local progress removal grant denied");
            // The plan hash is recomputed for each altered plan, so these rejections must come
            // from comparing the plan with the document, not from a hash mismatch.
            var changedStep = plan.Steps[0] with { Control = plan.Steps[0].Control with { Role = "OPAQUE_PRESERVED_FILE" } };
            var changedPlan = plan with { Steps = plan.Steps.Select((s, i) => i == 0 ? changedStep : s).ToArray() };
            var changedState = empty with { PlanSha256 = UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(changedPlan)) };
            Throws(() => NativeRecoveredControlFrame.ResidualReadPlanCore(doc, changedPlan, changedState, false), "self hashed changed role plan cannot replace independent full intentions");
            var changedTuple = plan.Steps[0] with { Control = plan.Steps[0].Control with { File = plan.Steps[0].Control.File with { FileId = "forged" } } };
            changedPlan = plan with { Steps = plan.Steps.Select((s, i) => i == 0 ? changedTuple : s).ToArray() };
            changedState = empty with { PlanSha256 = UninstallPackagePhase.Hash(JsonSerializer.SerializeToUtf8Bytes(changedPlan)) };
            Throws(() => NativeRecoveredControlFrame.ResidualReadPlanCore(doc, changedPlan, changedState, false), "self hashed changed original native tuple denied");
            // A GUID-named temp directory keeps concurrent runs apart; the finally block removes
            // it with everything created inside.
            var directory = Path.Combine(Path.GetTempPath(), "ralbevia-residual-control-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var file = Path.Combine(directory, "original");
                File.WriteAllText(file, "still present");
                // AbsentCore must reject a present file and a directory at the same path and
                // accept only a missing path.
                Throws(() => NativeRecoveredDataFrame.AbsentCore(file), "actual present file cannot masquerade as current absence");
                File.Delete(file);
                NativeRecoveredDataFrame.AbsentCore(file);
                Guard(true, "actual temporary absent path is only current filesystem observation not native parent or kernel proof");
                Directory.CreateDirectory(file);
                Throws(() => NativeRecoveredDataFrame.AbsentCore(file), "directory replacing selected original is not an absent file");
                // The first namespace's directory path must resolve back to that namespace's own
                // directory tuple.
                Guard(NativeRecoveredControlFrame.ParentIdentityCore(doc, doc.Namespaces[0].Directory.Path) == doc.Namespaces[0].Directory, "original parent tuple derives from closed approved namespace");
            }
            finally
            {
                Directory.Delete(directory, recursive: true);
            }
        });
        if (!OperatingSystem.IsWindows())
        {
            // Every call passes nulls, so only a platform check made before argument use can yield
            // PlatformNotSupportedException; any other exception escapes and ends the run.
            foreach (var call in new Action[]{ () => NativeRecoveredControlFrame.OpenResidualWindows(null!, null!, null!, null!), () => NativeRecoveredDataFrame.OpenResidualWindows(null!, null!, null!, null!), () => NativeRecoveredIdentityFrame.OpenResidualWindows(null!, null!, null!, null!), () => NativeRecoveredPublisherInputs.OpenResidualWindows(null!, null!, null!, null!, null!), () => NativeRecoveredPackageFrame.OpenResidualWindows(null!, null!, null!, null!, null!), () => InstallationUninstallResidualRecoveredControls.InspectWindows(null!, null!, null!, null!, null!, null!, null!, null!) })
            {
                var denied = false;
                try { call(); } catch (PlatformNotSupportedException) { denied = true; }
                Guard(denied, "residual native graph entry denies Linux before inputs " + checks.Count);
            }
        }
        return new { component = "RESIDUAL_CONTROL_GRAPH_COMPONENT_PASS", checks, result = "IMPLEMENTED_WINDOWS_NOT_RUN", windowsEnd = "NOT_RECREATED", linux = "NOT_IMPLEMENTED", packaging = "NOT_IMPLEMENTED", status = "NOT_RUN" };
        // Records the label only when the condition held; otherwise throws it as the failure
        // message.
        void Guard(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Passes only on InvalidDataException; other exception types propagate, and a call that
        // returns normally fails with the label.
        void Throws(Action call, string label)
        {
            try { call(); } catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
}
