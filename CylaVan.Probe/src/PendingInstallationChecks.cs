/*
 * Runs a self-checking scenario against `PendingInstallationLease` and
 * `InstallationAttemptJournal`, using a throwaway temp directory and freshly generated signing
 * keys. It signs a policy and an update manifest, records the update in an acceptance journal, and
 * writes a pending-intent marker. It then acquires leases through the local `Hold` helper and
 * checks that each kind of tampering is refused with its expected code and releases every file
 * handle. It also checks that successful and failed paths leave journal, marker and policy bytes
 * unchanged. Attempt journals are exercised in-process and through a child process killed at
 * checkpoints around COMMIT. Each passed check's label is appended to `checks` in order and
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class PendingInstallationChecks
{
    /// <summary>
    /// With `crashMode` null, the full suite runs and the fixture is deleted at the end. Otherwise
    /// the method acts as the child process: it builds its fixture in `fixtureRoot`, starts an
    /// attempt and exits the process at the named checkpoint.
    /// </summary>
    public static object Run(string? crashMode = null, string? fixtureRoot = null)
    {
        List<string> checks = [];
        var root = fixtureRoot ?? Path.Combine(Path.GetTempPath(), "ralbevia-pending-install-" + Guid.NewGuid().ToString("N"));
        // A caller-supplied root must be an absolute path that does not yet exist and that starts
        // with the same temp prefix this method generates (compared case-insensitively on
        // Windows). This keeps the recursive delete in `finally` limited to a directory this run
        // created. Children under an existing root, such as root/crash-before, also pass.
        if (fixtureRoot is not null && (!Path.IsPathFullyQualified(root) || !Path.GetFullPath(root).StartsWith(Path.Combine(Path.GetTempPath(), "ralbevia-pending-install-"), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || Path.Exists(root))) throw new Exception("crash fixture requires a new owned temporary child directory");
        Directory.CreateDirectory(root);
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var now = DateTimeOffset.UtcNow;
        var policy = PolicyVerifier.Sign(new P1Policy(scope, "1.0.0", now.AddMinutes(-1), now.AddMinutes(-1), now.AddHours(1), now.AddHours(1), "Europe/Zagreb", 0, 24, ImmutableCollectionsMarshal.AsImmutableArray(new[] { DayOfWeek.Monday }), "ralbevia.lab", ImmutableCollectionsMarshal.AsImmutableArray(new[] { "order.save" }), Guid.NewGuid(), new('a', 64), "P1"), issuer);
        // The verified policy digest is reused in the update context, the manifest and the pending
        // intent, so all three bind to the same signed policy.
        string pSha = PolicyVerifier.VerifyDocument(policy, issuer, scope, "0.0.0").PolicySha256;
        var profile = new CollectorProfile("ralbevia.synthetic-lab.v1", scope, Path.Combine(root, "policy.json"), Path.Combine(root, "issuer.pem"), new('a', 64), "lab.key", "https://localhost/v1/ingest/batches");
        var payload = "SYNTHETIC PAYLOAD NEVER INSTALLED"u8.ToArray();
        var ctx = new UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, pSha, new('b', 64), new(1, 0, 0), 10, "lab", "memory-only-release-key");
        var id = Guid.NewGuid();
        var raw = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["protocol"] = "cylavan.update.v1", ["update_id"] = id.ToString("D"), ["action"] = "update", ["tenant_id"] = scope.TenantId.ToString("D"), ["project_id"] = scope.ProjectId.ToString("D"), ["campaign_id"] = scope.CampaignId.ToString("D"), ["source_id"] = scope.SourceId.ToString("D"), ["policy_sha256"] = pSha, ["from_package_sha256"] = ctx.CurrentPackageSha256, ["package_sha256"] = Hex(payload), ["package_bytes"] = payload.Length, ["target_version"] = "1.1.0", ["sequence"] = 11, ["ring"] = "lab", ["key_id"] = ctx.TrustedKeyId, ["issued_at"] = Ts(now.AddMinutes(-1)), ["expires_at"] = Ts(now.AddMinutes(5))
        });
        // Signs the exact serialized manifest bytes, so the pins and signature refer to this byte
        // sequence and not to a re-serialization.
        var sig = release.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var journal = Path.Combine(root, "journal.sqlite");
        var marker = UpdateBarrier.PathFor(profile);
        // The use-lock path is the policy path plus ".use.lock"; `AcquireExisting` is expected to
        // lock this file, so it is created below before any lease.
        var use = profile.PolicyPath + ".use.lock";
        try
        {
            File.WriteAllBytes(profile.PolicyPath, JsonSerializer.SerializeToUtf8Bytes(policy, PolicyVerifier.JsonOptions));
            // Any content works here; the file only needs to exist so it can be locked.
            File.WriteAllText(use, "SYNTHETIC EXISTING POLICY USE LOCK");
            UpdateAcceptanceJournal.Initialize(journal, ctx, release);
            var accepted = UpdateAcceptanceJournal.Accept(journal, raw, sig, payload, release, ctx, now);
            // Both pins are lowercase SHA-256 hex strings (see `Hex`), not the raw bytes.
            var manifestPin = Hex(raw);
            var receiptPin = Hex(JsonSerializer.SerializeToUtf8Bytes(accepted));
            var intent = PendingInstallationLease.EncodePendingIntent(id, manifestPin, receiptPin, pSha, Hex(payload));
            File.WriteAllBytes(marker, intent);
            var damagedIntent = intent.ToArray();
            // Flips the low bit of the next-to-last byte, so the marker keeps its length but no
            // longer matches the encoded intent.
            damagedIntent[^2] ^= 1;
            File.WriteAllBytes(marker, damagedIntent);
            // Acquiring inside a `using` disposes any lease that is wrongly granted, so later
            // handle checks are not disturbed.
            Expect(() => { using var held = Hold(); }, "update_quiescence_marker_binding", "equal-length changed intent bytes refused");
            HeldBarriers("changed intent refusal releases all acquired handles");
            // Restores the intent so that the signature check that follows differs from the valid
            // state in only one respect.
            File.WriteAllBytes(marker, intent);
            var oldPolicyBytes = File.ReadAllBytes(profile.PolicyPath);
            var changedSignature = Convert.FromBase64String(policy.Signature);
            changedSignature[0] ^= 1;
            // Writes a copy of the policy whose signature has its first byte's low bit flipped;
            // every other field is unchanged.
            File.WriteAllBytes(profile.PolicyPath, JsonSerializer.SerializeToUtf8Bytes(policy with { Signature = Convert.ToBase64String(changedSignature) }, PolicyVerifier.JsonOptions));
            Expect(() => { using var held = Hold(); }, "policy_signature", "actual held policy with damaged signature refused");
            HeldBarriers("policy signature refusal releases all acquired handles");
            File.WriteAllBytes(profile.PolicyPath, oldPolicyBytes);
            var journalBefore = Hex(File.ReadAllBytes(journal));
            var policyBefore = Hex(File.ReadAllBytes(profile.PolicyPath));
            if (crashMode is not null)
            {
                using var crash = Hold();
                var pin = InstallationAttemptJournal.BindingPin(crash.DescribeAttempt());
                File.WriteAllText(Path.Combine(root, "recovery.json"), JsonSerializer.Serialize(new { pin, scope }));
                // The first callback exits the process with 71 and the second with 72; the parent
                // checks these codes. `recovery.json` is written first so the parent can inspect
                // the attempt after the process is gone. A `crashMode` matching neither checkpoint
                // falls through to the exception.
                InstallationAttemptJournal.BeginNew(Path.Combine(root, "attempt.sqlite"), crash, () => { if (crashMode == "before") Environment.Exit(71); }, () => { if (crashMode == "after") Environment.Exit(72); });
                throw new Exception("crash checkpoint not reached");
            }
            using (var lease = Hold())
            {
                lease.RequireCurrent();
                Assert(lease.Approval?.Update == accepted.Update && lease.InstallAuthorization == "NOT_GRANTED", "real signed policy, active SQLite receipt and fresh manifest compose under existing quiescence lease");
                var locked = false;
                // A write-open with `FileShare.None` must fail with `IOException` while the lease
                // holds the policy.
                try { using var cooperating = new FileStream(profile.PolicyPath, FileMode.Open, FileAccess.Write, FileShare.None); }
                catch (IOException) { locked = true; }
                Assert(locked, "held actual policy rejects cooperating write-open");
                locked = false;
                // Even an open that allows read/write sharing fails, which shows the lease holds
                // the use lock exclusively.
                try { using var cooperating = new FileStream(use, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); }
                catch (IOException) { locked = true; }
                Assert(locked, "composed session excludes new cooperating policy lock users");
                // Disposed early on purpose; the `using` disposes it a second time at block end,
                // after the released-state checks.
                lease.Dispose();
                Expect(lease.RequireCurrent, "update_install_session_released", "disposed composed session cannot authorize further preparation");
                Assert(lease.Approval is null, "disposed session exposes no cached approval");
            }
            // Six minutes after `now` is past the manifest's `expires_at` of `now` plus five
            // minutes. The label states that the refusal comes after locks are taken, and
            // `HeldBarriers` then proves they were released.
            Expect(() => { using var expired = Hold(now.AddMinutes(6)); }, "update_expiry", "expired approval refuses composed session after lock acquisition");
            HeldBarriers("expiry refusal releases marker, policy and use-lock handles");
            File.WriteAllText(marker, "UNBOUND LEGACY PENDING INTENT");
            Expect(() => { using var held = Hold(); }, "update_quiescence_marker_binding", "unbound or unrelated pending marker cannot compose a session");
            HeldBarriers("marker binding refusal releases all acquired handles");
            File.WriteAllBytes(marker, intent);
            // Only the `SourceId` differs from the context that the policy, journal and marker
            // were built with.
            Expect(() => { using var held = Hold(current: ctx with { SourceId = Guid.NewGuid() }); }, "update_install_profile_binding", "different trusted installed scope refused against actual profile");
            HeldBarriers("scope refusal releases all acquired handles");
            Assert(Hex(File.ReadAllBytes(journal)) == journalBefore, "successful preparation and all refusal paths preserve journal bytes");
            using (var lease = Hold())
            {
                // `Pooling=false` closes the underlying SQLite connection on dispose, so no pooled
                // handle stays on the journal during later checks or the final delete.
                using (var mutate = new SqliteConnection($"Data Source={journal};Mode=ReadWrite;Pooling=false"))
                {
                    mutate.Open();
                    using var command = mutate.CreateCommand();
                    command.CommandText = "UPDATE state SET active_update_id=$id;";
                    command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
                    command.ExecuteNonQuery();
                }
                // The lease was valid when acquired; this shows that `RequireCurrent` re-reads the
                // journal's active update instead of trusting its cached approval.
                Expect(lease.RequireCurrent, "update_readback_active_state", "changed active journal intent rejected on subsequent RequireCurrent");
                Assert(lease.Approval is null, "failed journal revalidation clears cached approval");
                using (var restore = new SqliteConnection($"Data Source={journal};Mode=ReadWrite;Pooling=false"))
                {
                    restore.Open();
                    using var restoreCommand = restore.CreateCommand();
                    restoreCommand.CommandText = "UPDATE state SET active_update_id=$id;";
                    restoreCommand.Parameters.AddWithValue("$id", id.ToString("D"));
                    restoreCommand.ExecuteNonQuery();
                }
                // After `active_update_id` is set back to `id`, the same lease revalidates and
                // recovers its approval.
                lease.RequireCurrent();
                Assert(lease.Approval?.Update == accepted.Update, "restored owned fixture permits revalidation without completion");
            }
            Assert(File.ReadAllBytes(marker).SequenceEqual(intent) && Hex(File.ReadAllBytes(profile.PolicyPath)) == policyBefore, "success and failures preserve pending marker and original signed policy bytes");
            Assert(UpdateAcceptanceReadback.ReadExisting(journal, id, manifestPin, receiptPin, payload, release, ctx).Receipt == accepted, "no acceptance receipt or installed state changed by preparation");
            // The count of four matches the files this method has written to root so far; any
            // extra file written by preparation fails the check.
            Assert(!Directory.Exists(UserStorage.SourceDirectoryFor(scope)) && Directory.GetFiles(root).Length == 4, "preparation creates no Collector queue, keys or installation artifacts");
            var attempt = Path.Combine(root, "attempt.sqlite");
            InstallationAttemptReceipt startedAttempt;
            // The `using` statement's scope is just this one call, so the grant is disposed right
            // after the attempt begins.
            using (var grant = Hold()) startedAttempt = InstallationAttemptJournal.BeginNew(attempt, grant);
            Assert(startedAttempt.Status == "STARTED_NOT_INSTALLED" && startedAttempt.InstallAuthorization == "NOT_GRANTED", "durable begin binds actual held preparation but never claims installed or grants mutation");
            var prior = Hex(File.ReadAllBytes(attempt));
            var recovered = InstallationAttemptJournal.InspectRecovery(attempt, startedAttempt.BindingSha256, scope);
            Assert(recovered.Binding == startedAttempt.Binding && recovered.Status == "RECOVERY_REQUIRED_NOT_INSTALLED" && recovered.InstallAuthorization == "NOT_GRANTED", "reopen exact pinned attempt requires recovery and preserves lack of install grant");
            // A well-formed 64-character pin that is not this attempt's binding.
            Expect(() => InstallationAttemptJournal.InspectRecovery(attempt, new('f', 64), scope), "install_attempt_state", "different independent binding pin refused");
            Expect(() => InstallationAttemptJournal.InspectRecovery(attempt, startedAttempt.BindingSha256, scope with { SourceId = Guid.NewGuid() }), "install_attempt_binding", "other source recovery scope refused");
            Assert(Hex(File.ReadAllBytes(attempt)) == prior, "recovery reads and refusals preserve attempt SQLite bytes");
            using (var grant = Hold())
            {
                var rejected = false;
                // A second begin on an existing attempt file must throw `IOException` and leave
                // the file byte-identical.
                try { InstallationAttemptJournal.BeginNew(attempt, grant); } catch (IOException) { rejected = true; }
                Assert(rejected && Hex(File.ReadAllBytes(attempt)) == prior, "new begin cannot overwrite a durable prior attempt");
            }
            using var released = Hold();
            released.Dispose();
            var missing = Path.Combine(root, "released.sqlite");
            Expect(() => InstallationAttemptJournal.BeginNew(missing, released), "update_install_session_released", "released preparation cannot create attempt");
            Assert(!File.Exists(missing), "released preparation refusal creates no reservation file");
            foreach (var checkpoint in new[] { "before", "after" })
            {
                var fixture = Path.Combine(root, "crash-" + checkpoint);
                ProcessStartInfo start = new(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // When the process runs under the `dotnet` host, the assembly path must come first
                // so the host knows what to run. The next arguments are the crash flag, the
                // fixture directory under root and the checkpoint name.
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet") start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
                start.ArgumentList.Add("--attempt-crash"); start.ArgumentList.Add(fixture); start.ArgumentList.Add(checkpoint);
                using (var process = Process.Start(start)!)
                {
                    // `WaitAsync` throws `TimeoutException` after 20 seconds. The `finally` then
                    // kills the whole process tree and waits, so no child outlives the check.
                    try { process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult(); }
                    finally { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } }
                    // The exit code shows which callback ran. Both output streams must be empty,
                    // so the child must not have reached an unhandled exception report.
                    Assert(process.ExitCode == (checkpoint == "before" ? 71 : 72) && process.StandardError.ReadToEnd().Length == 0 && process.StandardOutput.ReadToEnd().Length == 0, "actual separate process terminated " + checkpoint + " attempt COMMIT at expected checkpoint");
                    using var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(fixture, "recovery.json")));
                    var pin = document.RootElement.GetProperty("pin").GetString()!;
                    var fixtureScope = JsonSerializer.Deserialize<SourceScope>(document.RootElement.GetProperty("scope"))!;
                    var fixtureAttempt = Path.Combine(fixture, "attempt.sqlite");
                    var before = Hex(File.ReadAllBytes(fixtureAttempt));
                    if (checkpoint == "after")
                    {
                        var durable = InstallationAttemptJournal.InspectRecovery(fixtureAttempt, pin, fixtureScope);
                        Assert(durable.Status == "RECOVERY_REQUIRED_NOT_INSTALLED" && durable.InstallAuthorization == "NOT_GRANTED", "lost response after real COMMIT preserves started attempt and requires explicit recovery");
                    }
                    else
                    {
                        var missingAfterBefore = false;
                        // Either exception type counts, because a child that exited before COMMIT
                        // may leave an unreadable or incomplete attempt database.
                        try { InstallationAttemptJournal.InspectRecovery(fixtureAttempt, pin, fixtureScope); } catch (InvalidDataException) { missingAfterBefore = true; } catch (SqliteException) { missingAfterBefore = true; }
                        Assert(missingAfterBefore, "process exit before real COMMIT cannot become committed or installed state");
                    }
                    Assert(Hex(File.ReadAllBytes(fixtureAttempt)) == before, "read-only crash inspection preserves " + checkpoint + " attempt database bytes");
                    // The marker name is the child's policy path plus ".update-pending", showing
                    // that the pause marker outlives the killed process.
                    Assert(File.Exists(Path.Combine(fixture, "policy.json.update-pending")), "crash " + checkpoint + " COMMIT preserves collection pause marker");
                }
            }
            var changedAttempt = Path.Combine(root, "changed-active.sqlite");
            using (var session = Hold())
            {
                var binding = session.DescribeAttempt();
                // The first callback runs inside `BeginNew` before COMMIT. Changing the journal
                // there must roll back the attempt and fail with the active-state readback code.
                Expect(() => InstallationAttemptJournal.BeginNew(changedAttempt, session, () =>
                {
                    using var mutate = new SqliteConnection($"Data Source={journal};Mode=ReadWrite;Pooling=false");
                    mutate.Open();
                    using var command = mutate.CreateCommand();
                    command.CommandText = "UPDATE state SET active_update_id=$id;";
                    command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
                    command.ExecuteNonQuery();
                }), "update_readback_active_state", "active intent change at pre-COMMIT boundary rolls back the attempt");
                Assert(session.Approval is null, "pre-COMMIT refusal clears cached approval");
                // The pin comes from the binding captured before the refusal. The rolled-back file
                // must fail the schema check instead of reading as a started attempt.
                Expect(() => InstallationAttemptJournal.InspectRecovery(changedAttempt, InstallationAttemptJournal.BindingPin(binding), scope), "install_attempt_schema", "rolled-back attempt cannot be inspected as a committed start");
                using (var restore = new SqliteConnection($"Data Source={journal};Mode=ReadWrite;Pooling=false"))
                {
                    restore.Open();
                    using var restoreCommand = restore.CreateCommand();
                    restoreCommand.CommandText = "UPDATE state SET active_update_id=$id;";
                    restoreCommand.Parameters.AddWithValue("$id", id.ToString("D"));
                    restoreCommand.ExecuteNonQuery();
                }
                Assert(File.ReadAllBytes(marker).SequenceEqual(intent), "pre-COMMIT rollback preserves pending pause marker");
            }
            var shortNow = DateTimeOffset.UtcNow;
            // Two seconds is short enough to wait out in the test while the lease is held.
            var shortExpires = shortNow.AddSeconds(2);
            // Rebuilds the manifest identical to the first except for the issue and expiry times.
            // It is then accepted into a separate journal so the first journal stays untouched.
            // Note that `Hold` captures `raw` and `sig`, and both are reassigned here.
            raw = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["protocol"] = "cylavan.update.v1", ["update_id"] = id.ToString("D"), ["action"] = "update", ["tenant_id"] = scope.TenantId.ToString("D"), ["project_id"] = scope.ProjectId.ToString("D"), ["campaign_id"] = scope.CampaignId.ToString("D"), ["source_id"] = scope.SourceId.ToString("D"), ["policy_sha256"] = pSha, ["from_package_sha256"] = ctx.CurrentPackageSha256, ["package_sha256"] = Hex(payload), ["package_bytes"] = payload.Length, ["target_version"] = "1.1.0", ["sequence"] = 11, ["ring"] = "lab", ["key_id"] = ctx.TrustedKeyId, ["issued_at"] = Ts(shortNow.AddMinutes(-1)), ["expires_at"] = Ts(shortExpires)
            });
            sig = release.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var shortJournal = Path.Combine(root, "short.sqlite");
            UpdateAcceptanceJournal.Initialize(shortJournal, ctx, release);
            var shortAccepted = UpdateAcceptanceJournal.Accept(shortJournal, raw, sig, payload, release, ctx, shortNow);
            var shortManifest = Hex(raw);
            var shortReceipt = Hex(JsonSerializer.SerializeToUtf8Bytes(shortAccepted));
            var shortIntent = PendingInstallationLease.EncodePendingIntent(id, shortManifest, shortReceipt, pSha, Hex(payload));
            File.WriteAllBytes(marker, shortIntent);
            // Acquired directly instead of through `Hold`, because `Hold` is bound to the first
            // journal and its pins.
            using (var lease = PendingInstallationLease.AcquireExisting(profile, shortJournal, id, shortManifest, shortReceipt, raw, sig, payload, release, issuer, ctx, DateTimeOffset.UtcNow))
            {
                while (DateTimeOffset.UtcNow <= shortExpires.AddMilliseconds(100)) Thread.Sleep(20);
                // Polling every 20 ms until 100 ms past expiry means the held lease's own clock
                // check is what fails, not acquisition.
                Expect(lease.RequireCurrent, "update_expiry", "actual elapsed approval expiry rejects an already-held composed session");
                Assert(lease.Approval is null, "elapsed expiry clears cached approval without releasing the pause marker");
            }
            Assert(File.ReadAllBytes(marker).SequenceEqual(shortIntent), "elapsed expiry and disposal preserve pending intent bytes");
            // Status fields report which install stages this run did not perform; the `checks`
            // list holds every passed label in order.
            return new { checks, operator_action = "NOT_RUN", bundled_installer = "NOT_IMPLEMENTED", noninteractive_install = "NOT_PROVEN", windows_elevation_boundary = "NOT_RUN" };

            // `at` defaults to `now` and `current` to `ctx`, so each call rebuilds the same valid
            // lease unless a check overrides one input.
            PendingInstallationLease Hold(DateTimeOffset? at = null, UpdateContext? current = null) => PendingInstallationLease.AcquireExisting(profile, journal, id, manifestPin, receiptPin, raw, sig, payload, release, issuer, current ?? ctx, at ?? now);
            // Opens the use lock, policy and marker each with `FileShare.None`. If a refused lease
            // left any of them held, the open throws `IOException` and the run fails.
            // `Assert(true, ...)` only records the label.
            void HeldBarriers(string label)
            {
                using var useLock = new FileStream(use, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using var policyLock = new FileStream(profile.PolicyPath, FileMode.Open, FileAccess.Write, FileShare.None);
                using var markerLock = new FileStream(marker, FileMode.Open, FileAccess.Write, FileShare.None);
                Assert(true, label);
            }
        }
        finally { Directory.Delete(root, true); }

        // Labels are recorded only on success. The first failure throws with its label and ends
        // the run, so `checks` never contains a failed check.
        void Assert(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Passes only when the action throws `InvalidDataException` with message equal to `code`,
        // or `ContractException` with `Code` equal to `code`. Other exceptions, and matching types
        // with another code, propagate unchanged. If the action does not throw, the label is
        // thrown as a failure.
        void Expect(Action action, string code, string label)
        {
            try { action(); }
            catch (InvalidDataException caught) when (caught.Message == code) { checks.Add(label); return; }
            catch (ContractException caught) when (caught.Code == code) { checks.Add(label); return; }
            throw new Exception(label);
        }
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 digest of the bytes (64 characters), not a hex encoding of
    /// the bytes themselves.
    /// </summary>
    internal static string Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Seven fractional digits with a literal Z. The offset is not converted, so the result is UTC
    /// only for zero-offset values such as the `UtcNow`-based times used here.
    /// </summary>
    internal static string Ts(DateTimeOffset at) => at.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
}
