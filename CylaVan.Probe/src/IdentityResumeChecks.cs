/*
 * Exercises the uninstall identity resume logic against a temporary operation directory and
 * reports which checks passed. IdentityIntentChecks.Run supplies intents to a callback. The
 * callback builds an original inventory of one selected key and certificate plus one preserved
 * foreign key and certificate. It then moves the directory through prepare, an empty first step,
 * an armed step, a recorded absence, an armed second step and a written outcome, re-inspecting
 * after each change. At each stage it calls StartCore with different lists of identities still
 * present. Every passing check appends its label in order, and the first failure throws with that
 * label, ending the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Installer;
internal static class IdentityResumeChecks
{
    internal static object Run()
    {
        var checks = new List<string>();

        // Throws a plain Exception carrying the label when the condition is false, so one failed
        // check aborts everything; otherwise the label is recorded in `checks`.
        void Ensure(bool value, string label)
        {
            if (!value)
                throw new Exception(label);
            checks.Add(label);
        }

        // Passes only when the action throws InvalidDataException. Other exception types propagate
        // unhandled, and a normal return is turned into a failure carrying the label.
        void ExpectInvalid(Action run, string label)
        {
            try
            {
                run();
            }
            catch (InvalidDataException)
            {
                checks.Add(label);
                return;
            }
            throw new Exception(label);
        }

        IdentityIntentChecks.Run(intents =>
        {
            var key = intents.Keys[0].Key;
            var cert = intents.Certificates[0].Certificate;
            // The foreign key reuses the first preserved key descriptor, so it sits in the
            // original inventory yet is expected to outlive the removal.
            var foreignKey = new NativeKeyIdentity(new NativeKeyDescriptor(intents.PreservedKeys[0], "RSA", 0, 0), null, null, null, null, "OTHER_ALGORITHM_NOT_OPENED_NO_AUTHORITY", null);
            var foreignCert = new NativeCertificateIdentity(intents.PreservedCertificates[0], null, "foreign", null, null, 0, 0, 0);
            // Both selected and foreign identities go into the original inventory, each with no
            // associations, so StartCore must tell removable entries from preserved ones.
            var original = new IdentityInventoryMetadata(new[] { key, foreignKey }.Select(k => new KeyInventoryMetadata(k, Array.Empty<IdentityAssociation>(), false, "SYNTHETIC")).ToArray(), new[] { cert, foreignCert }.Select(c => new CertificateInventoryMetadata(c, Array.Empty<IdentityAssociation>(), "SYNTHETIC")).ToArray(), "SYNTHETIC", "NOT_GRANTED");
            // The GUID in "N" form gives each run its own directory name.
            string op = Path.Combine(Path.GetTempPath(), "ralbevia-identity-resume-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(op);
            try
            {
                UninstallIdentityOperation.PrepareCore(op, intents, () => { });
                var before = UninstallIdentityOperation.InspectCore(op, intents, () => { });
                // With nothing recorded yet and every original identity still present, the cursor
                // must be 0.
                Ensure(UninstallIdentityResume.StartCore(original, intents, before, new[] { key, foreignKey }, new[] { cert, foreignCert }) == 0, "fresh actual-metadata start includes every original selected identity");
                // The selected key is gone, yet no step records handling it, so this must be
                // rejected.
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, before, new[] { foreignKey }, new[] { cert, foreignCert }), "missing unprocessed key cannot be skipped");
                string step1 = UninstallIdentityOperation.StepDirectory(op, 1);
                Directory.CreateDirectory(step1);
                var empty = UninstallIdentityOperation.InspectCore(op, intents, () => { });
                Ensure(UninstallIdentityResume.StartCore(original, intents, empty, new[] { key, foreignKey }, new[] { cert, foreignCert }) == 0, "empty existing first step resumes same original sequence");
                // Dropping the selected certificate while step 1 is only an empty folder must be
                // rejected.
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, empty, new[] { key, foreignKey }, new[] { foreignCert }), "empty step cannot treat absent certificate as native success");
                UninstallIdentityOperation.ArmExistingCore(op, intents, 1, () => { });
                var armed = UninstallIdentityOperation.InspectCore(op, intents, () => { });
                Ensure(UninstallIdentityResume.StartCore(original, intents, armed, new[] { key, foreignKey }, new[] { cert, foreignCert }) == 0, "original ARMED still present is retried with same immutable arm");
                // These bytes are kept so the arm file can be compared after absence recovery.
                byte[] immutable = File.ReadAllBytes(Path.Combine(step1, "armed.json"));
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, armed, new[] { key, foreignKey }, new[] { foreignCert }), "ARMED absent must gain separate absence record before cursor advances");
                UninstallIdentityOperation.RecordAbsenceCore(op, intents, 1, () => { }, () => { });
                var absent = UninstallIdentityOperation.InspectCore(op, intents, () => { });
                // Once absence is recorded for step 1, the certificate may be missing, and the
                // cursor 1 points at the selected key as the next step.
                Ensure(UninstallIdentityResume.StartCore(original, intents, absent, new[] { key, foreignKey }, new[] { foreignCert }) == 1, "reconciled certificate absence advances to still-original key");
                Ensure(File.ReadAllBytes(Path.Combine(step1, "armed.json")).AsSpan().SequenceEqual(immutable), "absence recovery never replaces original arm");
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, absent, new[] { key, foreignKey }, new[] { cert, foreignCert }), "reconciled prefix contradicted by returned original certificate denied");
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, absent, new[] { key }, new[] { foreignCert }), "preserved foreign key must survive restart admission");
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, absent, new[] { key, foreignKey }, Array.Empty<NativeCertificateIdentity>()), "preserved foreign certificate must survive restart admission");
                // `with` copies the key record with only UniqueName changed, and the test requires
                // that this look-alike be rejected.
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, absent, new[] { key with { UniqueName = "same-name-replacement" }, foreignKey }, new[] { foreignCert }), "same-name key replacement cannot supply original removal holder");
                UninstallIdentityOperation.ArmCore(op, intents, 2, () => { });
                var second = UninstallIdentityOperation.InspectCore(op, intents, () => { });
                Ensure(UninstallIdentityResume.StartCore(original, intents, second, new[] { key, foreignKey }, new[] { foreignCert }) == 1, "last key ARMED present starts at exact second original sequence");
                ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, second, new[] { foreignKey }, new[] { foreignCert }), "last missing key remains ambiguous until absence is recorded");
                // The outcome file is written directly, without a call through the operation
                // helper, to complete step 2.
                File.WriteAllBytes(Path.Combine(UninstallIdentityOperation.StepDirectory(op, 2), "outcome.json"), UninstallIdentityOperation.OutcomeBytes(intents, 2));
                var completed = UninstallIdentityOperation.InspectCore(op, intents, () => { });
                // Cursor 2 means both original steps are done, and the counts must show exactly
                // one absence and one outcome.
                Ensure(UninstallIdentityResume.StartCore(original, intents, completed, new[] { foreignKey }, new[] { foreignCert }) == 2 && completed.ReconciledAbsences == 1 && completed.RecordedOutcomes == 1, "complete mixed prefix schedules no further native removals without inventing past proof");
                // Four tampered copies of the inspection cursor: a negative count, an int.MaxValue
                // count, a plan hash of 64 'f' characters, and a granted authorization. Each must
                // raise InvalidDataException.
                foreach (var bad in new[] { completed with { ReconciledAbsences = -1 }, completed with { RecordedOutcomes = int.MaxValue }, completed with { PlanSha256 = new string('f', 64) }, completed with { RemovalAuthorization = "GRANTED" } })
                    ExpectInvalid(() => UninstallIdentityResume.StartCore(original, intents, bad, new[] { foreignKey }, new[] { foreignCert }), "foreign invalid or grant-bearing restart cursor rejected");
                // On Windows this check is skipped and adds no label.
                if (!OperatingSystem.IsWindows())
                {
                    bool refused = false;
                    // All arguments are null, so the refusal must happen before any input is read.
                    try { UninstallIdentityResume.ResumeWindows(null, null, null, null, null, null, null); }
                    catch (PlatformNotSupportedException) { refused = true; }
                    Ensure(refused, "native restart refuses Linux before input or interop");
                }
            }
            finally
            {
                // Recursive delete in finally removes the temporary tree even when a check throws.
                Directory.Delete(op, true);
            }
        }, null);
        // The status strings are fixed literals. Only `checks` reflects what actually ran.
        return new
        {
            proof = "IDENTITY_RESUME_COMPONENT_PASS",
            checks,
            correctnessClasses = "ACTUAL_P256",
            securitySmoke = "SYNTHETIC",
            removalImplementation = "IMPLEMENTED",
            nativeRemovalExecution = "NOT_RUN",
            nativeRegistryMutation = "NOT_RUN",
            removalAuthorization = "NOT_GRANTED",
        };
    }
}
