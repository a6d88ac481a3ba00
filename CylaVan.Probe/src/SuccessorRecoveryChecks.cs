/// <summary>
/// Tests successor-journal preparation, its explicit recovery mode, and crashes at internal commit
/// boundaries. Crash is the child-process side. It loads a key and context from files and runs
/// recovery-mode preparation, exiting with 79 when the requested phase is reached. Run first drives
/// a profile-version store through commit and verified completion. It then prepares a successor
/// journal, checks that recovery reads it byte-for-byte unchanged, and checks that mismatched key,
/// sequence, source, expired freshness, empty files and directories are all refused without
/// changes. Finally it spawns Crash children for both phases and checks what each leaves behind.
/// Labels accumulate in a list; the first failure throws, and the finally deletes the temp root.
/// </summary>
internal static class SuccessorRecoveryChecks
{
    public static void Crash(string phase, string journal, string inputs)
    {
        using var key = System.Security.Cryptography.ECDsa.Create();
        // Loads the private key that Run exported to the file beside the inputs.
        key.ImportECPrivateKey(File.ReadAllBytes(inputs + ".key"), out _);
        var context = System.Text.Json.JsonSerializer.Deserialize<Ralbevia.Updates.UpdateContext>(File.ReadAllBytes(inputs))!;
        // The fifth argument selects recovery mode; the last callback receives each phase name,
        // and a match exits with 79 so the parent can tell a deliberate crash from other failures.
        CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, context, key, true, () => { }, requested => { if (requested == phase) Environment.Exit(79); });
        // Reached only if the requested phase was never signalled, giving a non-79 exit.
        throw new Exception("successor crash not reached");
    }

    public static object Run()
    {
        var checks = new List<string>();
        void Ok(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
        // Only these four exception types count as a refusal; no exception or any other type fails
        // the check.
        void Fails(Action action, string label) { try { action(); } catch (Exception ex) when (ex is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException) { checks.Add(label); return; } throw new Exception(label); }
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-successor-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        using var wrong = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        try
        {
            var binding = InstallationSetAttemptChecks.Fixture(root);
            var activation = InstallationSetAttemptChecks.Activation(binding, 0);
            var state = Path.Combine(root, "state.sqlite");
            CylaVan.Installer.ProfileVersionStore.InitializeNew(state, activation.Previous);
            CylaVan.Installer.ProfileVersionStore.Commit(state, activation.Previous, activation.Current, activation.UpdateId, activation.BindingSha256, () => { });

            // An activated but unverified state must not be launchable; it becomes launchable only
            // after verified completion.
            Fails(() => CylaVan.Installer.ProfileVersionStore.ReadLaunchable(state, activation.Current.Scope, activation.Current.PolicyPath), "reproduced existing handoff bug: activated state is not launchable before verified completion");
            var verifiedFresh = 0;
            // The callback counts freshness checks; at least one must run for the next check to
            // pass.
            CylaVan.Installer.ProfileVersionStore.VerifyCompletion(state, activation.Previous, activation.Current, activation.UpdateId, activation.BindingSha256, () => verifiedFresh++);
            Ok(verifiedFresh > 0 && CylaVan.Installer.ProfileVersionStore.ReadLaunchable(state, activation.Current.Scope, activation.Current.PolicyPath) == activation.Current, "native workflow prerequisite mechanics verify completion before successor preparation");

            var scope = activation.Current.Scope;
            // The successor targets the activated current version: its hash, version and sequence
            // become the new context's current values, with a 'c' placeholder as the new hash.
            var next = new Ralbevia.Updates.UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, new string('c', 64), activation.Current.PackageSha256, Version.Parse(activation.Current.Version), activation.Current.Sequence, "lab", "fixture", null);
            var journal = Path.Combine(root, "next.sqlite");
            var fresh = 0;
            CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next, key, false, () => fresh++);
            using (var held = Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(journal, key, next)) held.RequireCurrent();
            // Two or more freshness calls are required, one before reservation and one before
            // commit and readback.
            Ok(fresh >= 2, "new successor initialization checks freshness before reservation and immediately before commit/readback");
            // Snapshot used to prove that later recovery and refused attempts leave the file
            // byte-identical.
            var beforeRecovery = File.ReadAllBytes(journal);
            CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next, key, true, () => fresh++);
            Ok(File.ReadAllBytes(journal).AsSpan().SequenceEqual(beforeRecovery), "explicit recovery reads exact initialized successor without changing SQLite bytes");

            // Every prescribed successor confusion remains non-recovery and immutable.
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next, key, false, () => { }), "ordinary prepare still refuses an existing successor rather than silently becoming retry");
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next, wrong, true, () => { }), "existing successor with different release authority refused");
            // One sequence ahead of what the journal records.
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next with { LastSequence = next.LastSequence + 1 }, key, true, () => { }), "existing successor with different target sequence refused");
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next with { SourceId = Guid.NewGuid() }, key, true, () => { }), "existing successor from another source refused");
            // Freshness throwing must refuse recovery even though the journal itself matches.
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(journal, next, key, true, () => throw new InvalidDataException("expired")), "expired admission refuses existing-successor recovery");
            Ok(File.ReadAllBytes(journal).AsSpan().SequenceEqual(beforeRecovery), "all denied recovery attempts preserve existing successor bytes");
            var reserved = Path.Combine(root, "reserved.sqlite");
            // A zero-length file stands for a reservation that was never initialized.
            File.WriteAllBytes(reserved, []);
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(reserved, next, key, true, () => { }), "empty reserved successor is not an initialized journal and cannot be overwritten");
            Ok(new FileInfo(reserved).Length == 0, "incomplete successor reservation remains unchanged");
            var directory = Path.Combine(root, "directory.sqlite");
            Directory.CreateDirectory(directory);
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(directory, next, key, true, () => { }), "directory masquerading as successor refused");
            var stopped = Path.Combine(root, "stopped.sqlite");
            var admissions = 0;
            // The first freshness call passes and the second throws, so preparation stops after
            // reserving the file but before committing.
            Fails(() => CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(stopped, next, key, true, () => { if (++admissions == 2) throw new InvalidDataException("expired"); }), "freshness loss during initialization prevents committed successor");
            // Whatever the interrupted preparation left must not pass as an initialized journal.
            Fails(() => { using var held = Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(stopped, key, next); }, "failed precommit reservation cannot be accepted as initialized successor");

            // Real child process exit at both internal successor boundaries.
            var inputs = Path.Combine(root, "inputs.json");
            File.WriteAllBytes(inputs, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(next));
            File.WriteAllBytes(inputs + ".key", key.ExportECPrivateKey());
            // On Unix the exported private key file is limited to owner read and write.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(inputs + ".key", UnixFileMode.UserRead | UnixFileMode.UserWrite);
            foreach (var phase in new[] { "before_commit", "after_commit" })
            {
                var path = Path.Combine(root, "child-" + phase + ".sqlite");
                var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet") start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
                foreach (var arg in new[] { "--successor-recovery-crash", phase, path, inputs }) start.ArgumentList.Add(arg);
                using var child = System.Diagnostics.Process.Start(start)!;
                // Waits up to 30 seconds and kills the child's process tree on timeout.
                if (!child.WaitForExit(30_000)) { child.Kill(entireProcessTree: true); throw new Exception("successor child timed out"); }
                // Exit 79 with empty output shows the child stopped at the phase rather than
                // completing.
                Ok(child.ExitCode == 79 && child.StandardOutput.ReadToEnd() == "" && child.StandardError.ReadToEnd() == "", "actual child exits79 at successor " + phase + " without success output");
                // A crash before commit must leave no journal acceptable as initialized; the
                // remaining steps are skipped for that phase.
                if (phase == "before_commit") { Fails(() => { using var held = Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(path, key, next); }, "uncommitted crash successor refuses read-only initialized admission"); continue; }
                var bytes = File.ReadAllBytes(path);
                // After a post-commit crash, recovery must complete and leave the committed bytes
                // unchanged.
                CylaVan.Installer.NativeVersionActivation.PrepareSuccessorMetadata(path, next, key, true, () => { });
                Ok(File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes), "real postcommit crash resumes exact initialized successor without overwrite");
            }

            // Packaged non-Windows is not a private native construction root.
            if (!OperatingSystem.IsWindows())
            {
                var refused = false;
                // Nulls and placeholder strings are passed, so only a
                // PlatformNotSupportedException raised before any IO marks refusal; other
                // exceptions propagate.
                try { CylaVan.Installer.NativeVersionActivation.RecoverSuccessorJournalWindows(null!, "missing", "pin", "missing", "missing", null!, "missing", "pin", "missing", "sid", "pin"); } catch (PlatformNotSupportedException) { refused = true; }
                Ok(refused, "new group-bound native successor recovery rejects Linux before IO");
            }
        }
        finally { Directory.Delete(root, true); }
        // Returns the labels and fixed status strings marking the evidence as synthetic.
        return new { outcome = "SUCCESSOR_RECOVERY_COMPONENT_PASS", checks, platformOsCount = 2, evidenceScope = "SYNTHETIC_NOT_NATIVE_EVIDENCE", hostMutation = "NOT_RUN", serviceMutation = "NOT_IMPLEMENTED", norbetraEvidence = "NOT_RUN", secretsExposed = "NONE" };
    }
}
