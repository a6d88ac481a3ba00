/*
 * Exercises the capture-resume path against a throwaway temp directory and one P-256 signing key.
 * It signs a policy, builds an old and a current profile, and commits a configuration update to
 * get a receipt. It then checks that the receipt parser, the use-lock holder, the resume binding
 * and policy expiry accept the exact committed handoff and refuse each altered one. Every passing
 * check appends its label to a shared list, and the first failing check throws with that label.
 * Native resume and launch are exercised only for their rejection off Windows, which the returned
 * summary reports as not run.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

static class CaptureResumeChecks
{
    /// <summary>
    /// Returns an anonymous object holding the ordered check labels and fixed markers for the
    /// native steps this run does not perform.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // A fresh GUID suffix keeps the directory unique per run, and the inner finally deletes it
        // recursively.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-resume-binding-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The same key signs the policy, journal and commit, and supplies the configuration's
        // public key pin, so every artefact verifies against one key until the outer finally
        // disposes it.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            var now = DateTimeOffset.UtcNow;
            // The policy window starts a minute in the past and ends an hour ahead, so
            // verification at `now` succeeds while the two-hours-later check below falls outside
            // it.
            var policy = PolicyVerifier.Sign(new P1Policy(scope, "1.0.0", now - TimeSpan.FromMinutes(1), now - TimeSpan.FromMinutes(1), now + TimeSpan.FromHours(1), now + TimeSpan.FromHours(1), "Europe/Zagreb", 0, 24, [.. Enum.GetValues<DayOfWeek>()], "ralbevia.lab", [.. new[] { "order.save" }], Guid.NewGuid(), new string('a', 64), "P1"), key);
            // The second tuple element is the policy pin reused by both update contexts, the pause
            // and the binding calls.
            var policyPin = PolicyVerifier.Verify(policy, key, scope, now, "0.0.0").Item2;
            var old = new ProfileVersion("cylavan.profile-version.v1", scope, Path.Combine(root, "policy.json"), new string('b', 64), "1.0.0", 10, Path.Combine(root, "old"));
            // `with` changes only the package hash, version, sequence and directory, so `current`
            // keeps the scope and policy path, and the marker and lock paths derived from
            // `old.PolicyPath` also serve the current profile.
            var current = old with { PackageSha256 = new string('c', 64), Version = "1.1.0", Sequence = 11, Directory = Path.Combine(root, "new") };
            var oldContext = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, policyPin, old.PackageSha256, new Version(1, 0, 0), 10, "lab", "test-key");
            var configuration = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", old, Path.Combine(root, "old.sqlite"), ProfileConfigurationStore.PublicKeyPin(key), oldContext, "CONFIGURED_CAPTURE_PAUSED");
            // The target's context advances to the current package, version 1.1.0 and sequence 11
            // to match `current`, while the key pin and status are inherited from `configuration`.
            var target = configuration with { Current = current, JournalPath = Path.Combine(root, "next.sqlite"), Context = oldContext with { CurrentPackageSha256 = current.PackageSha256, CurrentVersion = new Version(1, 1, 0), LastSequence = 11 } };
            var update = Guid.NewGuid();
            var expected = new string('d', 64);
            var configPath = Path.Combine(root, "config.sqlite");
            try
            {
                // The target journal is initialised before the commit that moves the stored
                // configuration from `configuration` to `target`.
                UpdateAcceptanceJournal.Initialize(target.JournalPath, target.Context, key);
                ProfileConfigurationStore.InitializeNew(configPath, configuration, () => { });
                var receipt = ProfileConfigurationStore.Commit(configPath, configuration, target, update, expected, key, () => { });
                var receiptBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(receipt);
                // The round trip must reproduce a receipt equal to the committed one under record
                // equality.
                Ensure(NativeCaptureResume.ParseReceipt(receiptBytes) == receipt, "actual receipt parser retains exact typed committed handoff");
                foreach (var variant in new[] { "null-scope", "extra-property" })
                {
                    // Each variant reparses the original bytes, so the null scope and the extra
                    // property are tested separately rather than together.
                    var node = System.Text.Json.Nodes.JsonNode.Parse(receiptBytes)!;
                    if (variant == "null-scope") node["Previous"]!["Current"]!["Scope"] = null;
                    else node["unexpected"] = true;
                    var rejected = false;
                    try { NativeCaptureResume.ParseReceipt(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(node)); }
                    catch (System.Text.Json.JsonException) { rejected = true; }
                    Ensure(rejected, "actual receipt parser refuses " + variant + " before native marker transition");
                }
                // The pause is bound to the update id, scope, policy pin, current package hash,
                // the expected binding hash and the receipt pin; the denial loop below varies each
                // of these.
                var pause = new CompletedUpdatePause("cylavan.completed-update-pause.v1", update, scope, policyPin, current.PackageSha256, expected, PauseMarkerStore.ReceiptPin(receipt), "CAPTURE_PAUSED_AFTER_UPDATE");
                var markerPath = old.PolicyPath + ".update-paused";
                PauseMarkerStore.Prepare(markerPath, pause, () => { });
                // These bytes are the baseline that the later checks compare the marker against to
                // prove nothing rewrote it.
                var bytes = File.ReadAllBytes(markerPath);
                var lockPath = old.PolicyPath + ".use.lock";
                // The lock file is created empty, so both holds below open a zero-length file.
                File.WriteAllBytes(lockPath, []);
                using (var existing = NativeCaptureResume.HoldRegular(lockPath, 4096, FileAccess.ReadWrite, FileShare.None, true))
                    Ensure(existing.Length == 0, "existing empty use lock remains valid and is never rewritten");
                var emptyPolicyRejected = false;
                // Opening the same empty file read-only with the final flag false must fail with
                // the bound message, so an empty file is not accepted as signed metadata.
                try { using (NativeCaptureResume.HoldRegular(lockPath, 4096, FileAccess.Read, FileShare.Read, false)) { } }
                catch (InvalidDataException ex) when (ex.Message == "capture_resume_bound") { emptyPolicyRejected = true; }
                Ensure(emptyPolicyRejected, "empty metadata cannot be treated as a valid signed policy or pause");
                var missingLock = Path.Combine(root, "missing.use.lock");
                var missingRejected = false;
                try { using (NativeCaptureResume.HoldRegular(missingLock, 4096, FileAccess.ReadWrite, FileShare.None, true)) { } }
                catch (FileNotFoundException) { missingRejected = true; }
                // Both conditions are required: the hold must throw and must not leave a file
                // behind at the missing path.
                Ensure(missingRejected && !Path.Exists(missingLock), "missing use lock refuses resume preparation without creating a replacement");
                ProfileConfigurationStore.InspectRecovery(configPath, receipt);
                // The accepted case reads the configuration back from the store, while the denial
                // cases below pass `target` directly.
                CaptureResumeBinding.Require(current, ProfileConfigurationStore.Read(configPath, scope, old.PolicyPath), receipt, pause, policyPin);
                // Reached only if `Require` returned without throwing, so this records the
                // acceptance.
                Ensure(true, "metadata resume binding accepts exact committed handoff and fresh signed policy without native grant");
                // Each tuple changes exactly one pause field, so each denial isolates one binding.
                foreach (var entry in new[] { (pause with { Scope = scope with { SourceId = Guid.NewGuid() } }, "another source"), (pause with { UpdateId = Guid.NewGuid() }, "another update"), (pause with { BindingSha256 = new string('e', 64) }, "another attempt pin"), (pause with { PackageSha256 = new string('e', 64) }, "another package"), (pause with { PolicySha256 = new string('e', 64) }, "another policy"), (pause with { ConfigurationReceiptSha256 = new string('e', 64) }, "another handoff receipt pin") })
                    Denied(() => CaptureResumeBinding.Require(current, target, receipt, entry.Item1, policyPin), entry.Item2 + " cannot clear a bound pause");
                Denied(() => CaptureResumeBinding.Require(current, target, receipt, pause, new string('e', 64)), "fresh policy hash must match completed pause and configuration");
                Denied(() => CaptureResumeBinding.Require(old, target, receipt, pause, policyPin), "old installed pointer cannot satisfy resumed target version");
                Denied(() => CaptureResumeBinding.Require(current, target, receipt with { Status = "UNVERIFIED" }, pause, policyPin), "unverified handoff receipt cannot satisfy resume binding");
                // Pointing the configuration at `old` leaves everything else unchanged.
                Denied(() => CaptureResumeBinding.Require(current, target with { Current = old }, receipt, pause, policyPin), "stale configuration cannot select resumed target");
                // A null scope must surface as the binding denial, since any other exception type
                // escapes `Denied` and aborts the run.
                Denied(() => CaptureResumeBinding.Require(current, target, receipt, pause with { Scope = null! }, policyPin), "missing pause scope refuses before unchecked dereference");
                var expiredVerificationRejected = false;
                try { PolicyVerifier.Verify(policy, key, scope, now + TimeSpan.FromHours(2), "0.0.0"); }
                catch (ContractException ex) when (ex.Code == "policy_expired") { expiredVerificationRejected = true; }
                Ensure(expiredVerificationRejected, "expired signed policy cannot provide fresh resume verification");
                // Runs after every denial, so any of them touching the marker would fail here.
                Ensure(File.ReadAllBytes(markerPath).AsSpan().SequenceEqual(bytes), "metadata validation and all denials preserve actual capture pause bytes");
                if (!OperatingSystem.IsWindows())
                {
                    var unsupportedClear = false;
                    try
                    {
                        // The callback throws a plain exception if invoked, which is not caught
                        // here and would abort the run instead of passing.
                        NativeCaptureResume.ClearWindows(null!, null!, "missing", "missing",
                            () => throw new Exception("native callback ran"), null, false, false);
                    }
                    catch (PlatformNotSupportedException) { unsupportedClear = true; }
                    Ensure(unsupportedClear, "native clear rejects Linux before profile IO, marker deletion or callback");
                    unsupportedClear = false;
                    try
                    {
                        NativeCollectorLauncher.RunWindows("missing", "missing", "missing", "missing", "sid", "pin", "missing", "missing", false, false);
                    }
                    catch (PlatformNotSupportedException) { unsupportedClear = true; }
                    Ensure(unsupportedClear, "explicit resume launcher rejects Linux before IO and never launches UI");
                    Ensure(File.ReadAllBytes(markerPath).AsSpan().SequenceEqual(bytes), "unsupported-platform explicit resume keeps capture pause intact");
                }
                // The checks list is returned before the finally blocks remove the directory and
                // dispose the key.
                return new { checks, nativeResume = "NOT_RUN", nativeLaunch = "NOT_RUN", focusCapture = "NOT_RUN", timerCoverage = "NONE", processIsolation = "NOT_RUN" };
            }
            finally { Directory.Delete(root, true); }
        }
        finally { key.Dispose(); }

        // Throwing stops the run at the first failing check, and labels are recorded only for
        // checks that pass.
        void Ensure(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }

        // A denial counts only as an `InvalidDataException` with the binding message; no exception
        // throws the label, and any other exception propagates unchanged.
        void Denied(Action action, string label)
        {
            try { action(); }
            catch (InvalidDataException ex) when (ex.Message == "capture_resume_binding") { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
}
