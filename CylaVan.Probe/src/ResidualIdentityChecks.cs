/*
 * Exercises residual-identity reconciliation against a synthetic original inventory and a real
 * operation journal kept in a temporary directory. Inside the callback handed to
 * IdentityIntentChecks.Run, it builds an inventory of the selected key and certificate plus one
 * preserved foreign key and certificate. It then drives the journal through prepare, an empty
 * first step, arming, a recorded outcome, a second armed step and its outcome, calling
 * ReconcileCore after each stage with different current namespaces. The order matters: each
 * InspectCore snapshot reflects only what earlier journal calls wrote, so moving a step changes
 * which claims are acceptable.
 */
using System.Collections.Generic;

using System.Linq;

using System.Text.Json;

using CylaVan.Installer;

internal static class ResidualIdentityChecks
{
    /// <summary>
    /// Returns a summary only when every check passes; any failed expectation throws an Exception
    /// carrying that check's label, so the returned checks list holds every label in the order it
    /// ran.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // The label is added only after the condition holds, so a failing check never appears in
        // the list.
        void Expect(bool value, string label) { if(!value) throw new Exception(label); checks.Add(label); }
        // Only InvalidDataException counts as a pass; a normal return throws with the label, and
        // any other exception type is not caught and ends the whole run.
        void ExpectInvalid(Action run, string label)
        {
            try { run(); }
            catch(InvalidDataException){ checks.Add(label); return; }
            throw new Exception(label);
        }

        // Run actual same- and cross-algorithm original partitions. The keys are
        // deliberately different: the namespace is not Windows-owner filtered.
        IdentityIntentChecks.Run(intents =>
        {
            // Single() requires the intents to hold exactly one selected key and one selected
            // certificate; otherwise the probe fails with InvalidOperationException.
            var ownKey = intents.Keys.Single().Key;
            var ownCert = intents.Certificates.Single().Certificate;
            // Built from the single preserved key descriptor in the intents, so reconciliation
            // sees the same namespace entry the plan marked for preservation, with every other
            // identity field left null or zero.
            var foreignKey = new NativeKeyIdentity(new NativeKeyDescriptor(intents.PreservedKeys.Single(), "RSA", 0, 0), null, null, null, null, "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
            var foreignCert = new NativeCertificateIdentity(intents.PreservedCertificates.Single(), null, "foreign", null, null, 0, 0, 0);
            // These two-element arrays are the baseline current namespace, own entry first and
            // foreign second; later checks swap in subsets or altered copies.
            var keys = new NativeKeyIdentity[]{ownKey, foreignKey}; var certificates = new NativeCertificateIdentity[]{ownCert, foreignCert};
            // The original inventory includes both the selected and the foreign entries with empty
            // associations; the check that drops the foreign key shows that the foreign entries
            // are required.
            var original = new IdentityInventoryMetadata(keys.Select(k => new KeyInventoryMetadata(k, Array.Empty<IdentityAssociation>(), false, "SYNTHETIC")).ToArray(),
                certificates.Select(c => new CertificateInventoryMetadata(c, Array.Empty<IdentityAssociation>(), "SYNTHETIC")).ToArray(), "SYNTHETIC", "NOT_GRANTED");
            // A GUID in "N" format gives each run its own root, and the finally block deletes it
            // recursively even when a check throws.
            var root = Path.Combine(Path.GetTempPath(), "ralbevia-residual-identities-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root); try
            {
                // PrepareCore writes the operation plan first, and InspectCore then reads it back
                // into the snapshot that every later fresh-state check uses.
                UninstallIdentityOperation.PrepareCore(root, intents, () => { });
                var fresh = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                // With no step directory yet, the full original namespace must reconcile with zero
                // absences and a null interrupted-original flag.
                var clean = UninstallResidualIdentities.ReconcileCore(original, intents, fresh, keys, certificates);
                Expect(clean.AbsentKeys == 0 && clean.AbsentCertificates == 0 && clean.InterruptedOriginalPresent == null, "fresh original whole namespace reconciles before mutation");
                // Before any step is armed, the absence of the selected key or certificate is
                // rejected, not treated as progress.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, new[] { foreignKey }, certificates), "selected key cannot disappear before first armed step");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, keys, new[] { foreignCert }), "selected certificate cannot disappear before first armed step");

                // Creating the step 1 directory without arming it yields a step that
                // reconciliation treats as not yet acting, so the original certificate must still
                // be present.
                var first = UninstallIdentityOperation.StepDirectory(root, 1); Directory.CreateDirectory(first);
                var empty = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Expect(UninstallResidualIdentities.ReconcileCore(original, intents, empty, keys, certificates).InterruptedOriginalPresent == true, "empty first step requires intact original certificate");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, empty, keys, new[] { foreignCert }), "unarmed step cannot reconcile missing original certificate");
                // Arming step 1 opens the uncertainty window: the certificate may be present (flag
                // true) or absent (flag false, one absent certificate), and neither case grants
                // removal or confirms completion.
                UninstallIdentityOperation.ArmExistingCore(root, intents, 1, () => { });
                var armed = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Expect(UninstallResidualIdentities.ReconcileCore(original, intents, armed, keys, certificates).InterruptedOriginalPresent == true,
                    "armed certificate may still be present after pre-call crash");
                var certainty = UninstallResidualIdentities.ReconcileCore(original, intents, armed, keys, new[] { foreignCert });
                Expect(certainty.InterruptedOriginalPresent == false && certainty.AbsentCertificates == 1 &&
                    certainty.RemovalAuthorization == "NOT_GRANTED" && certainty.UninstallCompletion == "NOT_CONFIRMED",
                    "armed plus absence is fresh namespace evidence without actual-removal confirmation");
                // A hidden key cannot be explained by the selected certificate
                // phase, even when a complementary certificate was also absent.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, armed, new[] { foreignKey }, new[] { foreignCert }),
                    "unprocessed private-key suffix cannot disappear with certificate arm");

                // A recorded attempt cannot still claim to be in its pre-call
                // uncertainty window. The apparent present original cert is an
                // impossible/tampered state and cannot define recovery.
                File.WriteAllBytes(Path.Combine(first, "outcome.json"), UninstallIdentityOperation.OutcomeBytes(intents, 1));
                // After step 1's outcome.json is written, the snapshot reports one recorded
                // outcome, and only the certificate-absent namespace is accepted while the key
                // must remain.
                var firstDone = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                var firstRecovery = UninstallResidualIdentities.ReconcileCore(original, intents, firstDone, keys, new[] { foreignCert });
                Expect(firstRecovery.RecordedOutcomes == 1 && firstRecovery.AbsentCertificates == 1 && firstRecovery.AbsentKeys == 0,
                    "recorded certificate prefix requires exact absence while key remains original");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, firstDone, keys, certificates),
                    "recorded terminal contradicting present original certificate denied");

