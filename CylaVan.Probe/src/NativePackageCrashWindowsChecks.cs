/*
 * Runs a native crash-and-recovery scenario for package removal on Windows, in two processes. Run
 * serializes the input to a descriptor in the evidence directory and relaunches the current
 * executable with the descriptor path and its SHA-256. In that child, CrashChild arms step 1,
 * removes the first package file and exits with code 79 before writing an outcome. The parent then
 * checks each stage against exact counts and NOT_GRANTED or NOT_CONFIRMED markers: partial state,
 * optional reconcile, resume, refused retries, phase sealing, control intents, control recovery,
 * independent inspections and a signed control disposition. Any failed check throws
 * InvalidDataException with the check's code.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Updates;

/// <summary>
/// Every check here throws on mismatch, so a run that returns from Run has passed all of them in
/// order.
/// </summary>
internal static class NativePackageCrashWindowsChecks
{
    /// <summary>
    /// Turns a failed condition into an InvalidDataException whose message is the code. Some
    /// callers in this class match expected refusals by comparing the exception message text, so a
    /// code must stay exactly the same string.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok)
        {
            throw new InvalidDataException(code);
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the bytes as lowercase hexadecimal, which is 64 characters. The same
    /// string form goes onto the child command line, where the child compares it with the
    /// descriptor's pin.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Creates a new evidence file and flushes it through to disk. FileMode.CreateNew throws if the
    /// file already exists, so each evidence directory can hold only one run's input and child
    /// result.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    }

    /// <summary>
    /// selected is the number of original package files selected for removal, and copies is the
    /// expected publisher copy count, which must stay the same at every stage. With autoResume set,
    /// the explicit reconcile step is skipped and the first Resume must reconcile the crashed step
    /// itself.
    /// </summary>
    internal static object Run(
        NativePackageCrashInput input,
        int selected,
        int copies,
        string evidenceDirectory,
        bool autoResume = false)
    {
        // Each of the three local helpers picks the classic overload when input.Manifest is null
        // and the renewed overload otherwise. The renewed overloads take Manifest and ManifestPin
        // in place of Attempt and the data and identity intents, so both modes run the same
        // sequence of checks.
        PackageResidualObservation Inspect()
        {
            return input.Manifest == null
                ? UninstallPackageResidual.InspectWindows(
                    input.Request,
                    input.Pin,
                    input.Attempt,
                    input.DataIntents,
                    input.DataDirectory,
                    input.IdentityIntents,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory)
                : UninstallPackageResidual.InspectRenewedWindows(
                    input.Request,
                    input.Pin,
                    input.Manifest,
                    input.ManifestPin,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory);
        }

        PackageAbsenceReceipt Reconcile()
        {
            return input.Manifest == null
                ? UninstallPackageAbsence.ReconcileWindows(
                    input.Request,
                    input.Pin,
                    input.Attempt,
                    input.DataIntents,
                    input.DataDirectory,
                    input.IdentityIntents,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory)
                : UninstallPackageAbsence.ReconcileRenewedWindows(
                    input.Request,
                    input.Pin,
                    input.Manifest,
                    input.ManifestPin,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory);
        }

        PackageResumeReceipt Resume()
        {
            return input.Manifest == null
                ? UninstallPackageResume.ResumeWindows(
                    input.Request,
                    input.Pin,
                    input.Attempt,
                    input.DataIntents,
                    input.DataDirectory,
                    input.IdentityIntents,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory)
                : UninstallPackageResume.ResumeRenewedWindows(
                    input.Request,
                    input.Pin,
                    input.Manifest,
                    input.ManifestPin,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory);
        }

        // The local functions above are only declarations, so this platform check is the first
        // statement that runs.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("native_package_crash_fixture_requires_windows");
        }

        var inputPath = Path.Combine(evidenceDirectory, "package-crash-input.json");
        // The same byte array is both written and hashed, so the hash passed to the child
        // describes exactly the file content on disk.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(input);
        Write(inputPath, bytes);
        // The child is the same executable as the current process. Both output streams are
        // redirected so they can be captured as evidence.
        var startInfo = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // When the host is dotnet, the assembly path is passed as the first argument.
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!)
            .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            // Location is the assembly running this code, so the dotnet host launches this same
            // program rather than treating the next argument as the assembly.
            startInfo.ArgumentList.Add(System.Reflection.Assembly
                .GetExecutingAssembly().Location);
        }

        // Arguments go in a fixed order: the child-mode switch, the descriptor path, then its
        // lowercase SHA-256 hex.
        foreach (var value in new[]
        {
            "--native-recovery-package-crash-child",
            inputPath,
            Hash(bytes)
        })
        {
            startInfo.ArgumentList.Add(value);
        }

        using var child = Process.Start(startInfo)
            ?? throw new InvalidDataException("fixture_package_child_start");
        // Both streams are read asynchronously before waiting on the process. A child that fills
        // one pipe buffer would otherwise block while the parent waits for it to exit.
        var output = child.StandardOutput.ReadToEndAsync();
        var error = child.StandardError.ReadToEndAsync();
        // The wait is 120 seconds. On timeout the whole process tree is killed and reaped before
        // throwing, so no child is left holding directory leases or file handles.
        if (!child.WaitForExit(120000))
        {
            child.Kill(entireProcessTree: true);
            child.WaitForExit();
            throw new InvalidDataException("fixture_owned_package_child_timeout");
        }

        // The captured output is read only after the process has exited, when both reads have
        // finished. It is written to evidence before the exit code is checked, so a wrong exit
        // still leaves a record behind.
        var childResult = new { child.ExitCode, Stdout = output.GetAwaiter().GetResult(), Stderr = error.GetAwaiter().GetResult() };
        Write(Path.Combine(evidenceDirectory, "package-crash-child.json"), JsonSerializer.SerializeToUtf8Bytes(childResult));
        // 79 is the code CrashChild passes to Environment.Exit right after the first package
        // removal. Any other code means the child ended somewhere else, including its
        // did_not_crash exception path.
        Require(child.ExitCode == 79, "fixture_actual_package_delete_crash_exit_required");
        // Step 1's directory must contain exactly one entry, armed.json. If outcome.json or any
        // other file were present, the crash did not land between removal and outcome recording.
        var arming = UninstallPackageOperation.StepDirectory(input.PackageDirectory, 1);
        Require(Directory.GetFileSystemEntries(arming)
            .Select(Path.GetFileName)
            .SequenceEqual(new[] { "armed.json" }),
            "fixture_package_crash_no_terminal_marker");
        // The crash leaves step 1 pending with its original already gone and nothing yet recorded
        // as terminal. With selected = 4, three original files must still be present.
        var partial = Inspect();
        Require(partial.PendingStep == 1 &&
            partial.PendingOriginalPresent == false &&
            partial.TerminalOriginalAbsences == 0 &&
            partial.PresentOriginalFiles == selected - 1 &&
            partial.PublisherCopies == copies,
            "fixture_fresh_last_arm_actual_package_absence");
        // Both stay null when autoResume is set, and they are returned that way in the result.
        PackageAbsenceReceipt? absence = null;
        PackageResidualObservation? absenceResidual = null;
        if (!autoResume)
        {
            // Reconcile must record the missing step-1 original as one reconciled absence with no
            // local outcomes. It must not raise any grant or completion marker.
            absence = Reconcile();
            Require(absence.ReconciledStep == 1 &&
                absence.LocalOutcomes == 0 &&
                absence.ReconciledAbsences == 1 &&
                absence.RemovalAuthorization == "NOT_GRANTED" &&
                absence.UninstallCompletion == "NOT_CONFIRMED" &&
                absence.CaptureAuthorization == "NOT_GRANTED",
                "fixture_native_package_absence_reconciled_no_removal_proof");
            // After reconcile, no step is pending and exactly one original counts as a terminal
            // absence. The other selected - 1 originals and the publisher copies must be
            // untouched.
            absenceResidual = Inspect();
            Require(absenceResidual.PendingStep == null &&
                absenceResidual.TerminalOriginalAbsences == 1 &&
                absenceResidual.PresentOriginalFiles == selected - 1 &&
                absenceResidual.PublisherCopies == copies,
                "fixture_fresh_reconciled_package_residual_admission");
        }
        // Resume removes the remaining originals. The crashed step's absence is counted as
        // previous (1) after an explicit reconcile, or as new (1) when autoResume skipped it. With
        // selected = 4, files plus archives removed in this session must total 3, with at least
        // one archive.
        var resumed = Resume();
        Require(resumed.PreviousLocalOutcomes == 0 &&
            resumed.PreviousReconciledAbsences == (autoResume ? 0 : 1) &&
            resumed.NewReconciledAbsences == (autoResume ? 1 : 0) &&
            resumed.RemovedFilesInSession + resumed.RemovedArchivesInSession == selected - 1 &&
            resumed.RemovedArchivesInSession > 0 &&
            resumed.RemovalAuthorization == "NOT_GRANTED" &&
            resumed.UninstallCompletion == "NOT_CONFIRMED" &&
            resumed.CaptureAuthorization == "NOT_GRANTED",
            "fixture_remaining_package_native_resume_exact_counts_no_grants");
        // After resume, every selected original must be a terminal absence and none may still be
        // present.
        var resumedResidual = Inspect();
        Require(resumedResidual.PendingStep == null &&
            resumedResidual.TerminalOriginalAbsences == selected &&
            resumedResidual.PresentOriginalFiles == 0 &&
            resumedResidual.PublisherCopies == copies,
            "fixture_fresh_terminal_remaining_package_admission");
        // The sealed absence record is captured before the retry, so the retry can be shown not to
        // rewrite it.
        var absencePath = Path.Combine(arming, "absence.json");
        var terminalAbsence = File.ReadAllBytes(absencePath);
        var lastRetryBlocked = false;
        // A second Reconcile must be refused with exactly package_absence_last_arm_required. Any
        // other exception propagates. A normal return leaves lastRetryBlocked false, which fails
        // the check below.
        try
        {
            Reconcile();
        }
        catch (InvalidDataException exception)
            when (exception.Message == "package_absence_last_arm_required")
        {
            lastRetryBlocked = true;
        }
        // The absence file must also be byte-for-byte identical after the refused retry.
        Require(lastRetryBlocked &&
            terminalAbsence.AsSpan().SequenceEqual(File.ReadAllBytes(absencePath)),
            "fixture_package_absence_retry_no_overwrite");
        // A second Resume must change nothing. It sees the selected - 1 outcomes recorded by the
        // first resume and the single reconciled absence, and removes no files or archives.
        var retry = Resume();
        Require(retry.PreviousLocalOutcomes == selected - 1 &&
            retry.PreviousReconciledAbsences == 1 &&
            retry.NewReconciledAbsences == 0 &&
            retry.RemovedFilesInSession == 0 &&
            retry.RemovedArchivesInSession == 0 &&
            retry.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_package_resume_retry_no_mutation_or_completion");
        var phasePath = Path.Combine(evidenceDirectory, "package-phase.json");
        var controlPath = Path.Combine(evidenceDirectory, "control-intents.json");
        // Sealing writes the package phase to phasePath, which is read back below. Its counts must
        // cover every selected original: selected - 1 recorded outcomes plus one reconciled
        // absence. With selected = 4 that is 3 + 1.
        var phase = input.Manifest == null
            ? UninstallPackagePhase.SealWindows(
                input.Request,
                input.Pin,
                input.Attempt,
                input.DataIntents,
                input.DataDirectory,
                input.IdentityIntents,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath)
            : UninstallPackagePhase.SealRenewedWindows(
                input.Request,
                input.Pin,
                input.Manifest,
                input.ManifestPin,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath);
        Require(phase.RecordedOutcomes == selected - 1 &&
            phase.ReconciledAbsences == 1 &&
            phase.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_package_terminal_checkpoint_no_whole_completion");
        // The exact sealed bytes are kept so that the finally block can put them back after the
        // file has been changed on purpose.
        var exactPhase = File.ReadAllBytes(phasePath);
        var tamperedControl = Path.Combine(evidenceDirectory, "control-intents-tampered-phase.json");
        var tamperDenied = false;
        // Appending one newline makes the phase file differ from what was sealed, which the
        // preparation must notice.
        File.AppendAllText(phasePath, "\n");
        // Preparation against the altered phase must be refused with exactly
        // control_intents_exact_package_phase_required. Any other exception still propagates,
        // after the finally block has run.
        try
        {
            if (input.Manifest == null)
            {
                UninstallControlIntents.PrepareWindows(
                    input.Request,
                    input.Pin,
                    input.Attempt,
                    input.DataIntents,
                    input.DataDirectory,
                    input.IdentityIntents,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory,
                    phasePath,
                    tamperedControl);
            }
            else
            {
                UninstallControlIntents.PrepareRenewedWindows(
                    input.Request,
                    input.Pin,
                    input.Manifest,
                    input.ManifestPin,
                    input.IdentityDirectory,
                    input.Phase,
                    input.PackageIntents,
                    input.PackageDirectory,
                    phasePath,
                    tamperedControl);
            }
        }
        catch (InvalidDataException exception)
            when (exception.Message == "control_intents_exact_package_phase_required")
        {
            tamperDenied = true;
        }
        finally
        {
            // Restoring the exact phase is required whether or not preparation threw. The real
            // preparation below must read the sealed bytes.
            File.WriteAllBytes(phasePath, exactPhase);
        }
        // The refusal must happen before any output is written, so the alternate control file must
        // not exist.
        Require(tamperDenied && !File.Exists(tamperedControl),
            "fixture_control_intents_changed_phase_denied_before_output");
        // This is the real preparation against the restored phase, writing its intents to
        // controlPath.
        var controlIntent = input.Manifest == null
            ? UninstallControlIntents.PrepareWindows(
                input.Request,
                input.Pin,
                input.Attempt,
                input.DataIntents,
                input.DataDirectory,
                input.IdentityIntents,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath,
                controlPath)
            : UninstallControlIntents.PrepareRenewedWindows(
                input.Request,
                input.Pin,
                input.Manifest,
                input.ManifestPin,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath,
                controlPath);
        Require(controlIntent.Candidates > 0 &&
            controlIntent.CompletedArchives > 0 &&
            controlIntent.RemovalAuthorization == "NOT_GRANTED" &&
            controlIntent.UninstallCompletion == "NOT_CONFIRMED" &&
            controlIntent.CaptureAuthorization == "NOT_GRANTED",
            "fixture_control_intents_actual_terminal_graph_no_removal_grant");

        // controlRecoveryPath is also the base for later derived paths: the trust capture
        // directory, the .control-pin-store directory and the .control-operation path.
        var controlRecoveryPath = controlPath + ".recovery";
        var controlRecovery = input.Manifest == null
            ? UninstallControlRecovery.PrepareWindows(
                input.Request,
                input.Pin,
                input.Attempt,
                input.DataIntents,
                input.DataDirectory,
                input.IdentityIntents,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath,
                controlPath,
                controlRecoveryPath)
            : UninstallControlRecovery.PrepareRenewedWindows(
                input.Request,
                input.Pin,
                input.Manifest,
                input.ManifestPin,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath,
                controlPath,
                controlRecoveryPath);
        // The recovery is reopened from disk with the same inputs, so the check below can require
        // the reopened result to compare equal to the prepared one.
        var controlRecoveryReopened = input.Manifest == null
            ? UninstallControlRecovery.InspectWindows(
                input.Request,
                input.Pin,
                input.Attempt,
                input.DataIntents,
                input.DataDirectory,
                input.IdentityIntents,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath,
                controlPath,
                controlRecoveryPath)
            : UninstallControlRecovery.InspectRenewedWindows(
                input.Request,
                input.Pin,
                input.Manifest,
                input.ManifestPin,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                input.PackageDirectory,
                phasePath,
                controlPath,
                controlRecoveryPath);
        // Renewal dependencies must be 0 without a manifest and 13 with one. Candidate copies must
        // match the candidates counted by the control intents.
        Require(controlRecovery == controlRecoveryReopened &&
            controlRecovery.TrustCapture is not null &&
            controlRecovery.TrustCapture.Dependencies > 0 &&
            controlRecovery.TrustCapture.RemovalAuthorization == "NOT_GRANTED" &&
            controlRecovery.TrustCapture.UninstallCompletion == "NOT_CONFIRMED" &&
            (input.Manifest == null
                ? controlRecovery.TrustCapture.RenewalDependencies == 0
                : controlRecovery.TrustCapture.RenewalDependencies == 13) &&
            controlRecovery.VerifiedCopiedProfiles == 2 &&
            controlRecovery.CandidateCopies == controlIntent.Candidates &&
            controlRecovery.DependencyCopies > 0 &&
            controlRecovery.RemovalAuthorization == "NOT_GRANTED" &&
            controlRecovery.UninstallCompletion == "NOT_CONFIRMED" &&
            controlRecovery.CaptureAuthorization == "NOT_GRANTED",
            "fixture_control_recovery_exact_reopen_signed_history_no_grants");

        // From here on, inspections receive only the recovery path, the pin and the captured
        // manifest hash, and no request or intents. This one reads the trust capture directory
        // derived from the recovery path.
        var capturedTrust = InstallationUninstallRecoveredTrust.InspectWindows(
            NativeControlTrustCapture.DirectoryFor(controlRecoveryPath),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        // The dependency count must match the capture, while signature closure stays NOT_VERIFIED
        // and graph admission NOT_ADMITTED.
        Require(capturedTrust.Dependencies == controlRecovery.TrustCapture.Dependencies &&
            capturedTrust.SignatureClosure == "NOT_VERIFIED" &&
            capturedTrust.NativeGraphAdmission == "NOT_ADMITTED" &&
            capturedTrust.RemovalAuthorization == "NOT_GRANTED" &&
            capturedTrust.UninstallCompletion == "NOT_CONFIRMED" &&
            capturedTrust.CaptureAuthorization == "NOT_GRANTED",
            "fixture_independent_pinned_native_inputs_no_original_context_or_grants");
        // Verification must find two profiles, and its Renewed flag must agree with whether
        // input.Manifest is set.
        var verifiedTrust = InstallationUninstallRecoveredVerification.VerifyWindows(
            controlRecoveryPath,
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(verifiedTrust.VerifiedProfiles == 2 &&
            verifiedTrust.Renewed == (input.Manifest != null) &&
            verifiedTrust.NativeGraphAdmission == "NOT_ADMITTED" &&
            verifiedTrust.RemovalAuthorization == "NOT_GRANTED" &&
            verifiedTrust.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_independent_copied_crypto_sql_and_renewal_without_original_context");
        var currentControls = InstallationUninstallCurrentRecoveredControls.InspectWindows(
            controlRecoveryPath,
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        // Each later inspection must report the same Renewed value as the one before it. By
        // transitivity they all agree with input.Manifest.
        Require(currentControls.OriginalFiles > 0 &&
            currentControls.Candidates == controlRecovery.CandidateCopies &&
            currentControls.Renewed == (input.Manifest != null) &&
            currentControls.CompletedArchivesAbsent > 0 &&
            currentControls.NativeGraphAdmission == "NOT_ADMITTED" &&
            currentControls.RemovalAuthorization == "NOT_GRANTED" &&
            currentControls.CaptureAuthorization == "NOT_GRANTED",
            "fixture_current_original_controls_and_stop_fences_held_no_whole_graph_admission");
        var currentData = InstallationUninstallCurrentRecoveredData.InspectWindows(
            controlRecoveryPath,
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(currentData.SelectedOriginalsAbsent > 0 &&
            currentData.Renewed == currentControls.Renewed &&
            currentData.NativeGraphAdmission == "NOT_ADMITTED" &&
            currentData.RemovalAuthorization == "NOT_GRANTED" &&
            currentData.UninstallCompletion == "NOT_CONFIRMED" &&
            currentData.CaptureAuthorization == "NOT_GRANTED",
            "fixture_independent_current_data_absence_and_preserved_originals_no_whole_graph_grants");
        var currentIdentities = InstallationUninstallCurrentRecoveredIdentities.InspectWindows(
            controlRecoveryPath,
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(currentIdentities.SelectedKeysAbsent > 0 &&
            currentIdentities.SelectedCertificatesAbsent > 0 &&
            currentIdentities.Renewed == currentData.Renewed &&
            currentIdentities.NativeGraphAdmission == "NOT_ADMITTED" &&
            currentIdentities.RemovalAuthorization == "NOT_GRANTED" &&
            currentIdentities.UninstallCompletion == "NOT_CONFIRMED" &&
            currentIdentities.CaptureAuthorization == "NOT_GRANTED",
            "fixture_independent_current_identity_snapshot_preserved_tuples_selected_absence_no_grants");
        // The publisher recovery directory comes from input.PackageDirectory through the same
        // DirectoryFor call that CrashChild used to open recovery.
        var authenticatedPublishers = InstallationUninstallRecoveredPublishers.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(authenticatedPublishers.PublisherCopies > 0 &&
            authenticatedPublishers.Renewed == currentIdentities.Renewed &&
            authenticatedPublishers.NativeGraphAdmission == "NOT_ADMITTED" &&
            authenticatedPublishers.RemovalAuthorization == "NOT_GRANTED" &&
            authenticatedPublishers.UninstallCompletion == "NOT_CONFIRMED" &&
            authenticatedPublishers.CaptureAuthorization == "NOT_GRANTED",
            "fixture_independent_actual_publisher_copies_without_original_context_no_package_graph_grants");
        var currentPackages = InstallationUninstallCurrentRecoveredPackages.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(currentPackages.SelectedOriginalsAbsent > 0 &&
            currentPackages.HeldOriginalDirectories > 0 &&
            currentPackages.Renewed == authenticatedPublishers.Renewed &&
            currentPackages.NativeGraphAdmission == "NOT_ADMITTED" &&
            currentPackages.RemovalAuthorization == "NOT_GRANTED" &&
            currentPackages.UninstallCompletion == "NOT_CONFIRMED" &&
            currentPackages.CaptureAuthorization == "NOT_GRANTED",
            "fixture_actual_current_package_directories_selected_absence_preserved_trees_no_delete_authority");
        // Handoff must report one actual delete holder per candidate copy, and at least one
        // exclusive holder.
        var handoff = InstallationUninstallRecoveredControlHandoff.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(handoff.ActualDeleteHolders == controlRecovery.CandidateCopies &&
            handoff.ExclusiveDeleteHolders > 0 &&
            handoff.Renewed == currentPackages.Renewed &&
            handoff.NativeGraphAdmission == "NOT_ADMITTED" &&
            handoff.RemovalAuthorization == "NOT_GRANTED" &&
            handoff.UninstallCompletion == "NOT_CONFIRMED" &&
            handoff.CaptureAuthorization == "NOT_GRANTED",
            "fixture_actual_control_delete_handoff_with_complete_current_resource_no_disposition");
        // Inspecting packages again after the handoff must give a result equal to the earlier one,
        // so the handoff disposal altered nothing in the current package view.
        var handoffPreserved = InstallationUninstallCurrentRecoveredPackages.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256);
        Require(handoffPreserved == currentPackages,
            "fixture_handoff_disposal_preserves_all_original_controls_and_current_graph");
        // A fresh P-256 key is made for each run and disposed when Run returns. Only its
        // SubjectPublicKeyInfo bytes and their hash are used for the reopening calls below.
        using var controlOperationKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var operationPublicKey = controlOperationKey.ExportSubjectPublicKeyInfo();
        var expectedPublicKeyHash = UninstallPackagePhase.Hash(operationPublicKey);
        var pinStoreDirectory = controlRecoveryPath + ".control-pin-store";
        var operationPath = controlRecoveryPath + ".control-operation";
        // Preparation is signed with the private key. Every later call receives only the public
        // key and its expected hash.
        var signedPreparation = UninstallControlOperation.PrepareSignedWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            controlOperationKey,
            expectedPublicKeyHash);
        var preparation = signedPreparation.Preparation;
        var signedPreparationReopened = UninstallControlOperation.InspectSignedPreparedWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        // The expected count is the actual delete holders plus the preserved deferred controls
        // from the handoff.
        ResidualControlGraphChecks.AssertArmedPresentWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash,
            handoff.ActualDeleteHolders + handoff.PreservedDeferredControls);
        var armedControlJournal = InstallationUninstallRecoveredControlJournal.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        // Before any disposition, the signed journal must record no outcomes and no interrupted
        // step, and hold exactly 2 native records.
        Require(armedControlJournal.RecordedLocalOutcomes == 0 &&
            armedControlJournal.InterruptedStep == null &&
            armedControlJournal.HeldNativeRecords == 2 &&
            armedControlJournal.NativeGraphAdmission == "NOT_ADMITTED",
            "fixture_actual_signed_empty_journal_resource_no_native_progress_grant");
        // The signed preparation reopened with only the public key must compare equal to the
        // original. Its pin store must carry the same journal binding hash as the inner
        // preparation.
        Require(signedPreparation == signedPreparationReopened &&
            signedPreparation.PinStore.JournalBindingSha256 == preparation.JournalBindingSha256 &&
            signedPreparation.PinStore.RemovalAuthorization == "NOT_GRANTED",
            "fixture_actual_signed_pin_store_published_before_removal_and_reopened_with_public_key_only");
        ControlPinStoreChecks.AssertPreparedWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        // This reopening is authenticated by the journal binding hash rather than by the key.
        var preparationReopened = UninstallControlOperation.InspectPreparedWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            preparation.JournalBindingSha256);
        // A length of 64 matches a SHA-256 in hexadecimal. Planned controls must equal the
        // candidate copies.
        Require(preparation == preparationReopened &&
            preparation.PlannedControls == controlRecovery.CandidateCopies &&
            preparation.JournalBindingSha256.Length == 64 &&
            preparation.RemovalAuthorization == "NOT_GRANTED" &&
            preparation.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_actual_journal_root_prepared_before_deletion_reopened_with_separate_known_pin");
        ControlRootBindingChecks.AssertPreparedWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            preparation.JournalBindingSha256);
        // The disposition must remove exactly one control per candidate copy and must still leave
        // the removal and completion markers ungranted.
        var disposition = UninstallControlOperation.ApplySignedPreparedWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        Require(disposition.RemovedControls == controlRecovery.CandidateCopies &&
            disposition.Renewed == currentPackages.Renewed &&
            disposition.RemovalAuthorization == "NOT_GRANTED" &&
            disposition.UninstallCompletion == "NOT_CONFIRMED" &&
            disposition.CaptureAuthorization == "NOT_GRANTED",
            "fixture_actual_ordered_control_kernel_disposition_outcomes_deferred_stop_fences_preserved");
        var completeControlJournal = InstallationUninstallRecoveredControlJournal.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        // Each removed control adds two held native records and one step directory to the base of
        // 2. For example, 5 removed controls give 12 records and 5 step directories.
        Require(completeControlJournal.RecordedLocalOutcomes == disposition.RemovedControls &&
            completeControlJournal.InterruptedStep == null &&
            completeControlJournal.HeldNativeRecords == 2 + (2 * disposition.RemovedControls) &&
            completeControlJournal.HeldStepDirectories == disposition.RemovedControls &&
            completeControlJournal.NativeGraphAdmission == "NOT_ADMITTED" &&
            completeControlJournal.RemovalAuthorization == "NOT_GRANTED" &&
            completeControlJournal.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_actual_signed_complete_local_journal_without_original_control_holders_no_removal_confirmation_grant");
        var residualControls = InstallationUninstallResidualRecoveredControls.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        // After disposition, every removed control must show as currently absent, and the held
        // remaining originals must equal the preserved deferred controls.
        Require(residualControls.CurrentAbsencesAfterLocalOutcomes == disposition.RemovedControls &&
            !residualControls.InterruptedOriginalAbsent &&
            residualControls.HeldRemainingOriginals == disposition.PreservedDeferredControls &&
            residualControls.PreservedDeferredControls == disposition.PreservedDeferredControls &&
            residualControls.NativeGraphAdmission == "NOT_ADMITTED" &&
            residualControls.RemovalAuthorization == "NOT_GRANTED" &&
            residualControls.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_actual_full_residual_control_data_identity_publisher_package_graph_original_parents_stop_fences_after_control_removal_no_delete_grant");
        var residualHandoff = InstallationUninstallResidualControlHandoff.InspectWindows(
            controlRecoveryPath,
            NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
            input.Pin,
            controlRecovery.TrustCapture.ManifestSha256,
            operationPath,
            pinStoreDirectory,
            operationPublicKey,
            expectedPublicKeyHash);
        // The residual handoff must embed the same residual view and report no delete holders at
        // all, and the original kernel confirmation must be NOT_RECREATED.
        Require(residualHandoff.Residual == residualControls &&
            residualHandoff.Handoff.ActualDeleteHolders == 0 &&
            residualHandoff.Handoff.ExclusiveDeleteHolders == 0 &&
            residualHandoff.Handoff.PreservedDeferredControls == residualControls.PreservedDeferredControls &&
            residualHandoff.Handoff.RemovalAuthorization == "NOT_GRANTED" &&
            residualHandoff.OriginalKernelConfirmation == "NOT_RECREATED",
            "fixture_completed_residual_handoff_has_no_invented_absent_delete_holder_or_kernel_confirmation");
        // AbsenceSeal and AbsenceResidual are null in autoResume mode. WholeUninstallCompletion is
        // reported as NOT_RUN because no whole uninstall is attempted.
        return new
        {
            VerifiedTrust = verifiedTrust,
            CrossProcessClaim = "NATIVE_PARTIAL_PACKAGE_CRASH_AND_REMAINING_PACKAGE_RESUME",
            ControlRecovery = controlRecovery,
            ChangedPhaseDenied = tamperDenied,
            PhaseCommitment = phase,
            ControlIntentPreparation = controlIntent,
            ControlDisposition = disposition,
            ChildCrash = childResult,
            PartialObservation = partial,
            AbsenceSeal = absence,
            AbsenceResidual = absenceResidual,
            ResumeReceipt = resumed,
            PostAbsenceResidual = resumedResidual,
            TerminalResidual = retry,
            DuplicateAbsenceDenied = lastRetryBlocked,
            AutoResume = autoResume,
            WholeUninstallCompletion = "NOT_RUN",
        };
    }

    /// <summary>
    /// This is the child side, meant to end the process with exit code 79. It returns control to
    /// the caller only by throwing.
    /// </summary>
    internal static void CrashChild(string descriptor, string pin)
    {
        if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("native_package_child_requires_windows"); }
        // A lease on the descriptor's parent directory is held for the child's lifetime.
        // CheckCurrent below requires it to still be current.
        using var parent = NativeDirectoryLease.AcquireWindows([Path.GetDirectoryName(descriptor)!]);
        // The descriptor is opened with a size limit of 1,048,576 bytes. The open file is kept and
        // re-checked later through CheckCurrent.
        using var file = NativeInventoryFile.OpenWindows(descriptor, 1048576L, exclusive: false);
        // The pin is compared with ordinary string equality, so it must use the same form as the
        // file's Sha256.
        Require(file.Sha256 == pin, "fixture_package_child_descriptor_pin");
        using var stream = new MemoryStream();
        // The content is copied from the already opened handle, so the bytes parsed are read
        // through the file whose hash was just checked.
        file.CopyToMemoryWindows(stream);
        var bytes = stream.ToArray();
        var input = JsonSerializer.Deserialize<NativePackageCrashInput>(bytes)
            ?? throw new InvalidDataException("fixture_package_child_descriptor");
        // Re-serializing the parsed input must reproduce the bytes exactly. Any difference in
        // whitespace, property order or extra fields rejects the descriptor, as does a different
        // protocol string.
        Require(input.Protocol == "ralbevia.synthetic-native-package-crash.v1" &&
            bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(input)),
            "fixture_package_child_encoding");
        // Crash is the callback given to the removal holders. Its parameters supply the inventory
        // context, the approved inventory, the plan bytes, the holders, a currency check for held
        // resources and the current graph.
        int Crash(
            NativeUninstallInventoryContext context,
            UninstallCombinedInventory approved,
            byte[] bytes,
            IReadOnlyList<NativeRemovalInventoryFile> holders,
            Action heldCurrent,
            NativeUninstallCurrentInventory graph)
        {
            // The descriptor path must be registered as an identity input before it is relied on.
            context.RequireIdentityInputPaths([descriptor]);
            var owner = context.Request.OwnerSid;
            // CheckCurrent chains the caller's held-resource check with the parent lease, the open
            // descriptor, the descriptor's owner and the private-directory validation of its
            // folder. Each later check builds on it.
            void CheckCurrent()
            {
                heldCurrent();
                parent.RequireCurrentWindows();
                file.RequireCurrentWindows();
                NativeRotationOriginInventory.CheckOwnerWindows(file, owner);
                WindowsPrivateDirectory.Validate(Path.GetDirectoryName(descriptor)!, owner);
            }
            // Publisher recovery is opened in the directory derived from PackageDirectory, the
            // same one the parent later inspects, and it re-runs CheckCurrent as its own currency
            // check.
            using var recovery = NativePackagePublisherRecovery.OpenWindows(
                context,
                approved,
                bytes,
                NativePackagePublisherRecovery.DirectoryFor(input.PackageDirectory),
                CheckCurrent);
            void CheckCurrentWithRecovery()
            {
                CheckCurrent();
                recovery.RequireCurrentWindows();
            }
            graph.WithPackageRemovalSessionWindows(
                bytes,
                approved.Identity.Packages,
                input.PackageDirectory,
                CheckCurrentWithRecovery,
                () =>
                {
                // The plan is parsed from the same bytes and packages given to the session. Step 1
                // must be a file step, and the parent's partial-state check assumes exactly that.
                var parsed = UninstallPackageOperation.PlanCore(bytes, approved.Identity.Packages);
                var first = parsed.Steps[0];
                Require(first.Kind == "FILE", "fixture_package_first_file_before_archives");
                var directory = UninstallPackageOperation.StepDirectory(input.PackageDirectory, 1);
                // Both step-1 record paths must be registered before the step directory is
                // created.
                context.RequireIdentityInputPaths([
                    Path.Combine(directory, "armed.json"),
                    Path.Combine(directory, "outcome.json"),
                ]);
                UserPrivateDirectory.CreateWindows(directory, true);
                using var arming = NativeDirectoryLease.AcquireWindows([directory]);
                // secondCurrent extends CheckCurrent with the recovery, the step directory lease
                // and that directory's owner, and it is checked before arming and again before
                // removal.
                var secondCurrent = () =>
                {
                    CheckCurrent();
                    recovery.RequireCurrentWindows();
                    arming.RequireCurrentWindows();
                    WindowsPrivateDirectory.Validate(directory, owner);
                };
                // Arming step 1 writes the armed.json that the parent later expects to be the
                // directory's only entry.
                UninstallPackageOperation.ArmExistingCore(
                    input.PackageDirectory,
                    bytes,
                    approved.Identity.Packages,
                    1,
                    secondCurrent);
                using var record = NativeInventoryFile.OpenWindows(
                    Path.Combine(directory, "armed.json"),
                    1048576L,
                    exclusive: false);
                NativeRotationOriginInventory.CheckOwnerWindows(record, owner);
                secondCurrent();
                // The removal of the first step must produce a result that matches that step, the
                // plan's intents hash and the hash of the plan bytes.
                graph.RemoveNextPackageWindows(first, record).RequireWindows(
                    first,
                    parsed.IntentsSha256,
                    Hash(UninstallPackageOperation.PlanBytes(
                        bytes,
                        approved.Identity.Packages)));
                // Exiting here, after removal but before any outcome.json is written, is what
                // produces the partial state that Run inspects.
                Environment.Exit(79);
                throw new InvalidDataException("fixture_package_exit_returned");
            });
            // Reaching this return means the session ended without the exit. The holders call then
            // returns and the method throws did_not_crash.
            return 0;
        }
        // The classic or renewed holder is chosen on the same manifest test as in Run.
        if (input.Manifest == null)
        {
            UninstallPackageRemovalHolders.WithWindows(
                input.Request,
                input.Pin,
                input.Attempt,
                input.DataIntents,
                input.DataDirectory,
                input.IdentityIntents,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                Crash);
        }
        else
        {
            UninstallPackageRemovalHolders.WithRenewedWindows(
                input.Request,
                input.Pin,
                input.Manifest,
                input.ManifestPin,
                input.IdentityDirectory,
                input.Phase,
                input.PackageIntents,
                Crash);
        }
        throw new InvalidDataException("fixture_package_child_did_not_crash");
    }
}
