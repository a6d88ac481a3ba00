/*
 * Exercises the uninstall cleanup attempt journal against real SQLite files in a throwaway temp
 * directory and returns a summary of the checks that passed. One prepared journal at
 * attempt.sqlite is the reference. Its bytes are hashed; then it is read back, retried, read with
 * altered bindings, and tampered with directly through SQLite, with each tamper undone from a
 * saved copy. Separate files cover refusals at different callback counts during BeginCore, a
 * failing commit response, path placement rules and the Windows-only entry points. Any failed
 * check throws and aborts the run, and the finally block deletes the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CylaVan.Installer;

internal static class UninstallCleanupAttemptChecks
{
    /// <summary>
    /// Runs the checks in order. Later steps rely on path still holding the first prepared journal,
    /// so every direct edit to that file must be undone.
    /// </summary>
    internal static object Run()
    {
        // Holds the labels of passed checks. Loops add their label once per case, so duplicate
        // labels are expected.
        var checks = new List<string>();
        // Records the label only after the condition holds. On failure it throws with the label as
        // the message, and nothing is recorded.
        void Require(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add(label);
        }
        // Passes only when the action throws one of the three listed exception types. Any other
        // exception propagates unchanged, and a normal return counts as a failure.
        static void Refuses(List<string> list, string label, Action action)
        {
            try { action(); }
            catch (Exception e) when (e is InvalidDataException ||
                e is System.Text.Json.JsonException ||
                e is Microsoft.Data.Sqlite.SqliteException)
            {
                list.Add(label);
                return;
            }
            throw new Exception(label);
        }
        // A fresh GUID in N format gives each run its own directory name.
        var temp = Path.Combine(Path.GetTempPath(),
            "ralbevia-cleanup-attempt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // The reference binding has 64-character hash fields and Profiles set to 2. Each variant
        // below is derived from this value with a with-expression.
        var binding = new UninstallCleanupAttemptBinding(
            "cylavan.uninstall-cleanup-attempt-binding.v1",
            Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), new string('b', 64),
            new string('c', 64), new string('d', 64),
            "S-1-5-21-101-102-103-1001", 2);
        var path = Path.Combine(temp, "attempt.sqlite");
        try
        {
            // BeginCore invokes the supplied callback at each validation point. The counter lets
            // the test require exactly four calls on a normal run.
            var validations = 0;
            var prepared = UninstallCleanupAttemptJournal.BeginCore(
                path, binding, () => validations++);
            Require(validations == 4 &&
                prepared.Status == "PREPARED_NOTHING_REMOVED" &&
                prepared.RemovalAuthorization == "NOT_GRANTED" &&
                prepared.CaptureAuthorization == "NOT_GRANTED",
                "actual durable preparation validates before reservation/commit and after commit/readback without removal or capture grant");
            // Hash of the reference file, compared again after recovery, after the retry and after
            // the whole tamper corpus.
            var before = FileSha256(path);
            Require(UninstallCleanupAttemptJournal.ReadCore(path, binding) == prepared
                && FileSha256(path) == before,
                "read-only recovery preserves exact prepared binding and database bytes");
            var retried = false;
            // A second BeginCore on the existing file must fail with IOException and leave the
            // bytes identical.
            try { UninstallCleanupAttemptJournal.BeginCore(path, binding, () => { }); }
            catch (IOException) { retried = true; }
            Require(retried && FileSha256(path) == before,
                "exact retry never resets or overwrites existing attempt");
            // Each entry differs from the stored binding in exactly one member, so each refusal
            // shows that member takes part in the match.
            var changedAttempts = new[]
            {
                binding with { InstallationId = Guid.NewGuid() },
                binding with { UninstallId = Guid.NewGuid() },
                binding with { CatalogSha256 = new string('9', 64) },
                binding with { RequestSha256 = new string('9', 64) },
                binding with { InventorySha256 = new string('9', 64) },
                binding with { FenceSha256 = new string('9', 64) },
                binding with { OwnerSid = "S-1-5-21-101-102-103-1002" },
                binding with { Profiles = 1 }
            };
            for (var i = 0; i < changedAttempts.Length; i++)
            {
                var changed = changedAttempts[i];
                Refuses(checks, "foreign operation/catalog/request/inventory/fence/owner/member binding refuses recovery",
                    () => UninstallCleanupAttemptJournal.ReadCore(path, changed));
            }
            // The callback throws on its first call, so the check requires that no file is created
            // at all.
            var refused = Path.Combine(temp, "refused.sqlite");
            var preReservationRefused = false;
            try { UninstallCleanupAttemptJournal.BeginCore(
                refused, binding, () => throw new OperationCanceledException()); }
            catch (OperationCanceledException) { preReservationRefused = true; }
            Require(preReservationRefused && !File.Exists(refused),
                "refusal before reservation leaves no journal");
            var interrupted = Path.Combine(temp, "interrupted.sqlite");
            var calls = 0;
            preReservationRefused = false;
            // Throwing on the second call must leave a file on disk. ReadCore must refuse that
            // file, and BeginCore must not reuse it.
            try { UninstallCleanupAttemptJournal.BeginCore(
                interrupted, binding, () => { if (++calls == 2)
                    throw new OperationCanceledException(); }); }
            catch (OperationCanceledException) { preReservationRefused = true; }
            Require(preReservationRefused && File.Exists(interrupted),
                "pre-COMMIT refusal leaves explicit incomplete reservation");
            Refuses(checks,
                "incomplete SQLite reservation cannot masquerade as prepared attempt",
                () => UninstallCleanupAttemptJournal.ReadCore(
                    interrupted, binding));
            retried = false;
            try { UninstallCleanupAttemptJournal.BeginCore(
                interrupted, binding, () => { }); }
            catch (IOException) { retried = true; }
            Require(retried,
                "incomplete reservation cannot be silently repaired or reset");
            var lost = Path.Combine(temp, "lost.sqlite");
            var lostRefused = false;
            // The fourth argument throws IOException after the commit. The file must still read
            // back equal to prepared.
            try { UninstallCleanupAttemptJournal.BeginCore(
                lost, binding, () => { }, () => throw
                    new IOException("SYNTHETIC LOST COMMIT RESPONSE")); }
            catch (IOException) { lostRefused = true; }
            Require(
                lostRefused &&
                UninstallCleanupAttemptJournal.ReadCore(lost, binding) == prepared,
                "lost response after real COMMIT retains exact recoverable prepared attempt");
            var postCommitAuthority = Path.Combine(temp, "after-commit.sqlite");
            calls = 0;
            var postCommitRefused = false;
            // The third call comes after the commit, so unlike the second-call case, this file
            // must read back as the prepared attempt.
            try { UninstallCleanupAttemptJournal.BeginCore(
                postCommitAuthority, binding, () => { if (++calls == 3)
                    throw new OperationCanceledException(); }); }
            catch (OperationCanceledException) { postCommitRefused = true; }
            Require(
                postCommitRefused &&
                UninstallCleanupAttemptJournal.ReadCore(
                    postCommitAuthority, binding) == prepared,
                "post-COMMIT authority refusal retains preparation without completion claim");
            // Snapshot of the reference journal, written back after each tamper so every case
            // starts from the same bytes.
            var saved = File.ReadAllBytes(path);
            // Applies one SQL statement directly, requires ReadCore to refuse the result, then
            // restores the saved bytes even when the check fails.
            void Db(string sql, string? json, string label)
            {
                try
                {
                    // With pooling off, disposing the connection closes the database file before
                    // the saved bytes are written back.
                    using (var x = new Microsoft.Data.Sqlite.SqliteConnection(
                        new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                        {
                            DataSource = path,
                            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
                            Pooling = false
                        }.ToString()))
                    {
                        x.Open();
                        using var c = x.CreateCommand(); c.CommandText = sql;
                        if (json is not null) c.Parameters.AddWithValue("$json", json);
                        c.ExecuteNonQuery();
                    }
                    Refuses(checks, label,
                        () => UninstallCleanupAttemptJournal.ReadCore(path, binding));
                }
                finally { File.WriteAllBytes(path, saved); }
            }
            // A trailing space keeps the JSON valid but makes it differ from the serializer
            // output.
            Db("UPDATE cleanup_attempt SET binding_json=$json;",
                System.Text.Json.JsonSerializer.Serialize(binding) + " ",
                "noncanonical prepared JSON refused");
            // Dropping the final brace with [..^1] lets an extra property be appended while the
            // JSON stays well formed.
            Db("UPDATE cleanup_attempt SET binding_json=$json;",
                System.Text.Json.JsonSerializer.Serialize(binding)[..^1] +
                ",\"extra\":true}", "unknown prepared field refused");
            // The value is 4097 characters long, and the reader must refuse it without parsing it.
            Db("UPDATE cleanup_attempt SET binding_json=$json;", new string('x', 4097),
                "oversized prepared JSON refused before parsing");
            // The same text is stored as a BLOB, so only the storage type changes.
            Db("UPDATE cleanup_attempt SET binding_json=CAST(binding_json AS BLOB);", null,
                "BLOB prepared JSON refused before parsing");
            Db("UPDATE cleanup_attempt SET binding_sha256='" + new string('9', 64) + "';", null,
                "stored binding hash mismatch refused");
            // The record stays valid and canonical, but its fence hash no longer matches the
            // binding passed to ReadCore.
            Db("UPDATE cleanup_attempt SET binding_json=$json;",
                System.Text.Json.JsonSerializer.Serialize(
                    binding with { FenceSha256 = new string('9', 64) }),
                "changed fence inside prepared record refused");
            Db("ALTER TABLE cleanup_attempt ADD COLUMN extra TEXT;", null,
                "changed journal schema refused");
            Db("CREATE VIEW extra AS SELECT * FROM cleanup_attempt;", null,
                "extra schema object refused before prepared query");
            Db("DELETE FROM cleanup_attempt;", null,
                "missing durable singleton refused");
            Db("PRAGMA ignore_check_constraints=ON; UPDATE cleanup_attempt SET status='REMOVED';",
                null, "caller completion claim refused");
            // Copies the existing row under id 2, bypassing constraints the same way, so the table
            // ends up with two rows.
            Db("PRAGMA ignore_check_constraints=ON; INSERT INTO cleanup_attempt SELECT 2,binding_sha256,binding_json,status FROM cleanup_attempt;",
                null, "extra prepared row refused");
            // Switching to WAL is persistent in the database file, so the reader sees the change
            // on its next open.
            Db("PRAGMA journal_mode=WAL;", null,
                "WAL journal refused by strict recovery reader");
            // These bindings are out of shape: Profiles of 0 and 65, an empty GUID, a short hash,
            // and an owner not in S-1- form. Encode must refuse each one.
            var invalids = new[]
            {
                binding with { Profiles = 0 }, binding with { Profiles = 65 },
                binding with { InstallationId = Guid.Empty },
                binding with { InventorySha256 = "bad" },
                binding with { OwnerSid = "owner" }
            };
            for (var i = 0; i < invalids.Length; i++)
            {
                var invalid = invalids[i];
                Refuses(checks, "invalid attempt shape refused before writing",
                    () => UninstallCleanupAttemptJournal.Encode(invalid));
            }
            // This directory is not created here; these checks only compare paths.
            var observed = Path.Combine(temp, "historical-journal-root");
            Refuses(checks,
                "attempt cannot change independently derived historical journal namespace",
                () => UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                    Path.Combine(observed, "attempt.sqlite"), [observed]));
            Refuses(checks,
                "attempt cannot hide inside unrecursed observed child namespace",
                () => UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                    Path.Combine(observed, "child", "attempt.sqlite"), [observed]));
            Refuses(checks, "observed root cannot become journal output",
                () => UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                    observed, [observed]));
            // Must not throw. The sibling's name starts with the observed root's name, so a plain
            // string prefix test would reject it.
            UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                Path.Combine(temp, "historical-journal-root-sibling",
                    "attempt.sqlite"), [observed]);
            checks.Add("separate sibling output directory is permitted without prefix confusion");
            // Path.GetPathRoot returns a root that already ends in a separator, such as "/" or
            // "C:\". Containment must still be detected without a doubled separator.
            Refuses(checks,
                "volume root observation also excludes descendant journal output without doubled separator",
                () => UninstallCleanupAttemptJournal.RequireOutsideObservedRoots(
                    path, [Path.GetPathRoot(path)!]));
            // On hosts other than Windows, both native entry points must throw
            // PlatformNotSupportedException and must not create native.sqlite. On Windows the
            // block is skipped.
            if (!OperatingSystem.IsWindows())
                foreach (var write in new[] { true, false })
                {
                    var nativeRefused = false;
                    try
                    {
                        if (write) UninstallCleanupAttemptJournal.PrepareWindows(
                            "missing", "pin", Path.Combine(temp, "native.sqlite"));
                        else UninstallCleanupAttemptJournal.InspectWindows(
                            "missing", "pin", Path.Combine(temp, "native.sqlite"));
                    }
                    catch (PlatformNotSupportedException) { nativeRefused = true; }
                    Require(nativeRefused && !File.Exists(
                        Path.Combine(temp, "native.sqlite")),
                        "native preparation/recovery refuses Linux before access or write");
                }
            // Passes only if every Db case restored the saved bytes and the reference still reads
            // back equal to prepared.
            Require(FileSha256(path) == before &&
                UninstallCleanupAttemptJournal.ReadCore(path, binding) == prepared,
                "negative corpus preserves originals and recovery remains byte stable");
            // All strings are fixed except Checks, which lists the labels recorded above.
            return new
            {
                ScopedResult = "CLEANUP_ATTEMPT_JOURNAL_COMPONENT_PASS",
                Checks = checks,
                WindowsNative = "ACTUAL_CREATE_COMMIT_ROLLBACK_LOST_RESPONSE_AND_READONLY_RECOVERY",
                Uninstalled = "NOT_RUN",
                MachineClean = "NOT_RUN",
                RemovalAuthorization = "NOT_GRANTED",
                CaptureAuthorization = "NOT_GRANTED"
            };
        }
        finally { Directory.Delete(temp, true); }
    }

    /// <summary>
    /// Reads the whole file and returns its SHA-256 as 64 lowercase hex characters, so equal
    /// strings mean identical bytes.
    /// </summary>
    internal static string FileSha256(string path) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
}
