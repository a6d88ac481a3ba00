/*
 * Sets up three SQLite stores in a temporary directory: profile versions, profile configuration
 * and the capture-resume audit. It drives two committed update transitions through them and checks
 * what UninstallResumeHistory.Require reports after each prepare and verify step. It then
 * snapshots the audit file and applies SQL mutations one at a time, restoring the snapshot after
 * each. It also feeds duplicated or truncated in-memory histories and altered pause observations,
 * each of which must be refused. Check and ExpectRefusal add every passing label to one list,
 * which goes into the returned summary, and the first failure throws with its label.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CylaVan.Installer;
using CylaVan.Windows;
using Ralbevia.Foundation;

/// <summary>
/// Populated three-store closure for capture-resume cleanup.
/// </summary>
internal static class UninstallResumeHistoryChecks
{
    /// <summary>
    /// Runs every check in a fixed order and returns an anonymous summary object. Check or
    /// ExpectRefusal throw on any failing step, so a summary is returned only when all steps pass,
    /// and the finally block removes the directory either way.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        // The GUID in "N" format gives each run its own directory, so repeated runs do not share
        // store files.
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-resume-cleanup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // One P-256 key supplies the configuration's public key pin, initializes each update
            // journal and signs each configuration commit, so all of these agree on the key.
            using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            // One random scope is used for every record; the refusal cases later replace its
            // SourceId to make a foreign scope.
            SourceScope scope = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // The starting profile version is 1.0.0 at sequence 10; the 64-character strings fill
            // fields sized like SHA-256 hex digests.
            ProfileVersion initial = new(
                "cylavan.profile-version.v1",
                scope,
                Path.Combine(root, "policy.json"),
                new string('a', 64),
                "1.0.0",
                10L,
                Path.Combine(root, "initial"));
            // The update context repeats the initial package hash, version 1.0.0 and sequence 10,
            // so the stores and the context describe the same starting point.
            var context = new Ralbevia.Updates.UpdateContext(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId,
                new string('b', 64), initial.PackageSha256, Version.Parse(initial.Version), 10L, "lab", "synthetic-release");
            // The starting configuration; the loop reassigns it to the newly committed
            // configuration after each transition.
            ProfileUpdateConfiguration current = new(
                "cylavan.update-configuration.v1",
                initial,
                Path.Combine(root, "initial-journal.sqlite"),
                ProfileConfigurationStore.PublicKeyPin(key),
                context,
                "CONFIGURED_CAPTURE_PAUSED");
            var state = Path.Combine(root, "state.sqlite");
            var config = Path.Combine(root, "config.sqlite");
            var path = Path.Combine(root, "resume.sqlite");
            // All three stores are created before any history is read; the empty lambdas are
            // passed where each call takes a callback.
            ProfileVersionStore.InitializeNew(state, initial);
            ProfileConfigurationStore.InitializeNew(config, current, () => { });
            CaptureResumeAuditStore.InitializeNew(path, () => { });
            // With no transitions yet, Require must return the canonical status for an
            // initialized, empty audit rather than report a resume row that does not exist.
            var empty = UninstallResumeHistory.Require(
                current,
                ProfileVersionStore.ReadCleanupHistory(state, current.Current),
                ProfileConfigurationStore.ReadCleanupHistory(config, current),
                CaptureResumeAuditStore.ReadCleanupHistory(path));
            Check(empty == "CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT",
                "actual initialized empty audit has no invented resume row", checks);

            var handoffs = new List<ConfigurationHandoffReceipt>();
            var resumes = new List<CaptureResumeAudit>();
            // Two passes make two transitions: index 0 gives package hash 'c'×64, version 1.1.0
            // and sequence 11, and index 1 gives 'd'×64, version 1.2.0 and sequence 12.
            for (var index = 0; index < 2; index++)
            {
                ProfileVersion version = current.Current with
                {
                    PackageSha256 = new string((char)('c' + index), 64),
                    Version = "1." + (index + 1) + ".0",
                    Sequence = 11 + index,
                    Directory = Path.Combine(root, "version-" + index),
                };
                // The next configuration keeps the current settings but points at the new version
                // and its own journal file, and moves the context's package hash, version and last
                // sequence forward to match.
                ProfileUpdateConfiguration next = current with
                {
                    Current = version,
                    JournalPath = Path.Combine(root, "journal-" + index + ".sqlite"),
                    Context = current.Context with
                    {
                        CurrentPackageSha256 = version.PackageSha256,
                        CurrentVersion = Version.Parse(version.Version),
                        LastSequence = version.Sequence,
                    },
                };
                // One operation ID and one request hash ('1'×64, then '2'×64) are shared by the
                // version commit, the configuration commit, the completion check and the pause,
                // which ties the rows in the three stores together.
                var operation = Guid.NewGuid();
                var requestSha = new string((char)('1' + index), 64);
                // The next configuration's journal is initialized before the commits that refer to
                // it.
                Ralbevia.Updates.UpdateAcceptanceJournal.Initialize(next.JournalPath, next.Context, key);
                // The version store commits and is verified against current.Current, the old
                // version. This is why current is reassigned only after these calls.
                ProfileVersionStore.Commit(state, current.Current, version, operation, requestSha, () => { });
                ConfigurationHandoffReceipt handoff = ProfileConfigurationStore.Commit(
                    config, current, next, operation, requestSha, key, () => { });
                handoffs.Add(handoff);
                ProfileVersionStore.VerifyCompletion(state, current.Current, version, operation, requestSha, () => { });
                current = next;
                // The pause record carries the new policy and package hashes and is pinned to the
                // handoff receipt that the configuration commit returned.
                CompletedUpdatePause pause = new(
                    "cylavan.completed-update-pause.v1",
                    operation,
                    scope,
                    next.Context.PolicySha256,
                    version.PackageSha256,
                    requestSha,
                    PauseMarkerStore.ReceiptPin(handoff),
                    "CAPTURE_PAUSED_AFTER_UPDATE");
                // A prepared but unverified audit entry must make Require report incomplete
                // recovery rather than a canonical history.
                var prepared = CaptureResumeAuditStore.Prepare(path, pause, version, () => { });
                Check(UninstallResumeHistory.Require(
                    current,
                    ProfileVersionStore.ReadCleanupHistory(state, current.Current),
                    ProfileConfigurationStore.ReadCleanupHistory(config, current),
                    CaptureResumeAuditStore.ReadCleanupHistory(path)) == "INCOMPLETE_RESUME_RECOVERY_NO_CLEANUP_MEMBERSHIP",
                    "prepared real audit remains incomplete without cleanup membership", checks);
                // Verifying the prepared entry completes it, and the verified record is kept for
                // the mutation cases below.
                resumes.Add(CaptureResumeAuditStore.Verify(path, prepared, () => { }));
                Check(UninstallResumeHistory.Require(
                    current,
                    ProfileVersionStore.ReadCleanupHistory(state, current.Current),
                    ProfileConfigurationStore.ReadCleanupHistory(config, current),
                    CaptureResumeAuditStore.ReadCleanupHistory(path)) == "CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT",
                    "actual verified resume correlates with committed activation and promotion", checks);
            }

            // These bytes and their hash, taken after both transitions, are the baseline that each
            // mutation restores and that the final check compares.
            var savedBytes = File.ReadAllBytes(path);
            var savedHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(savedBytes));
            // Reading back two rows and classifying them must leave the audit file byte-for-byte
            // unchanged.
            Check(CaptureResumeAuditStore.ReadCleanupHistory(path).Length == 2 &&
                UninstallResumeHistory.Require(current,
                    ProfileVersionStore.ReadCleanupHistory(state, current.Current),
                    ProfileConfigurationStore.ReadCleanupHistory(config, current),
                    CaptureResumeAuditStore.ReadCleanupHistory(path)) == "CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT" &&
                savedHash == Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))),
                "whole two-transition audit readback preserves real database bytes", checks);

            // The mutations target the first, non-current resume row, keyed by its update ID as
            // lowercase hyphenated "D" text.
            var first = resumes[0];
            var firstUpdateText = first.Pause.UpdateId.ToString("D");
            // Applies the SQL and requires that Require refuse the result. The finally block
            // writes back the saved bytes even when the expectation throws, so every mutation
            // starts from the same baseline.
            void Mutant(string sql, string? json, string label, string? id = null)
            {
                try
                {
                    Execute(path, sql, json, id);
                    ExpectRefusal(() => UninstallResumeHistory.Require(current,
                        ProfileVersionStore.ReadCleanupHistory(state, current.Current),
                        ProfileConfigurationStore.ReadCleanupHistory(config, current),
                        CaptureResumeAuditStore.ReadCleanupHistory(path)), label, checks);
                }
                finally { File.WriteAllBytes(path, savedBytes); }
            }
            // Replaces the first row's receipt_json with the serialized, altered record.
            void MutantResume(CaptureResumeAudit mutant, string label)
                => Mutant("UPDATE resumed SET receipt_json=$json WHERE update_id=$id;",
                    JsonSerializer.Serialize(mutant), label, firstUpdateText);
            // Each of these rewrites changes one field of the older row while the latest row stays
            // valid, so the refusal has to come from checking every row.
            MutantResume(first with { ActionId = Guid.NewGuid() }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { Pause = first.Pause with { UpdateId = Guid.NewGuid() } }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { Pause = first.Pause with { Scope = scope with { SourceId = Guid.NewGuid() } } }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { Pause = first.Pause with { BindingSha256 = new string('9', 64) } }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { Pause = first.Pause with { ConfigurationReceiptSha256 = new string('9', 64) } }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { Current = current.Current }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { PauseSha256 = new string('9', 64) }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { Status = "REMOVED" }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            MutantResume(first with { CaptureStart = "STARTED" }, "corrupt noncurrent resume row cannot hide behind latest receipt");
            // Each claimed pause gets a PauseSha256 recomputed from its own encoding, so the
            // record agrees with itself and can be refused only by comparison with the committed
            // promotion.
            foreach (var claimed in new CompletedUpdatePause[]
            {
                first.Pause with { BindingSha256 = new string('9', 64) },
                first.Pause with { ConfigurationReceiptSha256 = new string('9', 64) },
                first.Pause with { PolicySha256 = new string('9', 64) },
            })
            {
                var substituted = first with
                {
                    Pause = claimed,
                    PauseSha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(PauseMarkerStore.Encode(claimed))),
                };
                MutantResume(substituted, "self-consistent resume receipt must still match actual promotion");
            }
            // Valid JSON with one trailing space appended, so the text is no longer the exact
            // serialized form.
            Mutant("UPDATE resumed SET receipt_json=$json WHERE update_id=$id;",
                JsonSerializer.Serialize(first) + " ",
                "noncanonical resume JSON refused", firstUpdateText);
            // Drops the closing brace and adds an unknown "extra" property before closing the
            // object again.
            Mutant("UPDATE resumed SET receipt_json=$json WHERE update_id=$id;",
                JsonSerializer.Serialize(first)[..^1] + ",\"extra\":true}",
                "unknown resume JSON field refused", firstUpdateText);
            // A row of 16385 characters, one more than 16384.
            Mutant("UPDATE resumed SET receipt_json=$json WHERE update_id=$id;",
                new string('x', 16385),
                "oversized resume row refused before deserialization", firstUpdateText);
            // Stores the same JSON as a BLOB, so the column's value type changes while its content
            // does not.
            Mutant("UPDATE resumed SET receipt_json=CAST(receipt_json AS BLOB);", null,
                "blob-valued resume JSON refused before deserialization");
            // Uppercases every stored update ID, which differs from the lowercase "D" form used
            // when writing.
            Mutant("UPDATE resumed SET update_id=upper(update_id);", null,
                "noncanonical stored update IDs refused");
            Mutant("ALTER TABLE resumed ADD COLUMN extra TEXT;", null,
                "altered audit schema refused");
            Mutant("CREATE VIEW unexpected AS SELECT * FROM resumed;", null,
                "extra schema object refused before row query");
            Mutant("PRAGMA journal_mode=WAL;", null,
                "WAL audit refused by strict snapshot reader");
            // The recursive CTE inserts 257 extra rows, 'extra-1' to 'extra-257', each with a '{}'
            // receipt, next to the two real rows.
            Mutant("WITH RECURSIVE x(n) AS (SELECT 1 UNION ALL SELECT n+1 FROM x WHERE n<257) INSERT INTO resumed SELECT 'extra-'||n,'action-'||n,'{}' FROM x;", null,
                "whole audit row limit enforced before parsing");
            // These reads come from unmodified stores, and the cases below alter only the arrays
            // passed to Require.
            var read = CaptureResumeAuditStore.ReadCleanupHistory(path);
            var promotions = ProfileConfigurationStore.ReadCleanupHistory(config, current);
            var activations = ProfileVersionStore.ReadCleanupHistory(state, current.Current);
            // Passes the same resume record twice.
            ExpectRefusal(() => UninstallResumeHistory.Require(
                current, activations, promotions, new[] { read[0], read[0] }),
                "duplicate resume operation refused", checks);
            // Passes two different records that share one action ID.
            ExpectRefusal(() => UninstallResumeHistory.Require(
                current, activations, promotions, new[] { read[0], read[1] with { ActionId = read[0].ActionId } }),
                "duplicate durable action ID refused", checks);
            // Drops the first promotion, so the older resume row has no promotion to match.
            ExpectRefusal(() => UninstallResumeHistory.Require(
                current, activations, promotions.Skip(1).ToArray(), read),
                "missing promotion cannot prove old audit membership", checks);

            // Encodes the pause that the latest handoff would produce and describes it as a marker
            // file at the policy path plus ".update-paused", with that encoding's length and
            // SHA-256.
            var currentPauseBytes = PauseMarkerStore.Encode(UninstallResumeHistory.Pause(handoffs[^1]));
            var observation = new InventoryControlFile(new InventoryDataFile(
                    current.Current.PolicyPath + ".update-paused",
                    currentPauseBytes.LongLength,
                    Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(currentPauseBytes)),
                    new string('1', 16),
                    new string('2', 32)),
                "PROFILE_LIFECYCLE_MARKER", new[] { scope }, "RAW", "NOT_GRANTED");
            // The observation built from the latest handoff must be accepted and report no removal
            // grant.
            Check(UninstallResumeHistory.RequirePause(current, promotions, observation) ==
                "CURRENT_UPDATE_PAUSE_BOUND_TO_PROMOTION_NO_REMOVAL_GRANT",
                "current pause producer bytes bind exact latest promotion", checks);
            // The old pause keeps the same observation shape, but its length and hash come from
            // the first handoff's pause.
            var oldPause = PauseMarkerStore.Encode(UninstallResumeHistory.Pause(handoffs[0]));
            ExpectRefusal(() => UninstallResumeHistory.RequirePause(current, promotions, observation with
            {
                File = observation.File with { Bytes = oldPause.LongLength, Sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(oldPause)) },
            }), "old pause cannot substitute current update pause", checks);
            ExpectRefusal(() => UninstallResumeHistory.RequirePause(current, promotions, observation with
            {
                Scopes = new[] { scope with { SourceId = Guid.NewGuid() } },
            }), "foreign pause scope refused", checks);
            // Only the removal field changes to "GRANTED"; the pause bytes stay correct.
            ExpectRefusal(() => UninstallResumeHistory.RequirePause(current, promotions, observation with
            {
                RemovalAuthorization = "GRANTED",
            }), "pause content does not accept deletion grant", checks);
            // After all mutations the audit bytes must equal the saved snapshot, and Require must
            // still give the canonical result.
            Check(savedHash == Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))) &&
                UninstallResumeHistory.Require(current,
                    ProfileVersionStore.ReadCleanupHistory(state, current.Current),
                    ProfileConfigurationStore.ReadCleanupHistory(config, current),
                    CaptureResumeAuditStore.ReadCleanupHistory(path)) ==
                    "CANONICAL_RESUME_HISTORY_BOUND_TO_PROMOTIONS_NO_REMOVAL_GRANT",
                "negative corpus restores audit bytes and readonly verification is stable", checks);

            return new
            {
                Check = "RESUME_CLEANUP_HISTORY_COMPONENT_PASS",
                Checks = checks,
                ActualHistory = "ACTUAL_THREE_STORES_TWO_COMMITTED_TRANSITIONS",
                SyntheticProof = "SYNTHETIC_NOT_NATIVE_PROOF",
                InstallSandbox = "NOT_RUN",
                Graph = "SEPARATE_NATIVE_GRAPH_GATE",
                RemovalAuthorization = "NOT_GRANTED",
                CommercialHandoff = "NOT_RUN",
            };
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Throws with the label when the condition is false, otherwise records the label as passed.
    /// </summary>
    private static void Check(bool ok, string label, List<string> checks)
    {
        if (!ok) throw new Exception(label);
        checks.Add(label);
    }

    /// <summary>
    /// Only data, JSON and SQLite exceptions count as a refusal, and any other exception propagates
    /// unchanged. If the action finishes normally, an Exception with the label is thrown.
    /// </summary>
    private static void ExpectRefusal(Action action, string label, List<string> checks)
    {
        try
        {
            action();
        }
        catch (Exception error) when (error is InvalidDataException || error is JsonException || error is SqliteException)
        {
            checks.Add(label);
            return;
        }
        throw new Exception(label);
    }

    /// <summary>
    /// Runs one raw command against an existing store file; ReadWrite mode opens the file without
    /// creating it.
    /// </summary>
    private static void Execute(string path, string text, string? json = null, string? id = null)
    {
        // With pooling off, disposing the connection closes the file handle before the restore
        // rewrites the file or the directory is deleted.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = text;
        // $json and $id are bound only when a value is supplied, so statements without those
        // parameters run as written.
        if (json is not null) command.Parameters.AddWithValue("$json", json);
        if (id is not null) command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}