                // Between two actual steps the previous node is the shortest
                // durable prefix. Subsequent absence of the next selected key is
                // not hidden, but is recovery-only until completed evidence.
                UninstallIdentityOperation.ArmCore(root, intents, 2, () => { });
                // Step 2 is armed on top of the recorded step 1, so the key it targets may still
                // be present or already gone.
                var secondPending = UninstallIdentityOperation.InspectCore(root, intents, () => { });
                Expect(UninstallResidualIdentities.ReconcileCore(original, intents, secondPending, keys, new[] { foreignCert }).InterruptedOriginalPresent == true,
                    "second key arm accepts intact original key after certificate absence");
                // Both own entries are absent here, giving one absent key and one absent
                // certificate with the interrupted flag false.
                var secondAbsent = UninstallResidualIdentities.ReconcileCore(original, intents, secondPending, new[] { foreignKey }, new[] { foreignCert });
                Expect(secondAbsent.InterruptedOriginalPresent == false && secondAbsent.AbsentKeys == 1 && secondAbsent.AbsentCertificates == 1,
                    "last armed key absence remains no-grant ambiguous recovery evidence");

                // Recording step 2's outcome completes the local prefix: two outcomes, both
                // selected entries gone, and each preserved foreign entry still required.
                File.WriteAllBytes(Path.Combine(UninstallIdentityOperation.StepDirectory(root,2),"outcome.json"), UninstallIdentityOperation.OutcomeBytes(intents,2));
                var secondDone = UninstallIdentityOperation.InspectCore(root,intents,()=>{});
                var prefix = UninstallResidualIdentities.ReconcileCore(original, intents, secondDone, new[] { foreignKey }, new[] { foreignCert });
                Expect(prefix.RecordedOutcomes == 2 && prefix.RemainingKeys == 1 && prefix.RemainingCertificates == 1 && prefix.PreservedKeys == 1 && prefix.PreservedCertificates == 1 && prefix.CaptureAuthorization == "NOT_GRANTED",
                    "complete local prefix keeps all preserved originals and grants no capture");
                // Once both outcomes are recorded, the selected key still being present
                // contradicts the completed prefix, and a missing foreign key or certificate is
                // rejected too.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, secondDone, keys, new[] { foreignCert }), "terminal key still present rejects completed-prefix claim");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, secondDone, Array.Empty<NativeKeyIdentity>(), new[] { foreignCert }), "missing preserved foreign key denied");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, secondDone, new[] { foreignKey }, Array.Empty<NativeCertificateIdentity>()), "missing preserved foreign certificate denied");

