/*
 * Exercises read-only recovery of a two-version configuration handoff kept in a SQLite store, and
 * returns a summary object carrying every passed check label. Run builds two independent profiles,
 * each with old and next acceptance journals and a store initialized at the old version. It then
 * drives Commit and ReadRecovery through several cases: before promotion, after a commit whose
 * final callback throws, on retry, under mismatched caller pins, on mutated database copies, and
 * after child processes exit before or after a commit. Check and Deny record a label only on the
 * expected outcome and throw otherwise, so the first failed expectation aborts the run. SHA-256
 * file digests taken before and after each read prove that recovery writes nothing.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static class ConfigurationHistoryRecoveryChecks
{
    /// <summary>
    /// One ECDSA P-256 key is shared by both models and disposed when Run returns, so the key pins,
    /// journals and every Commit verify against the same public key; the temporary root is removed
    /// in the finally block even when a check throws.
    /// </summary>
    public static object Run()
    {
        var checks = new List<string>();
        // The GUID in "N" format is 32 hex digits with no hyphens, which makes the root unique for
        // each run.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-config-history-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            // Two independently directory-owned generations force mixed
            // predecessor/promoted/original states while reading a mixed pair.
            var models = Enumerable.Range(0, 2).Select(i =>
            {
                var dir = Path.Combine(root, i.ToString(CultureInfo.InvariantCulture));
                Directory.CreateDirectory(dir);
                // Four fresh GUIDs give each model its own scope, which the cross-profile denial
                // relies on to fail with configuration_scope.
                var scope = new SourceScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
                var oldV = new ProfileVersion("cylavan.profile-version.v1", scope, Path.Combine(dir, "policy.json"), new string('a', 64), "1.0.0", 10, Path.Combine(dir, "old"));
                // The journal context copies the scope IDs and the old version's hash, version and
                // sequence, so the context and the version it describes agree.
                var ctx = new Ralbevia.Updates.UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId, new string('b', 64), oldV.PackageSha256, Version.Parse(oldV.Version), oldV.Sequence, "lab", "synthetic-release");
                var old = new ProfileUpdateConfiguration("cylavan.update-configuration.v1", oldV, Path.Combine(dir, "old.sqlite"), ProfileConfigurationStore.PublicKeyPin(key), ctx, "CONFIGURED_CAPTURE_PAUSED");
                // The new version differs from the old one only in hash, version (1.0.0 to 1.1.0),
                // sequence (10 to 11) and directory.
                var newV = oldV with { PackageSha256 = new string('c', 64), Version = "1.1.0", Sequence = 11, Directory = Path.Combine(dir, "new") };
                // The successor keeps the old key pin and status but has its own journal and a
                // context advanced to the new hash, version and LastSequence 11.
                var next = old with { Current = newV, JournalPath = Path.Combine(dir, "next.sqlite"), Context = ctx with { CurrentPackageSha256 = newV.PackageSha256, CurrentVersion = Version.Parse(newV.Version), LastSequence = 11 } };
                // The binding pin repeats 'd' for model 0 and 'e' ('d' + 1) for model 1, so the
                // two pins differ. This receipt is what a successful Commit should return and what
                // recovery should report once the profile is promoted.
                var expected = new ConfigurationHandoffReceipt("cylavan.configuration-handoff.v1", Guid.NewGuid(), new string((char)('d' + i), 64), old, next, "CONFIGURATION_PROMOTED_CAPTURE_PAUSED");
                var path = Path.Combine(dir, "configuration.sqlite");
                // Both acceptance journals exist before the store is created; the successor
                // journal's digest is compared later to show that a refused commit leaves it
                // unchanged.
                UpdateAcceptanceJournal.Initialize(old.JournalPath, ctx, key);
                UpdateAcceptanceJournal.Initialize(next.JournalPath, next.Context, key);
                // The store starts at the old configuration with a no-op callback, so nothing is
                // promoted yet.
                ProfileConfigurationStore.InitializeNew(path, old, () => { });
                return (Path: path, Expected: expected);
            }).ToArray();
            // Model 0 is driven through the lost-response, denial and mutation cases; model 1
            // stays unpromoted until the retry loop.
            var (path, expected) = models[0];
            // Hashes the whole file into lowercase hex; equal digests before and after a call show
            // the file was not written.
            string Digest(string p) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p)));
            void ExecuteSql(string copy, string sql, params (string Name, object Value)[] parameters)
            {
                // ReadWrite without Create fails on a missing file instead of creating one, and
                // with pooling off the file is released when the connection is disposed, before
                // the copy is digested.
                using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
                con.Open();
                using var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Name, p.Value);
                cmd.ExecuteNonQuery();
            }
            void Check(bool ok, string label)
            {
                if (!ok) throw new Exception(label);
                checks.Add(label);
            }
            // Passes only when the action throws InvalidDataException whose message equals code
            // exactly; any other exception propagates, and a call that returns normally fails with
            // the label.
            void Deny(Action action, string code, string label)
            {
                try { action(); }
                catch (InvalidDataException ex) when (ex.Message == code) { checks.Add(label); return; }
                throw new Exception(label);
            }

            var before = Digest(path);
            // Before any commit, recovery must report the old configuration as both Previous and
            // Current, with no Promotion, and the file bytes must be unchanged.
            var recovery = ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current, expected.Current.Current, expected.UpdateId, expected.BindingSha256);
            Check(recovery.Previous == expected.Previous && recovery.Current == expected.Previous && recovery.Promotion is null && Digest(path) == before, "unpromoted member yields exact current parent with no invented receipt and no writes");

            // Lose the committing attempt after the single relevant current row.
            var lost = false;
            // The final callback throws IOException, which is caught and sets lost. The checks
            // that follow still expect model 0 to be promoted, so the digest taken next is the
            // promoted state.
            try { ProfileConfigurationStore.Commit(path, expected.Previous, expected.Current, expected.UpdateId, expected.BindingSha256, key, () => { }, () => throw new IOException("SYNTHETIC LOST RESPONSE")); } catch (IOException) { lost = true; }
            var promoted = Digest(path);
            var recoveredOne = ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current, expected.Current.Current, expected.UpdateId, expected.BindingSha256);
            // Model 1 has never been committed, and reading it alongside model 0 shows that each
            // file's state is independent.
            var recoveredOther = ProfileConfigurationStore.ReadRecovery(models[1].Path, models[1].Expected.Previous.Current, models[1].Expected.Current.Current, models[1].Expected.UpdateId, models[1].Expected.BindingSha256);
            Check(lost && recoveredOne.Previous == expected.Previous && recoveredOne.Current == expected.Current && recoveredOne.Promotion == expected && recoveredOther.Promotion is null && recoveredOther.Current == models[1].Expected.Previous, "mixed two-profile handoff recovers advanced member predecessor and untouched second member independently");
            Check(Digest(path) == promoted, "history read leaves promoted SQLite bytes unchanged");

            // An advanced member, not the whole bundle, retries exactly; the
            // untouched member remains its old predecessor until its own CAS.
            var fresh = 0;
            // Each member first reads its recovered predecessor, then commits from it. Model 0 is
            // already promoted, so it must return the stored receipt. Model 1 performs its real
            // promotion. The first callback increments fresh, so the labels end in 1 and 2.
            foreach (var (itemPath, item) in models)
            {
                var itemRecovery = ProfileConfigurationStore.ReadRecovery(itemPath, item.Previous.Current, item.Current.Current, item.UpdateId, item.BindingSha256);
                var receipt = ProfileConfigurationStore.Commit(itemPath, itemRecovery.Previous, item.Current, item.UpdateId, item.BindingSha256, key, () => fresh++);
                Check(receipt == item && ProfileConfigurationStore.ReadRecovery(itemPath, item.Previous.Current, item.Current.Current, item.UpdateId, item.BindingSha256).Promotion == item, "recovered predecessor completes exact CAS retry for member " + fresh.ToString(CultureInfo.InvariantCulture));
            }
            // fresh == 2 shows the callback ran for the already-promoted member too, and the
            // unchanged digest shows that member was not rewritten.
            Check(fresh == 2 && Digest(path) == promoted, "retry rechecks both members and does not rewrite already promoted member");
            var successorBefore = Digest(expected.Current.JournalPath);
            var refused = false;
            try
            {
                // The first callback throws OperationCanceledException, which must propagate even
                // though model 0 is already promoted; neither the store nor the successor journal
                // may change.
                ProfileConfigurationStore.Commit(path, recoveredOne.Previous, expected.Current, expected.UpdateId, expected.BindingSha256, key, () => throw new OperationCanceledException(), null);
            }
            catch (OperationCanceledException) { refused = true; }
            Check(refused && Digest(path) == promoted && Digest(expected.Current.JournalPath) == successorBefore, "recovered predecessor never bypasses fresh callback refusal or changes successor bytes");

            // Caller pins only compare with the authenticated independently
            // bound receipt. Ambiguity and every forged replacement are denied.
            Deny(() => ProfileConfigurationStore.ReadRecovery(path, null, expected.Current.Current, expected.UpdateId, expected.BindingSha256), "configuration_target", "null independently bound predecessor is a controlled refusal");
            // A pin of 'f' characters matches neither model's pin ('d' or 'e').
            Deny(() => ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current, expected.Current.Current, expected.UpdateId, new string('f', 64)), "configuration_recovery_binding", "wrong pin cannot recover original context");
            Deny(() => ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current, expected.Current.Current, Guid.NewGuid(), expected.BindingSha256), "configuration_recovery_binding", "binding pin reused under another update ID is refused");
            // Model 0's pins are applied to model 1's database, which holds a different scope.
            Deny(() => ProfileConfigurationStore.ReadRecovery(models[1].Path, expected.Previous.Current, expected.Current.Current, expected.UpdateId, expected.BindingSha256), "configuration_scope", "another profile cannot provide predecessor history");
            // Guid.Empty yields configuration_binding, a different code from the random-ID case,
            // which yields configuration_recovery_binding.
            Deny(() => ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current, expected.Current.Current, Guid.Empty, expected.BindingSha256), "configuration_binding", "empty attempt ID is refused before recovery IO");

            // Only the predecessor's Directory differs, which is enough for
            // configuration_recovery_versions.
            Deny(() => ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current with { Directory = Path.Combine(root, "wrong-parent") }, expected.Current.Current, expected.UpdateId, expected.BindingSha256), "configuration_recovery_versions", "actual history must match independently bound original version");
            Deny(() => ProfileConfigurationStore.ReadRecovery(path, expected.Previous.Current, expected.Current.Current with { Sequence = expected.Current.Current.Sequence + 1 }, expected.UpdateId, expected.BindingSha256), "configuration_recovery_versions", "actual history must match independently bound target sequence");

            // Copies the promoted store under a new name, mutates the copy, expects the exact
            // denial code, then checks that the denial left the mutated bytes as they were.
            // File.Copy throws if the name already exists, so each case needs a distinct name.
            void DenyOnMutatedCopy(string name, Action<string>? mutation, string code, string label)
            {
                var copy = Path.Combine(root, name + ".sqlite");
                File.Copy(path, copy);
                mutation?.Invoke(copy);
                var contentDigest = Digest(copy);
                Deny(() => ProfileConfigurationStore.ReadRecovery(copy, expected.Previous.Current, expected.Current.Current, expected.UpdateId, expected.BindingSha256), code, label);
                Check(Digest(copy) == contentDigest, label + " preserves bytes");
            }
            // Removing the promoted rows leaves the current row pointing at the target with no
            // receipt behind it.
            DenyOnMutatedCopy("missing-history", p => ExecuteSql(p, "DELETE FROM promoted;"), "configuration_recovery_current", "target pointer without durable history is refused");
            // Puts the predecessor back into current_configuration while the promoted receipt
            // remains.
            DenyOnMutatedCopy("stale-current", p => ExecuteSql(p, "UPDATE current_configuration SET value_json=$json;", ("$json", JsonSerializer.Serialize(expected.Previous))), "configuration_recovery_current", "committed receipt with stale current configuration is refused");
            // Each case below rewrites the stored receipt with one altered field and expects the
            // specific code given in that call.
            DenyOnMutatedCopy("wrong-status", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Status = "CAPTURE_RUNNING" }))), "configuration_recovery_binding", "history cannot grant capture authorization");
            DenyOnMutatedCopy("null-parent", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Previous = null! }))), "configuration_state", "stored null predecessor is refused");
            DenyOnMutatedCopy("wrong-key", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Previous = expected.Previous with { ReleaseKeySha256 = new string('f', 64) } }))), "configuration_target", "history cannot change release key across handoff");
            DenyOnMutatedCopy("wrong-ring", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Previous = expected.Previous with { Context = expected.Previous.Context with { Ring = "pilot" } } }))), "configuration_target", "history cannot change release ring across handoff");
            DenyOnMutatedCopy("wrong-policy-pin", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Previous = expected.Previous with { Context = expected.Previous.Context with { PolicySha256 = new string('f', 64) } } }))), "configuration_target", "history cannot change approved policy commitment across handoff");
            DenyOnMutatedCopy("wrong-key-id", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Previous = expected.Previous with { Context = expected.Previous.Context with { TrustedKeyId = "other-release" } } }))), "configuration_target", "history cannot change trusted release key ID across handoff");
            DenyOnMutatedCopy("same-journal", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { Previous = expected.Previous with { JournalPath = expected.Current.JournalPath } }))), "configuration_target", "history cannot reuse old acceptance journal as successor");
            // SQLite's json_set adds an Unexpected property without touching the other fields.
            DenyOnMutatedCopy("extra-field", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=json_set(receipt_json,'$.Unexpected',1);"), "configuration_recovery_binding", "unknown receipt field fails exact canonical readback");
            // 64 * 1024 + 1 = 65537 characters, one more than 64 KiB, and the expected code is
            // configuration_receipt_bound.
            DenyOnMutatedCopy("oversized", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", new string('x', 64 * 1024 + 1))), "configuration_receipt_bound", "oversized history is refused before materialization");
            DenyOnMutatedCopy("extra-schema", p => ExecuteSql(p, "CREATE TABLE extra(value TEXT);"), "configuration_schema", "unexpected SQLite schema is refused");
            DenyOnMutatedCopy("stored-wrong-id", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { UpdateId = Guid.NewGuid() }))), "configuration_recovery_binding", "receipt ID must equal durable row and requested attempt ID");
            DenyOnMutatedCopy("stored-wrong-pin", p => ExecuteSql(p, "UPDATE promoted SET receipt_json=$json;", ("$json", JsonSerializer.Serialize(expected with { BindingSha256 = new string('f', 64) }))), "configuration_recovery_binding", "receipt pin must equal durable row and independently supplied attempt pin");
            // Every mutation ran on a copy, so the original promoted store must still match its
            // digest.
            Check(Digest(path) == promoted, "all recovery denials preserve original accepted database");

            // Real child processes kill the outer .NET SQLite transaction in
            // this worktree instead of hand-classifying the durable states.
            foreach (var mode in new[] { "before", "after" })
            {
                // Each mode gets its own source directory, which is deleted in the finally block.
                var source = Path.Combine(Path.GetTempPath(), "ralbevia-config-handoff-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    // When the host is the dotnet launcher, the assembly path must come first so
                    // that the child runs this program.
                    if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet") psi.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
                    psi.ArgumentList.Add("--configuration-crash"); psi.ArgumentList.Add(source); psi.ArgumentList.Add(mode);
                    using var process = Process.Start(psi)!;
                    // Both streams are read asynchronously before the wait, so a full pipe cannot
                    // stall the child.
                    var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                    // After 60 seconds the child's whole process tree is killed and the run fails.
                    if (!process.WaitForExit(60_000)) { process.Kill(true); process.WaitForExit(); throw new Exception("owned configuration child timed out"); }
                    // Mode "before" must exit with 71 and "after" with 72, with both output
                    // streams empty.
                    Check(process.ExitCode == (mode == "before" ? 71 : 72) && output.Result.Length == 0 && error.Result.Length == 0, "actual child exits " + mode + " configuration commit");
                    // The child leaves recovery.json holding expectedReceipt, whose pins the
                    // parent uses to recover.
                    using var descriptor = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(source, "recovery.json")));
                    var sent = descriptor.RootElement.GetProperty("expectedReceipt").Deserialize<ConfigurationHandoffReceipt>()!;
                    var actualPath = Path.Combine(source, "config.sqlite");
                    var actualDigest = Digest(actualPath);
                    var actual = ProfileConfigurationStore.ReadRecovery(actualPath, sent.Previous.Current, sent.Current.Current, sent.UpdateId, sent.BindingSha256);
                    // In "before" mode Current must still be the predecessor with no Promotion. In
                    // "after" mode it must be the successor plus the sent receipt. In both modes
                    // the digest must be unchanged.
                    Check(actual.Previous == sent.Previous && actual.Current == (mode == "before" ? sent.Previous : sent.Current) && actual.Promotion == (mode == "before" ? null : sent) && Digest(actualPath) == actualDigest, "read-only predecessor recovery after actual " + mode + " commit exit matches durable state");
                }
                finally { if (Directory.Exists(source)) Directory.Delete(source, true); }
            }
            return new { Checks = checks, RequiredLabels = 2, VerifierExitCode = "READ_ONLY_CONFIGURATION_HISTORY_COMPONENT", NativeConfigurationRun = "NOT_RUN", NativeRestartValidated = "NOT_RUN", CaptureRunnerImplemented = "NOT_IMPLEMENTED", CaptureAuthorization = "NOT_GRANTED", MaterialTransitions = "NONE", UnattendedWindowsClaim = "NOT_RUN" };
        }
        finally { Directory.Delete(root, true); }
    }
}
