/*
 * Runs a Windows-only end-to-end fixture for native uninstall recovery. Run prepares identity
 * removal intents and an empty identity journal, then starts this same executable as a child with
 * a serialized descriptor and its SHA-256. CrashChild takes that same descriptor path and hash,
 * arms the first certificate step, performs its native delete and exits with code 79 before any
 * outcome is recorded. Run then resumes the interrupted identity operation, from either the
 * original approval or a renewed manifest, seals the identity phase and steps through the package
 * phases, with optional package crash, package apply and control recovery stages. Each stage is
 * gated by Require, and all observations are written once to fixture-identity.json in the evidence
 * directory.
 */
using System.Linq;
using Probe;
using Ralbevia.Probe;

/// <summary>
/// A static holder with no fields: all state for a run lives in locals and in files under the
/// approval's evidence directory. Run and CrashChild share only the descriptor file and its hash.
/// </summary>
internal static class NativeRecoveryIdentityWindowsChecks
{
    /// <summary>
    /// Turns a false condition into an InvalidDataException whose message is the given fixture
    /// code, so a failure names the exact check that broke; a true condition returns with no
    /// effect.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok)
            throw new System.IO.InvalidDataException(code);
    }

    /// <summary>
    /// Produces the 64-character lowercase hex SHA-256 that is used as the descriptor pin passed to
    /// the child and as the plan hash given to package confirmations.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));

    /// <summary>
    /// Writes a new evidence file. CreateNew throws if the path already exists, so a second run
    /// into the same evidence directory fails instead of replacing earlier evidence, and
    /// FileShare.None keeps other openers out while the bytes are written.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        using System.IO.FileStream stream = new(path, System.IO.FileMode.CreateNew,
            System.IO.FileAccess.Write, System.IO.FileShare.None);
        stream.Write(bytes);
        // Flush(true) pushes the bytes through to storage before returning. The crash descriptor
        // written through here is therefore on disk before the child is started and hashes what it
        // reads.
        stream.Flush(true);
    }

    /// <summary>
    /// Returns the anonymous fixture record that it also writes to evidence. The identity crash and
    /// restart always run, and the flags add stages on top of them: renewed switches later calls to
    /// their renewed-manifest variants, lateExpiry waits out the original approval, packageAbsence
    /// or packageResume run the package crash fixture, and packageApply removes packages and
    /// continues into control recovery. controlCrash, controlBoundary, controlLateExpiry,
    /// prepareForSetup and expiryDuringResume pick the control crash variant. issuer and release
    /// are passed only to the renewal, tamper and late control crash fixtures.
    /// </summary>
    internal static object Run(
        NativeRecoveryApprovalPhase approval,
        NativeRecoveryDataPhase data,
        System.Security.Cryptography.ECDsa issuer,
        System.Security.Cryptography.ECDsa release,
        bool renewed,
        bool lateExpiry = false,
        bool packageApply = false,
        bool packageAbsence = false,
        bool packageResume = false,
        bool controlCrash = false,
        CylaVan.Installer.ControlResumeBoundary controlBoundary =
            CylaVan.Installer.ControlResumeBoundary.KernelConfirmed,
        bool controlLateExpiry = false,
        bool prepareForSetup = false,
        bool expiryDuringResume = false)
    {
        // The platform guard comes first, so no intents, directories or evidence files are created
        // on another OS.
        if (!System.OperatingSystem.IsWindows())
            throw new System.PlatformNotSupportedException("native_recovery_identity_fixture_requires_windows");
        // This is where PrepareWindows stores the identity intents. The same path is then passed
        // to every later identity and package call and to the child through the descriptor's
        // IdentityIntents field.
        string intentions = System.IO.Path.Combine(approval.EvidenceDirectory, "identity-intents.json");
        // PrepareWindows takes the request path with its hash, the attempt and the data phase's
        // intents and operation directory. It writes the intents to intentions and returns a
        // receipt with the selected key and certificate counts.
        CylaVan.Installer.IdentityRemovalIntentReceipt intent =
            CylaVan.Installer.UninstallIdentityIntents.PrepareWindows(
                approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                data.IntentsPath, data.OperationDirectory, intentions);
        // The later counts are fixed to this exact inventory of 2 keys and 2 certificates. With
        // any other number the resume and phase checks below would not match.
        Require(intent.Keys == 2 && intent.Certificates == 2,
            "fixture_exact_original_identity_intentions");
        // The identity journal gets its own directory under evidence. The child later opens
        // identity-plan.json and creates step directories inside it, and checks that it lies
        // outside the data directory and the control namespaces.
        string operation = System.IO.Path.Combine(approval.EvidenceDirectory, "identity-operation");
        // The directory must exist before UninstallIdentityOperation.PrepareWindows is given it as
        // the operation root.
        CylaVan.Enroll.EnrollmentOrigin.CreateWindowsDirectory(operation);
        // The operation takes the same inputs as the intents call plus the intents path it wrote,
        // so the plan is bound to those exact intents.
        CylaVan.Installer.IdentityOperationObservation initial =
            CylaVan.Installer.UninstallIdentityOperation.PrepareWindows(
                approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                data.IntentsPath, data.OperationDirectory, intentions, operation);
        // The operation must start with no outcomes, no absences and no interrupted step. Every
        // count checked after the crash assumes exactly one armed step produced by the child.
        Require(initial.InterruptedStep == null && initial.RecordedOutcomes == 0
            && initial.ReconciledAbsences == 0, "fixture_identity_initial_empty_operation");
        // The descriptor carries every path the child needs, with approval.RequestSha256 in its
        // Pin field. CrashChild matches the Protocol string and requires a byte-exact round trip
        // of this serialization.
        byte[] crashInput = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new NativeRecoveryIdentityCrashInput(
                "ralbevia.synthetic-native-identity-crash.v1", approval.RequestPath,
                approval.RequestSha256, approval.AttemptPath, data.IntentsPath,
                data.OperationDirectory, intentions, operation));
        // The descriptor sits beside the other evidence. The child acquires a lease on this parent
        // directory before opening the file.
        string crashInputPath = System.IO.Path.Combine(approval.EvidenceDirectory, "identity-crash-input.json");
        // The bytes written here are the same array hashed into the child's command line, so the
        // pin the child checks matches only this exact content.
        Write(crashInputPath, crashInput);
        // The child reruns the same executable. When it is hosted by dotnet, the assembly path
        // must come first so that the host loads this program rather than treating the flag as a
        // command.
        System.Diagnostics.ProcessStartInfo child = new(System.Environment.ProcessPath)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Under the dotnet host, ProcessPath names the dotnet executable, not this program. The
        // file name is compared without its extension and case-insensitively so that dotnet.exe
        // also matches.
        if (System.IO.Path.GetFileNameWithoutExtension(System.Environment.ProcessPath)
            .Equals("dotnet", System.StringComparison.OrdinalIgnoreCase))
            child.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // The child receives the mode flag, the descriptor path and the lowercase hex hash of the
        // serialized descriptor. CrashChild takes the path and the hash as its two parameters.
        foreach (string argument in new[] {
            "--native-recovery-identity-crash-child", crashInputPath, Hash(crashInput) })
            child.ArgumentList.Add(argument);
        // Process.Start can return null. That case becomes a fixture failure here instead of a
        // null dereference when the pipes are read.
        System.Diagnostics.Process process = System.Diagnostics.Process.Start(child)
            ?? throw new System.IO.InvalidDataException("fixture_identity_child_start");
        // The finally disposes the Process on every exit from this block, including the timeout
        // throw and any failed Require. ExitCode is read inside the block, while the object is
        // still valid.
        try
        {
            // Both pipes are drained asynchronously before the wait. A child that fills one of the
            // pipe buffers would otherwise block, and the wait would time out falsely.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // The timeout is 120,000 ms, which is 2 minutes. On timeout the whole process tree is
            // killed and reaped before the throw, so that no child keeps holding the identity
            // roots.
            if (!process.WaitForExit(120_000))
            {
                // Kill(true) ends the child together with any processes it started.
                process.Kill(true);
                process.WaitForExit();
                // The timeout is reported only after the killed child has been waited on, so
                // nothing is left running when the fixture fails.
                throw new System.IO.InvalidDataException("fixture_owned_identity_child_timeout");
            }
            // The exit code and output are always saved to evidence before the exit check. A wrong
            // exit can then be diagnosed from its stderr.
            var childResult = new { status = process.ExitCode, stdout = stdout.GetAwaiter().GetResult(), stderr = stderr.GetAwaiter().GetResult() };
            Write(System.IO.Path.Combine(approval.EvidenceDirectory, "identity-crash-child.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(childResult));
            // Any other code fails here, including a child that stopped on one of its own fixture
            // codes. Its stderr is already in identity-crash-child.json for diagnosis.
            Require(process.ExitCode == 79, "fixture_actual_native_delete_crash_exit_required");
            // The child must leave no terminal marker for step 00000001. A marker here would mean
            // something recorded an outcome or absence that the crash should have prevented.
            Require(!System.IO.File.Exists(System.IO.Path.Combine(operation, "00000001", "outcome.json"))
                && !System.IO.File.Exists(System.IO.Path.Combine(operation, "00000001", "absence.json")),
                "fixture_crash_has_no_invented_terminal_marker");
            // Stays null unless lateExpiry is set, and goes into the record as
            // expiredNativeRestart.
            NativeRecoveryExpiredObservation expired = null;
            // The expiry wait runs after the crash and before any resume, so the refused ordinary
            // restart sees the interrupted journal the child left.
            if (lateExpiry)
            {
                // Late expiry is tested only alongside a renewal. Without a renewed manifest there
                // would be no way to resume after the approval has expired.
                Require(renewed, "fixture_late_expiry_requires_renewed_mode");
                // WaitAndDeny reads the original request, approvals and rosters again and waits
                // in-process until the latest of their expiries has passed. It can block for up to
                // several minutes.
                expired = NativeRecoveryExpiredWindowsChecks.WaitAndDeny(
                    approval, data, intentions, operation);
            }
            // On the original path the bundle and the renewed receipt stay null and tamperCases
            // stays empty. The record includes them either way, so its shape does not depend on
            // the mode.
            NativeRecoveryRenewalBundle bundle = null;
            CylaVan.Installer.RenewedIdentityResumeReceipt renewedResume = null;
            NativeRecoveryTamperCase[] tamperCases = System.Array.Empty<NativeRecoveryTamperCase>();
            // Both branches assign resume, so the count checks below read one receipt type
            // whichever path ran.
            CylaVan.Installer.IdentityResumeReceipt resume;
            if (renewed)
            {
                // Prepare receives both ECDsa keys and the controlLateExpiry flag. Its bundle's
                // ManifestPath and ManifestSha256 replace the attempt, data and intents inputs in
                // every renewed call that follows.
                bundle = NativeRecoveryRenewedWindowsChecks.Prepare(
                    approval, data, intentions, issuer, release, controlLateExpiry);
                // Tamper cases run before the real renewed resume. Each must be refused without
                // changing the operation, or the resume counts below would shift.
                tamperCases = NativeRecoveryTamperWindowsChecks.Run(
                    approval, bundle, intentions, operation, release);
                // The renewed resume is keyed by the request, the manifest and their hashes,
                // together with the operation directory. It takes none of the attempt, data or
                // intents paths.
                renewedResume = CylaVan.Installer.UninstallIdentityResume.ResumeRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation);
                // The receipt must echo the exact manifest hash that was passed in, so a resume
                // bound to any other manifest fails here.
                Require(renewedResume.ManifestSha256 == bundle.ManifestSha256
                    && renewedResume.UninstallCompletion == "NOT_CONFIRMED"
                    && renewedResume.CaptureAuthorization == "NOT_GRANTED",
                    "fixture_renewed_restart_exact_manifest_no_completion");
                // The inner identity receipt is taken out so that the shared count checks below
                // apply to both paths.
                resume = renewedResume.IdentityOperation;
            }
            else
            {
                // The original path resumes with the same inputs that prepared the operation, plus
                // the operation directory the child armed.
                resume = CylaVan.Installer.UninstallIdentityResume.ResumeWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation);
            }
            // These counts hold for both paths: no earlier outcomes or absences, 1 new absence for
            // the certificate deleted during the crash, and in this session 1 certificate and 2
            // keys removed.
            Require(resume.PreviousLocalOutcomes == 0 && resume.PreviousReconciledAbsences == 0
                && resume.NewReconciledAbsences == 1 && resume.RemovedCertificatesInSession == 1
                && resume.RemovedKeysInSession == 2,
                "fixture_original_restart_actual_absence_and_remaining_native_removal_counts");
            // A completed identity restart must not by itself confirm the uninstall or grant
            // capture.
            Require(resume.UninstallCompletion == "NOT_CONFIRMED"
                && resume.CaptureAuthorization == "NOT_GRANTED",
                "fixture_identity_restart_has_no_whole_completion_grant");
            // The sealed phase is written here, and this path then becomes an input to every
            // package and control call.
            string identityPhasePath = System.IO.Path.Combine(approval.EvidenceDirectory, "identity-phase.json");
            // bundle == null marks the original path for the rest of Run. Each call below has an
            // original form and a Renewed form with matching inputs, and both forms must produce
            // the same counts.
            var phase = bundle == null
                ? CylaVan.Installer.UninstallIdentityPhase.SealWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath)
                : CylaVan.Installer.UninstallIdentityPhase.SealRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath);
            // A fresh seal covers 3 recorded outcomes and 1 reconciled absence, which together
            // account for all 4 selected identities.
            Require(phase.SelectedKeys == 2 && phase.SelectedCertificates == 2
                && phase.RecordedOutcomes == 3 && phase.ReconciledAbsences == 1
                && phase.RemovalAuthorization == "NOT_GRANTED"
                && phase.UninstallCompletion == "NOT_CONFIRMED"
                && phase.CaptureAuthorization == "NOT_GRANTED",
                "fixture_fresh_terminal_identity_checkpoint");
            // The package intents file is written by the call below and is later read back from
            // disk for per-file checks.
            string packageIntentPath = System.IO.Path.Combine(approval.EvidenceDirectory, "package-intents.json");
            // Package intents take the sealed identity phase as an input, so they can only be
            // prepared once that seal has succeeded.
            var packageIntents = bundle == null
                ? CylaVan.Installer.UninstallPackageIntents.PrepareWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath, packageIntentPath)
                : CylaVan.Installer.UninstallPackageIntents.PrepareRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath, packageIntentPath);
            // At least one file must be selected and at least one other version tree preserved.
            // Preparing intents itself removes nothing and grants nothing.
            Require(packageIntents.SelectedFiles > 0
                && packageIntents.PreservedOtherVersionTrees > 0
                && packageIntents.RemovalAuthorization == "NOT_GRANTED"
                && packageIntents.UninstallCompletion == "NOT_CONFIRMED"
                && packageIntents.CaptureAuthorization == "NOT_GRANTED",
                "fixture_package_intents_no_deletion_or_completion");
            // The holder inspection reads the same chain of inputs as the intents, plus the
            // intents file that was just written.
            var packageHolders = bundle == null
                ? CylaVan.Installer.UninstallPackageRemovalHolders.InspectWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath, packageIntentPath)
                : CylaVan.Installer.UninstallPackageRemovalHolders.InspectRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath, packageIntentPath);
            // The holders must cover every selected file and must bind by hash to both the intents
            // document and the identity phase. This ties the holders to exactly these two files.
            Require(packageHolders.Files == packageIntents.SelectedFiles
                && packageHolders.IntentsSha256 == packageIntents.DocumentSha256
                && packageHolders.IdentityPhaseSha256 == phase.DocumentSha256
                && packageHolders.RemovalAuthorization == "NOT_GRANTED"
                && packageHolders.UninstallCompletion == "NOT_CONFIRMED"
                && packageHolders.CaptureAuthorization == "NOT_GRANTED",
                "fixture_exact_original_package_native_holders_no_grant");
            // The package journal gets its own evidence directory, which DirectoryFor also uses to
            // locate the publisher recovery store.
            string packageOperationPath = System.IO.Path.Combine(approval.EvidenceDirectory, "package-operation");
            // The directory must exist before the package operation plans into it. Later checks
            // expect package-plan.json to be its only entry until removal starts.
            CylaVan.Enroll.EnrollmentOrigin.CreateWindowsDirectory(packageOperationPath);
            // Preparing only records the plan. The readback below confirms that nothing was
            // removed.
            var packageOperation = bundle == null
                ? CylaVan.Installer.UninstallPackageOperation.PrepareWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath, packageIntentPath, packageOperationPath)
                : CylaVan.Installer.UninstallPackageOperation.PrepareRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath,
                    packageIntentPath, packageOperationPath);
            // Inspect re-reads the recorded plan from disk with the same inputs, so it can be
            // compared with what Prepare returned.
            var packageOperationRead = bundle == null
                ? CylaVan.Installer.UninstallPackageOperation.InspectWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath, packageIntentPath, packageOperationPath)
                : CylaVan.Installer.UninstallPackageOperation.InspectRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath,
                    packageIntentPath, packageOperationPath);
            // Comparing the prepare result with an independent readback proves that the plan was
            // durable and not merely returned from memory.
            Require(packageOperation == packageOperationRead
                && packageOperation.PlannedFiles == packageIntents.SelectedFiles
                && packageOperation.InterruptedStep == null
                && packageOperation.Status == "PACKAGE_PLAN_RECORDED_NOTHING_REMOVED"
                && packageOperation.RemovalAuthorization == "NOT_GRANTED"
                && packageOperation.UninstallCompletion == "NOT_CONFIRMED",
                "fixture_package_operation_initial_durable_readback_no_removal");
            // WithWindows runs the callback with the package holders open, and its return value
            // becomes publisher. Only context, approved, bytes and heldCurrent are used in this
            // callback.
            var publisher = bundle == null
                ? CylaVan.Installer.UninstallPackageRemovalHolders.WithWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath, packageIntentPath,
                    (context, approved, bytes, holders, heldCurrent, graph) =>
                    {
                        // The publisher recovery is opened in the directory derived from the
                        // package journal path. The using block disposes it before the callback
                        // returns, and later independent inspections reopen the same directory.
                        using (CylaVan.Installer.NativePackagePublisherRecovery recovery =
                            CylaVan.Installer.NativePackagePublisherRecovery.OpenWindows(context, approved, bytes,
                                CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                                heldCurrent))
                        {
                            // The observation reports how many publisher copies were made, along
                            // with the usual grant fields.
                            var observation = recovery.ObserveWindows();
                            // Each current package is expected to yield 4 publisher copies. For
                            // example, 3 current packages must give exactly 12.
                            Require(observation.PublisherCopies == approved.Identity.Packages.CurrentPackages.Length * 4
                                && observation.RemovalAuthorization == "NOT_GRANTED"
                                && observation.UninstallCompletion == "NOT_CONFIRMED"
                                && observation.CaptureAuthorization == "NOT_GRANTED",
                                "fixture_actual_publisher_recovery_copies_no_original_identity_or_grant");
                            // Returned out of WithWindows as publisher. Both the initial and the
                            // terminal residual checks compare their copy counts against it.
                            return observation;
                        }
                    })
                : CylaVan.Installer.UninstallPackageRemovalHolders.WithRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath,
                    packageIntentPath,
                    (context, approved, bytes, holders, heldCurrent, graph) =>
                    {
                        // Same recovery as the original branch, opened from the context of the
                        // renewed manifest.
                        using (CylaVan.Installer.NativePackagePublisherRecovery recovery =
                            CylaVan.Installer.NativePackagePublisherRecovery.OpenWindows(context, approved, bytes,
                                CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                                heldCurrent))
                        {
                            var observation = recovery.ObserveWindows();
                            // The same four-copies-per-current-package rule as on the original
                            // path.
                            Require(observation.PublisherCopies == approved.Identity.Packages.CurrentPackages.Length * 4
                                && observation.RemovalAuthorization == "NOT_GRANTED"
                                && observation.UninstallCompletion == "NOT_CONFIRMED"
                                && observation.CaptureAuthorization == "NOT_GRANTED",
                                "fixture_actual_publisher_recovery_copies_no_original_identity_or_grant");
                            return observation;
                        }
                    });
            // Residual is a local function, so the same inspection runs twice: once now, and after
            // package apply again, when every count should have flipped.
            CylaVan.Installer.PackageResidualObservation Residual() => bundle == null
                ? CylaVan.Installer.UninstallPackageResidual.InspectWindows(
                    approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                    data.IntentsPath, data.OperationDirectory, intentions, operation,
                    identityPhasePath, packageIntentPath, packageOperationPath)
                : CylaVan.Installer.UninstallPackageResidual.InspectRenewedWindows(
                    approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                    bundle.ManifestSha256, operation, identityPhasePath, packageIntentPath,
                    packageOperationPath);
            var residual = Residual();
            // Before any removal, all selected files are still present, none is recorded as
            // absent, no step is pending, and the residual sees the same publisher copies.
            Require(residual.PresentOriginalFiles == packageIntents.SelectedFiles
                && residual.TerminalOriginalAbsences == 0
                && residual.PendingStep == null
                && residual.PublisherCopies == publisher.PublisherCopies
                && residual.RemovalAuthorization == "NOT_GRANTED",
                "fixture_initial_residual_package_no_grants");
            // Absence reconciliation must be refused while no step is armed. The check after it
            // requires that package-plan.json is still the only entry, so the refusal changed
            // nothing.
            bool armDenied = false;
            // Only the exact message package_absence_last_arm_required counts as the expected
            // refusal. Any other exception escapes Run, and a call that returns leaves armDenied
            // false.
            try
            {
                if (bundle == null)
                    CylaVan.Installer.UninstallPackageAbsence.ReconcileWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath);
                else
                    CylaVan.Installer.UninstallPackageAbsence.ReconcileRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath, packageIntentPath,
                        packageOperationPath);
            }
            catch (System.IO.InvalidDataException exception) when (exception.Message == "package_absence_last_arm_required")
            {
                armDenied = true;
            }
            // Entries are compared by file name only, so any extra file or directory in the
            // package journal fails this check.
            Require(armDenied && System.Linq.Enumerable.SequenceEqual(
                System.IO.Directory.GetFileSystemEntries(packageOperationPath)
                    .Select(System.IO.Path.GetFileName), new[] { "package-plan.json" }),
                "fixture_package_absence_without_arm_denied_no_mutation");
            // Sealing the package phase before any removal must fail with an incomplete prefix and
            // must not create the output file.
            string prematurePhasePath = System.IO.Path.Combine(approval.EvidenceDirectory, "package-phase-premature.json");
            // Set only when the seal throws package_phase_incomplete_prefix. A seal that returns
            // counts as a failure.
            bool prematureDenied = false;
            try
            {
                // The seal is aimed at a separate package-phase-premature.json, so the later
                // successful seal to package-phase.json is not blocked by CreateNew-style
                // collisions or leftovers.
                if (bundle == null)
                    CylaVan.Installer.UninstallPackagePhase.SealWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath,
                        prematurePhasePath);
                else
                    CylaVan.Installer.UninstallPackagePhase.SealRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath, prematurePhasePath);
            }
            catch (System.IO.InvalidDataException exception) when (exception.Message == "package_phase_incomplete_prefix")
            {
                prematureDenied = true;
            }
            // Both the refusal and the absence of the output file are required, so a seal that
            // threw after writing would still fail.
            Require(prematureDenied && !System.IO.File.Exists(prematurePhasePath),
                "fixture_package_phase_before_removal_denied_no_output");
            // terminalResidual is filled only by the package apply branch and packageAbsenceCrash
            // only by the package crash branch. Both go into the record, null when their stage did
            // not run.
            CylaVan.Installer.PackageResidualObservation terminalResidual = null;
            object packageAbsenceCrash = null;
            // The package crash fixture runs when either packageAbsence or packageResume is set.
            // It receives every path and, on the renewed path, the manifest and its hash, plus the
            // expected selected-file and publisher-copy counts; packageResume is passed on as its
            // last argument.
            if (packageAbsence || packageResume)
                packageAbsenceCrash = NativePackageCrashWindowsChecks.Run(
                    new NativePackageCrashInput(
                        "ralbevia.synthetic-native-package-crash.v1", approval.RequestPath,
                        approval.RequestSha256, approval.AttemptPath, data.IntentsPath,
                        data.OperationDirectory, intentions, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath,
                        bundle?.ManifestPath, bundle?.ManifestSha256),
                    packageIntents.SelectedFiles, publisher.PublisherCopies,
                    approval.EvidenceDirectory, packageResume);
            // All of these stay null unless packageApply is set. The record keeps them so that
            // every mode produces the same fields.
            CylaVan.Installer.PackageRemovalReceipt packageRemoval = null;
            CylaVan.Installer.RecoveredControlTrustObservation controlTrust = null;
            CylaVan.Installer.ControlRecoveryObservation controlResume = null;
            CylaVan.Installer.PackagePhaseReceipt packageDryRun = null;
            CylaVan.Installer.ControlIntentReceipt controlDryRun = null;
            CylaVan.Installer.ControlRemovalReceipt controlDryRemoval = null;
            CylaVan.Installer.ControlRecoveryReceipt controlReceipt = null;
            // The apply stage first proves inside a removal session that two unauthorized removal
            // attempts are refused, and only then removes packages for real.
            if (packageApply)
            {
                // This first WithWindows pass only exercises denials and must leave the package
                // journal unchanged for ApplyWindows below.
                if (bundle == null)
                    CylaVan.Installer.UninstallPackageRemovalHolders.WithWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath,
                        (context, approved, bytes, holders, heldCurrent, graph) =>
                        {
                            // The forged confirmation and the unarmed delete are both attempted
                            // inside a removal session. Afterwards heldCurrent and each holder's
                            // owner check show that neither denial moved or confirmed any original
                            // file.
                            graph.WithPackageRemovalSessionWindows(bytes, approved.Identity.Packages,
                                packageOperationPath, heldCurrent, () =>
                                {
                                    // PlanCore rebuilds the plan in memory from the held intents
                                    // bytes and the approved package identity. Steps[0] is the
                                    // step both denials aim at.
                                    var plan = CylaVan.Installer.UninstallPackageOperation.PlanCore(bytes,
                                        approved.Identity.Packages);
                                    // The confirmation is built in the test from the right values
                                    // but not from the original registry, so RequireWindows must
                                    // reject it.
                                    var confirmation = new CylaVan.Installer.NativePackageRemovalConfirmation(
                                        graph, plan.Steps[0], plan.IntentsSha256,
                                        Hash(CylaVan.Installer.UninstallPackageOperation.PlanBytes(
                                            bytes, approved.Identity.Packages)));
                                    // Set only on the exact registry message. Any other exception
                                    // escapes, and a RequireWindows that returns normally fails
                                    // the check.
                                    bool forgedDenied = false;
                                    try
                                    {
                                        // The expected step, intents hash and plan hash passed
                                        // here equal those the confirmation was built with. Only
                                        // the missing original registry can therefore cause the
                                        // refusal.
                                        confirmation.RequireWindows(plan.Steps[0], plan.IntentsSha256,
                                            Hash(CylaVan.Installer.UninstallPackageOperation.PlanBytes(
                                                bytes, approved.Identity.Packages)));
                                    }
                                    catch (System.IO.InvalidDataException exception)
                                        when (exception.Message == "package_confirmation_original_registry_required")
                                    {
                                        forgedDenied = true;
                                    }
                                    Require(forgedDenied, "fixture_forged_package_confirmation_denied");
                                    // Set only on package_removal_durable_current_arm_required.
                                    bool deleteDenied = false;
                                    try
                                    {
                                        // Passing null means the delete runs with no durable armed
                                        // step, and it must be denied.
                                        graph.RemoveNextPackageWindows(plan.Steps[0], null);
                                    }
                                    catch (System.IO.InvalidDataException exception)
                                        when (exception.Message == "package_removal_durable_current_arm_required")
                                    {
                                        deleteDenied = true;
                                    }
                                    Require(deleteDenied, "fixture_package_delete_without_arm_denied");
                                    // heldCurrent re-validates the held inputs both before and
                                    // after the owner checks, so nothing held shifted during the
                                    // two denials.
                                    heldCurrent();
                                    // Each holder must still be current for the request's owner
                                    // SID and must not report a confirmed removal.
                                    foreach (CylaVan.Installer.NativeRemovalInventoryFile holder in holders)
                                    {
                                        holder.RequireCurrentWindows(context.Request.OwnerSid);
                                        Require(!holder.RemovalConfirmed,
                                            "fixture_package_denials_preserve_original_owners");
                                    }
                                    // The journal still holds only package-plan.json, so neither
                                    // denial armed or recorded a step.
                                    Require(System.Linq.Enumerable.SequenceEqual(
                                        System.IO.Directory.GetFileSystemEntries(packageOperationPath)
                                            .Select(System.IO.Path.GetFileName), new[] { "package-plan.json" }),
                                        "fixture_package_denials_preserve_plan_only_namespace");
                                    heldCurrent();
                                });
                            // The WithWindows result is discarded here. true only gives the
                            // callback a return value.
                            return true;
                        });
                else
                    CylaVan.Installer.UninstallPackageRemovalHolders.WithRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath, packageIntentPath,
                        (context, approved, bytes, holders, heldCurrent, graph) =>
                        {
                            // This is the renewed-path counterpart of the denial checks above,
                            // bound to the renewed manifest instead of the original approval.
                            graph.WithPackageRemovalSessionWindows(bytes, approved.Identity.Packages,
                                packageOperationPath, heldCurrent, () =>
                                {
                                    var plan = CylaVan.Installer.UninstallPackageOperation.PlanCore(bytes,
                                        approved.Identity.Packages);
                                    // The same confirmation as on the original branch, built from
                                    // values that are correct but not taken from the original
                                    // registry.
                                    var confirmation = new CylaVan.Installer.NativePackageRemovalConfirmation(
                                        graph, plan.Steps[0], plan.IntentsSha256,
                                        Hash(CylaVan.Installer.UninstallPackageOperation.PlanBytes(
                                            bytes, approved.Identity.Packages)));
                                    // As on the original branch, only the registry message counts
                                    // as a refusal.
                                    bool forgedDenied = false;
                                    try
                                    {
                                        confirmation.RequireWindows(plan.Steps[0], plan.IntentsSha256,
                                            Hash(CylaVan.Installer.UninstallPackageOperation.PlanBytes(
                                                bytes, approved.Identity.Packages)));
                                    }
                                    catch (System.IO.InvalidDataException exception)
                                        when (exception.Message == "package_confirmation_original_registry_required")
                                    {
                                        forgedDenied = true;
                                    }
                                    Require(forgedDenied, "fixture_forged_package_confirmation_denied");
                                    bool deleteDenied = false;
                                    try
                                    {
                                        // null again means the delete is attempted without a
                                        // durable armed step.
                                        graph.RemoveNextPackageWindows(plan.Steps[0], null);
                                    }
                                    catch (System.IO.InvalidDataException exception)
                                        when (exception.Message == "package_removal_durable_current_arm_required")
                                    {
                                        deleteDenied = true;
                                    }
                                    Require(deleteDenied, "fixture_package_delete_without_arm_denied");
                                    // The holders are re-validated between the denials and the
                                    // per-holder owner checks, as on the original branch.
                                    heldCurrent();
                                    foreach (CylaVan.Installer.NativeRemovalInventoryFile holder in holders)
                                    {
                                        holder.RequireCurrentWindows(context.Request.OwnerSid);
                                        Require(!holder.RemovalConfirmed,
                                            "fixture_package_denials_preserve_original_owners");
                                    }
                                    // The renewed journal must also still contain only
                                    // package-plan.json.
                                    Require(System.Linq.Enumerable.SequenceEqual(
                                        System.IO.Directory.GetFileSystemEntries(packageOperationPath)
                                            .Select(System.IO.Path.GetFileName), new[] { "package-plan.json" }),
                                        "fixture_package_denials_preserve_plan_only_namespace");
                                    heldCurrent();
                                });
                            return true;
                        });
                // ApplyWindows performs the real package removal once the denial session has
                // closed.
                packageRemoval = bundle == null
                    ? CylaVan.Installer.UninstallPackageOperation.ApplyWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath)
                    : CylaVan.Installer.UninstallPackageOperation.ApplyRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath);
                // Removed files plus removed archives must equal exactly the selected count. Older
                // version trees must survive in full, and they are checked tuple by tuple below.
                Require(packageRemoval.RemovedFiles > 0
                    && packageRemoval.RemovedArchives > 0
                    && packageRemoval.RemovedFiles + packageRemoval.RemovedArchives == packageIntents.SelectedFiles
                    && packageRemoval.PreservedOtherVersionTrees == packageIntents.PreservedOtherVersionTrees
                    && packageRemoval.UninstallCompletion == "NOT_CONFIRMED"
                    && packageRemoval.CaptureAuthorization == "NOT_GRANTED"
                    && packageRemoval.RemovalAuthorization == "NOT_GRANTED",
                    "fixture_native_package_apply_exact_counts_no_whole_completion");
                // The intents are read back from disk because the checks below need the selected
                // paths and the preserved trees, not just their counts.
                byte[] packageIntentBytes = CylaVan.Installer.UninstallSingleDataRemoval.Read(packageIntentPath);
                var packageIntent = System.Text.Json.JsonSerializer.Deserialize<CylaVan.Installer.ManagedPackageRemovalIntents>(packageIntentBytes);
                // Each selected path must now be missing.
                foreach (CylaVan.Installer.InventoryDataFile original in packageIntent.SelectedFiles)
                {
                    bool missing = false;
                    // GetAttributes is used to probe for absence, and only FileNotFoundException
                    // counts as missing. Any other error still fails the fixture.
                    try { System.IO.File.GetAttributes(original.Path); }
                    catch (System.IO.FileNotFoundException) { missing = true; }
                    // A selected file that still exists stops the fixture at its first occurrence.
                    Require(missing, "fixture_selected_package_file_present");
                }
                // Every file of every preserved older version tree is reopened natively and
                // compared with the tuple the intents recorded for it.
                foreach (CylaVan.Installer.InventoryOtherVersionTree preserved in packageIntent.PreservedOtherVersionTrees)
                    foreach (CylaVan.Installer.InventoryDataFile observed in preserved.Files)
                    {
                        using CylaVan.Installer.NativeInventoryFile file =
                            CylaVan.Installer.NativeInventoryFile.OpenWindows(observed.Path, 1024L * 1024 * 1024, false);
                        // The intents bytes are deserialized again for each file, only to read
                        // Binding.OwnerSid.
                        CylaVan.Installer.NativeRotationOriginInventory.CheckOwnerWindows(
                            file, System.Text.Json.JsonSerializer.Deserialize<CylaVan.Installer.ManagedPackageRemovalIntents>(packageIntentBytes).Binding.OwnerSid);
                        // Record equality with the recorded InventoryDataFile means no field of
                        // the observed tuple changed during removal.
                        Require(file.Observation == observed,
                            "fixture_old_version_native_tuple_preserved");
                    }
                // combined-inventory.json is read from the evidence directory so the package
                // identity can be taken from it.
                byte[] packageInventoryBytes = CylaVan.Installer.UninstallSingleDataRemoval.Read(
                    System.IO.Path.Combine(approval.EvidenceDirectory, "combined-inventory.json"));
                // The inventory is re-read from evidence and must hash to the approved value
                // before it is trusted to inspect the terminal operation.
                Require(Hash(packageInventoryBytes) == approval.InventorySha256,
                    "fixture_original_inventory_pin");
                // InspectCore reads the terminal journal directly from the package journal
                // directory using the inventory's package identity. It gets an empty lambda where
                // CrashChild passes Roots to the identity InspectCore.
                var terminalPackageOperation =
                    CylaVan.Installer.UninstallPackageOperation.InspectCore(packageOperationPath,
                        packageIntentBytes,
                        System.Text.Json.JsonSerializer.Deserialize<CylaVan.Installer.UninstallCombinedInventory>(packageInventoryBytes)!.Identity.Packages,
                        () => { });
                // There must be one recorded outcome per selected file and no interrupted step,
                // with completion still unconfirmed.
                Require(terminalPackageOperation.RecordedOutcomes == packageIntents.SelectedFiles
                    && terminalPackageOperation.InterruptedStep == null
                    && terminalPackageOperation.UninstallCompletion == "NOT_CONFIRMED",
                    "fixture_package_terminal_records_metadata_only");
                // The second Residual call sees the state after apply.
                terminalResidual = Residual();
                // The counts are the reverse of the initial residual: no selected file present,
                // every one a terminal absence, and the same publisher copies as before apply.
                Require(terminalResidual.PresentOriginalFiles == 0
                    && terminalResidual.TerminalOriginalAbsences == packageIntents.SelectedFiles
                    && terminalResidual.PendingStep == null
                    && terminalResidual.PublisherCopies == publisher.PublisherCopies
                    && terminalResidual.RemovalAuthorization == "NOT_GRANTED"
                    && terminalResidual.UninstallCompletion == "NOT_CONFIRMED"
                    && terminalResidual.CaptureAuthorization == "NOT_GRANTED",
                    "fixture_terminal_residual_package_no_native_proof_or_grants");
                // package-phase.json and control-intents.json are created by the two calls below
                // and are then inputs to control recovery.
                string packagePhasePath = System.IO.Path.Combine(approval.EvidenceDirectory, "package-phase.json");
                string controlIntentsPath = System.IO.Path.Combine(approval.EvidenceDirectory, "control-intents.json");
                // The seal that was refused before removal now goes ahead, because every planned
                // step has a recorded outcome.
                packageDryRun = bundle == null
                    ? CylaVan.Installer.UninstallPackagePhase.SealWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath,
                        packagePhasePath)
                    : CylaVan.Installer.UninstallPackagePhase.SealRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath, packagePhasePath);
                // Every selected file has a local outcome and none came from reconciling an
                // absence.
                Require(packageDryRun.RecordedOutcomes == packageIntents.SelectedFiles
                    && packageDryRun.ReconciledAbsences == 0
                    && packageDryRun.UninstallCompletion == "NOT_CONFIRMED",
                    "fixture_native_apply_package_phase_exact_counts");
                // Control intents take the sealed package phase as an input, so they can only
                // follow its seal.
                controlDryRun = bundle == null
                    ? CylaVan.Installer.UninstallControlIntents.PrepareWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath,
                        packagePhasePath, controlIntentsPath)
                    : CylaVan.Installer.UninstallControlIntents.PrepareRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath, packagePhasePath,
                        controlIntentsPath);
                // At least one candidate and at least one completed archive are required.
                Require(controlDryRun.Candidates > 0
                    && controlDryRun.CompletedArchives > 0
                    && controlDryRun.RemovalAuthorization == "NOT_GRANTED",
                    "fixture_native_apply_control_intents_semantic_no_grant");
                // The recovery path derives from the control intents path. The pin store and the
                // control journal are in turn named by appending to it.
                string controlRecoveryPath = controlIntentsPath + ".recovery";
                // Recovery copies the control history and captures trust for it. The readback
                // below must equal this result.
                controlResume = bundle == null
                    ? CylaVan.Installer.UninstallControlRecovery.PrepareWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath,
                        packagePhasePath, controlIntentsPath, controlRecoveryPath)
                    : CylaVan.Installer.UninstallControlRecovery.PrepareRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath, packagePhasePath,
                        controlIntentsPath, controlRecoveryPath);
                // Inspect reopens the recovery from disk, so that Prepare's returned value can be
                // compared with a fresh read.
                var readback = bundle == null
                    ? CylaVan.Installer.UninstallControlRecovery.InspectWindows(
                        approval.RequestPath, approval.RequestSha256, approval.AttemptPath,
                        data.IntentsPath, data.OperationDirectory, intentions, operation,
                        identityPhasePath, packageIntentPath, packageOperationPath,
                        packagePhasePath, controlIntentsPath, controlRecoveryPath)
                    : CylaVan.Installer.UninstallControlRecovery.InspectRenewedWindows(
                        approval.RequestPath, approval.RequestSha256, bundle.ManifestPath,
                        bundle.ManifestSha256, operation, identityPhasePath,
                        packageIntentPath, packageOperationPath, packagePhasePath,
                        controlIntentsPath, controlRecoveryPath);
                // Renewal dependencies must be 0 on the original path and exactly 13 on the
                // renewed one. Two verified copied profiles and one candidate copy per control
                // candidate are required on both.
                Require(controlResume == readback && controlResume.TrustCapture != null
                    && controlResume.TrustCapture.Dependencies > 0
                    && controlResume.TrustCapture.RemovalAuthorization == "NOT_GRANTED"
                    && ((bundle == null && controlResume.TrustCapture.RenewalDependencies == 0)
                        || (bundle != null && controlResume.TrustCapture.RenewalDependencies == 13))
                    && controlResume.VerifiedCopiedProfiles == 2
                    && controlResume.CandidateCopies == controlDryRun.Candidates
                    && controlResume.DependencyCopies > 0
                    && controlResume.RemovalAuthorization == "NOT_GRANTED",
                    "fixture_apply_copied_control_history_reopened_no_grants");
                {
                    // From here on the inspections are keyed only by the recovery path, the
                    // request hash and the trust manifest hash, not by the original attempt, data
                    // or identity files.
                    var independentFiles = CylaVan.Installer.InstallationUninstallRecoveredTrust
                        .InspectWindows(CylaVan.Installer.NativeControlTrustCapture.DirectoryFor(controlRecoveryPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256);
                    // This inspection only reads the captured files: the dependency count must
                    // match, signatures must be reported as not verified and the graph as not
                    // admitted.
                    Require(independentFiles.Dependencies == controlResume.TrustCapture.Dependencies
                        && independentFiles.SignatureClosure == "NOT_VERIFIED"
                        && independentFiles.NativeGraphAdmission == "NOT_ADMITTED"
                        && independentFiles.RemovalAuthorization == "NOT_GRANTED"
                        && independentFiles.UninstallCompletion == "NOT_CONFIRMED"
                        && independentFiles.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_independent_pinned_native_inputs_no_original_context_or_grants");
                    // VerifyWindows checks the copied trust, and its result is stored as
                    // controlTrust in the record.
                    controlTrust = CylaVan.Installer.InstallationUninstallRecoveredVerification
                        .VerifyWindows(controlRecoveryPath, approval.RequestSha256,
                            controlResume.TrustCapture.ManifestSha256);
                    // Renewed must agree with whether a bundle was used.
                    Require(controlTrust.VerifiedProfiles == 2
                        && controlTrust.Renewed == (bundle != null)
                        && controlTrust.NativeGraphAdmission == "NOT_ADMITTED"
                        && controlTrust.RemovalAuthorization == "NOT_GRANTED"
                        && controlTrust.UninstallCompletion == "NOT_CONFIRMED",
                        "fixture_independent_copied_crypto_sql_and_renewal_without_original_context");
                    var independentControls = CylaVan.Installer.InstallationUninstallCurrentRecoveredControls
                        .InspectWindows(controlRecoveryPath, approval.RequestSha256,
                            controlResume.TrustCapture.ManifestSha256);
                    // The candidate count must equal the recovery's candidate copies, and the
                    // completed archives must already be absent.
                    Require(independentControls.OriginalFiles > 0
                        && independentControls.Candidates == controlResume.CandidateCopies
                        && independentControls.Renewed == (bundle != null)
                        && independentControls.CompletedArchivesAbsent > 0
                        && independentControls.NativeGraphAdmission == "NOT_ADMITTED"
                        && independentControls.RemovalAuthorization == "NOT_GRANTED"
                        && independentControls.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_current_original_controls_and_stop_fences_held_no_whole_graph_admission");
                    // Each later inspection must match the one before it on Renewed, chaining the
                    // flag through controls, data, identities, publishers and packages.
                    var independentData = CylaVan.Installer.InstallationUninstallCurrentRecoveredData
                        .InspectWindows(controlRecoveryPath, approval.RequestSha256,
                            controlResume.TrustCapture.ManifestSha256);
                    Require(independentData.SelectedOriginalsAbsent > 0
                        && independentData.Renewed == independentControls.Renewed
                        && independentData.NativeGraphAdmission == "NOT_ADMITTED"
                        && independentData.RemovalAuthorization == "NOT_GRANTED"
                        && independentData.UninstallCompletion == "NOT_CONFIRMED"
                        && independentData.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_independent_current_data_absence_and_preserved_originals_no_whole_graph_grants");
                    var independentIdentities = CylaVan.Installer.InstallationUninstallCurrentRecoveredIdentities
                        .InspectWindows(controlRecoveryPath, approval.RequestSha256,
                            controlResume.TrustCapture.ManifestSha256);
                    // At least one selected key and one selected certificate must be seen as
                    // absent.
                    Require(independentIdentities.SelectedKeysAbsent > 0
                        && independentIdentities.SelectedCertificatesAbsent > 0
                        && independentIdentities.Renewed == independentData.Renewed
                        && independentIdentities.NativeGraphAdmission == "NOT_ADMITTED"
                        && independentIdentities.RemovalAuthorization == "NOT_GRANTED"
                        && independentIdentities.UninstallCompletion == "NOT_CONFIRMED"
                        && independentIdentities.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_independent_current_identity_snapshot_preserved_tuples_selected_absence_no_grants");
                    // The publisher inspection also reopens the publisher recovery directory that
                    // the earlier WithWindows callback created.
                    var independentPublisher = CylaVan.Installer.InstallationUninstallRecoveredPublishers
                        .InspectWindows(controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256);
                    Require(independentPublisher.PublisherCopies > 0
                        && independentPublisher.Renewed == independentIdentities.Renewed
                        && independentPublisher.NativeGraphAdmission == "NOT_ADMITTED"
                        && independentPublisher.RemovalAuthorization == "NOT_GRANTED"
                        && independentPublisher.UninstallCompletion == "NOT_CONFIRMED"
                        && independentPublisher.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_independent_actual_publisher_copies_without_original_context_no_package_graph_grants");
                    var independentPackages = CylaVan.Installer.InstallationUninstallCurrentRecoveredPackages
                        .InspectWindows(controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256);
                    // Selected package originals must be absent while at least one original
                    // directory is still held.
                    Require(independentPackages.SelectedOriginalsAbsent > 0
                        && independentPackages.HeldOriginalDirectories > 0
                        && independentPackages.Renewed == independentPublisher.Renewed
                        && independentPackages.NativeGraphAdmission == "NOT_ADMITTED"
                        && independentPackages.RemovalAuthorization == "NOT_GRANTED"
                        && independentPackages.UninstallCompletion == "NOT_CONFIRMED"
                        && independentPackages.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_actual_current_package_directories_selected_absence_preserved_trees_no_delete_authority");
                    // The handoff must hold exactly one delete holder per candidate copy, at least
                    // one of them exclusive.
                    var controlHandoff = CylaVan.Installer.InstallationUninstallRecoveredControlHandoff
                        .InspectWindows(controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256);
                    Require(controlHandoff.ActualDeleteHolders == controlResume.CandidateCopies
                        && controlHandoff.ExclusiveDeleteHolders > 0
                        && controlHandoff.Renewed == independentPackages.Renewed
                        && controlHandoff.NativeGraphAdmission == "NOT_ADMITTED"
                        && controlHandoff.RemovalAuthorization == "NOT_GRANTED"
                        && controlHandoff.UninstallCompletion == "NOT_CONFIRMED"
                        && controlHandoff.CaptureAuthorization == "NOT_GRANTED",
                        "fixture_actual_control_delete_handoff_with_complete_current_resource_no_disposition");
                    // Inspecting the packages a second time must give a result equal to the first.
                    // This shows that disposing of the handoff altered no original control or
                    // current package state.
                    Require(CylaVan.Installer.InstallationUninstallCurrentRecoveredPackages
                        .InspectWindows(controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256)
                        == independentPackages,
                        "fixture_handoff_disposal_preserves_all_original_controls_and_current_graph");
                    using System.Security.Cryptography.ECDsa pinSigning =
                        System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
                    // The pin-signing key exists only in memory. Later reads receive only the
                    // public key and its hash, which shows the pin store reopens without the
                    // private key.
                    byte[] pinPublicKey = pinSigning.ExportSubjectPublicKeyInfo();
                    // The pin hash is computed with UninstallPackagePhase.Hash over the exported
                    // public key.
                    string pinHash = CylaVan.Installer.UninstallPackagePhase.Hash(pinPublicKey);
                    // The pin store and the control journal are placed next to the recovery with
                    // fixed suffixes.
                    string pinPath = controlRecoveryPath + ".control-pin-store";
                    string journalPath = controlRecoveryPath + ".control-operation";
                    // Only this call receives the private pinSigning key. It writes the journal
                    // root and the signed pin store before any control is removed.
                    var signedPreparation = CylaVan.Installer.UninstallControlOperation.PrepareSignedWindows(
                        controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, pinPath, pinSigning, pinHash);
                    // Preparation holds the journal binding hash that the reopen and binding
                    // checks below use.
                    var prepared = signedPreparation.Preparation;
                    // This readback receives only pinPublicKey and pinHash.
                    var signedRead = CylaVan.Installer.UninstallControlOperation.InspectSignedPreparedWindows(
                        controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, pinPath, pinPublicKey, pinHash);
                    // The armed-and-present count is the delete holders plus the deferred
                    // controls. This is every control still held before the signed journal takes
                    // any step.
                    ResidualControlGraphChecks.AssertArmedPresentWindows(
                        controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, pinPath, pinPublicKey, pinHash,
                        controlHandoff.ActualDeleteHolders + controlHandoff.PreservedDeferredControls);
                    // The journal resource is inspected through the pin store with the public key,
                    // before any step is taken.
                    var preparedResource = CylaVan.Installer.InstallationUninstallRecoveredControlJournal.InspectWindows(
                        controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, pinPath, pinPublicKey, pinHash);
                    // A freshly prepared signed journal holds 2 native records and no outcomes.
                    Require(preparedResource.RecordedLocalOutcomes == 0
                        && preparedResource.InterruptedStep == null
                        && preparedResource.HeldNativeRecords == 2
                        && preparedResource.NativeGraphAdmission == "NOT_ADMITTED",
                        "fixture_actual_signed_empty_journal_resource_no_native_progress_grant");
                    // The signed preparation must equal its readback, and the pin store must bind
                    // the same journal hash that the preparation reports.
                    Require(signedPreparation == signedRead
                        && signedPreparation.PinStore.JournalBindingSha256 == prepared.JournalBindingSha256
                        && signedPreparation.PinStore.RemovalAuthorization == "NOT_GRANTED",
                        "fixture_actual_signed_pin_store_published_before_removal_and_reopened_with_public_key_only");
                    // ControlPinStoreChecks receives the same public-key inputs as the readback.
                    ControlPinStoreChecks.AssertPreparedWindows(
                        controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, pinPath, pinPublicKey, pinHash);
                    // This reopen uses the journal binding hash alone, without the pin store or
                    // its key.
                    var reopenedPreparation = CylaVan.Installer.UninstallControlOperation.InspectPreparedWindows(controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, prepared.JournalBindingSha256);
                    // A 64-character binding matches the length of a hex SHA-256. One planned
                    // control per candidate copy is required.
                    Require(prepared == reopenedPreparation
                        && prepared.PlannedControls == controlResume.CandidateCopies
                        && prepared.JournalBindingSha256.Length == 64
                        && prepared.RemovalAuthorization == "NOT_GRANTED"
                        && prepared.UninstallCompletion == "NOT_CONFIRMED",
                        "fixture_actual_journal_root_prepared_before_deletion_reopened_with_separate_known_pin");
                    // The root binding checks reopen the journal through its binding hash, as the
                    // reopen above does.
                    ControlRootBindingChecks.AssertPreparedWindows(controlRecoveryPath,
                        CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                        approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                        journalPath, prepared.JournalBindingSha256);
                    // controlCrash hands removal to the control crash fixtures; otherwise the
                    // signed journal is applied directly here.
                    if (controlCrash)
                    {
                        // The descriptor carries the public key as Base64 alongside its hash, and
                        // the chosen controlBoundary. The private key is not included.
                        var childInput = new NativeControlCrashInput(
                            "ralbevia.synthetic-native-control-crash.v1",
                            controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                            journalPath, pinPath, System.Convert.ToBase64String(pinPublicKey), pinHash,
                            controlBoundary);
                        // controlLateExpiry picks the late-expiry variant, which also gets the
                        // signing keys and the setup and expiry-during-resume flags. Both variants
                        // return a receipt stored as controlCrashReceipt.
                        controlReceipt = controlLateExpiry
                            ? NativeLateControlCrashWindowsChecks.Run(childInput,
                                approval.EvidenceDirectory, controlResume.CandidateCopies,
                                controlHandoff.PreservedDeferredControls, independentPackages.Renewed,
                                issuer, release, prepareForSetup, expiryDuringResume)
                            : NativeControlCrashWindowsChecks.Run(childInput,
                                approval.EvidenceDirectory, controlResume.CandidateCopies,
                                controlHandoff.PreservedDeferredControls, independentPackages.Renewed);
                    }
                    else
                    {
                        // The chained assignment also stores the receipt in controlDryRemoval,
                        // which the record names controlRemovalReceipt.
                        var applied = controlDryRemoval = CylaVan.Installer.UninstallControlOperation.ApplySignedPreparedWindows(controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                            journalPath, pinPath, pinPublicKey, pinHash);
                        // Exactly one control must be removed per candidate copy, with Renewed
                        // still matching the package view.
                        Require(applied.RemovedControls == controlResume.CandidateCopies
                            && applied.Renewed == independentPackages.Renewed
                            && applied.RemovalAuthorization == "NOT_GRANTED"
                            && applied.UninstallCompletion == "NOT_CONFIRMED"
                            && applied.CaptureAuthorization == "NOT_GRANTED",
                            "fixture_actual_ordered_control_kernel_disposition_outcomes_deferred_stop_fences_preserved");
                        // After a full apply the journal is inspected again through the same
                        // public-key pin store.
                        var completedResource = CylaVan.Installer.InstallationUninstallRecoveredControlJournal.InspectWindows(controlRecoveryPath,
                            CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                            approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                            journalPath, pinPath, pinPublicKey, pinHash);
                        // Each removed control adds 2 held native records and 1 step directory.
                        // For example, 5 removals give 2 + 10 = 12 records and 5 directories.
                        Require(completedResource.RecordedLocalOutcomes == applied.RemovedControls
                            && completedResource.InterruptedStep == null
                            && completedResource.HeldNativeRecords == 2 + 2 * applied.RemovedControls
                            && completedResource.HeldStepDirectories == applied.RemovedControls
                            && completedResource.NativeGraphAdmission == "NOT_ADMITTED"
                            && completedResource.RemovalAuthorization == "NOT_GRANTED"
                            && completedResource.UninstallCompletion == "NOT_CONFIRMED",
                            "fixture_actual_signed_complete_local_journal_without_original_control_holders_no_removal_confirmation_grant");
                        // The residual view must show each removed control as a current absence
                        // and the deferred controls still held.
                        var residualControls = CylaVan.Installer.InstallationUninstallResidualRecoveredControls
                            .InspectWindows(controlRecoveryPath,
                                CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                                approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                                journalPath, pinPath, pinPublicKey, pinHash);
                        // The interrupted original must not be reported absent, since a completed
                        // apply leaves no interrupted step.
                        Require(residualControls.CurrentAbsencesAfterLocalOutcomes == applied.RemovedControls
                            && !residualControls.InterruptedOriginalAbsent
                            && residualControls.HeldRemainingOriginals == applied.PreservedDeferredControls
                            && residualControls.PreservedDeferredControls == applied.PreservedDeferredControls
                            && residualControls.NativeGraphAdmission == "NOT_ADMITTED"
                            && residualControls.RemovalAuthorization == "NOT_GRANTED"
                            && residualControls.UninstallCompletion == "NOT_CONFIRMED",
                            "fixture_actual_full_residual_control_data_identity_publisher_package_graph_original_parents_stop_fences_after_control_removal_no_delete_grant");
                        // The residual handoff wraps the same residual view, which must equal
                        // residualControls.
                        var residualHandoff = CylaVan.Installer.InstallationUninstallResidualControlHandoff
                            .InspectWindows(controlRecoveryPath,
                                CylaVan.Installer.NativePackagePublisherRecovery.DirectoryFor(packageOperationPath),
                                approval.RequestSha256, controlResume.TrustCapture.ManifestSha256,
                                journalPath, pinPath, pinPublicKey, pinHash);
                        // After completion the handoff must report zero delete holders. No holder
                        // or kernel confirmation may be rebuilt for originals that are already
                        // gone.
                        Require(residualHandoff.Residual == residualControls
                            && residualHandoff.Handoff.ActualDeleteHolders == 0
                            && residualHandoff.Handoff.ExclusiveDeleteHolders == 0
                            && residualHandoff.Handoff.PreservedDeferredControls == residualControls.PreservedDeferredControls
                            && residualHandoff.Handoff.RemovalAuthorization == "NOT_GRANTED"
                            && residualHandoff.OriginalKernelConfirmation == "NOT_RECREATED",
                            "fixture_completed_residual_handoff_has_no_invented_absent_delete_holder_or_kernel_confirmation");
                    }
                }
            }
            // The status ranks the modes by precedence, from late control expiry first down to the
            // plain original restart. Only the first matching flag names the run.
            var fixture = new
            {
                controlTrust,
                status = controlLateExpiry
                    ? NativeLateControlCrashWindowsChecks.StatusCore(controlBoundary, prepareForSetup, expiryDuringResume)
                    : controlCrash ? "NATIVE_CONTROL_LAST_ARM_ABSENCE_AND_REMAINING_RESUME"
                    : packageAbsence || packageResume ? "NATIVE_PARTIAL_PACKAGE_CRASH_AND_REMAINING_PACKAGE_RESUME"
                    : packageApply ? "NATIVE_PACKAGE_APPLY_COMPLETE_DIRECTORIES_RETAINED"
                    : lateExpiry ? "EXPIRED_NATIVE_IDENTITY_CRASH_AND_RENEWED_RESTART_COMPLETE"
                    : renewed ? "RENEWED_NATIVE_IDENTITY_CRASH_AND_RESTART_COMPLETE"
                    : "ORIGINAL_NATIVE_IDENTITY_CRASH_AND_RESTART_COMPLETE",
                intentions,
                operation,
                prematureNativePackageDenied = prematureDenied,
                controlResume,
                packageDryRun,
                controlDryRun,
                controlRemovalReceipt = controlDryRemoval,
                controlCrashReceipt = controlReceipt,
                packageAbsenceCrash,
                prematureNativePackageArmDenied = armDenied,
                initialPackageResidual = residual,
                packageResidual = terminalResidual,
                packagePublisher = publisher,
                packageRemoval,
                packageOperationPath,
                packageOperation,
                packageHolders,
                packageIntentsPath = packageIntentPath,
                packageIntents,
                identityPhasePath,
                identityPhase = phase,
                expiredNativeRestart = expired,
                crashExit = process.ExitCode,
                resume,
                renewalBundle = bundle,
                renewalTamperCases = tamperCases,
                renewedResume,
                tracingCheck = renewed ? "EXECUTED_SYNTHETIC_FIXTURE" : "NOT_RUN",
                nativeCommit = "NOT_RUN"
            };
            // fixture-identity.json is written only after every check has passed, so a failed run
            // leaves no such file. CreateNew also refuses a second run into the same evidence
            // directory.
            Write(System.IO.Path.Combine(approval.EvidenceDirectory, "fixture-identity.json"),
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(fixture));
            // The record is returned before the finally disposes the process. crashExit was read
            // while the Process object was still valid.
            return fixture;
        }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// Runs in the child process. descriptor is the file Run wrote and pin is Run's hash of it. The
    /// intended end is Environment.Exit(79) right after a confirmed native delete of the first
    /// certificate; every other outcome throws.
    /// </summary>
    internal static void CrashChild(string descriptor, string pin)
    {
        // The platform is checked before any lease or native handle is opened.
        if (!System.OperatingSystem.IsWindows())
            throw new System.PlatformNotSupportedException("native_recovery_identity_child_requires_windows");
        using CylaVan.Installer.NativeDirectoryLease parent =
            CylaVan.Installer.NativeDirectoryLease.AcquireWindows(new[] { System.IO.Path.GetDirectoryName(descriptor)! });
        using CylaVan.Installer.NativeInventoryFile inputFile =
            CylaVan.Installer.NativeInventoryFile.OpenWindows(descriptor, 1024L * 1024, false);
        // The parent passes the SHA-256 of the bytes it wrote as a command-line argument. A
        // descriptor replaced or altered between the write and the child's open is refused before
        // it is parsed.
        Require(inputFile.Sha256 == pin, "fixture_identity_child_descriptor_pin");
        // The bytes are copied from the same open handle whose Sha256 was checked, not read again
        // by path. The parsed content is therefore the content that was pinned.
        using var copied = new System.IO.MemoryStream();
        inputFile.CopyToMemoryWindows(copied);
        byte[] descriptorObservation = copied.ToArray();
        // A JSON null literal deserializes to null and is rejected here with its own code.
        NativeRecoveryIdentityCrashInput input =
            System.Text.Json.JsonSerializer.Deserialize<NativeRecoveryIdentityCrashInput>(descriptorObservation)
            ?? throw new System.IO.InvalidDataException("fixture_identity_child_descriptor");
        // The exact round-trip comparison rejects any descriptor whose bytes differ from the
        // serializer's own output, such as reordered fields, extra whitespace or unknown members.
        // The check needs both this and the SHA-256 pin, because the pin only proves the file is
        // the one the parent wrote.
        Require(input.Protocol == "ralbevia.synthetic-native-identity-crash.v1"
            && System.MemoryExtensions.SequenceEqual(descriptorObservation,
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(input)),
            "fixture_identity_child_encoding");
        // WithRemovalWindows opens the removal context for the request, pin, attempt and data
        // named in the descriptor. The int type argument matches a lambda body that only exits or
        // throws.
        CylaVan.Installer.UninstallIdentityIntents.WithRemovalWindows<int>(input.Request, input.Pin,
            input.Attempt, input.DataIntents, input.DataDirectory, input.IdentityIntents,
            (context, approved, intents, heldCurrent, graph) =>
        {
            // The identity journal must lie outside every observed control namespace and outside
            // the data directory. Otherwise removing those trees could also remove the journal
            // that records the removal.
            CylaVan.Installer.UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                input.IdentityDirectory, approved.Identity.Controls.Namespaces.Select(n => n.Directory.Path)
                    .Append(input.DataDirectory));
            // The descriptor and the identity plan are declared as identity inputs, so the removal
            // graph can tell them apart from the identities it deletes.
            context.RequireIdentityInputPaths(new[]
            {
                descriptor,
                System.IO.Path.Combine(input.IdentityDirectory, "identity-plan.json"),
            });
            using CylaVan.Installer.NativeDirectoryLease directory =
                CylaVan.Installer.NativeDirectoryLease.AcquireWindows(new[] { input.IdentityDirectory });
            using CylaVan.Installer.NativeInventoryFile planFile =
                CylaVan.Installer.NativeInventoryFile.OpenWindows(
                    System.IO.Path.Combine(input.IdentityDirectory, "identity-plan.json"), 1024L * 1024, false);
            // The owner SID is taken from the intents binding. Every owner and private-directory
            // check below enforces it.
            string owner = intents.Binding.OwnerSid;
            // Roots re-validates every held handle, the owner SID on the descriptor and the plan,
            // and the private identity directory. It is passed into InspectCore, and through
            // StepRoots into ArmExistingCore, so each durable step re-checks the same roots before
            // acting.
            void Roots()
            {
                // heldCurrent is supplied by WithRemovalWindows and comes first, so the approved
                // context is re-validated before the local leases and handles.
                heldCurrent();
                parent.RequireCurrentWindows();
                directory.RequireCurrentWindows();
                inputFile.RequireCurrentWindows();
                planFile.RequireCurrentWindows();
                // Owner checks run on both pinned files, so a file whose handle is still current
                // but whose owner differs fails.
                CylaVan.Installer.NativeRotationOriginInventory.CheckOwnerWindows(inputFile, owner);
                CylaVan.Installer.NativeRotationOriginInventory.CheckOwnerWindows(planFile, owner);
                // The identity directory itself must still be a private directory for this owner.
                Ralbevia.Updates.WindowsPrivateDirectory.Validate(input.IdentityDirectory, owner);
            }
            // Roots is called once before the first inspection, so a root that is already stale
            // fails before the plan is read.
            Roots();
            // The inspection receives Roots as its callback, so the roots are re-checked while the
            // journal is read.
            CylaVan.Installer.IdentityOperationObservation initial =
                CylaVan.Installer.UninstallIdentityOperation.InspectCore(input.IdentityDirectory, intents,
                    Roots);
            // The child starts only from an empty journal. Arming on top of existing outcomes
            // would make the parent's expected counts after the crash meaningless.
            Require(initial.RecordedOutcomes == 0 && initial.ReconciledAbsences == 0
                && initial.InterruptedStep == null, "fixture_identity_child_initial_plan");
            // Only the first planned step is touched, and nothing later in the plan is armed.
            CylaVan.Installer.IdentityOperationStep first =
                CylaVan.Installer.UninstallIdentityOperation.PlanCore(intents).Steps[0];
            // The crash must hit a certificate delete. The parent's resume counts depend on this:
            // of the 2 certificates and 2 keys, one certificate is left for reconciliation as an
            // absence, and 1 certificate and 2 keys remain to be removed.
            Require(first.Kind == "CERTIFICATE", "fixture_first_certificate_step");
            // StepDirectory derives the step's folder from its sequence number under the identity
            // directory. The parent then checks the 00000001 folder for terminal markers.
            string path = CylaVan.Installer.UninstallIdentityOperation.StepDirectory(
                input.IdentityDirectory, first.Sequence);
            // These paths are registered as identity inputs before the step directory is created.
            // The removal graph can then tell them apart from the identities it removes.
            context.RequireIdentityInputPaths(new[]
            {
                System.IO.Path.Combine(path, "armed.json"),
                System.IO.Path.Combine(path, "outcome.json"),
            });
            // The step directory is created only after its file paths are registered, and it is
            // leased at once so it cannot be swapped before arming.
            CylaVan.Windows.UserPrivateDirectory.CreateWindows(path, true);
            using CylaVan.Installer.NativeDirectoryLease stepDirectory =
                CylaVan.Installer.NativeDirectoryLease.AcquireWindows(new[] { path });
            // Arming the first step writes its armed.json durably before any delete. The crash
            // that follows therefore leaves an armed step with no outcome, which is what the
            // parent later requires to find.
            CylaVan.Installer.UninstallIdentityOperation.ArmExistingCore(input.IdentityDirectory,
                intents, first.Sequence, StepRoots);
            using CylaVan.Installer.NativeInventoryFile armedFile =
                CylaVan.Installer.NativeInventoryFile.OpenWindows(
                    System.IO.Path.Combine(path, "armed.json"), 1024L * 1024, false);
            // armed.json must belong to the same owner as the other held files before the delete.
            CylaVan.Installer.NativeRotationOriginInventory.CheckOwnerWindows(armedFile, owner);
            // StepRoots is a local function, so it is declared after its first use inside
            // ArmExistingCore; C# allows this. Beyond Roots, it also pins the step directory lease
            // and that directory's private ACL.
            void StepRoots()
            {
                // StepRoots repeats every check in Roots before adding its own.
                Roots();
                stepDirectory.RequireCurrentWindows();
                Ralbevia.Updates.WindowsPrivateDirectory.Validate(path, owner);
            }
            // StepRoots runs once more after arming, so the step directory and its ACL are checked
            // right before the delete.
            StepRoots();
            // The armed record itself is confirmed still current immediately before the delete.
            armedFile.RequireCurrentWindows();
            // The delete and its confirmation run against the intents hash recomputed from the
            // same intents. Any mismatch throws before the exit, so an exit with 79 implies that
            // the native delete and its check both ran.
            graph.RemoveNextIdentityWindows(first)
                .RequireWindows(first, CylaVan.Installer.UninstallIdentityOperation.PlanCore(intents)
                    .IntentsSha256);
            // Exit code 79 is the signal the parent requires in order to tell a deliberate crash
            // after the delete from any other failure. Exiting here means no outcome.json or
            // absence.json is written for step 00000001, which is the interrupted state the
            // restart must reconcile.
            System.Environment.Exit(79);
            // This line is never reached on a normal exit. It makes the lambda's int result
            // type-check, and it turns an unexpected return from Exit into a failure.
            throw new System.IO.InvalidDataException("fixture_exit_returned");
        });
        // This throw is reached only if WithRemovalWindows returns without the process having
        // exited. The child must never finish normally.
        throw new System.IO.InvalidDataException("fixture_identity_child_did_not_crash");
    }
}
