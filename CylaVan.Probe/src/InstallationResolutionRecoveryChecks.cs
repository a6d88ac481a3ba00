/*
 * Runs a crash-recovery check over installation-set marker resolution for a two-member set built
 * under a fresh temp root. Run records attempts, configuration and version state, writes a handoff
 * receipt, and checks that the recovery request codec and RequireHandoff accept the exact request
 * and reject altered copies. It then re-launches this program through RunCrash, where Crash stops
 * at a named phase with exit code 79. The markers and resolution output left behind are probed
 * through ResolutionRecoveryBoundary and WriteOrRecover. Each passing check adds its label to a
 * shared list that Run returns with fixed status fields, any failure throws, and a finally block
 * deletes the temp root.
 */
using System.Linq;

internal static class InstallationResolutionRecoveryChecks
{
    /// <summary>
    /// Holds the temp root and the labels of passed checks; because Verify throws with the label,
    /// the first failing check ends Run and names itself.
    /// </summary>
    private sealed class Context
    {
        public System.Collections.Generic.List<string> checks = new();
        public string root = "";

        public void Verify(bool ok, string label)
        {
            if (!ok) throw new System.Exception(label);
            checks.Add(label);
        }

        /// <summary>
        /// Passes only when the action throws an IO, invalid-data, JSON or unauthorized-access
        /// exception; any other exception type escapes the filter unchanged, and an action that
        /// completes normally makes the check fail with its label.
        /// </summary>
        public void ExpectDenied(System.Action action, string label)
        {
            try { action(); }
            catch (System.Exception exception) when (exception is System.IO.IOException || exception is System.IO.InvalidDataException || exception is System.Text.Json.JsonException || exception is System.UnauthorizedAccessException) { checks.Add(label); return; }
            throw new System.Exception(label);
        }
    }
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, the same form as the pins the recovery request carries
    /// and compares.
    /// </summary>
    private static string Hash(byte[] bytes) => System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// Starts this same program as a child with the crash flag, a phase, an output path and the
    /// fixture path, and counts the check as passed only on exit code 79 with empty standard output
    /// and error.
    /// </summary>
    private static void RunCrash(Context context, string phase, string path, string fixture)
    {
        var start = new System.Diagnostics.ProcessStartInfo(System.Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Under the dotnet host, the process path is the host itself, so the assembly path must
        // come first for the child to run this program.
        if (System.IO.Path.GetFileNameWithoutExtension(System.Environment.ProcessPath) == "dotnet") start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
        foreach (var argument in new[] { "--resolution-recovery-crash", phase, path, fixture }) start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)!;
        // Both streams are read asynchronously before waiting, so a child that fills a pipe buffer
        // cannot stall WaitForExit.
        var standardOutput = process.StandardOutput.ReadToEndAsync();
        var standardError = process.StandardError.ReadToEndAsync();
        // 30-second limit; on timeout the whole process tree is killed and awaited before the
        // failure is thrown.
        if (!process.WaitForExit(30000))
        {
            process.Kill(true);
            process.WaitForExit();
            throw new System.Exception("owned resolution child timed out");
        }
        context.Verify(process.ExitCode == 79 && standardOutput.Result.Length == 0 && standardError.Result.Length == 0, "actual portable child exit79 at " + phase);
    }
    /// <summary>
    /// Child-side entry that rebuilds the resolution receipt from the fixture JSON. For
    /// after_metadata_unlink it writes member 0's pause marker, deletes its pending marker and
    /// exits, leaving member 0 paused-only and member 1 pending-only. For any other phase,
    /// WriteNew's point callback exits as soon as the reported point equals the phase.
    /// </summary>
    public static void Crash(string phase, string output, string fixture)
    {
        var resolution = System.Text.Json.JsonSerializer.Deserialize<CylaVan.Installer.InstallationSetResolutionReceipt>(System.IO.File.ReadAllBytes(fixture))!;
        if (phase == "after_metadata_unlink")
        {
            var member = resolution.Handoff.Attempt.Binding.Members[0];
            var pause = resolution.Members[0].Pause;
            CylaVan.Installer.PauseMarkerStore.Prepare(member.Profile.PolicyPath + ".update-paused", pause, () => { }, null);
            System.IO.File.Delete(member.Profile.PolicyPath + ".update-pending");
            System.Environment.Exit(79);
        }
        CylaVan.Installer.InstallationSetMarkerResolution.WriteNew(output, resolution, () => { }, point => { if (point == phase) System.Environment.Exit(79); });
        // Reached only if no callback point matched the phase; the exception gives the child a
        // nonzero exit other than 79, so RunCrash fails.
        throw new System.Exception("resolution crash did not terminate");
    }
    public static object Run()
    {
        // A GUID suffix keeps each run in its own directory; every fixture path below lives under
        // it so the finally block removes them all.
        var context = new Context(); context.root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralbevia-resolution-recovery-" + System.Guid.NewGuid().ToString("N")); System.IO.Directory.CreateDirectory(context.root);
        try
        {
            // One P-256 key serves as both the trusted attempt key and the release key, so all
            // pins taken from it agree.
            using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var handoff0 = InstallationSetResolutionChecks.Fixture(context.root);
            // Each member's attempt gets this run's key pin, and AttemptSha256 is recomputed from
            // the rewritten attempt so the stored pin matches it.
            var binding = handoff0.Attempt.Binding with { Members = handoff0.Attempt.Binding.Members.Select(m => { var attempt = m.Attempt with { TrustedPublicKeySha256 = CylaVan.Installer.ProfileConfigurationStore.PublicKeyPin(key) }; return m with { Attempt = attempt, AttemptSha256 = CylaVan.Installer.InstallationAttemptJournal.BindingPin(attempt) }; }).ToArray() };
            var update = InstallationActivationRecoveryChecks.Request(binding, context.root).Update;
            // The set journal is begun and then recorded once with no member index or activation,
            // before the per-member records in the loop.
            CylaVan.Installer.InstallationSetAttemptJournal.BeginCore(update.SetAttemptJournal, binding, () => { }, null);
            CylaVan.Installer.InstallationSetAttemptJournal.RecordCore(update.SetAttemptJournal, CylaVan.Installer.InstallationSetAttemptJournal.BindingPin(binding), binding, null, null, () => { }, null);
            CylaVan.Installer.InstallationSetAttemptReceipt? last = null;
            var members = new System.Collections.Generic.List<CylaVan.Installer.InstallationSetHandoffMember>();
            // Only members 0 and 1 are used. Per member: record its activation in the set journal
            // (keeping the latest receipt), initialize and commit configuration with a fresh
            // acceptance journal, initialize, commit and verify version state, and collect a
            // handoff member.
            for (var i = 0; i < 2; i++)
            {
                var member = binding.Members[i];
                var activation = InstallationSetAttemptChecks.Activation(binding, i);
                last = CylaVan.Installer.InstallationSetAttemptJournal.RecordCore(update.SetAttemptJournal, CylaVan.Installer.InstallationSetAttemptJournal.BindingPin(binding), binding, i, activation, () => { }, null);
                // Previous and current receipts both take this run's key pin, so the committed
                // configuration agrees with the rewritten attempts.
                var previous = handoff0.Members[i].Receipt.Previous with { ReleaseKeySha256 = CylaVan.Installer.ProfileConfigurationStore.PublicKeyPin(key) };
                var current = handoff0.Members[i].Receipt.Current with { ReleaseKeySha256 = previous.ReleaseKeySha256 };
                CylaVan.Installer.ProfileConfigurationStore.InitializeNew(update.Members[i].ConfigurationPath, previous, () => { });
                Ralbevia.Updates.UpdateAcceptanceJournal.Initialize(current.JournalPath, current.Context, key, null);
                var configurationHandoff = CylaVan.Installer.ProfileConfigurationStore.Commit(update.Members[i].ConfigurationPath, previous, current, member.Attempt.UpdateId, member.AttemptSha256, key, () => { }, null);
                CylaVan.Installer.ProfileVersionStore.InitializeNew(update.Members[i].StatePath, activation.Previous, null);
                CylaVan.Installer.ProfileVersionStore.Commit(update.Members[i].StatePath, activation.Previous, activation.Current, member.Attempt.UpdateId, member.AttemptSha256, () => { }, null);
                CylaVan.Installer.ProfileVersionStore.VerifyCompletion(update.Members[i].StatePath, activation.Previous, activation.Current, member.Attempt.UpdateId, member.AttemptSha256, () => { }, null);
                members.Add(new(member.Profile.ProfilePath, update.Members[i].ConfigurationPath, configurationHandoff));
            }
            // Pins the binding hash and carries the receipt from the loop's final RecordCore; last
            // is non-null because the loop runs twice.
            var handoff = new CylaVan.Installer.InstallationSetHandoffReceipt("cylavan.installation-set-handoff.v1", CylaVan.Installer.InstallationSetAttemptJournal.BindingPin(binding), last!, members.ToArray(), "HANDOFF_RECORDED_CAPTURE_PAUSED", "NOT_GRANTED");
            var plan = new CylaVan.Installer.InstallationSetupHandoffRequest("cylavan.setup-handoff-request.v1", update, System.IO.Path.Combine(context.root, "handoff.json"), members.Select(m => new CylaVan.Installer.InstallationSetupHandoffMember(m.ProfilePath, m.Receipt.Current.JournalPath)).ToArray());
            // The encoded bytes are hashed into the request's HandoffSha256, and the same receipt
            // is written at the plan's receipt path.
            var handoffBytes = CylaVan.Installer.InstallationSetupHandoff.EncodeReceipt(handoff); CylaVan.Installer.InstallationSetupHandoff.WriteNew(plan.ReceiptPath, handoff, () => { }, null);
            var request = new CylaVan.Installer.InstallationResolutionRecoveryRequest("cylavan.resolution-recovery.v1", plan, handoff.SetAttemptSha256, Hash(handoffBytes));
            var raw = CylaVan.Installer.InstallationResolutionRecovery.Encode(request);
            // Round trip: the decoder is given the hash of the exact encoded bytes, and the
            // decoded handoff pin must equal the original.
            context.Verify(CylaVan.Installer.InstallationResolutionRecovery.Decode(raw, Hash(raw)).HandoffSha256 == request.HandoffSha256, "closed recovery request independently binds global handoff and original set");
            CylaVan.Installer.InstallationResolutionRecovery.RequireHandoff(request, handoff, null);
            // RequireHandoff throws on any mismatch, so this label is only reached after it
            // accepted the request.
            context.Verify(true, "actual two-profile group/configuration/state SQLite metadata matches full handoff request");
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.Decode(raw, new string('0', 64)), "wrong recovery document hash denied");
            // Appending byte 32 (a space) and hashing the new bytes gives a hash that matches, yet
            // decoding must still fail because the bytes differ from the canonical encoding.
            byte[] spaced = [.. raw, 32]; context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.Decode(spaced, Hash(spaced)), "hash matching noncanonical document denied");
            // Drops the final character of the JSON text (the closing brace) and appends an extra
            // Grant property before closing it again.
            var unknown = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(raw)[..^1] + ",\"Grant\":true}"); context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.Decode(unknown, Hash(unknown)), "unknown recovery grant field denied");
            // 1,048,577 zero bytes, one more than 1 MiB.
            var large = new byte[1024 * 1024 + 1]; context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.Decode(large, Hash(large)), "oversized recovery request denied before decoding");
            // Each of these two checks swaps a single pin in an otherwise exact request, so any
            // denial comes from that pin alone.
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.RequireHandoff(request with { HandoffSha256 = new string('0', 64) }, handoff, null), "another global handoff pin denied");
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.RequireHandoff(request with { SetBindingSha256 = new string('0', 64) }, handoff, null), "another global attempt pin denied");
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.Encode(request with { Handoff = null }), "null nested handoff denied");
            // The Handoffs array is copied before editing so plan itself keeps the committed
            // locator for later use.
            var changed = plan.Handoffs.ToArray(); changed[0] = changed[0] with { NextJournalPath = System.IO.Path.Combine(context.root, "different.sqlite") };
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.RequireHandoff(request with { Handoff = plan with { Handoffs = changed } }, handoff, null), "different successor locator denied against committed handoff");
            // One marker-resolution receipt per member, each carrying the pause that ExpectedPause
            // derives from the handoff for that index.
            var results = Enumerable.Range(0, 2).Select(i => { var pause = CylaVan.Installer.InstallationSetMarkerResolution.ExpectedPause(handoff, i); return new CylaVan.Installer.MarkerResolutionReceipt("cylavan.marker-resolution.v1", pause.UpdateId, pause.BindingSha256, pause, "UPDATE_PENDING_RESOLVED_CAPTURE_PAUSED", "NOT_GRANTED", "NOT_GRANTED"); }).ToArray();
            var resolution = new CylaVan.Installer.InstallationSetResolutionReceipt("cylavan.installation-set-resolution.v1", request.HandoffSha256, handoff, results, "ALL_REGISTERED_PROFILES_PAUSED_GLOBAL_ATTEMPT_ACTIVE", "NOT_GRANTED", "NOT_GRANTED");
            // Pending intent bytes built from each member's attempt hashes; they are written to
            // disk as markers and also passed to Hold for exact comparison.
            var pending = binding.Members.Select(m => CylaVan.Installer.PendingInstallationLease.EncodePendingIntent(m.Attempt.UpdateId, m.Attempt.ManifestSha256, m.Attempt.ReceiptSha256, m.Attempt.PolicySha256, m.Attempt.TargetPackageSha256)).ToArray();
            // Marker paths are the member's policy path plus a fixed suffix, matching the paths
            // Crash writes and deletes.
            string Pending(int i) => binding.Members[i].Profile.PolicyPath + ".update-pending";
            string Paused(int i) => binding.Members[i].Profile.PolicyPath + ".update-paused";
            // Both members start with only a pending marker and no pause.
            for (var i = 0; i < 2; i++)
            {
                System.IO.File.WriteAllBytes(Pending(i), pending[i]);
            }
            // Before any crash, member 0 has a pending marker and no pause, and Hold must report
            // it unresolved rather than treat the expected pause as written.
            using (var later = CylaVan.Installer.ResolutionRecoveryBoundary.Hold(Pending(0), Paused(0), pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)))
            context.Verify(!later.Resolved, "actual pending-only member remains unresolved without synthesizing a pause");
            var fixture = System.IO.Path.Combine(context.root, "fixture.json");
            System.IO.File.WriteAllBytes(fixture, CylaVan.Installer.InstallationSetMarkerResolution.Encode(resolution));
            // The output path is never written, since Crash exits before WriteNew in this phase.
            RunCrash(context, "after_metadata_unlink", System.IO.Path.Combine(context.root, "unused.json"), fixture);
            using (var first = CylaVan.Installer.ResolutionRecoveryBoundary.Hold(Pending(0), Paused(0), pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)))
            using (var second = CylaVan.Installer.ResolutionRecoveryBoundary.Hold(Pending(1), Paused(1), pending[1], CylaVan.Installer.PauseMarkerStore.Encode(results[1].Pause)))
            {
                // After the child exits, member 0 is paused-only (resolved) and member 1 still has
                // only its pending marker.
                context.Verify(first.Resolved && !second.Resolved, "actual child crash yields one exact paused member and one pending member");
                // Writing member 1's pause while its pending marker remains must not mark it
                // resolved.
                second.PreparePause(results[1].Pause, () => { });
                context.Verify(!second.Resolved && System.IO.File.Exists(Pending(1)), "pause publication preserves pending intent until separate native resolution");
                first.RequireCurrent(); second.RequireCurrent();
                context.Verify(true, "held mixed marker metadata revalidates independent profile pause commitments");
                // Outside Windows, OpenDeletionWindows must throw PlatformNotSupportedException
                // and leave member 1's pending file in place.
                if (!System.OperatingSystem.IsWindows())
                {
                    var outside = false;
                    try { second.OpenDeletionWindows(); } catch (System.PlatformNotSupportedException) { outside = true; }
                    context.Verify(outside && System.IO.File.Exists(Pending(1)), "native identity-bound delete rejects Linux before closing pending handle or unlinking");
                }
            }
            // Deleting the pending marker by hand leaves member 1 paused-only, which the next Hold
            // must see as resolved.
            System.IO.File.Delete(Pending(1));
            using (var resolved = CylaVan.Installer.ResolutionRecoveryBoundary.Hold(Pending(1), Paused(1), pending[1], CylaVan.Installer.PauseMarkerStore.Encode(results[1].Pause)))
            context.Verify(resolved.Resolved, "second physical paused-only boundary is recognizable after explicit fixture unlink");
            // Snapshot of member 0's pause bytes, compared after the denied reappearance check.
            var pausedBytes = System.IO.File.ReadAllBytes(Paused(0));
            using (var first = CylaVan.Installer.ResolutionRecoveryBoundary.Hold(Pending(0), Paused(0), pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)))
            {
                // Recreating the pending marker while the boundary is held must make
                // RequireCurrent fail; it is then deleted again so member 0 returns to
                // paused-only.
                System.IO.File.WriteAllBytes(Pending(0), pending[0]);
                context.ExpectDenied(first.RequireCurrent, "reappearing pending pathname invalidates resolved boundary");
                System.IO.File.Delete(Pending(0));
            }
            context.Verify(System.MemoryExtensions.SequenceEqual(System.IO.File.ReadAllBytes(Paused(0)), pausedBytes), "pending reappearance denial cannot modify durable pause");
            // Member 1's pause encoding against member 0's markers must be refused, even though
            // member 0 is resolved on disk.
            context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(Pending(0), Paused(0), pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[1].Pause)), "another source pause cannot substitute resolved member");
            var missing = System.IO.Path.Combine(context.root, "missing.json");
            // With neither marker present, Hold must deny rather than report completion.
            context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(missing, System.IO.Path.Combine(context.root, "also-missing.json"), pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)), "both missing markers cannot imply completion");
            var empty = System.IO.Path.Combine(context.root, "empty.json"); System.IO.File.WriteAllBytes(empty, []);
            // An empty pause file with no pending marker must be denied.
            context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(missing, empty, pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)), "empty pause reservation cannot authorize marker recovery");
            var bad = System.IO.Path.Combine(context.root, "bad-pending.json"); System.IO.File.WriteAllBytes(bad, pending[1]);
            // A pending file holding member 1's intent, checked against member 0's expected bytes.
            context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(bad, missing, pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)), "another source pending intent fails exact readback");
            var directory = System.IO.Path.Combine(context.root, "directory.json"); System.IO.Directory.CreateDirectory(directory);
            context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(directory, missing, pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)), "directory marker cannot masquerade as pending intent");
            if (!System.OperatingSystem.IsWindows())
            {
                // Symlink checks are non-Windows only: a link to the real pause file must be
                // denied, and a dangling link at the pending path counts as present and is denied
                // too.
                var link = System.IO.Path.Combine(context.root, "link.json"); System.IO.File.CreateSymbolicLink(link, Paused(0));
                context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(missing, link, pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)), "symlink pause denied");
                var dangling = System.IO.Path.Combine(context.root, "dangling.json"); System.IO.File.CreateSymbolicLink(dangling, missing);
                context.ExpectDenied(() => CylaVan.Installer.ResolutionRecoveryBoundary.Hold(dangling, Paused(0), pending[0], CylaVan.Installer.PauseMarkerStore.Encode(results[0].Pause)), "dangling pending link remains present and denied");
                var outside = false;
                // Outside Windows, RecoverWindows must throw PlatformNotSupportedException before
                // the request path is created.
                try { CylaVan.Installer.InstallationResolutionRecovery.RecoverWindows(missing, Hash(raw)); } catch (System.PlatformNotSupportedException) { outside = true; }
                context.Verify(outside && !System.IO.File.Exists(missing), "native mixed recovery rejects Linux before request IO or mutation");
            }
            var output = CylaVan.Installer.InstallationSetMarkerResolution.OutputPath(plan);
            var fresh = 0;
            // The first call writes the output; fresh counts freshness callbacks and must reach at
            // least 3.
            CylaVan.Installer.InstallationResolutionRecovery.WriteOrRecover(output, resolution, () => fresh++);
            var outputBytes = System.IO.File.ReadAllBytes(output);
            context.Verify(fresh >= 3 && System.MemoryExtensions.SequenceEqual(outputBytes, CylaVan.Installer.InstallationSetMarkerResolution.Encode(resolution)), "durable metadata resolution output records full paused set with repeated freshness callbacks");
            fresh = 0;
            // A retry against identical existing output must call the freshness callback exactly
            // twice and leave the bytes unchanged.
            CylaVan.Installer.InstallationResolutionRecovery.WriteOrRecover(output, resolution, () => fresh++);
            context.Verify(fresh == 2 && System.MemoryExtensions.SequenceEqual(System.IO.File.ReadAllBytes(output), outputBytes), "exact lost-response output retry is read-only and rechecks freshness");
            // A freshness callback that throws must stop even a retry over existing output, and
            // the bytes stay as they were.
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.WriteOrRecover(output, resolution, () => throw new System.IO.InvalidDataException("expired")), "expired freshness callback prevents existing output retry");
            context.Verify(System.MemoryExtensions.SequenceEqual(System.IO.File.ReadAllBytes(output), outputBytes), "denied retry preserves existing resolution bytes");
            string conflict = System.IO.Path.Combine(context.root, "conflict.json");
            // Existing output that differs from the canonical encoding only by a trailing space
            // must not be replaced.
            System.IO.File.WriteAllBytes(conflict, [.. outputBytes, 32]);
            var conflictBytes = System.IO.File.ReadAllBytes(conflict);
            context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.WriteOrRecover(conflict, resolution, () => { }), "noncanonical existing resolution output cannot be replaced");
            context.Verify(System.MemoryExtensions.SequenceEqual(System.IO.File.ReadAllBytes(conflict), conflictBytes), "conflicting resolution refusal preserves exact bytes");
            // The child crashes inside WriteNew at each phase. After reserved, the file exists and
            // WriteOrRecover must refuse it; after after_flush, the retry succeeds. In both cases
            // the bytes must be unchanged.
            foreach (var phase in new[] { "reserved", "after_flush" })
            {
                var path = System.IO.Path.Combine(context.root, phase + ".json"); RunCrash(context, phase, path, fixture);
                var resolutionBefore = System.IO.File.ReadAllBytes(path);
                if (phase == "reserved") context.ExpectDenied(() => CylaVan.Installer.InstallationResolutionRecovery.WriteOrRecover(path, resolution, () => { }), "empty actual crash output refuses overwrite or implicit repair");
                else CylaVan.Installer.InstallationResolutionRecovery.WriteOrRecover(path, resolution, () => { });
                context.Verify(System.MemoryExtensions.SequenceEqual(System.IO.File.ReadAllBytes(path), resolutionBefore), "actual " + phase + " crash retry preserves output bytes");
            }
            // After all resolution work, the set journal must still report
            // PROFILES_ACTIVATED_HANDOFF_PENDING for this binding.
            context.Verify(CylaVan.Installer.InstallationSetAttemptJournal.InspectRecovery(update.SetAttemptJournal, request.SetBindingSha256).Status == "PROFILES_ACTIVATED_HANDOFF_PENDING", "resolution metadata never changes historical group progress or grants global clear");
            // childCrashes counts three children: after_metadata_unlink plus the two loop phases;
            // the other fields are fixed status strings.
            return new { checks = context.checks, childCrashes = 3, output = "FIXTURE_ONLY_NOT_NATIVE_DELETION", outsideOrLinkDeleteGranted = "NOT_RUN", physicalClearGranted = "NOT_RUN", globalGroupObservationGranted = "NOT_RUN", representativeStartGranted = "NOT_IMPLEMENTED", singleNonWindowsInstallGranted = "NOT_GRANTED", peerReadinessClaim = "NOT_RUN" };
        }
        finally { System.IO.Directory.Delete(context.root, true); }
    }
}
