/// <summary>
/// Checks that a held successor-journal lease really blocks a second process from writing the
/// SQLite journal, and what happens once the lease is released. Run builds a temp fixture, then
/// starts this same executable with "--successor-writer" and the root, so that WriteChild attempts
/// one UPDATE. Exit 75 means SQLite reported busy, locked or cannot-open, and exit 0 means the
/// write committed. Passing checks append their labels to a shared list, and the first failure
/// throws. Order matters because later checks depend on the journal state that earlier child writes
/// leave behind, and the finally always deletes the directory.
/// </summary>
internal static class SuccessorJournalLeaseChecks
{
    internal static int WriteChild(string root)
    {
        // The child writes only into a root that is canonical and fully qualified, sits directly
        // in the temp directory with the expected name prefix, and holds the marker file Run
        // writes; anything else throws before SQLite is touched.
        if (!Path.IsPathFullyQualified(root) || Path.GetFullPath(root) != root || Path.GetDirectoryName(root) != Path.TrimEndingDirectorySeparator(Path.GetTempPath()) || !Path.GetFileName(root).StartsWith("ralbevia-held-successor-", StringComparison.Ordinal) || File.ReadAllText(Path.Combine(root, "owned-fixture.txt")) != "RALBEVIA SYNTHETIC SUCCESSOR FIXTURE") throw new InvalidDataException("child_fixture");
        // SQLite error codes 5, 6 and 14 are busy, locked and cannot-open; they become exit 75,
        // which Run reads as a blocked write, while any other failure propagates as a non-75 exit.
        try
        {
            // Pooling is off so no pooled handle keeps locks after dispose, and DefaultTimeout of
            // 1 bounds how long busy retries last, so a held lock shows up quickly as an error
            // instead of a long wait.
            using var c = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "journal.sqlite"), Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 1 }.ToString());
            c.Open();
            // Exactly one row must change, so a missing singleton row fails the fixture rather
            // than looking like a lock; writing 12 moves the journal away from the context's
            // sequence 11.
            using var w = c.CreateCommand(); w.CommandText = "UPDATE state SET highest_sequence=12 WHERE singleton=1;"; if (w.ExecuteNonQuery() != 1) throw new Exception("child write did not update fixture"); return 0;
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode is 5 or 6 or 14) { return 75; }
    }

    internal static object Run()
    {
        var checks = new List<string>();
        // ok records the label only when the condition holds, otherwise it throws with that label
        // and stops Run.
        Action<bool, string> ok = (b, l) => { if (!b) throw new Exception(l); checks.Add(l); };
        // fails passes only when the action throws InvalidDataException with exactly the given
        // message; returning normally or any other exception throws with the label.
        Action<Action, string, string> fails = (a, code, l) => { try { a(); } catch (InvalidDataException ex) when (ex.Message == code) { checks.Add(l); return; } throw new Exception(l); };
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-held-successor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "journal.sqlite");
        // Hashes the whole journal file so a comparison detects any byte change, not just changed
        // rows.
        Func<string> hash = () => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
        Func<int> runWriter = () => {
            var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Under the dotnet host the assembly path must come first so the child runs this
            // program rather than the host's own command.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet") start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
            start.ArgumentList.Add("--successor-writer"); start.ArgumentList.Add(root);
            // Both output streams are read asynchronously before waiting, so a child filling a
            // pipe cannot stall WaitForExit.
            using var p = System.Diagnostics.Process.Start(start)!; var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(10_000)) { p.Kill(entireProcessTree: true); p.WaitForExit(); throw new Exception("owned successor writer timeout"); }
            // The writer is expected to be silent, so any stdout or stderr text counts as a
            // failure even with a valid exit code.
            if (output.Result.Length != 0 || error.Result.Length != 0) throw new Exception("unexpected successor writer output"); return p.ExitCode;
        };
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        // The context's last sequence is 11, which the held readback check expects, and its hashes
        // are repeated-letter placeholders.
        var context = new Ralbevia.Updates.UpdateContext(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), new string('b', 64), new Version(1, 1, 0), 11, "lab", "synthetic-key", null);
        Action anchor = () => Ralbevia.Updates.UpdateAcceptanceReadback.ReadInitialized(path, key, context);
        // Uses the second key, which never signed this journal.
        Action wrongAnchor = () => Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(path, other, context);
        try
        {
            File.WriteAllText(Path.Combine(root, "owned-fixture.txt"), "RALBEVIA SYNTHETIC SUCCESSOR FIXTURE");
            Ralbevia.Updates.UpdateAcceptanceJournal.Initialize(path, context, key, null);
            // Taken after Initialize and before the hold, so later equality shows that the blocked
            // child changed nothing.
            var before = hash();
            var held = Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(path, key, context);
            try
            {
                ok(held.Readback.Sequence == 11 && held.Readback.InstallAuthorization == "NOT_GRANTED", "held initialized readback is exact and confers no installation grant");
                held.RequireCurrent(); ok(true, "held readback revalidates original file bytes without closing another POSIX descriptor");
                // A 75 here means the child's UPDATE was rejected by SQLite while the lease was
                // held.
                ok(runWriter() == 75, "actual second process cannot commit SQL mutation while successor lease is held");
                held.RequireCurrent(); ok(true, "held successor remains valid after blocked writer rollback");
            }
            finally { held.Dispose(); }
            ok(hash() == before, "blocked child writer leaves successor bytes unchanged after safe lease release");
            // A second Dispose must not throw.
            held.Dispose(); ok(true, "lease disposal is idempotent");
            fails(() => held.RequireCurrent(), "update_bootstrap_released", "disposed lease cannot authorize a later mutation boundary");
            // With the lease gone, the same child commits, so highest_sequence becomes 12 and the
            // journal no longer matches the context.
            ok(runWriter() == 0, "actual same child writer can commit after successor lease is disposed");
            // A fresh readback must refuse the journal changed by the child after release.
            fails(anchor, "update_bootstrap_anchor", "fresh readback refuses successor changed after release");

            // The supported initialized pointer path commits while the held successor remains exact.
            using (var c = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = path, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false }.ToString()))
            {
                c.Open();
                // No WHERE clause, so every state row is set back to 11, realigning the journal
                // with the context before it is used as the new pointer target.
                using var s = c.CreateCommand(); s.CommandText = "UPDATE state SET highest_sequence=11;"; s.ExecuteNonQuery();
            }
            var scope = new Ralbevia.Foundation.SourceScope(context.TenantId, context.ProjectId, context.CampaignId, context.SourceId);
            var version = new CylaVan.Installer.ProfileVersion("cylavan.profile-version.v1", scope, Path.Combine(root, "policy.json"), new string('c', 64), "1.0.0", 10, Path.Combine(root, "old-version"));
            // Older context: version 1.0.0, sequence 10 and the 'c' package hash taken from the
            // old profile version.
            var oldContext = context with { CurrentPackageSha256 = version.PackageSha256, CurrentVersion = new Version(1, 0, 0), LastSequence = 10 };
            var oldJournal = Path.Combine(root, "old.sqlite"); var configPath = Path.Combine(root, "configuration.sqlite");
            Ralbevia.Updates.UpdateAcceptanceJournal.Initialize(oldJournal, oldContext, key);
            var oldConfig = new CylaVan.Installer.ProfileUpdateConfiguration("cylavan.update-configuration.v1", version, oldJournal, CylaVan.Installer.ProfileConfigurationStore.PublicKeyPin(key), oldContext, "CONFIGURED_CAPTURE_PAUSED");
            // Copies the old configuration but points it at version 1.1.0, sequence 11, the new
            // directory, the successor journal and its context.
            var pointed = oldConfig with { Current = version with { PackageSha256 = context.CurrentPackageSha256, Version = "1.1.0", Sequence = 11, Directory = Path.Combine(root, "new-version") }, JournalPath = path, Context = context };
            CylaVan.Installer.ProfileConfigurationStore.InitializeNew(configPath, oldConfig, () => { });
            var beforeCommit = false; var afterCommit = false;
            // Each callback launches the writer and sets its flag only on exit 75, so both must
            // observe a blocked write for the check to pass.
            CylaVan.Installer.ProfileConfigurationStore.Commit(configPath, oldConfig, pointed, Guid.NewGuid(), new string('d', 64), key, () => beforeCommit = runWriter() == 75, () => afterCommit = runWriter() == 75);
            ok(beforeCommit && afterCommit, "actual configuration COMMIT holds successor against child writer before COMMIT and through post-COMMIT response");
            // Record equality compares every field of the stored configuration with the expected
            // pointer.
            ok(CylaVan.Installer.ProfileConfigurationStore.Read(configPath, scope, version.PolicyPath) == pointed, "held-journal promotion still commits exact paused configuration pointer");

            // A client-local/in-process POSIX lock or file descriptor does not
            // exclude the protected update authority's separate process.
            if (!OperatingSystem.IsWindows())
            {
                using (var heldAgain = Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(path, key, context))
                {
                    // Reading the file opens and closes another descriptor in this process; on
                    // POSIX, closing any descriptor drops the process's fcntl locks on that file,
                    // so the child can then commit.
                    File.ReadAllBytes(path);
                    ok(runWriter() == 0, "POSIX raw descriptor close can release SQLite locks and is not native exclusion proof");
                    // The child's write changed the file under the hold, so revalidation must
                    // refuse.
                    fails(() => heldAgain.RequireCurrent(), "update_bootstrap_changed", "revalidation refuses file mutation after external POSIX descriptor closed");
                }
            }

            // Wrong anchor cannot receive ownership and releases both resources.
            fails(wrongAnchor, "update_bootstrap_anchor", "wrong trusted anchor refuses held factory");
            // Exit 0 shows that the refused factory left no transaction or handle holding the
            // journal.
            ok(runWriter() == 0, "failed held factory releases both SQL transaction and file handle");
            var large = Path.Combine(root, "oversized.sqlite");
            // SetLength makes a file of 1 MiB plus one byte without writing content, just over the
            // size bound being tested.
            using (var sparse = new FileStream(large, FileMode.CreateNew, FileAccess.Write, FileShare.None)) sparse.SetLength(1L * 1024 * 1024 + 1);
            fails(() => Ralbevia.Updates.UpdateAcceptanceReadback.HoldInitialized(large, key, context), "update_bootstrap_bound", "oversized initialized journal refuses before SQLite parsing");
            ok(new FileInfo(large).Length == 1L * 1024 * 1024 + 1, "oversized journal refusal preserves original bytes and size");
        }
        finally { Directory.Delete(root, true); }
        // Returns the check labels plus fixed status strings describing what this probe did not
        // exercise.
        return new { checks, outcome = "ACTUAL_CHILD_PASS", updateMutation = "NOT_RUN", hostMutation = "NOT_RUN", evidenceScope = "NOT_PROVEN", secretsExposed = "NONE", norbetraEvidence = "NOT_RUN" };
    }
}