                // Same names are not enough: every separately controlled tuple
                // field is part of the authenticated original identity.
                var keyMutations = new[]
                {
                    ownKey with { UniqueName = "replacement-native-unique" }, ownKey with { SpkiSha256 = new string('f',64) },
                    ownKey with { OwnerAcl = ownKey.OwnerAcl with { OwnerSid = "S-1-5-21-999" } }, ownKey with { ExportPolicy = 1 }
                };
                // Each variant keeps the key's name but changes one of unique name, SPKI hash,
                // owner SID or export policy, and each must be rejected against the armed
                // snapshot.
                foreach(var key in keyMutations) ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, armed, new[] { key, foreignKey }, certificates),
                    "same-name replaced unique/SPKI/owner/export tuple denied");
                var certMutations = new[]
                {
                    ownCert with { Container = "replacement-container" }, ownCert with { Provider = "replacement-provider" },
                    ownCert with { Flags = 0x20 }, ownCert with { SpkiSha256 = new string('f',64) }
                };
                // Same pattern for the certificate: container, provider, flags or SPKI hash
                // changed one at a time, each rejected.
                foreach(var cert in certMutations) ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, armed, keys, new[] { cert, foreignCert }),
                    "same-DER replaced provider/container/flags/SPKI tuple denied");
                // An extra key with a new descriptor name, or an extra certificate with a
                // different SHA-256, is a namespace entry absent from the original and is
                // rejected.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, keys.Concat(new[] { foreignKey with { Descriptor = foreignKey.Descriptor with { Name = "new-foreign" } } }).ToArray(), certificates), "unknown actual key namespace entry denied");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, keys, certificates.Concat(new[] { foreignCert with { Sha256 = new string('5',64) } }).ToArray()), "unknown actual certificate namespace entry denied");
                // Appending a second copy of an own entry produces a duplicate record, rejected
                // for both keys and certificates.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, keys.Concat(new[] { ownKey }).ToArray(), certificates), "duplicate actual key record denied");
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, keys, certificates.Concat(new[] { ownCert }).ToArray()), "duplicate actual certificate record denied");

                // The operation's diagnostic aggregate is intentionally absent
                // here; current actual namespace observation is independent fresh
                // evidence rather than trusted diagnostic inventory.
                var freshVariants = new[]
                {
                    fresh with { RecordedOutcomes=-1 }, fresh with { RecordedOutcomes=3 }, fresh with { PlannedSteps=3 },
                    fresh with { PlanSha256=new string('f',64) }, fresh with { RemovalAuthorization="GRANTED" },
                    fresh with { UninstallCompletion="CONFIRMED" }, fresh with { Status="SUCCESS" },
                    fresh with { InterruptedStep=2,Status="ARMED_NOT_REMOVED_RECOVERY_REQUIRED" }
                };
                // Each variant alters one field of the genuine fresh snapshot, covering
                // out-of-range outcome counts, an extra planned step, a different plan hash, grant
                // or success strings and a mismatched interrupted step, and every one must be
                // rejected.
                foreach(var changed in freshVariants) ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, changed, keys, certificates),
                    "foreign or grant-bearing diagnostic cursor cannot define native recovery");
                // Replacing the binding's UninstallId with a new GUID makes the intents disagree
                // with the prepared plan.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents with { Binding = intents.Binding with { UninstallId = Guid.NewGuid() } }, fresh, keys, certificates),
                    "another uninstall binding cannot reuse original operation plan");
                // An original inventory reduced to its first key drops the preserved foreign key
                // and is rejected.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original with { Keys = new[] { original.Keys[0] } }, intents, fresh, keys, certificates), "original partition cannot omit preserved identity");
                // 4097 repeated copies of the own key must be rejected; the label expects this to
                // fail on size, not on the duplicates.
                ExpectInvalid(() => UninstallResidualIdentities.ReconcileCore(original, intents, fresh, Enumerable.Repeat(ownKey, 4097).ToArray(), certificates), "oversized current key namespace denied before reconciliation");
                // Off Windows, InspectWindows must throw PlatformNotSupportedException even with
                // every argument null; a normal return fails Expect, and any other exception ends
                // the run.
                if(!OperatingSystem.IsWindows()) { var denied=false; try { UninstallResidualIdentities.InspectWindows(null,null,null,null,null,null,null); } catch(PlatformNotSupportedException){denied=true;} Expect(denied,"native residual identity command denies Linux before paths"); }
            }
            finally { Directory.Delete(root, true); }
        }, null);

        // Apart from checks, every field is a fixed string, so a caller reads the pass outcome and
        // the scope markers the same way on every successful run.
        return new
        {
            outcome = "RESIDUAL_IDENTITY_COMPONENT_PASS",
            checks,
            actualCngPlatform = "ACTUAL_P256",
            evidenceScope = "SYNTHETIC",
            privatePersistence = "NOT_RUN",
            operationalReporting = "NOT_IMPLEMENTED",
            installedAdversarial = "NOT_RUN",
            globalAuthorization = "NOT_GRANTED"
        };
    }
}
