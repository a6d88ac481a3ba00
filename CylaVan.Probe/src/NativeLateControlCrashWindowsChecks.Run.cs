/*
 * Runs a crash-and-resume fixture. It writes the crash input to the evidence folder and runs the
 * current executable as a child that must crash at the chosen boundary, then checks the exit code
 * and the step files left behind. Next it reads every approval, revocation and roster expiry,
 * sleeps until all have passed, and requires the ordinary signed resume to fail with an expiry
 * code without changing the journal. A re-approved bundle from Prepare then drives the late resume
 * and its retries, or goes to the mid-resume expiry fixture. A summary JSON is written last.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static partial class NativeLateControlCrashWindowsChecks {
    /// <summary>
    /// Crashes the control child at input.Boundary, waits until the original (and captured
    /// renewed) evidence has really expired, requires the ordinary resume to be refused without
    /// touching the journal, and then resumes with a freshly re-approved late bundle. The
    /// prepare-for-Setup mode stops after writing that bundle (public Setup resumes it), and the
    /// expiry-during-resume mode hands a two-minute bundle to the mid-resume expiry fixture.
    /// </summary>
    internal static ControlRecoveryReceipt? Run(
        NativeControlCrashInput input,
        string evidence,
        int selected,
        int deferred,
        bool renewed,
        ECDsa issuer,
        ECDsa release,
        bool prepareForSetup,
        bool expiryDuringResume) {
        // The fixture checks call this with nulls off Windows, so nothing may be touched first.
        if (!OperatingSystem.IsWindows()) {
            throw new PlatformNotSupportedException("native_late_control_crash_fixture_requires_windows");
        }
        // Status and shape are computed before anything is written. An undefined boundary, or both
        // modes set at once, therefore throws before the child starts.
        var status = StatusCore(input.Boundary, prepareForSetup, expiryDuringResume);
        var shape = BoundaryCore(input.Boundary);
        var inputPath = Path.Combine(evidence, "late-control-crash-input.json");
        var inputBytes = JsonSerializer.SerializeToUtf8Bytes(input);
        Write(inputPath, inputBytes);
        var start = new ProcessStartInfo(Environment.ProcessPath!) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Under the dotnet host the assembly path must come first, as in the ordinary fixture.
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) {
            start.ArgumentList.Add(typeof(NativeLateControlCrashWindowsChecks).Assembly.Location);
        }
        foreach (var argument in new[] { "--native-recovery-control-crash-child", inputPath, Hash(inputBytes) }) {
            start.ArgumentList.Add(argument);
        }
        using (var child = Process.Start(start) ?? throw new InvalidDataException("fixture_late_control_child_start")) {
            // Both streams are drained asynchronously before waiting. Otherwise a child that fills
            // a pipe buffer would block, and the wait would only end at the timeout.
            var stdout = child.StandardOutput.ReadToEndAsync();
            var stderr = child.StandardError.ReadToEndAsync();
            if (!child.WaitForExit(120_000)) {
                // Kill(true) ends the whole process tree. The untimed WaitForExit makes sure the
                // child is gone before the timeout is reported.
                child.Kill(true);
                child.WaitForExit();
                throw new InvalidDataException("fixture_late_control_child_timeout");
            }
            // The child's output is saved before its exit code is checked, so a wrong exit still
            // leaves stdout and stderr in the evidence.
            Write(Path.Combine(evidence, "late-control-crash-child.json"), JsonSerializer.SerializeToUtf8Bytes(new {
                exitCode = child.ExitCode, stdout = stdout.GetAwaiter().GetResult(), stderr = stderr.GetAwaiter().GetResult()
            }));
            Require(child.ExitCode == shape.ExitCode, "fixture_late_control_boundary_crash_exit_required");
        }
        // The sorted names must match exactly. At the Armed boundary only armed.json may exist, so
        // a stray outcome.json fails the check.
        Require(Directory.GetFileSystemEntries(UninstallControlOperation.StepDirectory(input.Journal, 1))
                .Select(Path.GetFileName).Order(StringComparer.Ordinal).SequenceEqual(shape.StepFiles),
            "fixture_late_control_exact_crash_boundary_namespace");

        DateTimeOffset[] expiries;
        using (var trust = NativeRecoveredTrustInputs.OpenWindows(
            NativeControlTrustCapture.DirectoryFor(input.Recovery), input.RequestPin, input.ManifestPin)) {
            // Only these six kinds carry an expiry. Other plan copies, such as the control
            // intents, are not read.
            expiries = trust.Plan.Copies
                .Where(c => c.Kind is "UNINSTALL_APPROVAL" or "RENEWED_APPROVAL" or "REVOCATION_RECEIPT"
                    or "RENEWED_REVOCATION" or "ORIGINAL_SIGNED_ROSTER" or "RENEWED_ROSTER")
                .Select(c => {
                    var raw = trust.ReadWindows(c.Original.Path);
                    return c.Kind switch {
                        "UNINSTALL_APPROVAL" or "RENEWED_APPROVAL" =>
                            JsonSerializer.Deserialize<UninstallApprovalDocument>(raw)!.ExpiresAt,
                        "REVOCATION_RECEIPT" or "RENEWED_REVOCATION" => JsonSerializer.Deserialize<SignedSourceRevocationReceipt>(
                            raw, SourceRevocationProof.Json)!.Receipt.ExpiresAt,
                        _ => JsonSerializer.Deserialize<SignedSourceIdentityRoster>(
                            raw, SourceIdentityRosterProof.Json)!.Roster.ExpiresAt
                    };
                })
                .ToArray();
        }
        var deadline = DeadlineCore(expiries, DateTimeOffset.UtcNow);
        var watch = Stopwatch.StartNew();
        // The loop continues while now equals the deadline. It exits only once the wall clock is
        // strictly past the latest expiry.
        while (DateTimeOffset.UtcNow <= deadline) {
            // The stopwatch is monotonic, so a stalled or rewound wall clock cannot hold the loop
            // past sixteen minutes. DeadlineCore caps the deadline at fifteen, which leaves a
            // minute of slack.
            Require(watch.Elapsed < TimeSpan.FromMinutes(16), "fixture_late_control_monotonic_wait_bound");
            Thread.Sleep(500);
        }
        var key = Convert.FromBase64String(input.PublicKeyBase64);
        // The snapshot is taken before the attempt, so the later comparison covers every file,
        // hash and directory the denied resume could touch.
        var interrupted = SnapshotCore(input.Journal);
        string? denial = null;
        try {
            // Only the four expiry codes count as a denial. Any other exception propagates, and a
            // resume that succeeds leaves denial null, so the Require below fails.
            UninstallControlOperation.ResumeSignedWindows(input.Recovery, input.Publisher, input.RequestPin,
                input.ManifestPin, input.Journal, input.Store, key, input.SignerPin);
        }
        catch (InvalidDataException caught) when (caught.Message is "uninstall_approval_expiry" or "recovery_renewal_expiry") {
            denial = caught.Message;
        }
        catch (ContractException caught) when (caught.Code is "source_revocation_expiry" or "source_identity_expiry") {
            denial = caught.Code;
        }
        Require(denial is not null && interrupted.SequenceEqual(SnapshotCore(input.Journal)),
            "fixture_late_control_expired_ordinary_resume_denied_without_mutation");

        ControlRecoveryReceipt? receipt = null;
        NativeLateControlBundle? fresh = null;
        var retries = new List<ControlRecoveryReceipt>();
        if (expiryDuringResume) {
            // The two-minute window is short enough for the evidence to expire while the
            // mid-resume fixture is still running.
            receipt = NativeLateControlResumeExpiryWindowsChecks.Run(input, evidence, selected, deferred, renewed,
                issuer, release, Prepare(input, issuer, release, 2));
        } else {
            fresh = Prepare(input, issuer, release, 50);
            // Public Setup resumes the prepared bundle itself, so this mode only records it.
            if (!prepareForSetup) {
                // The first late resume must report this session's removals, so ReceiptCore is
                // called with completed false.
                receipt = UninstallControlOperation.ResumeSignedLateWindows(input.Recovery, input.Publisher, input.RequestPin,
                    input.ManifestPin, input.Journal, input.Store, key, input.SignerPin, fresh.InputPath, fresh.InputSha256);
                ReceiptCore(receipt, selected, deferred, false, input.Boundary);
                var completed = SnapshotCore(input.Journal);
                // Two more resumes with the same bundle must each report the recorded outcomes as
                // already complete. The snapshot comparison afterwards proves they left the
                // journal unchanged.
                for (var i = 0; i < 2; i++) {
                    var retry = UninstallControlOperation.ResumeSignedLateWindows(input.Recovery, input.Publisher,
                        input.RequestPin, input.ManifestPin, input.Journal, input.Store, key, input.SignerPin,
                        fresh.InputPath, fresh.InputSha256);
                    ReceiptCore(retry, selected, deferred, true, input.Boundary);
                    retries.Add(retry);
                }
                Require(completed.SequenceEqual(SnapshotCore(input.Journal)),
                    "fixture_late_control_completed_retries_without_mutation");
            }
        }
        // The summary is written in every mode, including prepare-for-Setup, where receipt stays
        // null and retries stays empty.
        Write(Path.Combine(evidence, "late-control-crash.json"), JsonSerializer.SerializeToUtf8Bytes(new {
            status, Boundary = input.Boundary.ToString(), captureRenewed = renewed, input, deadline, denial,
            journalAfterCrash = interrupted, fresh, receipt, completedRetries = retries
        }));
        // This is null in prepare-for-Setup mode. In expiry-during-resume mode it is the
        // mid-resume fixture's receipt, and otherwise it is the first late-resume receipt.
        return receipt;
    }
}
