/*
 * Checks, on Windows only, how an interrupted control-removal plan resumes with a short-lived
 * renewal bundle whose real deadline passes partway through. Run takes snapshots of the journal,
 * trust and store directories, then applies the resume gate and holds the first outcome-recorded
 * checkpoint until the deadline passes. It then expects the expiry denial and checks that
 * completed steps are gone while later and deferred originals are unchanged. A second resume after
 * the deadline must fail without touching the journal. Run then resumes twice with a fresh bundle
 * and finally writes a new JSON evidence file. ExpectedCore supplies the counts that both
 * ReceiptCore and Run compare against.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using CylaVan.Installer;
using Ralbevia.Foundation;

/// <summary>
/// Counts for one mid-resume expiry: steps completed before the deadline stops the resume,
/// previously reconciled outcomes, and the steps left of the selected plan.
/// </summary>
internal sealed record MidResumeExpiryShape(
    int CompletedPrefix,
    int PriorReconciled,
    int Remaining);

internal static class NativeLateControlResumeExpiryWindowsChecks
{
    /// <summary>
    /// Each failed check throws InvalidDataException carrying its code, so the first broken
    /// expectation ends the run and names itself.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new InvalidDataException(code);
    }

    private static string Hash(byte[] bytes)
    {
        return UninstallPackagePhase.Hash(bytes);
    }

    /// <summary>
    /// FileMode.CreateNew makes the write fail if the file already exists, so earlier evidence is
    /// never overwritten; Flush(true) pushes the bytes to disk before returning.
    /// </summary>
    private static void Write(string path, byte[] raw)
    {
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(raw);
        output.Flush(true);
    }

    internal static MidResumeExpiryShape ExpectedCore(
        ControlResumeBoundary original,
        int selected)
    {
        // The prefix is the boundary's prior outcomes plus the one step whose checkpoint is held;
        // with PriorOutcomes 2 and selected 5, the prefix is 3 and Remaining is 2.
        var local = NativeLateControlCrashWindowsChecks.BoundaryCore(original);
        var completedPrefix = local.PriorOutcomes + 1;
        // Selected must exceed the prefix so that at least one step is still left to resume, and
        // it is capped at 4096.
        Require(selected > completedPrefix && selected <= 4096, "fixture_mid_expiry_requires_remaining_original_plan");
        return new MidResumeExpiryShape(
            completedPrefix,
            local.Reconciled,
            selected - completedPrefix);
    }

    internal static void ReceiptCore(
        ControlRecoveryReceipt receipt,
        int selected,
        int deferred,
        ControlResumeBoundary original,
        bool retry)
    {
        // On the first fresh resume the receipt counts the prefix as prior and removes the
        // remaining steps; on the retry after completion all selected outcomes count as prior and
        // nothing is removed. Either way nothing is reconciled in the session.
        var expected = ExpectedCore(original, selected);
        Require(
            deferred >= 0
            && receipt.Protocol == "cylavan.control-recovery-receipt.v1"
            && receipt.PriorLocalOutcomes == (retry ? selected : expected.CompletedPrefix)
            && receipt.PriorReconciledOutcomes == expected.PriorReconciled
            && receipt.RemovedInSession == (retry ? 0 : expected.Remaining)
            && receipt.ReconciledInSession == 0
            && receipt.RecordedLocalOutcomes == selected
            && receipt.PreservedDeferredControls == deferred
            && receipt.Renewed
            && receipt.Status == "ORIGINAL_PLAN_RESUMED_LOCAL_OUTCOMES_NO_WHOLE_COMPLETION"
            && receipt.OriginalKernelConfirmation == "NOT_RECREATED"
            && receipt.CaptureAuthorization == "NOT_GRANTED"
            && receipt.RemovalAuthorization == "NOT_GRANTED"
            && receipt.UninstallCompletion == "NOT_CONFIRMED",
            "fixture_mid_expiry_exact_remaining_resume_receipt");
        ControlOperationRootBindings.PinCore(receipt.PlanSha256);
    }

    internal static ControlRecoveryReceipt Run(
        NativeControlCrashInput input,
        string evidence,
        int selected,
        int deferred,
        bool capturedRenewed,
        ECDsa issuer,
        ECDsa release,
        NativeLateControlBundle shortBundle)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("native_mid_control_resume_expiry_requires_windows");
        var expected = ExpectedCore(input.Boundary, selected);
        var key = Convert.FromBase64String(input.PublicKeyBase64);
        var planBytes = File.ReadAllBytes(Path.Combine(input.Journal, "control-plan.json"));
        var rootBefore = File.ReadAllBytes(Path.Combine(input.Journal, "control-root.json"));
        var plan = JsonSerializer.Deserialize<ControlOperationPlan>(planBytes)!;
        // The plan must hold exactly the selected number of steps, so prefix plus remaining covers
        // every step.
        Require(plan.Steps.Length == selected, "fixture_mid_expiry_original_plan_count");

        // These snapshots are taken before any resume, so later comparisons can show what the
        // resume changed and what it left alone.
        var journalBefore = NativeLateControlCrashWindowsChecks.SnapshotCore(input.Journal);
        var trustDir = NativeControlTrustCapture.DirectoryFor(input.Recovery);
        var trustBefore = NativeLateControlCrashWindowsChecks.SnapshotCore(trustDir);
        var storeBefore = NativeLateControlCrashWindowsChecks.SnapshotCore(input.Store);
        InventoryControlFile[] deferredFiles;
        // The recovered trust inputs are opened only to read the deferred intents and are disposed
        // before the resume starts.
        using (var recovered = NativeRecoveredTrustInputs.OpenWindows(
            trustDir,
            input.RequestPin,
            input.ManifestPin))
        {
            var journalCopy = recovered.Plan.Copies.Single(c => c.Kind == "CONTROL_INTENTS");
            deferredFiles = NativeRecoveredControlInputs.IntentsCore(
                recovered.ReadWindows(journalCopy.Original.Path),
                recovered.Request)
                .Deferred;
        }
        Require(deferredFiles.Length == deferred, "fixture_mid_expiry_deferred_count");

        var shortInputs = JsonSerializer.Deserialize<LateControlRenewalInputs>(
            File.ReadAllBytes(shortBundle.InputPath),
            SourceRevocationProof.Json)!;
        // Every member document of the short bundle must share one expiry that lies in the future
        // and at most two minutes ahead, which keeps the later wait short.
        var dates = shortInputs.Members.Select(member => JsonSerializer.Deserialize<LateControlRenewalDocument>(
            File.ReadAllBytes(member.DocumentPath),
            SourceRevocationProof.Json)!.ExpiresAt).ToArray();
        Require(
            dates.Length > 0
            && dates.All(value => value == dates[0])
            && dates[0] > DateTimeOffset.UtcNow
            && dates[0] <= DateTimeOffset.UtcNow.AddMinutes(2),
            "fixture_mid_expiry_short_real_deadline");
        var deadline = dates[0];

        // Both values are set from inside the callback or the catch, then checked after the gate
        // returns or throws.
        int observedCheckpoint = 0;
        string? actualResumeDenial = null;
        // The stopwatch caps the wait at three minutes, measured apart from the wall clock that
        // the deadline loop compares against.
        var watch = Stopwatch.StartNew();
        try
        {
            using var gate = NativeControlResumeIO.OpenLateWindows(
                input.Recovery,
                input.Publisher,
                input.RequestPin,
                input.ManifestPin,
                input.Journal,
                input.Store,
                key,
                input.SignerPin,
                shortBundle.InputPath,
                shortBundle.InputSha256);
            // The callback runs at checkpoints, but it acts only on the first OutcomeRecorded one.
            // It blocks there until the real deadline passes, so the next step must see an expired
            // renewal.
            gate.ApplyWindows(null, (boundary, sentStep) =>
            {
                if (boundary != ControlResumeBoundary.OutcomeRecorded
                    || observedCheckpoint != 0)
                {
                    return;
                }
                Require(
                    sentStep.Sequence == expected.CompletedPrefix,
                    "fixture_mid_expiry_actual_first_completed_checkpoint");
                observedCheckpoint = sentStep.Sequence;
                // Polls every 250 ms until the wall clock passes the deadline.
                while (DateTimeOffset.UtcNow <= deadline)
                {
                    Require(
                        watch.Elapsed < TimeSpan.FromMinutes(3),
                        "fixture_mid_expiry_monotonic_wait_bound");
                    Thread.Sleep(250);
                }
            });
        }
        catch (InvalidDataException caught)
            when (caught.Message == "late_control_native_current_expiry")
        {
            actualResumeDenial = caught.Message;
        }
        // The denial counts only if the held checkpoint was exactly the prefix and the wall clock
        // is now past the deadline.
        Require(
            actualResumeDenial is not null
            && observedCheckpoint == expected.CompletedPrefix
            && DateTimeOffset.UtcNow > deadline,
            "fixture_mid_expiry_actual_post_checkpoint_denial");
        var afterDenial = NativeLateControlCrashWindowsChecks.SnapshotCore(input.Journal);
        // The journal must differ from its first snapshot, because the prefix steps were recorded
        // before the denial.
        Require(!afterDenial.SequenceEqual(journalBefore), "fixture_mid_expiry_actual_completed_prefix_changed_journal");
        // Steps up to the prefix must have removed their original file; every later step's file
        // must still exist with its planned hash.
        foreach (var step in plan.Steps)
        {
            if (step.Sequence <= expected.CompletedPrefix)
                Require(!File.Exists(step.Control.File.Path), "fixture_mid_expiry_completed_original_absent");
            else
                Require(
                    File.Exists(step.Control.File.Path)
                    && Hash(File.ReadAllBytes(step.Control.File.Path)) == step.Control.File.Sha256,
                    "fixture_mid_expiry_next_originals_preserved");
        }
        foreach (var document in deferredFiles)
        {
            Require(
                File.Exists(document.File.Path)
                && Hash(File.ReadAllBytes(document.File.Path)) == document.File.Sha256,
                "fixture_mid_expiry_deferred_original_preserved");
        }

        // A separate resume with the same expired bundle must fail the same way and leave the
        // journal exactly as it was at denial.
        var postDeadlinePeerDenied = false;
        try
        {
            _ = UninstallControlOperation.ResumeSignedLateWindows(
                input.Recovery,
                input.Publisher,
                input.RequestPin,
                input.ManifestPin,
                input.Journal,
                input.Store,
                key,
                input.SignerPin,
                shortBundle.InputPath,
                shortBundle.InputSha256);
        }
        catch (InvalidDataException caught)
            when (caught.Message == "late_control_native_current_expiry")
        {
            postDeadlinePeerDenied = true;
        }
        Require(
            postDeadlinePeerDenied
            && afterDenial.SequenceEqual(
                NativeLateControlCrashWindowsChecks.SnapshotCore(input.Journal)),
            "fixture_mid_expiry_expired_retry_cannot_append_or_reset");

        // A freshly prepared bundle must have a different input hash from the short one, so the
        // next resume cannot be using the expired inputs.
        var fresh = NativeLateControlCrashWindowsChecks.Prepare(
            input,
            issuer,
            release,
            50);
        Require(
            fresh.InputSha256 != shortBundle.InputSha256,
            "fixture_mid_expiry_fresh_independent_bundle");
        // Inspection with the fresh bundle must see the prefix recorded, no step caught
        // mid-flight, and the hash of the plan bytes read at the start.
        var interrupted = InstallationUninstallRecoveredControlJournal.InspectLateWindows(
            input.Recovery,
            input.Publisher,
            input.RequestPin,
            input.ManifestPin,
            input.Journal,
            input.Store,
            key,
            input.SignerPin,
            fresh.InputPath,
            fresh.InputSha256);
        Require(
            interrupted.RecordedLocalOutcomes == expected.CompletedPrefix
            && !interrupted.InterruptedStep.HasValue
            && interrupted.PlanSha256 == Hash(planBytes),
            "fixture_mid_expiry_actual_prefix_inspection");

        var receipt = UninstallControlOperation.ResumeSignedLateWindows(
            input.Recovery,
            input.Publisher,
            input.RequestPin,
            input.ManifestPin,
            input.Journal,
            input.Store,
            key,
            input.SignerPin,
            fresh.InputPath,
            fresh.InputSha256);
        ReceiptCore(receipt, selected, deferred, input.Boundary, retry: false);
        var afterFresh = NativeLateControlCrashWindowsChecks.SnapshotCore(input.Journal);
        // A second resume after completion is checked as a retry; it must not change the journal
        // taken right after the first fresh resume.
        var retryReceipt = UninstallControlOperation.ResumeSignedLateWindows(
            input.Recovery,
            input.Publisher,
            input.RequestPin,
            input.ManifestPin,
            input.Journal,
            input.Store,
            key,
            input.SignerPin,
            fresh.InputPath,
            fresh.InputSha256);
        ReceiptCore(retryReceipt, selected, deferred, input.Boundary, retry: true);
        Require(
            afterFresh.SequenceEqual(
                NativeLateControlCrashWindowsChecks.SnapshotCore(input.Journal))
            && receipt.PlanSha256 == Hash(planBytes)
            && retryReceipt.PlanSha256 == receipt.PlanSha256
            && rootBefore.AsSpan().SequenceEqual(
                File.ReadAllBytes(Path.Combine(input.Journal, "control-root.json")))
            && planBytes.AsSpan().SequenceEqual(
                File.ReadAllBytes(Path.Combine(input.Journal, "control-plan.json"))),
            "fixture_mid_expiry_original_root_plan_and_completed_retry_immutable");
        // Snapshot entries starting with "F:" hold a name and a hash split at the last colon;
        // "F:a:b:abc" gives path "a:b" and hash "abc". Every file present at denial must still
        // have that hash.
        foreach (var name in afterDenial.Where(s => s.StartsWith("F:", StringComparison.Ordinal)))
        {
            var rest = name[2..];
            var separator = rest.LastIndexOf(':');
            Require(
                Hash(File.ReadAllBytes(Path.Combine(input.Journal, rest[..separator])))
                == rest[(separator + 1)..],
                "fixture_mid_expiry_prior_arm_and_outcome_never_rewritten");
        }
        Require(
            trustBefore.SequenceEqual(
                NativeLateControlCrashWindowsChecks.SnapshotCore(trustDir))
            && storeBefore.SequenceEqual(
                NativeLateControlCrashWindowsChecks.SnapshotCore(input.Store)),
            "fixture_mid_expiry_original_trust_and_signed_store_immutable");

        // The evidence records both bundles, the deadline, the checkpoint, both denials, the
        // inspection, both receipts and both journal snapshots; status and mutationProof are
        // written as "NOT_RUN".
        Write(
            Path.Combine(evidence, "late-control-mid-resume-expiry.json"),
            JsonSerializer.SerializeToUtf8Bytes(new
            {
                protocol = NativeLateControlCrashWindowsChecks.StatusCore(input.Boundary, false, true),
                Boundary = input.Boundary.ToString(),
                captureRenewed = capturedRenewed,
                shortBundle,
                actualPreservationDeadlineUtc = deadline,
                observedCompletedPrefixCheckpoint = observedCheckpoint,
                actualResumeDenial,
                peerProcessRejectionAfterDeadline = postDeadlinePeerDenied,
                fresh,
                interruptedObservation = interrupted,
                firstReceipt = receipt,
                completedRetryReceipt = retryReceipt,
                journalAfterDenial = afterDenial,
                journalAfterFresh = afterFresh,
                status = "NOT_RUN",
                mutationProof = "NOT_RUN"
            }));
        // The first fresh receipt is returned, not the retry receipt.
        return receipt;
    }
}
