/*
 * Runs a self-check of the uninstall control operation and returns the labels of the checks that
 * passed. PackagePhaseControlChecks.Run hands raw intention bytes to a callback. The callback
 * plans the operation, rejects malformed input, and tests parent-identity and residual mapping. It
 * then builds a temporary journal and drives InspectCore through armed, gap, forged, outcome and
 * complete states. Ok and Fails append to one shared list in call order and throw at the first
 * unmet expectation, so Run aborts there. Off Windows, the native entry points must also refuse
 * with PlatformNotSupportedException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CylaVan.Installer;

internal static class ControlOperationChecks {
    internal static object Run() {
        var checks = new List<string>();
        // A false condition throws with the label as message, aborting the whole run; only passing
        // labels reach the list.
        void Ok(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Passes only on InvalidDataException; a normal return throws with the label, and any
        // other exception type escapes uncaught, so a wrong error kind also fails the run.
        void Fails(Action call, string label) {
            try { call(); }
            catch (InvalidDataException) { checks.Add(label); return; }
            throw new Exception(label);
        }
        // The callback's second argument is ignored.
        PackagePhaseControlChecks.Run((raw, _) => {
            var doc = JsonSerializer.Deserialize<ControlRemovalIntents>(raw)!;
            var plan = UninstallControlOperation.PlanCore(raw);
            // Called only for its validation exceptions; the returned bytes are discarded.
            UninstallControlOperation.PlanBytes(raw);
            // Requires exactly eight steps whose Sequence values are 1 through 8 in order.
            Ok(plan.Steps.Length == 8 && plan.Steps.Select(s => s.Sequence).SequenceEqual(Enumerable.Range(1, 8)), "exact semantic candidates have complete deterministic sequence");
            Ok(plan.Steps[^1].Control.Role == "INSTALLATION_CATALOG_LOCK" && plan.Steps[^2].Control.Role == "INSTALLATION_CATALOG" && plan.Steps[^3].Control.Role == "INSTALLATION_REGISTRY", "installation registry and catalog retired after profile controls; catalog lock last");
            Ok(plan.RemovalAuthorization == "NOT_GRANTED" && plan.UninstallCompletion == "NOT_CONFIRMED" && plan.CaptureAuthorization == "NOT_GRANTED", "operation metadata grants no native authority");
            // 0 and 9 sit just outside the 1..8 sequence range, so both must be refused.
            foreach (var illegalSequence in new[]{0,9}) Fails(() => UninstallControlOperation.MarkerBytes(plan, illegalSequence, false), "out of range ARM denied " + illegalSequence);
            var unknown = JsonNode.Parse(raw)!.AsObject(); unknown["HiddenGrant"] = true;
            Fails(() => UninstallControlOperation.PlanCore(JsonSerializer.SerializeToUtf8Bytes(unknown)), "unknown intention property denied");
            // One trailing space leaves the JSON meaning unchanged but alters the bytes, so
            // rejection depends on byte-exact canonical form.
            Fails(() => UninstallControlOperation.PlanCore(raw.Concat(new[]{(byte)' '}).ToArray()), "noncanonical intentions denied");
            // 1048577 is one byte over 1 MiB (1048576).
            Fails(() => UninstallControlOperation.PlanCore(new byte[1048577]), "oversized intentions denied");
            var first = plan.Steps[0].Control.File;
            // Single throws unless exactly one namespace lists the first step's file path.
            var ns = doc.Namespaces.Single(n => n.Entries.Contains(first.Path));
            Ok(NativeRecoveredControlFrame.ParentIdentityCore(doc, ns.Directory.Path) == ns.Directory, "parent identity comes from exact original control namespace");
            // The preserved child carries the namespace directory's own identity, so the parent
            // path is reachable through two sources that agree.
            var overlapping = doc with{PreservedChildren=new[]{new InventoryControlChildDirectory(ns.Directory,"CHILD_DIRECTORY_NOT_RECURSED_NO_CLEANUP_MEMBERSHIP")}};
            Ok(NativeRecoveredControlFrame.ParentIdentityCore(overlapping, ns.Directory.Path) == ns.Directory, "matching namespace and child identity can denote one retained native parent");
            // Same path but a different FileId makes the two sources disagree.
            Fails(() => NativeRecoveredControlFrame.ParentIdentityCore(overlapping with{PreservedChildren=new[]{new InventoryControlChildDirectory(ns.Directory with{FileId="foreign"},"CHILD_DIRECTORY_NOT_RECURSED_NO_CLEANUP_MEMBERSHIP")}}, ns.Directory.Path), "conflicting overlapping child parent identity denied");
            Ok(!NativeRecoveredControlFrame.ResidualEntriesCore(doc, ns, new[]{first}).Contains(first.Path), "pure residual mapping subtracts exact original selected tuple without native confirmation");
            // Three candidates: the selected file with a changed FileId, the first deferred file
            // and the first completed archive file.
            var badResiduals=new[]{first with{FileId="replacement"},doc.Deferred[0].File,doc.CompletedArchives[0].File};
            // checks.Count grows after each pass, so each iteration gets a distinct label.
            foreach (var bad in badResiduals) Fails(() => NativeRecoveredControlFrame.ResidualEntriesCore(doc, ns, new[]{bad}), "foreign deferred archive or changed residual tuple denied " + checks.Count);
            Fails(() => NativeRecoveredControlFrame.ResidualEntriesCore(doc, ns, new[]{first, first}), "duplicate residual tuple denied");

            // A fresh GUID-named directory keeps concurrent or leftover runs apart; the finally
            // block removes it.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-control-operation-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                UninstallControlOperation.PrepareCore(root, raw, null);
                var observed = UninstallControlOperation.InspectCore(root, raw, null);
                Ok(observed.RecordedOutcomes == 0 && !observed.InterruptedStep.HasValue, "empty plan journal records no removal");
                Fails(() => UninstallControlOperation.PrepareCore(root, raw, null), "prepare cannot overwrite existing journal");
                // armed.json in step 1's directory is reused and rewritten by the following cases.
                var armed = Path.Combine(UninstallControlOperation.StepDirectory(root, 1), "armed.json");
                Directory.CreateDirectory(Path.GetDirectoryName(armed)!);
                File.WriteAllBytes(armed, UninstallControlOperation.MarkerBytes(plan, 1, false));
                observed = UninstallControlOperation.InspectCore(root, raw, null);
                Ok(observed.InterruptedStep == 1 && observed.RecordedOutcomes == 0, "ARM alone is interrupted not removed");
                var gap = UninstallControlOperation.StepDirectory(root, 2);
                // Arming step 2 while step 1 has no outcome leaves a gap that inspection must
                // refuse.
                Directory.CreateDirectory(gap); File.WriteAllBytes(Path.Combine(gap, "armed.json"), UninstallControlOperation.MarkerBytes(plan, 2, false));
                Fails(() => UninstallControlOperation.InspectCore(root, raw, null), "unresolved predecessor denies later ARM");
                Directory.Delete(gap, true);
                // Step 1's directory now holds step 2's marker, a mismatch between location and
                // content.
                File.WriteAllBytes(armed, UninstallControlOperation.MarkerBytes(plan, 2, false));
                Fails(() => UninstallControlOperation.InspectCore(root, raw, null), "changed ARM step denied");
                // Restores the valid step 1 marker so the next case changes only one thing.
                File.WriteAllBytes(armed, UninstallControlOperation.MarkerBytes(plan, 1, false));
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(armed)!, "absence.json"), "user assertion");
                Fails(() => UninstallControlOperation.InspectCore(root, raw, null), "self asserted absence record denied");
                File.Delete(Path.Combine(Path.GetDirectoryName(armed)!, "absence.json"));
                // The true flag produces the outcome form of the marker.
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(armed)!, "outcome.json"), UninstallControlOperation.MarkerBytes(plan, 1, true));
                observed = UninstallControlOperation.InspectCore(root, raw, null);
                Ok(observed.RecordedOutcomes == 1 && observed.Status == "LOCAL_MARKERS_NOT_NATIVE_CONFIRMATION" && observed.RemovalAuthorization == "NOT_GRANTED", "even canonical synthetic outcome remains a marker without native proof");
                File.WriteAllText(Path.Combine(root, "foreign"), "x");
                Fails(() => UninstallControlOperation.InspectCore(root, raw, null), "foreign root journal entry denied");
                File.Delete(Path.Combine(root, "foreign"));
                // Arms and records an outcome for steps 2 through 8, so all eight steps carry both
                // markers.
                for (var remaining=2;remaining<=8;remaining++){var directory=UninstallControlOperation.StepDirectory(root,remaining);Directory.CreateDirectory(directory);File.WriteAllBytes(Path.Combine(directory,"armed.json"),UninstallControlOperation.MarkerBytes(plan,remaining,false));File.WriteAllBytes(Path.Combine(directory,"outcome.json"),UninstallControlOperation.MarkerBytes(plan,remaining,true));}
                observed=UninstallControlOperation.InspectCore(root,raw,null);Ok(observed.RecordedOutcomes==8&&observed.InterruptedStep==null&&observed.UninstallCompletion=="NOT_CONFIRMED","complete symbolic journal still never confirms uninstall");
                // The outcome file is replaced with non-marker text to test content checking.
                var changedDir=UninstallControlOperation.StepDirectory(root,8);var outcome=Path.Combine(changedDir,"outcome.json");File.Delete(outcome);File.WriteAllText(outcome,"forged");
                Fails(() => UninstallControlOperation.InspectCore(root,raw,null), "changed outcome denied");
            } finally { Directory.Delete(root, true); }
        });
        // Each native entry point is called with null arguments and must throw
        // PlatformNotSupportedException; any other exception escapes and fails the run.
        if (!OperatingSystem.IsWindows()) foreach (var action in new Action[]{() => NativeControlOperationIO.OpenWindows(null!,null!,null!,null,null!),() => UninstallControlOperation.ApplyWindows(null!,null!,null!,null,null!)}){var denied=false;try{action();}catch(PlatformNotSupportedException){denied=true;}Ok(denied, "actual native operation denies Linux before paths "+checks.Count);}
        // GetConstructors without flags returns only public instance constructors, so zero means
        // none is public.
        Ok(typeof(NativeControlOperationIO).GetConstructors().Length==0,"native journal has no public metadata or callback constructor");
        // The returned status strings are fixed literals; only Checks varies with the run.
        return new{Status="CONTROL_OPERATION_COMPONENT_PASS",Checks=checks,Windows="IMPLEMENTED_WINDOWS_NOT_RUN",Journal="IMPLEMENTED_WINDOWS_NOT_RUN",NativeIo="NOT_IMPLEMENTED",Removal="NOT_RUN"};
    }
}
