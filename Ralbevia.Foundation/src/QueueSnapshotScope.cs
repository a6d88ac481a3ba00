/*
 * Verifies a read-only SQLite snapshot of an encrypted queue against a scope and a 32-byte key
 * without changing it. Inside one deferred transaction it checks that the schema is exactly six
 * tables and runs quick_check. It then matches the stored scope and queue identity, and decrypts
 * and validates every row of queue, pending and retention_gaps. All decryption goes through a
 * shared Budget helper that bounds sizes and row count and authenticates against row metadata. Any
 * mismatch throws ContractException with a code; success returns counts with fixed status strings.
 */
namespace Ralbevia.Foundation;

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

public sealed record QueueSnapshotScopeObservation(
    SourceScope Scope, Guid QueueId, long Events, long Pending, long Gaps,
    string Status, string DataDeletionAuthorization);

public static class QueueSnapshotScope
{
    private static void Require(bool ok, string code)
    { if (!ok) throw new ContractException(code); }

    public static QueueSnapshotScopeObservation Inspect(
        SqliteConnection snapshot, byte[] key, SourceScope scope,
        CancellationToken token = default)
    {
        scope.Validate();
        Require(key.Length == 32, "queue_snapshot_key");
        token.ThrowIfCancellationRequested();
        using (var query = snapshot.CreateCommand())
        {
            query.CommandText = "PRAGMA query_only";
            // The caller must open the connection with query_only set, so nothing in this
            // inspection can write.
            Require(Convert.ToInt64(query.ExecuteScalar()) == 1, "queue_snapshot_query_only");
        }
        // One deferred transaction gives every query below the same consistent read view.
        using var tx = snapshot.BeginTransaction(deferred: true);
        // Microsoft.Data.Sqlite requires commands on a connection with an open transaction to name
        // it, hence the shared helper.
        SqliteCommand Command(string sql)
        {
            var command = snapshot.CreateCommand();
            command.CommandText = sql;
            command.Transaction = tx;
            return command;
        }
        // Requires exactly one meta row for the name, rejecting absent or duplicate rows; the SQL
        // length is checked against 4096 before the string is read.
        string Text(string name)
        {
            using var command = Command("SELECT length(value),value FROM meta WHERE name=$name");
            command.Parameters.AddWithValue("$name", name);
            using var reader = command.ExecuteReader();
            Require(reader.Read() && reader.GetInt64(0) <= 4096, "queue_snapshot_meta");
            var value = reader.GetString(1);
            Require(value.Length <= 4096 && !reader.Read(), "queue_snapshot_meta");
            return value;
        }

        // Any index, view or trigger fails the type check, and the table set must match exactly,
        // with nothing extra or missing.
        using (var command = Command(
                   "SELECT name,type FROM sqlite_schema WHERE name NOT LIKE 'sqlite_%' ORDER BY name"))
        using (var reader = command.ExecuteReader())
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read())
            {
                Require(reader.GetString(1) == "table", "queue_snapshot_schema");
                names.Add(reader.GetString(0));
            }
            Require(
                names.SetEquals(
                [
                    "meta", "queue", "pending", "streams", "rejected", "retention_gaps"
                ]),
                "queue_snapshot_schema");
        }
        using (var command = Command("PRAGMA quick_check"))
        using (var reader = command.ExecuteReader())
            Require(reader.Read() && reader.GetString(0) == "ok" && !reader.Read(),
                "queue_snapshot_integrity");
        // Compared as an exact string with the serialized scope, so field order and formatting
        // must match.
        Require(Text("scope") == JsonSerializer.Serialize(scope), "queue_snapshot_scope");
        var identity = Text("queue_identity");
        // Guid.ToString() yields lowercase "D" form, so uppercase or braced identities are
        // rejected, as is the empty GUID.
        Require(Guid.TryParseExact(identity, "D", out var queue) &&
                queue != Guid.Empty && queue.ToString() == identity,
            "queue_snapshot_identity");

        // Decrypting with a copy leaves the caller's key array untouched; the copy is zeroed in
        // finally.
        var keyCopy = key.ToArray();
        try
        {
            using var aes = new AesGcm(keyCopy, 16);
            long events = 0, pending = 0, gaps = 0, total = 0;
            // Blob layout is a 12-byte nonce, a 16-byte tag, then ciphertext, so 28 bytes is an
            // empty payload. The associated data binds scope, id, session and expiry, so a blob
            // moved to another row or given a changed expiry fails authentication with
            // CryptographicException. The total counter spans all three tables. The decrypted
            // payload buffer is zeroed in finally.
            void Budget(byte[] encrypted, string id, string session, long expires, int maximum,
                Action<System.Text.Json.Nodes.JsonObject> inspect)
            {
                token.ThrowIfCancellationRequested();
                total += 1;
                Require(total <= 32_000_000 && encrypted.Length >= 28 && encrypted.Length <= maximum,
                    "queue_snapshot_bound");
                var payload = new byte[encrypted.Length - 28];
                try
                {
                    var aad = CanonicalJson.Encode(JsonSerializer.Serialize(new
                    {
                        scope, id, session, expires
                    }));
                    aes.Decrypt(encrypted.AsSpan(0, 12), encrypted.AsSpan(28),
                        encrypted.AsSpan(12, 16), payload.AsSpan(), aad);
                    CryptographicOperations.ZeroMemory(
                        CanonicalJson.Encode(System.Text.Encoding.UTF8.GetString(payload)));
                    inspect(System.Text.Json.Nodes.JsonNode.Parse(payload)!.AsObject());
                }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }

            using (var command = Command(
                       "SELECT id,session,expires,length(payload),payload FROM queue ORDER BY rowid"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    var session = reader.GetString(1);
                    var length = reader.GetInt64(3);
                    // Size is checked from SQL length() before the blob is turned into an array;
                    // 65_564 is 65_536 payload bytes plus 28.
                    Require(length is >= 28 and <= 65_564, "queue_snapshot_bound");
                    Budget((byte[])reader[4], id, session, reader.GetInt64(2), 65_564,
                        e =>
                        {
                            Events.ValidateIntegrity(e, scope);
                            Require(e["event_id"]!.GetValue<string>() == id &&
                                    e["session_id"]!.GetValue<string>() == session,
                                "queue_snapshot_event_identity");
                        });
                    // Counted only after decryption and identity checks succeed.
                    events++;
                }
            using (var command = Command(
                       "SELECT id,expires,length(payload),payload FROM pending ORDER BY id"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // At most one pending row, and its id must be 1.
                    Require(reader.GetInt64(0) == 1 && pending == 0, "queue_snapshot_pending");
                    var length = reader.GetInt64(2);
                    // 4_194_332 is 4_194_304 payload bytes plus the 28-byte overhead.
                    Require(length is >= 28 and <= 4_194_332, "queue_snapshot_bound");
                    // The pending batch is authenticated with the fixed id "pending" and session
                    // "batch".
                    Budget((byte[])reader[3], "pending", "batch", reader.GetInt64(1), 4_194_332,
                        b =>
                        {
                            Events.ValidateBatch(b);
                            scope.Match(b["manifest"]!.AsObject());
                            foreach (var n in b["events"]!.AsArray())
                                Events.ValidateIntegrity(n!.AsObject(), scope);
                        });
                    pending++;
                }
            using (var command = Command(
                       "SELECT id,prepared,length(payload),payload FROM retention_gaps ORDER BY id"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    var prepared = reader.GetInt64(1);
                    // The prepared flag chooses the format: 1 is a signed gap wrapper, 0 a bare
                    // gap.
                    Require(prepared is 0 or 1, "queue_snapshot_gap");
                    var length = reader.GetInt64(2);
                    Require(length is >= 28 and <= 16_384, "queue_snapshot_bound");
                    // Gaps authenticate with session "gap" and expiry 0; the 16_384 cap includes
                    // the 28 overhead bytes.
                    Budget((byte[])reader[3], id, "gap", 0, 16_384,
                        g =>
                        {
                            var gap = prepared == 1
                                ? JsonSerializer.Deserialize<SignedRetentionGap>(
                                    g, PolicyVerifier.JsonOptions)!.Gap
                                : JsonSerializer.Deserialize<RetentionGap>(g,
                                    PolicyVerifier.JsonOptions)!;
                            gap.Validate(scope);
                            Require(gap.GapId.ToString() == id,
                                "queue_snapshot_gap_identity");
                        });
                    gaps++;
                }
            tx.Commit();
            // Status strings are constant; this inspection never grants data deletion.
            return new(scope, queue, events, pending, gaps,
                "FULL_SCOPE_METADATA_AND_ALL_PRESENT_CIPHERTEXT_AUTHENTICATED_NO_REMOVAL_GRANT",
                "NOT_GRANTED");
        }
        finally { CryptographicOperations.ZeroMemory(keyCopy); }
    }
}
