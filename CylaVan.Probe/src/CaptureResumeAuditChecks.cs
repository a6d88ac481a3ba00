/*
 * Exercises the capture-resume audit store, the resume barrier file and the capture startup gate
 * against a throwaway directory under the temp folder, and returns the labels of every check that
 * passed. Run builds one synthetic scope, selected profile version and completed-update pause,
 * writes the encoded guard as the barrier, and creates an empty audit database. With a crash mode
 * it acts as a child process: it records its inputs, then prepares and possibly verifies until a
 * checkpoint callback exits the process. Without one it runs the in-process checks in order, since
 * each reuses the database state left by the previous one. It then launches itself once per crash
 * mode and inspects what each child left on disk.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;

internal static class CaptureResumeAuditChecks
{
    /// <summary>
    /// Carries the shared state for one run. Its methods are passed as delegates: checkpoint hooks
    /// for the audit store and refusal probes for ExpectRefusal.
    /// </summary>
    private sealed class Fixture
    {
        /// <summary>
        /// Labels are appended only after a check passes, so the list is the ordered record of what
        /// succeeded.
        /// </summary>
        public List<string> checks;
        /// <summary>
        /// Null in the parent run; in a child it selects which checkpoint hook ends the process.
        /// </summary>
        public string crashMode;
        public byte[] guardBytes;
        public CompletedUpdatePause pause;
        public ProfileVersion current;
        public SourceScope scope;
        public string path;
        public string root;
        /// <summary>
        /// A failed condition throws with the label as its message, which stops the whole run at
        /// the first failure.
        /// </summary>
        internal void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        /// <summary>
        /// Passes only when the action throws InvalidDataException whose message equals the
        /// expected code exactly. Other exceptions propagate unchanged, and returning normally
        /// counts as a failure.
        /// </summary>
        internal void ExpectRefusal(Action action, string code, string label)
        {
            try { action(); }
            catch (InvalidDataException caught) when (caught.Message == code) { checks.Add(label); return; }
            throw new Exception(label);
        }
        /// <summary>
        /// The parent expects exit code 71 at either "before" checkpoint and 72 at either "after"
        /// checkpoint.
        /// </summary>
        internal void BeforePrepareCommit() { if (crashMode == "prepare-before") Environment.Exit(71); }
        internal void AfterPrepareCommit() { if (crashMode == "prepare-after") Environment.Exit(72); }
        internal void BeforeVerifyCommit() { if (crashMode == "verify-before") Environment.Exit(71); }
        internal void AfterVerifyCommit() { if (crashMode == "verify-after") Environment.Exit(72); }
        /// <summary>
        /// Appends one space byte to the canonical encoding, so decoding must reject bytes that are
        /// not exactly canonical rather than trim them.
        /// </summary>
        internal void DecodeNoncanonicalGuard() => CaptureResumeGuard.Decode(guardBytes.Concat(new byte[] { 0x20 }).ToArray());
        /// <summary>
        /// Keeps the bound pause but swaps in a version whose scope has a new SourceId, so the
        /// guard's source no longer matches the pause.
        /// </summary>
        internal void EncodeForeignGuard() { new CaptureResumeGuard("cylavan.capture-resume-guard.v1", pause, current with { Scope = scope with { SourceId = Guid.NewGuid() } }).Encode(); }
        internal void ReadAudit() => CaptureResumeAuditStore.Read(path, pause, current);
        /// <summary>
        /// Same pause except BindingSha256, so Prepare meets a record that conflicts with the one
        /// already prepared.
        /// </summary>
        internal void PrepareConflictingBinding() => CaptureResumeAuditStore.Prepare(path, pause with { BindingSha256 = new('e', 64) }, current, static () => { });
        /// <summary>
        /// Same version except Directory, so Read sees a selected version that differs from the
        /// stored binding.
        /// </summary>
        internal void ReadOtherVersion() => CaptureResumeAuditStore.Read(path, pause, current with { Directory = Path.Combine(root, "other") });
    }
    internal static object Run(string? crashMode = null, string? fixtureRoot = null)
    {
        Fixture fixture = new() { crashMode = crashMode, checks = [], root = fixtureRoot ?? Path.Combine(Path.GetTempPath(), "ralbevia-resume-audit-" + Guid.NewGuid().ToString("N")) };
        // An explicit root comes from a parent process. The root is later deleted recursively, so
        // it must be a fully qualified path that does not yet exist, sit directly in the temp
        // folder, and carry the run's prefix.
        if (fixtureRoot is not null && (!Path.IsPathFullyQualified(fixture.root) || Path.Exists(fixture.root)
            || Path.GetDirectoryName(fixture.root) != Path.TrimEndingDirectorySeparator(Path.GetTempPath())
            || !Path.GetFileName(fixture.root).StartsWith("ralbevia-resume-audit-", StringComparison.Ordinal)))
            throw new Exception("new owned crash fixture required");
        Directory.CreateDirectory(fixture.root);
        fixture.scope = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        fixture.current = new("cylavan.profile-version.v1", fixture.scope, Path.Combine(fixture.root, "policy.json"), new('a', 64), "1.1.0", 11, Path.Combine(fixture.root, "version"));
        // The pause takes the current version's PackageSha256, so the pause and the selected
        // version agree on that field.
        fixture.pause = new("cylavan.completed-update-pause.v1", Guid.NewGuid(), fixture.scope, new('b', 64), fixture.current.PackageSha256, new('c', 64), new('d', 64), "CAPTURE_PAUSED_AFTER_UPDATE");
        CylaVan.Windows.CollectorProfile profile = new("ralbevia.synthetic-lab.v1", fixture.scope, fixture.current.PolicyPath, Path.Combine(fixture.root, "issuer.pem"), new('e', 64), "lab.key", "https://localhost/v1/ingest/batches");
        fixture.path = Path.Combine(fixture.root, "audit.sqlite");
        // The barrier path is derived from the collector profile; RecordingSession and
        // RequireClear are later probed through that same profile.
        string barrier = CylaVan.Windows.UpdateCapturePause.PendingResumePathFor(profile);
        fixture.guardBytes = new CaptureResumeGuard("cylavan.capture-resume-guard.v1", fixture.pause, fixture.current).Encode();
        try
        {
            File.WriteAllText(fixture.current.PolicyPath, "SYNTHETIC POLICY NEVER READ BY BLOCKED STARTUP");
            // Publishes the encoded guard as the barrier before any audit exists, so capture stays
            // blocked throughout.
            PauseMarkerStore.PrepareBytes(barrier, fixture.guardBytes, static () => { });
            // Later checks compare against this hash to show the barrier bytes never change. Child
            // runs also store it as guardPin.
            string barrierHashBefore = Sha(barrier);
            CaptureResumeAuditStore.InitializeNew(fixture.path, static () => { });
            if (crashMode != null)
            {
                // Written before Prepare because the pause and version contain fresh GUIDs. The
                // parent can only rebuild them from this file once the child has exited.
                File.WriteAllText(Path.Combine(fixture.root, "recovery.json"), JsonSerializer.Serialize(new { pause = fixture.pause, current = fixture.current, guardPin = barrierHashBefore }));
                // Environment.Exit skips finally blocks, so the child's root survives for the
                // parent to inspect and delete.
                CaptureResumeAudit prepared = CaptureResumeAuditStore.Prepare(fixture.path, fixture.pause, fixture.current, fixture.BeforePrepareCommit, fixture.AfterPrepareCommit);
                if (crashMode.StartsWith("verify-", StringComparison.Ordinal))
                    CaptureResumeAuditStore.Verify(fixture.path, prepared, fixture.BeforeVerifyCommit, fixture.AfterVerifyCommit);
                // Reached only if no checkpoint matched the mode and the process was not
                // terminated.
                throw new Exception("owned resume crash child did not terminate");
            }
            fixture.Check(CaptureResumeGuard.Decode(fixture.guardBytes).Pause == fixture.pause, "canonical resume barrier binds exact pause and selected version");
            fixture.ExpectRefusal(fixture.DecodeNoncanonicalGuard, "resume_guard_binding", "noncanonical barrier cannot be repaired or accepted");
            fixture.ExpectRefusal(fixture.EncodeForeignGuard, "resume_guard_binding", "foreign source cannot publish a bound resume barrier");
            fixture.ExpectRefusal(fixture.ReadAudit, "resume_audit_missing", "empty audit never invents a prepared operation");
            bool failed = false;
            string emptyHash = Sha(fixture.path);
            // The first callback runs before COMMIT; throwing there must abort without touching
            // the file, as the hash comparison shows.
            try { CaptureResumeAuditStore.Prepare(fixture.path, fixture.pause, fixture.current, static () => throw new OperationCanceledException()); }
            catch (OperationCanceledException) { failed = true; }
            fixture.Check(failed && Sha(fixture.path) == emptyHash, "pre-COMMIT failure leaves audit bytes unchanged");
            CaptureResumeAudit preparedReceipt = CaptureResumeAuditStore.Prepare(fixture.path, fixture.pause, fixture.current, static () => { });
            fixture.Check(preparedReceipt.ActionId != Guid.Empty && preparedReceipt.Status == "RESUME_PREPARED_CAPTURE_BLOCKED" && preparedReceipt.CaptureStart == "NONE",
                "prepared audit has durable action ID and never starts capture");
            string preparedHash = Sha(fixture.path);
            bool revalidated = false;
            // Receipts are compared with ==, so the retry must return an equal receipt. The
            // callback must still run, and the file hash must match the first prepare.
            fixture.Check(CaptureResumeAuditStore.Prepare(fixture.path, fixture.pause, fixture.current, () => revalidated = true) == preparedReceipt && revalidated && Sha(fixture.path) == preparedHash,
                "exact prepare retry revalidates and preserves action ID and database bytes");
            fixture.ExpectRefusal(fixture.PrepareConflictingBinding, "resume_audit_binding", "conflicting same-update binding cannot replace prepared history");
            fixture.ExpectRefusal(fixture.ReadOtherVersion, "resume_audit_binding", "independent wrong selected version refuses read-only recovery");
            failed = false;
            // The throwing callback runs before the verify commit, so the prepared receipt and its
            // bytes must survive unchanged.
            try { CaptureResumeAuditStore.Verify(fixture.path, preparedReceipt, () => throw new OperationCanceledException()); }
            catch (OperationCanceledException) { failed = true; }
            fixture.Check(failed && Sha(fixture.path) == preparedHash && CaptureResumeAuditStore.Read(fixture.path, fixture.pause, fixture.current) == preparedReceipt,
                "pre-finalization refusal preserves prepared receipt and bytes");
            // A receipt differing only in ActionId must be refused as stale rather than finalize
            // someone else's prepared row.
            fixture.ExpectRefusal(() => CaptureResumeAuditStore.Verify(fixture.path, preparedReceipt with { ActionId = Guid.NewGuid() }, static () => { }), "resume_audit_stale",
                "another action ID cannot finalize prepared history");
            CaptureResumeAudit confirmed = CaptureResumeAuditStore.Verify(fixture.path, preparedReceipt, static () => { });
            fixture.Check(confirmed.Status == "RESUME_VERIFIED_CAPTURE_NOT_STARTED" && confirmed.ActionId == preparedReceipt.ActionId && confirmed.CaptureStart == "NONE",
                "actual CAS confirms same action without capture start");
            string confirmedHash = Sha(fixture.path);
            revalidated = false;
            // Repeating Verify with the original prepared receipt models a caller that never
            // received the confirmed reply. It must return the stored confirmation without
            // writing.
            fixture.Check(CaptureResumeAuditStore.Verify(fixture.path, preparedReceipt, () => revalidated = true) == confirmed && revalidated && Sha(fixture.path) == confirmedHash,
                "lost final response retry returns exact confirmed receipt without writes");
            fixture.Check(CaptureResumeAuditStore.Read(fixture.path, fixture.pause, fixture.current) == confirmed && Sha(fixture.path) == confirmedHash && Sha(barrier) == barrierHashBefore,
                "read-only confirmed recovery preserves audit and blocking barrier");
            bool reinitializeRefused = false;
            // InitializeNew on an existing file must throw IOException and leave the confirmed
            // audit bytes intact.
            try { CaptureResumeAuditStore.InitializeNew(fixture.path, static () => { }); }
            catch (IOException) { reinitializeRefused = true; }
            fixture.Check(reinitializeRefused && Sha(fixture.path) == confirmedHash, "initialization cannot reset an existing audit store");
            // A separate store is used so the checks above keep the main audit at its confirmed
            // state.
            string lost = Path.Combine(fixture.root, "lost.sqlite");
            CaptureResumeAuditStore.InitializeNew(lost, static () => { });
            failed = false;
            // The second callback runs after COMMIT; its IOException simulates a response lost
            // after the write was already durable.
            try { CaptureResumeAuditStore.Prepare(lost, fixture.pause, fixture.current, static () => { }, static () => throw new IOException("SYNTHETIC LOST RESPONSE")); }
            catch (IOException) { failed = true; }
            fixture.Check(failed && CaptureResumeAuditStore.Read(lost, fixture.pause, fixture.current).Status == "RESUME_PREPARED_CAPTURE_BLOCKED", "lost response after actual prepare COMMIT leaves recoverable audit");
            CaptureResumeAudit lostPrepared = CaptureResumeAuditStore.Read(lost, fixture.pause, fixture.current);
            failed = false;
            try { CaptureResumeAuditStore.Verify(lost, lostPrepared, static () => { }, static () => throw new IOException("SYNTHETIC LOST RESPONSE")); }
            catch (IOException) { failed = true; }
            fixture.Check(failed && CaptureResumeAuditStore.Read(lost, fixture.pause, fixture.current).Status == "RESUME_VERIFIED_CAPTURE_NOT_STARTED", "lost response after actual verified COMMIT preserves confirmed audit");
            string incomplete = Path.Combine(fixture.root, "incomplete.sqlite");
            // A zero-length file flushed to disk stands for an initialization that never wrote a
            // schema; Prepare must refuse it instead of rebuilding.
            using (FileStream stream = new(incomplete, FileMode.CreateNew)) { stream.Flush(true); }
            fixture.ExpectRefusal(() => CaptureResumeAuditStore.Prepare(incomplete, fixture.pause, fixture.current, static () => { }), "resume_audit_schema", "partial audit initialization is refused without silent reset");
            string sourceRoot = CylaVan.Windows.UserStorage.SourceDirectoryFor(fixture.scope);
            fixture.Check(!Directory.Exists(sourceRoot), "owned source has no pre-existing capture storage");
            // Every barrier shape must block startup, whether canonical, empty, not a guard, or a
            // directory. Directory is last because it is removed at the end of its pass, and
            // File.Delete on a missing path does not throw.
            foreach (string mode in new[] { "canonical", "empty", "corrupt", "directory" })
            {
                File.Delete(barrier);
                if (mode == "directory") Directory.CreateDirectory(barrier);
                else File.WriteAllBytes(barrier, mode == "canonical" ? fixture.guardBytes : mode == "empty" ? [] : [(byte)'{', (byte)'}']);
                failed = false;
                // Only ContractException with the pending code counts as blocked. Any other
                // exception escapes and fails the run.
                try { using (new CylaVan.Windows.RecordingSession(profile)) { } }
                catch (ContractException caught) when (caught.Code == "update_capture_resume_pending") { failed = true; }
                fixture.Check(failed && !Directory.Exists(sourceRoot), mode + " resume barrier blocks actual RecordingSession before storage, keys or queue creation");
                if (mode == "directory") Directory.Delete(barrier);
            }
            // Restores the canonical barrier that later checks and cleanup rely on.
            File.WriteAllBytes(barrier, fixture.guardBytes);
            if (!OperatingSystem.IsWindows())
            {
                File.Delete(barrier);
                // The link target is never created, so the barrier path exists only as a dangling
                // link.
                File.CreateSymbolicLink(barrier, Path.Combine(fixture.root, "missing-guard-target"));
                failed = false;
                try { using (new CylaVan.Windows.RecordingSession(profile)) { } }
                catch (ContractException caught) when (caught.Code == "update_capture_resume_pending") { failed = true; }
                fixture.Check(failed && !Directory.Exists(sourceRoot), "dangling resume barrier fails closed before capture storage");
                File.Delete(barrier);
                File.WriteAllBytes(barrier, fixture.guardBytes);
                failed = false;
                // The callback throws a distinct exception, so the check passes only if the
                // platform refusal comes first.
                try { NativeCaptureResume.ClearWindows(null, null, "missing", "missing", static () => throw new Exception("native callback ran"), null, true, false); }
                catch (PlatformNotSupportedException) { failed = true; }
                fixture.Check(failed, "read-only native inspection rejects Linux before IO and callback");
            }
            // The parent directory of the policy path does not exist, so barrier metadata cannot
            // be inspected at all.
            CylaVan.Windows.CollectorProfile unavailable = profile with { PolicyPath = Path.Combine(fixture.root, "missing-parent", "policy.json") };
            failed = false;
            try { CylaVan.Windows.UpdateCapturePause.RequireClear(unavailable); }
            catch (ContractException caught) when (caught.Code == "update_capture_resume_unavailable") { failed = true; }
            fixture.Check(failed, "unavailable resume metadata never becomes an absent barrier approval");
            foreach (string mode in new[] { "prepare-before", "prepare-after", "verify-before", "verify-after" })
            {
                // Each child root is a fresh name that meets the ownership rules the child
                // enforces on its own fixtureRoot.
                string child = Path.Combine(Path.GetTempPath(), "ralbevia-resume-audit-" + Guid.NewGuid().ToString("N"));
                try
                {
                    ProcessStartInfo info = new(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    // When the host is the dotnet launcher, the assembly path must come first so
                    // the child runs this program rather than the bare host.
                    if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet") info.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
                    info.ArgumentList.Add("--resume-audit-crash"); info.ArgumentList.Add(child); info.ArgumentList.Add(mode);
                    using Process process = Process.Start(info)!;
                    // Both streams are drained asynchronously while waiting, so a chatty child
                    // cannot block on a full pipe.
                    Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                    // On timeout the whole process tree is killed and waited on before failing, so
                    // no child outlives the run.
                    if (!process.WaitForExit(10_000)) { process.Kill(true); process.WaitForExit(); throw new Exception("owned audit child timeout"); }
                    // Example: verify-before must exit with 71 and verify-after with 72. Either
                    // stream containing any text fails the check.
                    fixture.Check(process.ExitCode == (mode.EndsWith("before", StringComparison.Ordinal) ? 71 : 72) && output.Result.Length == 0 && error.Result.Length == 0,
                         "actual resume audit child terminates at " + mode + " checkpoint");
                    using JsonDocument expected = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(child, "recovery.json")));
                    CompletedUpdatePause childPause = JsonSerializer.Deserialize<CompletedUpdatePause>(expected.RootElement.GetProperty("pause"))!;
                    ProfileVersion childCurrent = JsonSerializer.Deserialize<ProfileVersion>(expected.RootElement.GetProperty("current"))!;
                    string childAudit = Path.Combine(child, "audit.sqlite");
                    if (mode == "prepare-before") fixture.ExpectRefusal(() => CaptureResumeAuditStore.Read(childAudit, childPause, childCurrent), "resume_audit_missing", "pre-prepare COMMIT crash does not invent committed history");
                    else fixture.Check(CaptureResumeAuditStore.Read(childAudit, childPause, childCurrent).Status == (mode == "verify-after" ? "RESUME_VERIFIED_CAPTURE_NOT_STARTED" : "RESUME_PREPARED_CAPTURE_BLOCKED"),
                         "read-only recovery returns exact durable state after " + mode);
                    // Hashes the file at the policy path plus the suffix and compares it with the
                    // pin the child recorded. The check only passes if that file holds the same
                    // bytes the child's barrier held before it crashed.
                    fixture.Check(Sha(childCurrent.PolicyPath + ".update-resume-pending") == expected.RootElement.GetProperty("guardPin").GetString(), "crash recovery preserves blocking resume barrier at " + mode);
                }
                finally { if (Directory.Exists(child)) Directory.Delete(child, true); }
            }
            // Only checks is computed here; the status and the NOT_RUN and NONE fields are fixed
            // strings.
            return new
            {
                fixture.checks,
                status = "ACTUAL_CHILD_PASS",
                systemdWindow = "NOT_RUN",
                brokerAdmission = "NOT_RUN",
                dotnetTest = "NOT_RUN",
                testHost = "NOT_RUN",
                maxLeaveOpen = "NONE",
                launchdContemporaryApplyClaimed = "NOT_RUN"
            };
        }
        finally { Directory.Delete(fixture.root, true); }
    }
    /// <summary>
    /// Hashes the whole file with SHA-256 as lowercase hex, so any byte change in the audit or
    /// barrier shows up in the comparisons above.
    /// </summary>
    internal static string Sha(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
}
