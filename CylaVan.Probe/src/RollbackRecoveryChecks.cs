/*
 * Exercises rollback recovery documents end to end. Verify round-trips a recovery request through
 * every phase and expects the encoder, decoder and plan checks to reject wrong pins, extra bytes,
 * unknown properties, oversized input and paths that alias other set files. It then starts child
 * copies of the process with a phase and the fixture path, which match Crash's parameters. Crash
 * re-checks each signed member, then writes the handover witness, unlinks the old pause and
 * recreates it, exiting with 79 at the chosen step. The parent then inspects the files on disk and
 * writes resolution and completion metadata twice, expecting identical bytes and no capture grant.
 */
using CylaVan.Installer;
using CylaVan.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class RollbackRecoveryChecks
{
    /// <summary>
    /// Produces lowercase hex, and pins are compared as strings, so an uppercase digest such as the
    /// one built later from 'A' never equals a computed pin.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Runs in the child process. Every member check must pass before any pause file is touched, so
    /// a fixture that fails validation throws instead of reaching an exit-79 step. Encode is called
    /// only for its validation, and its result is discarded.
    /// </summary>
    public static void Crash(string phase, string output, string fixturePath)
    {
        var fixture = JsonSerializer.Deserialize<CrashFixture>(File.ReadAllBytes(fixturePath));
        var original = fixture!.Request;
        InstallationRollbackRecovery.Encode(original);
        InstallationRollbackRecovery.RequirePlan(original, original.Rollback.Handoff.Update, fixture.Handoff.SetAttemptSha256);
        foreach (var item in fixture.Handoff.Members)
        {
            // Single throws unless the plan holds exactly one member for this profile path, so a
            // missing or duplicated member stops the child here.
            var member = original.Rollback.Handoff.Update.Members.Single(m => m.ProfilePath == item.ProfilePath);
            var profile = CollectorProfile.Load(item.ProfilePath);
            // The fixture must reject any member/profile/prior-attempt alias
            // before recovery supplies the profile lock for pause or pending I/O.
            ProfileConfigurationStore.InspectRecovery(member.ConfigurationPath, item.Receipt);
            using var key = ECDsa.Create();
            var releaseKeySpki = File.ReadAllBytes(member.ReleasePublicKeyPath);
            // The bytes-read count must cover the whole file, so trailing data after the key is
            // refused. The key's pin must also equal the release key hash recorded in the previous
            // receipt.
            key.ImportSubjectPublicKeyInfo(releaseKeySpki, out var releaseKeyRead);
            if (releaseKeyRead != releaseKeySpki.Length || ProfileConfigurationStore.PublicKeyPin(key) != item.Receipt.Previous.ReleaseKeySha256)
                throw new Exception("fixture release key pin");
            var approval = original.Rollback.Approvals.Single(a => a.ProfilePath == member.ProfilePath);
            var grantBytes = File.ReadAllBytes(approval.ApprovalPath);
            // The approval file is hashed before its signature is verified, so a replaced grant
            // file fails on its pin rather than on its signature.
            if (Hash(grantBytes) != approval.ApprovalSha256) throw new Exception("fixture grant pin");
            var grant = SignedRollbackApproval.Verify(grantBytes, File.ReadAllBytes(approval.SignaturePath),
                key, item.Receipt.Previous.Context, DateTimeOffset.UtcNow);
            // The grant must name this plan's attempt id, so a valid grant for another attempt is
            // refused.
            grant.RequireAttempt(original.Rollback.Handoff.Update.AttemptId);
            using var issuer = profile.OpenIssuer();
            // The update id comes from the set binding's entry for this profile, not from the plan
            // member. Because this is a using declaration inside the loop body, the lease and the
            // issuer are disposed at the end of each iteration, before the next member and before
            // any pause write.
            using var isolated = PendingInstallationLease.AcquireExisting(profile,
                item.Receipt.Previous.JournalPath,
                fixture.Handoff.Attempt.Binding.Members.Single(m => m.Profile.ProfilePath == item.ProfilePath).Attempt.UpdateId,
                member.ManifestSha256, member.ReceiptSha256, File.ReadAllBytes(member.ManifestPath),
                File.ReadAllBytes(member.SignaturePath), File.ReadAllBytes(original.Rollback.Handoff.Update.TargetPackagePath),
                key, issuer, grant.AuthorizedContext, DateTimeOffset.UtcNow, grant);
            isolated.RequireCurrent();
        }
        // Only the first member's pause is rewritten. The witness name is the pause path plus
        // ".handover." plus the binding hash, which is the same form Verify later opens as
        // handoverPath.
        var first = fixture.Handoff.Members[0];
        var pause = InstallationSetMarkerResolution.ExpectedPause(fixture.Handoff, 0);
        var pendingPath = UpdateCapturePause.PathFor(CollectorProfile.Load(first.ProfilePath));
        var witnessPath = pendingPath + ".handover." + pause.BindingSha256;
        // The current pause bytes must match the previous receipt's history before the witness is
        // written.
        PriorRollbackPauseLease.RequirePredecessorHistory(first.ConfigurationPath, File.ReadAllBytes(pendingPath), first.Receipt.Previous);
        PauseMarkerStore.Prepare(witnessPath, pause, static () => { });
        // Each exit point matches one phase name. An unknown phase falls through to the final
        // throw, which the parent reports as a failed exit-79 check.
        if (phase == "after_witness") Environment.Exit(79);
        File.Delete(pendingPath);
        if (phase == "after_fixture_old_unlink") Environment.Exit(79);
        PauseMarkerStore.Prepare(pendingPath, pause, static () => { });
        if (phase == "after_fixture_new_pause") Environment.Exit(79);
        throw new Exception("rollback recovery child did not terminate");
    }
    /// <summary>
    /// Serialized by Verify with System.Text.Json and read back by Crash, so both sides share this
    /// shape.
    /// </summary>
    private sealed record CrashFixture(InstallationRollbackRecoveryRequest Request, InstallationSetHandoffReceipt Handoff);
    /// <summary>
    /// Each passing check appends its label to checks. The first failing check throws with its
    /// label, which ends the run.
    /// </summary>
    public static void Verify(InstallationRollbackRequest original, InstallationSetHandoffReceipt handoff, List<string> checks)
    {
        void Ok(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // A denial counts only when run throws one of these four exception types. Any other
        // exception propagates unchanged, and a run that completes without throwing throws the
        // label.
        void Bad(Action run, string label)
        {
            try { run(); }
            catch (Exception e) when (e is InvalidDataException or IOException or JsonException or Ralbevia.Foundation.ContractException)
            { checks.Add(label); return; }
            throw new Exception(label);
        }
        var setPin = handoff.SetAttemptSha256;
        var handoffPin = Hash(InstallationSetupHandoff.EncodeReceipt(handoff));
        // The activation request carries only the set pin. Its handoff, resolution and prepared
        // pins are null, and later requests are derived from it with 'with'.
        var activation = new InstallationRollbackRecoveryRequest("cylavan.rollback-recovery.v1",
            original, "activation", setPin, null, null, null);
        foreach (var phase in new[] { "activation", "handoff", "pause", "completion" })
        {
            // The pins per phase are: activation and handoff get none, pause gets the handoff pin,
            // and completion gets all three. The completion values are 64 lowercase hex
            // characters, which is enough for the encoding rules tested here.
            var request = activation with
            {
                Phase = phase,
                HandoffSha256 = phase is "pause" or "completion" ? handoffPin : null,
                ResolutionSha256 = phase == "completion" ? new string('a', 64) : null,
                PreparedSha256 = phase == "completion" ? new string('b', 64) : null
            };
            var bytes = InstallationRollbackRecovery.Encode(request);
            var decoded = InstallationRollbackRecovery.Decode(bytes, Hash(bytes));
            // The original rollback request has two signed approvals, so a length of 2 shows that
            // no member was lost in the encode and decode.
            Ok(decoded.Phase == phase && decoded.Rollback.Approvals.Length == 2,
                "closed rollback recovery roundtrip preserves all signed members for " + phase);
            InstallationRollbackRecovery.RequirePlan(decoded, original.Handoff.Update, setPin);
            Ok(true, "recovery binds exact original plan and independently pinned set for " + phase);
            Bad(() => InstallationRollbackRecovery.Decode(bytes, new string('0', 64)),
                "wrong recovery document hash denied for " + phase);
            // Copies the canonical bytes and appends one space. The result is still parseable JSON
            // and is decoded with its own correct hash, so the refusal can only come from the
            // bytes not being the canonical encoding.
            var spaced = new byte[bytes.Length + 1];
            int offset = 0;
            ReadOnlySpan<byte> requestBytes = bytes;
            requestBytes.CopyTo(spaced.AsSpan(offset, requestBytes.Length));
            offset += requestBytes.Length;
            spaced[offset] = (byte)' ';
            Bad(() => InstallationRollbackRecovery.Decode(spaced, Hash(spaced)),
                "noncanonical recovery transport denied for " + phase);
            // A fresh Guid changes only the attempt id, which shows that RequirePlan compares the
            // attempt id and not just the paths.
            var changed = original.Handoff.Update with { AttemptId = Guid.NewGuid() };
            Bad(() => InstallationRollbackRecovery.RequirePlan(request, changed, setPin),
                "different recovery attempt plan denied for " + phase);
        }
        // A new file name beside the receipt is accepted. Each path in the following list belongs
        // to the set, such as approvals, configuration, journals, receipts, the active-attempt
        // file and a completion output, and must be refused as the document location.
        InstallationRollbackRecovery.RequireDocumentAliases(activation,
            Path.Combine(Path.GetDirectoryName(original.Handoff.ReceiptPath)!, "standalone-recovery.json"));
        Ok(true, "separate canonical recovery document path admitted as metadata only");
        foreach (var collision in new[]
        {
            original.Approvals[0].ApprovalPath,
            original.Approvals[1].SignaturePath,
            original.Handoff.Update.Members[0].ConfigurationPath,
            original.Handoff.Handoffs[1].NextJournalPath,
            original.Handoff.ReceiptPath,
            InstallationActiveAttemptStore.ActivePath(original.Handoff.Update.VersionsRoot),
            InstallationSetCompletion.OutputPaths(original.Handoff)[1]
        })
            Bad(() => InstallationRollbackRecovery.RequireDocumentAliases(activation, collision),
                "recovery document alias denied for " + Path.GetFileName(collision));
        // Only the four phases exercised above are valid, so "resume" must fail at encode time.
        Bad(() => InstallationRollbackRecovery.Encode(activation with { Phase = "resume" }),
            "rollback recovery cannot request capture resume");
        Bad(() => InstallationRollbackRecovery.Encode(activation with { SetBindingSha256 = null }),
            "missing set pin denied");
        Bad(() => InstallationRollbackRecovery.Encode(activation with { SetBindingSha256 = new string('A', 64) }),
            "noncanonical set pin denied");
        Bad(() => InstallationRollbackRecovery.Encode(activation with { HandoffSha256 = handoffPin }),
            "activation cannot carry later phase pins");
        Bad(() => InstallationRollbackRecovery.Encode(activation with { Phase = "handoff", PreparedSha256 = new string('a', 64) }),
            "handoff cannot carry completion pin");
        Bad(() => InstallationRollbackRecovery.Encode(activation with { Phase = "pause" }),
            "pause requires actual handoff pin");
        Bad(() => InstallationRollbackRecovery.Encode(activation with
        {
            Phase = "pause",
            HandoffSha256 = handoffPin,
            ResolutionSha256 = new string('a', 64)
        }), "pause cannot carry later completion pins");
        Bad(() => InstallationRollbackRecovery.Encode(activation with
        {
            Phase = "completion",
            HandoffSha256 = handoffPin
        }), "completion requires independent resolution and prepared pins");
        var activationBytes = InstallationRollbackRecovery.Encode(activation);
        // Drops the final character, the closing brace of the encoded object, and appends an extra
        // property, so the decoder's handling of unknown members is tested with a matching hash.
        var unknown = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(activationBytes)[..^1] + ",\"Bypass\":true}");
        Bad(() => InstallationRollbackRecovery.Decode(unknown, Hash(unknown)), "unknown recovery bypass property denied");
        // 1048577 bytes is one byte more than 1 MiB (1,048,576). Size is expected to be refused
        // whatever pin is given.
        Bad(() => InstallationRollbackRecovery.Decode(new byte[1048577], new string('a', 64)), "oversized recovery transport denied");
        // Ordinary activation, handoff and pause recovery requests built from the rollback plan
        // must each refuse the rollback binding.
        Bad(() => InstallationActivationRecovery.RequireBinding(new InstallationActivationRecoveryRequest(
            "cylavan.activation-recovery.v1", original.Handoff.Update, setPin), handoff.Attempt.Binding),
            "ordinary activation recovery still refuses rollback action");
        Bad(() => InstallationHandoffRecovery.RequireBinding(new InstallationHandoffRecoveryRequest(
            "cylavan.handoff-recovery.v1", original.Handoff, setPin), handoff.Attempt.Binding),
            "ordinary handoff recovery still refuses rollback action");
        Bad(() => InstallationResolutionRecovery.RequireHandoff(new InstallationResolutionRecoveryRequest(
            "cylavan.resolution-recovery.v1", original.Handoff, setPin, handoffPin), handoff),
            "ordinary pause recovery still refuses rollback action");
        // Off Windows, each native entry point must throw PlatformNotSupportedException. Any other
        // exception escapes the try and ends the run, and no exception leaves the flag false, so
        // Ok throws.
        if (!OperatingSystem.IsWindows())
        {
            bool sealed1 = false, sealed2 = false;
            try { InstallationRollbackRecovery.RecoverWindows("missing", Hash(activationBytes)); }
            catch (PlatformNotSupportedException) { sealed1 = true; }
            Ok(sealed1, "native rollback recovery rejects Linux before path or IO");
            try { RollbackRecoveryMode.OpenWindows("missing", Hash(activationBytes)); }
            catch (PlatformNotSupportedException) { sealed2 = true; }
            Ok(sealed2, "sealed native rollback request holder cannot be manufactured on Linux");
            bool sealed3 = false;
            try { ResolutionRecoveryBoundary.HoldPriorWindows("missing", "missing", [], [], null); }
            catch (PlatformNotSupportedException) { sealed3 = true; }
            Ok(sealed3, "prior pause recovery boundary requires native Windows before lookup");
            bool sealed4 = false;
            try { PriorRollbackPauseLease.HoldRecoveryWindows(null!, "missing", null, null); }
            catch (PlatformNotSupportedException) { sealed4 = true; }
            Ok(sealed4, "prior pause recovery native admission rejects Linux before IO");
        }
        var directory = Path.GetDirectoryName(original.Handoff.ReceiptPath)!;
        var profile = CollectorProfile.Load(handoff.Members[0].ProfilePath);
        // pendingPath is the update barrier file and pausePath is the capture pause file. Crash
        // names the pause path "pendingPath", but it writes to the same UpdateCapturePause path
        // used here.
        var pendingPath = UpdateBarrier.PathFor(profile);
        var pausePath = UpdateCapturePause.PathFor(profile);
        var oldPause = File.ReadAllBytes(pausePath);
        var pause = InstallationSetMarkerResolution.ExpectedPause(handoff, 0);
        var handoverPath = pausePath + ".handover." + pause.BindingSha256;
        // nextBytes is the exact encoding the recreated pause and the witness must hold.
        var nextBytes = PauseMarkerStore.Encode(pause);
        // Every crash stage below must leave these exact pending-fence bytes unchanged.
        var pendingBytes = File.ReadAllBytes(pendingPath);
        // The fixture is a pause-phase request carrying the real handoff pin, written beside the
        // receipt for the child to read.
        var recoveryCrashPath = Path.Combine(directory, "recovery-crash.json");
        var crashFixture = JsonSerializer.SerializeToUtf8Bytes(new CrashFixture(
            activation with { Phase = "pause", HandoffSha256 = handoffPin }, handoff));
        File.WriteAllBytes(recoveryCrashPath, crashFixture);
        // Each child crash is real process death.
        foreach (var phase in new[] { "after_witness", "after_fixture_old_unlink", "after_fixture_new_pause" })
        {
            // Restores the old pause before every child, so each phase starts from the same bytes
            // whatever the previous child left behind.
            File.WriteAllBytes(pausePath, oldPause);
            var psi = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // When the host is dotnet, the assembly path must come first so the child runs this
            // program rather than the bare host.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet")
                psi.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
            foreach (var argument in new[] { "--rollback-recovery-crash", phase, "unused", recoveryCrashPath })
                psi.ArgumentList.Add(argument);
            using var process = Process.Start(psi)!;
            // Both streams are drained concurrently so that a full pipe buffer cannot block the
            // child. Any output at all fails the check.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 30 seconds the whole process tree is killed and awaited before throwing, so no
            // child keeps running and holds files.
            if (!process.WaitForExit(30_000)) { process.Kill(entireProcessTree: true); process.WaitForExit(); throw new Exception("owned rollback recovery child timed out"); }
            Ok(process.ExitCode == 79 && output.Result.Length == 0 && error.Result.Length == 0,
                "actual signed recovery fixture child exit79 at " + phase);
            // The witness is durable before the crash and remains exact independently of whether
            // the later old-pause unlink or replacement create committed.
            using (var held = PauseMarkerStore.HoldExisting(handoverPath, nextBytes))
                PauseMarkerStore.RequireHeld(held, nextBytes);
            Ok(true, "durable exact handover witness survives " + phase);
            Ok(File.ReadAllBytes(pendingPath).AsSpan().SequenceEqual(pendingBytes),
                "pending fence preserved across " + phase);
            // After a crash that leaves only the witness, the pause file still holds the old
            // bytes. Hold must refuse to treat it as the new pause.
            if (phase == "after_witness")
            {
                Ok(File.ReadAllBytes(pausePath).AsSpan().SequenceEqual(oldPause),
                    "witness-only crash retains prior pause bytes");
                Bad(() => ResolutionRecoveryBoundary.Hold(pendingPath, pausePath, pendingBytes, nextBytes),
                    "old pause cannot be accepted as completed rollback pause");
                continue;
            }
            // In later phases the old pause is gone or already replaced. Hold must succeed, still
            // report the rollback as unresolved, and let PreparePause be retried without removing
            // the pending barrier.
            using var recovered = ResolutionRecoveryBoundary.Hold(pendingPath, pausePath, pendingBytes, nextBytes);
            Ok(!recovered.Resolved, "pending rollback remains unresolved after " + phase);
            recovered.PreparePause(pause, static () => { }); recovered.RequireCurrent();
            Ok(File.Exists(pendingPath), "pause metadata retry never unlinks pending at " + phase);
            continue;
        }
        // Metadata/prepared/witness I/O alone cannot clear pending.
        File.WriteAllBytes(pausePath, oldPause);
        var resolutionPath = InstallationSetMarkerResolution.OutputPath(original.Handoff);
        // Builds one resolution receipt per member from its expected pause, each stating that
        // capture and clearing are not granted.
        var members = handoff.Members.Select((m, i) =>
        {
            var p = InstallationSetMarkerResolution.ExpectedPause(handoff, i);
            return new MarkerResolutionReceipt("cylavan.marker-resolution.v1",
                p.UpdateId, p.BindingSha256, p, "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED", "NOT_GRANTED", "NOT_GRANTED");
        }).ToArray();
        var resolution = new InstallationSetResolutionReceipt("cylavan.installation-set-resolution.v1",
            handoffPin, handoff, members, "ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE",
            "NOT_GRANTED", "NOT_GRANTED");
        // The second WriteOrRecover on the same path must leave the bytes exactly as the first
        // wrote them, which the hash comparison checks.
        InstallationResolutionRecovery.WriteOrRecover(resolutionPath, resolution, static () => { });
        var resolutionPin = Hash(File.ReadAllBytes(resolutionPath));
        InstallationResolutionRecovery.WriteOrRecover(resolutionPath, resolution, static () => { });
        Ok(Hash(File.ReadAllBytes(resolutionPath)) == resolutionPin,
            "exact rollback resolution metadata retry preserves bytes");
        // The prepared completion goes to output index 0 and the cleared completion to index 1.
        // Each is written twice to test that a retry keeps identical bytes.
        var prepared = InstallationSetCompletion.Create(resolution, "PREPARED_GLOBAL_CLEAR_CAPTURE_PAUSED");
        var completionPaths = InstallationSetCompletion.OutputPaths(original.Handoff);
        InstallationCompletionRecovery.WriteOrRecover(completionPaths[0], prepared, static () => { });
        InstallationCompletionRecovery.WriteOrRecover(completionPaths[0], prepared, static () => { });
        Ok(Hash(File.ReadAllBytes(completionPaths[0])) == Hash(InstallationSetCompletion.Encode(prepared)),
            "exact rollback prepared witness retry preserves bytes");
        // Unlike the placeholder values in the loop, these completion pins are hashes of the
        // resolution and prepared bytes just written.
        var complete = activation with { Phase = "completion", HandoffSha256 = handoffPin,
            ResolutionSha256 = resolutionPin, PreparedSha256 = Hash(InstallationSetCompletion.Encode(prepared)) };
        InstallationRollbackRecovery.Encode(complete);
        Ok(true, "completion pins bind actual full rollback resolution and prepared bytes");
        // An ordinary completion recovery request built from the same pins must refuse rollback
        // evidence.
        Bad(() => CompletionRecoveryEvidence.Hold(new InstallationCompletionRecoveryRequest(
            "cylavan.completion-recovery.v1",
            new InstallationResolutionRecoveryRequest("cylavan.resolution-recovery.v1",
                original.Handoff, setPin, handoffPin), resolutionPin, complete.PreparedSha256), resolution),
            "ordinary completion witness cannot authorize rollback recovery");
        var cleared = InstallationSetCompletion.Create(resolution, "GLOBAL_ATTEMPT_CLEARED_CAPTURE_PAUSED");
        InstallationCompletionRecovery.WriteOrRecover(completionPaths[1], cleared, static () => { });
        InstallationCompletionRecovery.WriteOrRecover(completionPaths[1], cleared, static () => { });
        // Inspect re-reads the cleared file against its expected hash. Its capture authorization
        // must stay NOT_GRANTED.
        Ok(InstallationSetCompletion.Inspect(completionPaths[1],
            Hash(InstallationSetCompletion.Encode(cleared))).CaptureAuthorization == "NOT_GRANTED",
            "metadata completion retry grants no capture or native global deletion");
        // After all the metadata writes, the barrier file still exists and the pause still holds
        // its old bytes.
        Ok(File.Exists(pendingPath) && File.ReadAllBytes(pausePath).AsSpan().SequenceEqual(oldPause),
            "fixture receipts cannot clear actual pending fence or old pause");
    }
}
