/// <summary>
/// Drives the uninstall identity journal through a scripted scenario in a fresh temporary
/// directory. It prepares and arms steps, writes outcome files by hand, and calls InspectCore after
/// each change to check the outcome count, the interrupted step and the status strings. It then
/// tampers with files and intents, and expects InspectCore or the arm methods to throw
/// InvalidDataException. On non-Windows hosts it also checks that the native entry points throw
/// PlatformNotSupportedException. Passing labels are collected in order, and the first failed
/// expectation throws an Exception carrying its label.
/// </summary>
internal static class IdentityExecutionChecks {
    internal static object Run() {
        var checks = new System.Collections.Generic.List<string>();
        // A false value throws straight away, so Run stops at the first failed expectation; only
        // labels that passed reach the returned list.
        void Check(bool value, string label) {
            if (!value) throw new System.Exception(label);
            checks.Add(label);
        }
        // Only InvalidDataException counts as a pass. A normal return throws Exception with the
        // label, and any other exception type is not caught and escapes from Run.
        void Throws(System.Action run, string label) {
            try { run(); } catch (System.IO.InvalidDataException) { checks.Add(label); return; }
            throw new System.Exception(label);
        }
        // The scenario runs as the callback given to IdentityIntentChecks.Run, which supplies the
        // intents used by every call below.
        IdentityIntentChecks.Run((intents) => {
            // A GUID-named root keeps runs apart, and the finally block deletes it even when a
            // check throws partway through.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralbevia-identity-execution-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(root);
            // The plan is built before the try block and is used only to construct the native
            // confirmation in the non-Windows checks.
            var plan = CylaVan.Installer.UninstallIdentityOperation.PlanCore(intents);
            try {
                CylaVan.Installer.UninstallIdentityOperation.PrepareCore(root, intents, () => { });
                // Arming step 1 writes no outcome, so the next inspection must report step 1 as
                // interrupted with zero recorded outcomes.
                CylaVan.Installer.UninstallIdentityOperation.ArmCore(root, intents, 1, () => { });
                string first = CylaVan.Installer.UninstallIdentityOperation.StepDirectory(root, 1);
                string second = CylaVan.Installer.UninstallIdentityOperation.StepDirectory(root, 2);
                var armed = CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Check(armed.RecordedOutcomes == 0 && armed.InterruptedStep == 1, "original ARMED step remains unresolved without actual deletion");
                // With a zero count, the serialized inspection must not contain the
                // RecordedOutcomes property name at all.
                Check(!System.Text.Json.JsonSerializer.Serialize(armed).Contains("RecordedOutcomes"), "zero terminal count preserves original C1504 observation shape");
                // Step 2 cannot be armed while step 1 still has no outcome file.
                Throws(() => CylaVan.Installer.UninstallIdentityOperation.ArmCore(root, intents, 2, () => { }), "key cannot be armed before preceding certificate evidence");
                // The outcome bytes are written directly to the step directory, which simulates a
                // terminal record without any native removal having taken place.
                byte[] firstBytes = CylaVan.Installer.UninstallIdentityOperation.OutcomeBytes(intents, 1);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(first, "outcome.json"), firstBytes);
                var oneTerminalArmed = CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Check(oneTerminalArmed.RecordedOutcomes == 1 && oneTerminalArmed.InterruptedStep is null && oneTerminalArmed.Status == "LOCAL_RECORDED_IDENTITY_OUTCOME_PREFIX_NO_FRESH_NATIVE_PROOF", "even synthetic canonical terminal bytes are diagnostic without native proof");
                Check(oneTerminalArmed.RemovalAuthorization == "NOT_GRANTED" && oneTerminalArmed.UninstallCompletion == "NOT_CONFIRMED", "local outcomes cannot grant removal or completion");
                // Now that step 1 has an outcome, the same call that failed above for step 2 must
                // succeed.
                CylaVan.Installer.UninstallIdentityOperation.ArmCore(root, intents, 2, () => { });
                var oneTerminalGap = CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Check(oneTerminalGap.RecordedOutcomes == 1 && oneTerminalGap.InterruptedStep == 2, "second ARMED step follows terminal prefix without overwriting first");
                Check(System.MemoryExtensions.SequenceEqual<byte>(System.IO.File.ReadAllBytes(System.IO.Path.Combine(first, "outcome.json")), firstBytes), "advancing diagnostic cursor preserves original first outcome bytes");
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(second, "outcome.json"), CylaVan.Installer.UninstallIdentityOperation.OutcomeBytes(intents, 2));
                var complete = CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Check(complete.RecordedOutcomes == 2 && complete.InterruptedStep is null && complete.UninstallCompletion == "NOT_CONFIRMED", "complete local prefix is still no Windows completion proof");
                // Each variant changes one field through a record with-expression, and the
                // existing journal must be rejected when inspected against any of them.
                var foreignIntents = new[] {
                    intents with { DataPhaseSha256 = new string('f', 64) },
                    intents with { Keys = System.Array.Empty<CylaVan.Installer.IdentityKeyIntent>() },
                    intents with { Certificates = System.Array.Empty<CylaVan.Installer.IdentityCertificateIntent>() }
                };
                foreach (var changed in foreignIntents) {
                    Throws(() => CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, changed, () => { }), "terminal prefix cannot migrate to foreign phase or selected identities");
                }
                // Copying step 1's outcome into step 2 must fail, so an outcome is bound to its
                // own step.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(second, "outcome.json"), firstBytes);
                Throws(() => CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { }), "certificate terminal cannot stand in for key terminal");
                // Step 2's correct outcome is restored first, so the only fault left is the
                // missing step 1 outcome.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(second, "outcome.json"), CylaVan.Installer.UninstallIdentityOperation.OutcomeBytes(intents, 2));
                System.IO.File.Delete(System.IO.Path.Combine(first, "outcome.json"));
                Throws(() => CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { }), "terminal suffix after unresolved earlier step rejected");
                // Step 1 is restored, then step 2's armed.json is removed, which leaves an outcome
                // with no arm record behind it.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(first, "outcome.json"), firstBytes);
                System.IO.File.Delete(System.IO.Path.Combine(second, "armed.json"));
                Throws(() => CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { }), "orphan terminal without original ARMED evidence rejected");
                // Recreating step 2 as an empty directory simulates a crash after the directory
                // was created but before it was armed.
                System.IO.Directory.Delete(second, true);
                System.IO.Directory.CreateDirectory(second);
                var partialStep = CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Check(partialStep.RecordedOutcomes == 1 && partialStep.InterruptedStep == 2 && partialStep.Status == "STEP_CREATED_NOT_ARMED_RECOVERY_REQUIRED", "partial second directory records exact crash boundary");
                // ArmExistingCore arms the empty directory that is already there, and a second
                // call on the same step must throw.
                CylaVan.Installer.UninstallIdentityOperation.ArmExistingCore(root, intents, 2, () => { });
                Check(CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { }).InterruptedStep == 2, "existing empty private-step format accepts canonical arm readback");
                Throws(() => CylaVan.Installer.UninstallIdentityOperation.ArmExistingCore(root, intents, 2, () => { }), "existing arm cannot be replaced on retry");
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(second, "outcome.json"), CylaVan.Installer.UninstallIdentityOperation.OutcomeBytes(intents, 2));
                // The callback counts its invocations and appends a space to the outcome file on
                // the second one, so InspectCore must catch content that changes between its
                // reads.
                int calls = 0;
                Throws(() => CylaVan.Installer.UninstallIdentityOperation.InspectCore(root, intents, () => { if (++calls == 2) System.IO.File.AppendAllText(System.IO.Path.Combine(second, "outcome.json"), " "); }), "outcome tampering during fresh evidence callback rejected");
                // Each native entry point is called with null or default arguments and must throw
                // PlatformNotSupportedException; any other exception escapes and fails the run.
                if (!System.OperatingSystem.IsWindows()) {
                    foreach (System.Action nativeCall in new System.Action[] {
                        () => CylaVan.Installer.UninstallIdentityOperation.ApplyWindows(null, null, null, null, null, null, null),
                        () => CylaVan.Installer.UninstallIdentityOperation.ConfirmWindows(null, null, 0, null, () => { }),
                        () => new CylaVan.Installer.NativeIdentityRemovalConfirmation(null, plan.Steps[0], plan.IntentsSha256).RequireWindows(plan.Steps[0], plan.IntentsSha256),
                        () => CylaVan.Installer.NativeIdentitySnapshot.OpenWindows(true),
                    }) {
                        bool denied = false;
                        try { nativeCall(); } catch (System.PlatformNotSupportedException) { denied = true; }
                        Check(denied, "native mutation and confirmation deny Linux before paths or interop");
                    }
                }
            } finally { System.IO.Directory.Delete(root, true); }
        }, null);
        // Only verdict and checks come from the run; every other field is a fixed string.
        return new { verdict = "IDENTITY_EXECUTION_JOURNAL_COMPONENT_PASS", checks, exactOpenTimestampVerification = "ACTUAL_P256", confirmation = "NOT_RUN", before = "IMPLEMENTED_FRESH_SESSION_ONLY", after = "NOT_IMPLEMENTED", invariants = "NOT_RUN", backup = "NOT_RUN", authorization = "NOT_GRANTED" };
    }
}
