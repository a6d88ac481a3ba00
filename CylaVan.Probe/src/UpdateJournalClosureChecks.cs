/*
 * Creates a temporary update acceptance journal and reads back its empty initialized state, then
 * accepts one signed manifest and reads back that single intent. The readbacks go through both the
 * current-journal reader and the per-operation reader. Between phases, IndependentMutant alters
 * the journal file with raw SQL, requires the read to be refused (when a code is given, with that
 * exact error message) and writes the byte snapshot back. Check, ExpectRefusal and Execute follow
 * the same pattern as the resume-history checks; Hash and Iso are shared internal helpers.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;
using Ralbevia.Updates;

internal static partial class UpdateJournalClosureChecks
{
    /// <summary>
    /// Runs the empty-journal checks first, then the accepted-intent checks, and returns a summary
    /// only when all of them pass.
    /// </summary>
    internal static object Run()
    {
        var checks = new List<string>();
        var root = Path.Combine(Path.GetTempPath(), "ralbevia-journal-closure-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A second P-256 key, used only to show that reading with a key other than the
            // journal's is refused.
            using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var scope = new Ralbevia.Foundation.SourceScope(
                Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // Context at version 1.0.0 and sequence 10; the manifest below must name sequence 11,
            // one past this value.
            UpdateContext context = new(scope.TenantId, scope.ProjectId, scope.CampaignId, scope.SourceId,
                new string('a', 64), new string('b', 64), new Version(1, 0, 0), 10L, "lab", "synthetic-release");
            var path = Path.Combine(root, "journal.sqlite");
            UpdateAcceptanceJournal.Initialize(path, context, key);
            // Snapshot of the freshly initialized journal, restored after each empty-phase
            // mutation.
            var baseline = File.ReadAllBytes(path);
            var current = UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context);
            // The empty journal must read back with no intent and highest sequence 10, which is
            // the context's value, and reading must leave the bytes unchanged.
            Check(current.Intent is null && current.HighestSequence == 10 &&
                current.Status == "INITIALIZED_NO_ACCEPTED_ROWS" && Hash(baseline) == Hash(File.ReadAllBytes(path)),
                "actual empty bootstrap journal is readonly and has no invented acceptance", checks);

            // Takes the snapshot to restore as a parameter, so the same helper serves both the
            // empty phase and the accepted phase. The restore runs in finally even when the
            // expectation throws.
            void IndependentMutant(byte[] original, Action mutate, Action inspect, string label, string? code = null)
            {
                try
                {
                    mutate();
                    ExpectRefusal(inspect, label, checks, code);
                }
                finally { File.WriteAllBytes(path, original); }
            }
            // Moves the header to sequence 11 while no accepted row exists.
            IndependentMutant(baseline, () => Execute(path, "UPDATE state SET highest_sequence=11;"),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "unused header cannot advance beyond configured baseline");
            // Names an active update while the accepted table is still empty.
            IndependentMutant(baseline, () => Execute(path, "UPDATE state SET active_update_id=$id;", id: Guid.NewGuid().ToString("D")),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "empty accepted table cannot claim active operation");
            ExpectRefusal(() => UpdateAcceptanceReadback.ReadCurrentJournal(path, foreign, context),
                "foreign key cannot inventory even empty journal", checks);
            ExpectRefusal(() => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context with { SourceId = Guid.NewGuid() }),
                "foreign scope cannot inventory empty journal", checks);

            // Issued two days ago with a validity window from issued minus one minute to issued
            // plus five minutes. For example, issued at now−2d gives an expiry of now−2d+5min,
            // already past, yet the intent must still read back.
            var issued = DateTimeOffset.UtcNow.AddDays(-2);
            var operation = Guid.NewGuid();
            var package = "SYNTHETIC ACCEPTED PACKAGE NEVER INSTALLED"u8.ToArray();
            // The manifest values match the scope and context: from_package_sha256 is the current
            // package, the sequence is 11, and package_sha256 and package_bytes come from the
            // synthetic package bytes.
            var manifestValue = new Dictionary<string, object>
            {
                ["protocol"] = "cylavan.update.v1",
                ["update_id"] = operation.ToString("D"),
                ["action"] = "update",
                ["tenant_id"] = scope.TenantId.ToString("D"),
                ["project_id"] = scope.ProjectId.ToString("D"),
                ["campaign_id"] = scope.CampaignId.ToString("D"),
                ["source_id"] = scope.SourceId.ToString("D"),
                ["policy_sha256"] = context.PolicySha256,
                ["from_package_sha256"] = context.CurrentPackageSha256,
                ["package_sha256"] = Hash(package),
                ["package_bytes"] = package.Length,
                ["target_version"] = "1.1.0",
                ["sequence"] = 11,
                ["ring"] = "lab",
                ["key_id"] = context.TrustedKeyId,
                ["issued_at"] = Iso(issued.AddMinutes(-1)),
                ["expires_at"] = Iso(issued.AddMinutes(5)),
            };
            var manifest = JsonSerializer.SerializeToUtf8Bytes(manifestValue);
            // IEEE P1363 format gives a fixed 64-byte r‖s signature for P-256.
            var signature = key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var accepted = UpdateAcceptanceJournal.Accept(path, manifest, signature, package, key, context, issued);
            // Snapshot after acceptance, restored by every later mutation.
            var intentBytes = File.ReadAllBytes(path);
            var intent = UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context);
            // The single accepted intent must return the same receipt, raise the highest sequence
            // to 11, grant neither install nor removal, report the package as not observed and
            // leave the file bytes unchanged.
            Check(intent.Intent?.Receipt == accepted && intent.HighestSequence == 11 &&
                intent.Status == "SINGLE_SIGNED_INTENT_INSTALLATION_NOT_PROVEN" &&
                intent.InstallAuthorization == "NOT_GRANTED" && intent.RemovalAuthorization == "NOT_GRANTED" &&
                intent.PackageVerification == "NOT_OBSERVED" && Hash(intentBytes) == Hash(File.ReadAllBytes(path)),
                "actual single expired intent is signed but not installed and grants no removal", checks);
            // Looking up the operation by ID must give the same intent as the current-journal
            // reader.
            Check(UpdateAcceptanceReadback.ReadSignedOperation(path, operation, key, context) == intent.Intent,
                "current and historical consumers return same signed-only acceptance metadata", checks);

            // Each of these mutations runs twice, once through the current reader and once through
            // the historical reader, chosen by the captured flag.
            foreach (var history in new[] { false, true })
            {
                void Inspect() { if (history) UpdateAcceptanceReadback.ReadSignedOperation(path, operation, key, context); else UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context); }
                // Copies the existing row under a new ID with a 'c'×64 value in its second column,
                // leaving two accepted rows; the refusal message must be the given code.
                IndependentMutant(intentBytes, () => Execute(path,
                    "INSERT INTO accepted SELECT $id, '" + new string('c', 64) +
                    "',raw_manifest,signature,original_context,receipt FROM accepted;", id: Guid.NewGuid().ToString("D")),
                    Inspect, "extra hidden accepted row refused for " + (history ? "history" : "current"), "update_readback_epoch_rows");
                IndependentMutant(intentBytes, () => Execute(path, "UPDATE state SET highest_sequence=12;"),
                    Inspect, "inflated highest sequence refused for " + (history ? "history" : "current"));
                IndependentMutant(intentBytes, () => Execute(path, "DELETE FROM accepted;"),
                    Inspect, "missing accepted row cannot match used header for " + (history ? "history" : "current"));
                IndependentMutant(intentBytes, () => Execute(path, "UPDATE state SET active_update_id=NULL;"),
                    Inspect, "used journal cannot hide active intent for " + (history ? "history" : "current"));
            }
            // A zero blob of 64 bytes has the same length as a real P1363 signature, so only its
            // content differs.
            IndependentMutant(intentBytes, () => Execute(path, "UPDATE accepted SET signature=zeroblob(64);"),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "current pending intent requires real P256 signature");
            // The stored original context claims sequence 9, while the configured context has 10.
            IndependentMutant(intentBytes, () => Execute(path, "UPDATE accepted SET original_context=$json;",
                JsonSerializer.Serialize(context with { LastSequence = 9 })),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "original acceptance baseline must match current configuration sequence");
            IndependentMutant(intentBytes, () => Execute(path, "UPDATE accepted SET receipt=$json;",
                JsonSerializer.Serialize(accepted with { InstallAuthorization = "GRANTED" })),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "stored grant cannot become current inventory authority");
            // Writes 65537 characters, one more than 64 × 1024, into the manifest hash column.
            IndependentMutant(intentBytes, () => Execute(path, "UPDATE accepted SET manifest_sha256=$json;",
                new string('a', 64 * 1024 + 1)),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "oversized pin refused before text materialization", "update_readback_stored_bound");
            // Both statements run in one command and replace the table with a view that calls an
            // undefined function. Because a code is required, a SQLite error raised by running the
            // view would not count as the expected refusal.
            IndependentMutant(intentBytes, () => Execute(path,
                "DROP TABLE accepted; CREATE VIEW accepted AS SELECT undefined_function() AS update_id;"),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "bad schema refused before accepted view execution", "update_readback_schema_bound");
            IndependentMutant(intentBytes, () => Execute(path, "PRAGMA journal_mode=WAL;"),
                () => UpdateAcceptanceReadback.ReadCurrentJournal(path, key, context),
                "unsupported WAL journal refused");
            // Every mutation restored the committed bytes, so the file must equal the
            // post-acceptance snapshot.
            Check(Hash(intentBytes) == Hash(File.ReadAllBytes(path)), "all negative mutations restore exact committed journal bytes", checks);

            return new
            {
                Check = "UPDATE_JOURNAL_CLOSURE_COMPONENT_PASS",
                Checks = checks,
                InitializedReadback = "ACTUAL_INITIALIZED_AND_ACCEPTED_EPOCH",
                SyntheticProof = "ACTUAL_P256_EXPIRED_HISTORICAL_INTENT",
                InstallSandbox = "NOT_RUN",
                PackageVerification = "NOT_OBSERVED",
                InstallAuthorization = "NOT_GRANTED",
                CommercialHandoff = "NOT_RUN",
            };
        }
        finally { Directory.Delete(root, true); }
    }

    private static void Check(bool ok, string label, List<string> checks)
    {
        if (!ok) throw new Exception(label);
        checks.Add(label);
    }

    /// <summary>
    /// Only data, JSON and SQLite errors count as a refusal, and when a code is given the message
    /// must be exactly that code; success throws with the label.
    /// </summary>
    private static void ExpectRefusal(Action action, string label, List<string> checks, string? code = null)
    {
        // An exception of a matching type whose message differs from the required code fails the
        // filter and propagates unchanged, instead of being turned into a labelled failure.
        try { action(); }
        catch (Exception error) when ((error is InvalidDataException || error is JsonException || error is SqliteException)
            && (code is null || error.Message == code))
        {
            checks.Add(label);
            return;
        }
        throw new Exception(label);
    }

    /// <summary>
    /// Same raw-SQL helper as in the resume checks: pooling is off so the file handle closes before
    /// the snapshot restore.
    /// </summary>
    private static void Execute(string path, string text, string? json = null, string? id = null)
    {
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
        if (json is not null) command.Parameters.AddWithValue("$json", json);
        if (id is not null) command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, used both for the manifest's package hash and for
    /// byte-for-byte file comparisons.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// Appends a literal 'Z' without converting to UTC, so callers must pass UTC values; both
    /// callers here derive from UtcNow.
    /// </summary>
    internal static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
}
