/*
 * Keeps an on-disk SQLite queue of hash-chained events, each sealed with AES-GCM under a 32-byte
 * key and bound through associated data to the queue scope, row id, session and expiry. Capture
 * and Enqueue check the signed policy and the per-session chain before writing. Peek and
 * PrepareBatch first purge expired rows, turning them into encrypted retention-gap ranges that
 * PrepareGap signs and AcknowledgeGap settles. Counters in the meta table (expired, reported,
 * quota stops) feed Heartbeat and gate RecordPolicyDocument, key rotation and format migration,
 * which all need an empty queue. Storage is capped by a logical payload quota and a physical byte
 * budget, and Compact and MigrateStorageFormat reclaim free pages.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Ralbevia.Foundation;

public sealed class EncryptedQueue : IDisposable
{
    private readonly SqliteConnection db;
    /// <summary>
    /// Private copy of the caller's key, used for every payload, pending batch and gap record;
    /// Dispose and a failed constructor zero it.
    /// </summary>
    private readonly byte[] key;
    private readonly SourceScope scope;
    /// <summary>
    /// Logical cap on the summed stored payload bytes, checked by RequireCaptureSpace; unlike the
    /// storage budget it ignores SQLite overhead.
    /// </summary>
    private readonly long quota;
    private readonly string storagePath;
    private readonly QueueStorageBudget storageBudget;
    /// <summary>
    /// Reads every counter inside one deferred transaction so all values come from the same
    /// snapshot. The last argument is the unreported figure: with 12 expired and 9 reported through
    /// gap receipts it is 3. The snapshot is validated against now before it is returned.
    /// </summary>
    public CollectorHeartbeat Heartbeat(DateTimeOffset now, string collectorVersion = "1.0.0") {
        var tx = db.BeginTransaction(true);
        // A missing meta row reads as 0, so a fresh queue reports zero stops and zero expiries.
        long Counter(string name) => long.Parse(Scalar("SELECT value FROM meta WHERE name=$name", tx, ("$name", name)) as string ?? "0");
        try {
            var heartbeat = new CollectorHeartbeat(Guid.NewGuid(), Guid.Parse((string)Scalar("SELECT value FROM meta WHERE name='queue_identity'", tx)!), now.ToUniversalTime(), collectorVersion,
                StorageUsage.TotalBytes, storageBudget.MaxBytes, Counter("quota_active") == 1, Counter("quota_stops"), Counter("expired_count"),
                Counter("expired_count") - Counter("reported_expired_count"));
            heartbeat.Validate(now);
            tx.Commit();
            return heartbeat;
        } finally { tx.Dispose(); }
    }
    /// <summary>
    /// requireExisting opens the file without creating it and insists the stored scope matches this
    /// one before any schema work. Any failure after the connection exists disposes it and zeroes
    /// the key copy before rethrowing.
    /// </summary>
    public EncryptedQueue(string path, byte[] protectedKey, SourceScope scope, long quotaBytes = 2147483648L,
        QueueStorageBudget? storage = null, bool requireExisting = false) {
        // The key must be exactly 32 bytes, which selects AES-256 for every AesGcm instance below.
        if (protectedKey.Length != 32 || quotaBytes <= 0) throw new ArgumentException("Invalid queue configuration");
        // The default budget is 2 GiB in total with a 16 MiB recovery reserve.
        storageBudget = storage ?? new(2147483648L, 16777216L);
        storageBudget.Validate();
        storagePath = Path.GetFullPath(path);
        scope.Validate();
        this.scope = scope;
        quota = quotaBytes;
        // The lease is disposed when the constructor ends; Complete is reached only after the
        // schema and meta checks succeed.
        using var lease = QueueQuotaVfs.Acquire(storagePath, storageBudget);
        key = protectedKey.ToArray();
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = storagePath, Pooling = false, Vfs = lease.Name, Mode = requireExisting ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate }.ToString());
        try {
        db.Open();
        if (requireExisting && Scalar("SELECT value FROM meta WHERE name='scope'") as string != JsonSerializer.Serialize(scope)) throw new ContractException("queue_scope");
        // auto_vacuum only takes effect before the first table exists, so it is set only on an
        // empty file; older files keep their mode, which Compact reports as legacy_format.
        if (!requireExisting && (long)Scalar("SELECT count(*) FROM sqlite_schema WHERE type='table'")! == 0) Run("PRAGMA auto_vacuum=INCREMENTAL;");
        // These settings belong to the connection, not the file, so they are applied on every
        // open.
        Run("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA secure_delete=ON;");
        ConfigureStorage();

        Run("CREATE TABLE IF NOT EXISTS meta (name TEXT PRIMARY KEY, value TEXT NOT NULL); CREATE TABLE IF NOT EXISTS queue (id TEXT PRIMARY KEY, session TEXT NOT NULL, expires INTEGER NOT NULL, payload BLOB NOT NULL);");
        Run("CREATE TABLE IF NOT EXISTS pending (id INTEGER PRIMARY KEY CHECK(id=1), expires INTEGER NOT NULL, payload BLOB NOT NULL);");
        Run("CREATE TABLE IF NOT EXISTS streams (session TEXT PRIMARY KEY, sequence INTEGER NOT NULL, event_hash TEXT NOT NULL, monotonic_ms INTEGER NOT NULL);");
        Run("CREATE TABLE IF NOT EXISTS rejected (event_id TEXT PRIMARY KEY, receipt_id TEXT NOT NULL, code TEXT NOT NULL);");
        Run("CREATE TABLE IF NOT EXISTS retention_gaps (id TEXT PRIMARY KEY, first_sequence INTEGER NOT NULL, payload BLOB NOT NULL, prepared INTEGER NOT NULL DEFAULT 0, receipt TEXT);");
        // On the first open the scope and budget JSON are stored; every later open must produce
        // the identical strings, or the constructor throws.
        using (var tx = db.BeginTransaction()) {
            var encoded = JsonSerializer.Serialize(scope);
            var existing = Scalar("SELECT value FROM meta WHERE name='scope'", tx) as string;
            if (existing is not null && existing != encoded) {
                tx.Rollback();
                db.Dispose();
                CryptographicOperations.ZeroMemory(key);
                throw new ContractException("queue_scope");
            }
            var encodedBudget = JsonSerializer.Serialize(storageBudget);
            var existingBudget = Scalar("SELECT value FROM meta WHERE name='storage_budget'", tx) as string;
            if (existingBudget is not null && existingBudget != encodedBudget) {
                tx.Rollback(); db.Dispose(); CryptographicOperations.ZeroMemory(key);
                throw new ContractException("queue_storage_configuration");
            }
            Run("INSERT OR IGNORE INTO meta VALUES ('storage_budget',$v)", tx, ("$v", encodedBudget));
            Run("INSERT OR IGNORE INTO meta VALUES ('scope',$v)", tx, ("$v", encoded));
            tx.Commit();
            // INSERT OR IGNORE keeps the GUID from the first open, so Heartbeat reports one stable
            // identity for the lifetime of the file.
            Run("INSERT OR IGNORE INTO meta VALUES('queue_identity',$id)", null, ("$id", Guid.NewGuid().ToString()));
            lease.Complete();
        }
        } catch {
            db.Dispose();
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }
    private void Run(string sql, SqliteTransaction? tx = null, params (string, object?)[] parameters) {
        using var cmd = Command(sql, tx, parameters);
        cmd.ExecuteNonQuery();
    }
    private object? Scalar(string sql, SqliteTransaction? tx = null, params (string, object?)[] parameters) {
        using var cmd = Command(sql, tx, parameters);
        return cmd.ExecuteScalar();
    }
    /// <summary>
    /// The caller owns and must dispose the returned command; parameters are bound by name.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? tx, params (string, object?)[] parameters) {
        var cmd = db.CreateCommand(); cmd.CommandText = sql; cmd.Transaction = tx;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }
    /// <summary>
    /// Moving a payload to another id, session or expiry, or opening it under a different scope,
    /// makes tag verification fail. Pending batches and gaps reuse this with fixed labels
    /// ("pending"/"batch", and "gap" with expiry 0).
    /// </summary>
    private byte[] Aad(string id, string session, long expires) => CanonicalJson.Encode(JsonSerializer.Serialize(new { scope, id, session, expires }));
    /// <summary>
    /// Takes an already built event; the chain, duplicate and space checks all happen in
    /// EnqueueCore inside one transaction.
    /// </summary>
    public void Enqueue(JsonObject value, SignedPolicy envelope, ECDsa issuer, DateTimeOffset now) {
        ReclaimWalIfNeeded();
        try {
            using var tx = db.BeginTransaction();
            EnqueueCore(value, envelope, issuer, now, tx);
            tx.Commit();
        } catch (ContractException e) when (e.Code == "quota_blocked") {
            RecordQuotaStop(); throw;
        } catch (SqliteException e) when (e.SqliteErrorCode == 13) {
            RecordQuotaStop(); throw new ContractException("quota_blocked");
        }
    }

    /// <summary>
    /// Builds the next event of a session from its stored head and queues it in the same
    /// transaction, so two captures cannot both claim one sequence number.
    /// </summary>
    public JsonObject Capture(Guid sessionId, string eventType, long monotonicMs, SignedPolicy envelope,
        ECDsa issuer, DateTimeOffset now, DateTimeOffset? occurredAt = null) {
        if (sessionId == Guid.Empty) throw new ContractException("invalid_session");
        ReclaimWalIfNeeded();
        try {
            using var tx = db.BeginTransaction();
            var (policy, hash) = ValidatePolicy(envelope, issuer, now, tx);
            var sessionText = sessionId.ToString(); var previous = ReadHead(sessionText, tx);
            // With no head the event gets sequence 1 and a null previous hash; with a head at 41
            // it gets 42. checked throws on long overflow.
            var sequence = checked((previous?.Sequence ?? 0) + 1);
            var value = Events.Create(policy, hash, sessionId, sequence, previous?.Hash, monotonicMs,
                occurredAt.GetValueOrDefault(now), eventType);
            EnqueueCore(value, envelope, issuer, now, tx);
            tx.Commit();
            return value;
        } catch (ContractException e) when (e.Code == "quota_blocked") {
            RecordQuotaStop(); throw;
        } catch (SqliteException e) when (e.SqliteErrorCode == 13) {
            RecordQuotaStop(); throw new ContractException("quota_blocked");
        }
    }

    /// <summary>
    /// Verifies the envelope against now and records its version and hash only when the hash
    /// differs; a same-version conflict throws in ValidateDocument first.
    /// </summary>
    public void CheckPolicy(SignedPolicy envelope, ECDsa issuer, DateTimeOffset now) {
        using var tx = db.BeginTransaction();
        var (policy, hash) = ValidatePolicy(envelope, issuer, now, tx);
        if (Scalar("SELECT value FROM meta WHERE name='policy_hash'", tx) as string != hash) {
            Run("INSERT OR REPLACE INTO meta VALUES ('policy_version',$v)", tx, ("$v", policy.Version));
            Run("INSERT OR REPLACE INTO meta VALUES ('policy_hash',$v)", tx, ("$v", hash));
        }
        tx.Commit();
    }
    /// <summary>
    /// Rotation needs nothing queued, no pending batch, no unacknowledged gap, and every expired
    /// event reported; the counters are compared as text.
    /// </summary>
    public void RequireDrainedForRotation() {
        using var tx = db.BeginTransaction();
        if ((long)Scalar("SELECT (SELECT COUNT(*) FROM queue)+(SELECT COUNT(*) FROM pending)+(SELECT COUNT(*) FROM retention_gaps WHERE receipt IS NULL)", tx)! != 0
            || (Scalar("SELECT value FROM meta WHERE name='expired_count'", tx) as string ?? "0") != (Scalar("SELECT value FROM meta WHERE name='reported_expired_count'", tx) as string ?? "0"))
            throw new ContractException("rotation_queue_pending");
        tx.Commit();
    }
    /// <summary>
    /// Unlike CheckPolicy this skips the time-bound check and refuses while anything is
    /// outstanding, with separate codes for queued work and unreported expiries.
    /// </summary>
    public void RecordPolicyDocument(SignedPolicy envelope, ECDsa issuer) {
        using var tx = db.BeginTransaction();
        var (policy, hash) = ValidateDocument(envelope, issuer, tx);
        var queued = (long)Scalar("SELECT (SELECT COUNT(*) FROM queue)+(SELECT COUNT(*) FROM pending)+(SELECT COUNT(*) FROM retention_gaps WHERE receipt IS NULL)", tx)!;
        if (queued != 0) throw new ContractException("policy_queue_pending");
        var expired = long.Parse(Scalar("SELECT value FROM meta WHERE name='expired_count'", tx) as string ?? "0");
        var reported = long.Parse(Scalar("SELECT value FROM meta WHERE name='reported_expired_count'", tx) as string ?? "0");
        if (expired != reported) throw new ContractException("policy_queue_gap");
        Run("INSERT OR REPLACE INTO meta VALUES ('policy_version',$v)", tx, ("$v", policy.Version)); Run("INSERT OR REPLACE INTO meta VALUES ('policy_hash',$v)", tx, ("$v", hash));
        tx.Commit();
    }
    /// <summary>
    /// The document check runs first so a same-version conflict is caught before the time-bound
    /// verification, which receives the document's own version.
    /// </summary>
    private (P1Policy, string) ValidatePolicy(SignedPolicy envelope, ECDsa issuer, DateTimeOffset now, SqliteTransaction tx) {
        var (policy, _) = ValidateDocument(envelope, issuer, tx);
        return PolicyVerifier.Verify(envelope, issuer, scope, now, policy.Version);
    }
    private (P1Policy, string) ValidateDocument(SignedPolicy envelope, ECDsa issuer, SqliteTransaction tx) {
        // A queue with no recorded policy compares against 0.0.0.
        var current = Scalar("SELECT value FROM meta WHERE name='policy_version'", tx) as string ?? "0.0.0";
        var (policy, hash) = PolicyVerifier.VerifyDocument(envelope, issuer, scope, current);
        var existing = Scalar("SELECT value FROM meta WHERE name='policy_hash'", tx) as string;
        // Stored 1.2.0 with hash A and an envelope for 1.2.0 with hash B throws; a different
        // version or an identical hash passes.
        if (Version.Parse(current) == Version.Parse(policy.Version) && existing is not null && existing != hash) throw new ContractException("policy_conflict");
        return (policy, hash);
    }
    /// <summary>
    /// Shared write path: policy, event shape, chain, duplicate id and space are all checked before
    /// anything is encrypted or written.
    /// </summary>
    private void EnqueueCore(JsonObject value, SignedPolicy envelope, ECDsa issuer, DateTimeOffset now, SqliteTransaction tx) {
        var (policy, hash) = ValidatePolicy(envelope, issuer, now, tx);
        Events.Validate(value, policy, hash);
        var sessionId = value["session_id"]!.GetValue<string>();
        var sequence = value["sequence"]!.GetValue<long>();
        var monotonic = value["monotonic_ms"]!.GetValue<long>();
        var head = ReadHead(sessionId, tx);
        // With a head at sequence 4, hash H and monotonic 900, the event must carry sequence 5,
        // previous_hash H and monotonic_ms of at least 900. With no head it needs sequence 1, no
        // previous hash and a non-negative monotonic value.
        if (sequence != (head?.Sequence ?? 0) + 1 || value["previous_hash"]?.GetValue<string>() != head?.Hash
            || monotonic < (head?.Monotonic ?? 0))
            throw new ContractException("queue_sequence");
        var plain = CanonicalJson.Encode(value);
        var id = value["event_id"]!.GetValue<string>(); var session = value["session_id"]!.GetValue<string>();
        if (Scalar("SELECT id FROM queue WHERE id=$id", tx, ("$id", id)) is not null) throw new ContractException("queue_duplicate");
        // The space check uses the sealed size, plaintext plus 28 bytes; the plaintext is wiped if
        // it throws.
        try { RequireCaptureSpace(plain.Length + 28, tx); } catch { CryptographicOperations.ZeroMemory(plain); throw; }
        // Rows expire 72 hours after now, in Unix seconds; the value is also in the associated
        // data, so editing it breaks decryption.
        var expires = now.AddHours(72).ToUnixTimeSeconds();
        // Layout: bytes 0 to 11 hold the random nonce, 12 to 27 the tag, the rest the ciphertext;
        // a 500-byte event becomes a 528-byte payload.
        var encrypted = new byte[plain.Length + 28];
        RandomNumberGenerator.Fill(encrypted.AsSpan(0, 12));
        try {
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(encrypted.AsSpan(0, 12), plain, encrypted.AsSpan(28), encrypted.AsSpan(12, 16), Aad(id, session, expires));
        } finally { CryptographicOperations.ZeroMemory(plain); }
        // Clearing the flag inside this transaction means QuotaStopped turns false only when the
        // write commits; the quota_stops count is kept.
        Run("UPDATE meta SET value='0' WHERE name='quota_active' AND value!='0'", tx);
        Run("INSERT INTO queue VALUES ($id,$session,$expires,$payload)", tx, ("$id", id), ("$session", session), ("$expires", expires), ("$payload", encrypted));
        Run("INSERT OR REPLACE INTO meta VALUES ('policy_version',$v)", tx, ("$v", policy.Version));
        Run("INSERT OR REPLACE INTO meta VALUES ('policy_hash',$v)", tx, ("$v", hash));
        // The head is updated so the next chain check and Capture read it without decrypting, and
        // it outlives the row once acknowledged.
        Run("INSERT OR REPLACE INTO streams VALUES($session,$sequence,$hash,$monotonic)", tx, ("$session", sessionId), ("$sequence", sequence), ("$hash", value["event_hash"]!.GetValue<string>()), ("$monotonic", monotonic));
    }
    /// <summary>
    /// The streams table is tried first; otherwise the newest queued row of the session is
    /// decrypted. Null means the session has no earlier event.
    /// </summary>
    private StreamHead? ReadHead(string session, SqliteTransaction tx) {
        using (var hcmd = Command("SELECT sequence,event_hash,monotonic_ms FROM streams WHERE session=$session", tx, ("$session", session)))
        using (var hreader = hcmd.ExecuteReader())
        {
            if (hreader.Read()) return new(hreader.GetInt64(0), hreader.GetString(1), hreader.GetInt64(2));
        }
        using var cmd = Command("SELECT id,expires,payload FROM queue WHERE session=$session ORDER BY rowid DESC LIMIT 1", tx, ("$session", session));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var encrypted = (byte[])reader[2];
        // Anything shorter than 28 bytes cannot hold a nonce and a tag.
        if (encrypted.Length < 28) throw new ContractException("queue_integrity");
        var plain = new byte[encrypted.Length - 28];
        try {
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(encrypted.AsSpan(0,12), encrypted.AsSpan(28), encrypted.AsSpan(12,16), plain, Aad(reader.GetString(0), session, reader.GetInt64(1)));
            var event_ = JsonNode.Parse(plain)!.AsObject();
            return new(event_["sequence"]!.GetValue<long>(), event_["event_hash"]!.GetValue<string>(), event_["monotonic_ms"]!.GetValue<long>());
        } finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Returns up to limit events, oldest first by rowid, after purging expired rows so an expired
    /// event is never returned. A row that fails authentication throws and aborts the whole read.
    /// </summary>
    public IReadOnlyList<JsonObject> Peek(DateTimeOffset now, int limit = 100, CancellationToken cancellationToken = default) {
        if (limit is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(limit));
        PurgeExpired(now, cancellationToken);
        using var cmd = Command("SELECT id, session, expires, payload FROM queue ORDER BY rowid LIMIT $limit", null, ("$limit", limit));
        using var reader = cmd.ExecuteReader();
        var result = new List<JsonObject>();
        while (reader.Read()) {
            var encrypted = (byte[])reader[3];
            if (encrypted.Length < 28) throw new ContractException("queue_integrity");
            var plain = new byte[encrypted.Length - 28];
            try {
                using var aes = new AesGcm(key, 16);
                aes.Decrypt(encrypted.AsSpan(0,12), encrypted.AsSpan(28), encrypted.AsSpan(12,16), plain,
                    Aad(reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));
                result.Add(JsonNode.Parse(plain)!.AsObject());
            } finally { CryptographicOperations.ZeroMemory(plain); }
        }
        return result;
    }
    public long ExpiredCount => long.Parse(Scalar("SELECT value FROM meta WHERE name='expired_count'") as string ?? "0");
    /// <summary>
    /// Each chunk commits on its own, so a cancelled purge keeps the chunks already done;
    /// cancellation is checked before each chunk.
    /// </summary>
    public void PurgeExpired(DateTimeOffset now, CancellationToken cancellationToken = default) {
        do { cancellationToken.ThrowIfCancellationRequested(); } while (!PurgeExpiredChunk(now));
    }

    /// <summary>
    /// Returns true once no row with expires at or before now remains. Gap ranges are written
    /// before the rows are deleted, in the same transaction.
    /// </summary>
    internal bool PurgeExpiredChunk(DateTimeOffset now) {
        ReclaimWalIfNeeded();
        using var tx = db.BeginTransaction();
        // The encrypted gap record is bounded even when every expired payload is at its
        // maximum size. This also guarantees at least one forward row for a pathologically large one.
        var expired = ReadExpiredChunk(now, tx);
        RecordExpiredRanges(expired, now, tx);
        foreach (var row in expired) Run("DELETE FROM queue WHERE id=$id", tx, ("$id", row.Id));
        // A pending batch carries the earliest expiry of the queue when it was prepared, so it is
        // dropped once that time passes and is rebuilt later.
        Run("DELETE FROM pending WHERE expires <= $now", tx, ("$now", now.ToUnixTimeSeconds()));
        // The upsert creates the counter on first use and otherwise adds the chunk's row count to
        // it.
        if (expired.Count != 0) Run("INSERT INTO meta VALUES ('expired_count',$count) ON CONFLICT(name) DO UPDATE SET value=CAST(value AS INTEGER)+$count", tx, ("$count", expired.Count));
        var drained = (long)Scalar("SELECT EXISTS(SELECT 1 FROM queue WHERE expires <= $now)", tx, ("$now", now.ToUnixTimeSeconds()))! == 0;
        tx.Commit();
        return drained;
    }
    /// <summary>
    /// The settled ids must be exactly the submitted set: with a, b and c submitted, accepting a,
    /// marking b duplicate and permanently rejecting c with event_time passes, while omitting c or
    /// listing a twice throws receipt_scope.
    /// </summary>
    public void Acknowledge(JsonObject receipt, IReadOnlySet<string> submittedIds) {
        Events.ValidateReceipt(receipt);
        if (receipt["durable"]?.GetValue<bool>() != true || !Guid.TryParse(receipt["receipt_id"]?.GetValue<string>(), out _)) throw new ContractException("receipt_invalid");
        var settled = receipt["accepted_ids"]!.AsArray().Concat(receipt["duplicate_ids"]!.AsArray()).Select(x => x!.GetValue<string>()).ToList();
        var rejections = receipt["rejected"]!.AsArray();
        foreach (var item in rejections) {
            // Only permanent rejections with one of these four codes may settle an event; anything
            // else fails the whole receipt before any change.
            if (item is null || item["permanent"]?.GetValue<bool>() != true || item["code"]!.GetValue<string>() is not ("event_policy" or "event_time" or "outside_schedule" or "policy_superseded")) throw new ContractException("receipt_rejection_unsupported");
            settled.Add(item["event_id"]!.GetValue<string>());
        }
        if (settled.Count != submittedIds.Count || settled.Distinct().Count() != settled.Count || settled.Any(id => !submittedIds.Contains(id))) throw new ContractException("receipt_scope");
        // Rejections are recorded with INSERT OR IGNORE so a replayed receipt adds nothing. The
        // pending batch is cleared so the next PrepareBatch builds a new one, and stream heads
        // stay untouched.
        using var tx = db.BeginTransaction(); foreach (var item in rejections) Run("INSERT OR IGNORE INTO rejected VALUES($id,$receipt,$code)", tx, ("$id", item!["event_id"]!.GetValue<string>()), ("$receipt", receipt["receipt_id"]!.GetValue<string>()), ("$code", item["code"]!.GetValue<string>())); foreach (var id in settled) Run("DELETE FROM queue WHERE id=$id", tx, ("$id", id)); Run("DELETE FROM pending", tx); tx.Commit();
    }
    public long RejectedCount => (long)Scalar("SELECT COUNT(*) FROM rejected")!;
    /// <summary>
    /// Returns the stored pending batch if one exists, otherwise signs a new batch from the oldest
    /// queued events, or returns null when nothing can be sent.
    /// </summary>
    public JsonObject? PrepareBatch(string keyId, ECDsa sourceKey, DateTimeOffset now, CancellationToken cancellationToken = default) {
        var candidates = Peek(now, 500, cancellationToken);
        using var tx = db.BeginTransaction();
        using (var existing = Command("SELECT expires,payload FROM pending WHERE id=1", tx))
        using (var reader = existing.ExecuteReader()) {
            // An existing batch is returned unchanged, so retries resend the same signed batch
            // until Acknowledge or expiry clears it; nothing is written, so the transaction is not
            // committed.
            if (reader.Read()) {
                var pendingEncrypted = (byte[])reader[1];
                if (pendingEncrypted.Length < 28) throw new ContractException("queue_integrity");
                var pendingPlain = new byte[pendingEncrypted.Length - 28];
                try {
                    using var aes = new AesGcm(key, 16);
                    aes.Decrypt(pendingEncrypted.AsSpan(0, 12), pendingEncrypted.AsSpan(28), pendingEncrypted.AsSpan(12, 16), pendingPlain, Aad("pending", "batch", reader.GetInt64(0)));
                    return JsonNode.Parse(pendingPlain)!.AsObject();
                } finally { CryptographicOperations.ZeroMemory(pendingPlain); }
            }
        }
        if (candidates.Count == 0) return null;
        var gaps = ReadGaps(tx); var events = new List<JsonObject>();
        var size = 0;
        foreach (var event_ in candidates) {
            // Stops at the first event whose session has an unacknowledged gap starting at or
            // before its sequence, so nothing after a gap is sent before the gap is acknowledged.
            if (gaps.Any(g => g.SessionId.ToString() == event_["session_id"]!.GetValue<string>() && g.FirstSequence <= event_["sequence"]!.GetValue<long>())) break;
            // A batch holds events under one policy hash, that of the oldest candidate.
            if (event_["policy_sha256"]!.GetValue<string>() != candidates[0]["policy_sha256"]!.GetValue<string>()) break;
            var next = CanonicalJson.Encode(event_).Length;
            // The canonical sizes are capped at 1 MiB: events of 400,000 bytes fit two to a batch.
            // An oversized first event leaves the batch empty, and null is returned.
            if (size + next > 1_048_576) break;
            events.Add(event_); size += next;
        }
        if (events.Count == 0) return null;
        var batch = Batches.Create(events, keyId, sourceKey, now);
        // The pending batch takes the earliest expiry in the queue, so PurgeExpiredChunk removes
        // it no later than its oldest event.
        var expires = (long)Scalar("SELECT MIN(expires) FROM queue", tx)!;
        var plain = CanonicalJson.Encode(batch);
        var encrypted = new byte[plain.Length+28]; RandomNumberGenerator.Fill(encrypted.AsSpan(0,12));
        try
        {
            using var aes = new AesGcm(key,16);
            aes.Encrypt(encrypted.AsSpan(0,12),plain,encrypted.AsSpan(28),encrypted.AsSpan(12,16),Aad("pending","batch",expires));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Run("INSERT INTO pending VALUES(1,$expires,$payload)", tx, ("$expires",expires),("$payload",encrypted));
        tx.Commit(); return batch;
    }
    public void Dispose() { db.Dispose(); CryptographicOperations.ZeroMemory(key); }
    /// <summary>
    /// Reclaims free pages in steps of 32, at most 128 steps per call (4,096 pages). Each step
    /// needs a complete WAL truncation first, and busy or locked results return busy instead of
    /// waiting.
    /// </summary>
    public QueueCompactionResult Compact(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var before = StorageUsage.TotalBytes;
        QueueCompactionResult Result(string status) => new(status, (long)Scalar("PRAGMA freelist_count")!,
            before, StorageUsage.TotalBytes);
        // 2 is SQLite's INCREMENTAL mode; files created with another mode must go through
        // MigrateStorageFormat.
        if ((long)Scalar("PRAGMA auto_vacuum")! != 2) return Result("legacy_format");
        for (var attempt = 0; attempt < 128; attempt++) {
            cancellationToken.ThrowIfCancellationRequested();
            if (!CompactionCheckpoint()) return Result("busy");
            if ((long)Scalar("PRAGMA freelist_count")! == 0) return Result("complete");
            try { using var cmd = Command("PRAGMA incremental_vacuum(32)", null); cmd.CommandTimeout = 1; using var r = cmd.ExecuteReader(); while (r.Read()) { } }
            catch (SqliteException e) when (e.SqliteErrorCode is 5 or 6) { return Result("busy"); }
        }
        if (!CompactionCheckpoint()) return Result("busy");
        // limit means free pages remain after the step budget; a later call can continue.
        return Result((long)Scalar("PRAGMA freelist_count")! == 0 ? "complete" : "limit");
    }
    /// <summary>
    /// The first result column is SQLite's busy flag; 0 means the checkpoint finished and TRUNCATE
    /// reset the WAL file to zero bytes.
    /// </summary>
    private bool CompactionCheckpoint() {
        try {
            using var cmd = Command("PRAGMA wal_checkpoint(TRUNCATE)", null); cmd.CommandTimeout = 1;
            using var reader = cmd.ExecuteReader();
            return reader.Read() && reader.GetInt64(0) == 0;
        } catch (SqliteException e) when (e.SqliteErrorCode is 5 or 6) { return false; }
    }
    /// <summary>
    /// Converts a file with auto_vacuum NONE to INCREMENTAL by rebuilding it with VACUUM, and only
    /// when the queue is fully drained. A file that is already INCREMENTAL is just compacted.
    /// </summary>
    public QueueCompactionResult MigrateStorageFormat(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var before = StorageUsage.TotalBytes;
        QueueCompactionResult Result(string status) => new(status, (long)Scalar("PRAGMA freelist_count")!,
            before, StorageUsage.TotalBytes);
        if ((long)Scalar("PRAGMA auto_vacuum")! == 2) return Compact(cancellationToken);
        // Mode 1 (FULL) is not converted.
        if ((long)Scalar("PRAGMA auto_vacuum")! != 0) throw new ContractException("queue_migration_format");
        var timeout = db.DefaultTimeout;
        // Lock waits are cut to one second so a busy file returns busy instead of blocking the
        // caller.
        db.DefaultTimeout = 1;
        try {
            // Exclusive locking keeps other connections out from the drained check through the
            // VACUUM.
            Run("PRAGMA locking_mode=EXCLUSIVE;"); using (var tx = db.BeginTransaction()) {
                if ((long)Scalar("SELECT (SELECT COUNT(*) FROM queue)+(SELECT COUNT(*) FROM pending)+(SELECT COUNT(*) FROM retention_gaps WHERE receipt IS NULL)", tx)! != 0
                    || (Scalar("SELECT value FROM meta WHERE name='expired_count'", tx) as string ?? "0") != (Scalar("SELECT value FROM meta WHERE name='reported_expired_count'", tx) as string ?? "0"))
                    throw new ContractException("queue_migration_pending");
                tx.Commit();
            }
            if (!CompactionCheckpoint()) return Result("busy");
            cancellationToken.ThrowIfCancellationRequested();
            // On an existing file a new auto_vacuum mode only takes effect through VACUUM;
            // temp_store FILE keeps its temporary copy out of memory.
            Run("PRAGMA temp_store=FILE; PRAGMA auto_vacuum=INCREMENTAL;");
            // The handler runs every 1000 virtual-machine steps; returning 1 interrupts the
            // VACUUM, which surfaces as SQLite code 9 and becomes an OperationCanceledException.
            SQLitePCL.raw.sqlite3_progress_handler(db.Handle, 1000,
                _ => cancellationToken.IsCancellationRequested ? 1 : 0, null);
            try {
                using var cmd = Command("VACUUM", null); cmd.CommandTimeout = 1; cmd.ExecuteNonQuery();
            } catch (SqliteException e) when (e.SqliteErrorCode == 9 && cancellationToken.IsCancellationRequested) {
                throw new OperationCanceledException(cancellationToken);
            } finally {
                SQLitePCL.raw.sqlite3_progress_handler(db.Handle, 0, null, null);
            }
            if ((long)Scalar("PRAGMA auto_vacuum")! != 2) throw new ContractException("queue_migration_format");
            if (!CompactionCheckpoint()) return Result("busy");
            return Result("complete");
        } catch (SqliteException e) when (e.SqliteErrorCode is 5 or 6) {
            return Result("busy");
        } finally {
            // SQLite releases an exclusive lock only on the next access after locking_mode returns
            // to NORMAL, which the short read transaction provides.
            Run("PRAGMA temp_store=MEMORY;PRAGMA locking_mode=NORMAL;");
            using var tx = db.BeginTransaction(true); Scalar("SELECT count(*) FROM meta", tx); tx.Commit();
            db.DefaultTimeout = timeout;
        }
    }
    /// <summary>
    /// Gap records use the gap id, the label gap and expiry 0 as associated data, so a payload
    /// cannot be moved to another gap row.
    /// </summary>
    private byte[] GapEncrypt(string id, byte[] plain) { var r=new byte[plain.Length+28]; RandomNumberGenerator.Fill(r.AsSpan(0,12)); using var a=new AesGcm(key,16); a.Encrypt(r.AsSpan(0,12),plain,r.AsSpan(28),r.AsSpan(12,16),Aad(id,"gap",0)); return r; }
    /// <summary>
    /// Stored gap payloads must be between 28 and 16,384 bytes.
    /// </summary>
    private byte[] GapDecrypt(string id, byte[] bytes) { if (bytes.Length<28||bytes.Length>16384) throw new ContractException("gap_integrity"); var p=new byte[bytes.Length-28]; using var a=new AesGcm(key,16); a.Decrypt(bytes.AsSpan(0,12),bytes.AsSpan(28),bytes.AsSpan(12,16),p,Aad(id,"gap",0)); return p; }
    /// <summary>
    /// Prepared rows hold the signed form and unprepared rows the bare gap; either way the gap must
    /// match the scope and its own row id.
    /// </summary>
    private RetentionGap DecodeGap(string id,byte[] bytes,bool prepared){var p=GapDecrypt(id,bytes);var g=prepared?JsonSerializer.Deserialize<SignedRetentionGap>(p,PolicyVerifier.JsonOptions)!.Gap:JsonSerializer.Deserialize<RetentionGap>(p,PolicyVerifier.JsonOptions)!;g.Validate(scope);if(g.GapId.ToString()!=id)throw new ContractException("gap_integrity");return g;}
    /// <summary>
    /// Only gaps without a receipt are read, oldest first sequence first; PrepareBatch uses them to
    /// hold back later events.
    /// </summary>
    private List<RetentionGap> ReadGaps(SqliteTransaction tx){using var c=Command("SELECT id,payload,prepared FROM retention_gaps WHERE receipt IS NULL ORDER BY first_sequence,id",tx);using var r=c.ExecuteReader();var list=new List<RetentionGap>();while(r.Read())list.Add(DecodeGap(r.GetString(0),(byte[])r[1],r.GetInt64(2)==1));return list;}
    private List<ExpiredRow> ReadExpiredChunk(DateTimeOffset now,SqliteTransaction tx){
        // At most 32 rows and about 128 KiB of payload per chunk; the first row is always taken,
        // so an oversized row cannot stall the purge.
        const int maxRows=32; const long maxPayloadBytes=128L*1024L;
        var rows=new List<ExpiredRow>(); long total=0;
        // Ordering by session then rowid puts each session's rows next to each other for range
        // merging. Payloads outside 28 to 65,564 bytes (64 KiB plus the 28-byte overhead) are not
        // fetched and later count as unreadable.
        using var c=Command("SELECT id,session,expires,length(payload),CASE WHEN length(payload) BETWEEN 28 AND 65564 THEN payload ELSE NULL END FROM queue WHERE expires <= $now ORDER BY session,rowid LIMIT 32",tx,("$now",now.ToUnixTimeSeconds()));
        using var r=c.ExecuteReader();
        // With 60,000-byte rows, two fit (120,000 bytes) and the third would pass the cap, so the
        // chunk holds two.
        while(r.Read()){var size=r.GetInt64(3); if(rows.Count!=0&&total+size>maxPayloadBytes)break; rows.Add(new(r.GetString(0),r.GetString(1),r.GetInt64(2),size is>=28 and<=65564?(byte[])r[4]:null));total=checked(total+size); if(rows.Count==maxRows||total>=maxPayloadBytes)break;}
        return rows;
    }
    /// <summary>
    /// Merges consecutive expired events of one session into ranges: rows of session S at sequences
    /// 5, 6 and 7, each chaining to the last, become one gap 5 to 7, and a following 9 starts a new
    /// one.
    /// </summary>
    private void RecordExpiredRanges(IReadOnlyList<ExpiredRow> expired,DateTimeOffset now,SqliteTransaction tx){var gaps=new List<RetentionGap>();RetentionGap? current=null;foreach(var row in expired){try{var encrypted=row.Payload??throw new ContractException("queue_integrity");var plain=new byte[encrypted.Length-28];JsonObject obj;try{using var a=new AesGcm(key,16);a.Decrypt(encrypted.AsSpan(0,12),encrypted.AsSpan(28),encrypted.AsSpan(12,16),plain,Aad(row.Id,row.Session,row.Expires));obj=JsonNode.Parse(plain)!.AsObject();Events.ValidateIntegrity(obj,scope);}finally{CryptographicOperations.ZeroMemory(plain);}
        var sequence=obj["sequence"]!.GetValue<long>();var sessionId=Guid.Parse(obj["session_id"]!.GetValue<string>());string?previous=obj["previous_hash"]?.GetValue<string>();var h=obj["event_hash"]!.GetValue<string>();var monotonic=obj["monotonic_ms"]!.GetValue<long>();
        // Extending needs the same session, the next sequence, a matching previous hash and
        // non-decreasing monotonic time, and is capped at 10,000,000 events per range.
        if(current is not null&&current.SessionId==sessionId&&sequence==current.LastSequence+1&&previous==current.LastHash&&monotonic>=current.LastMonotonicMs&&current.Count()<10_000_000L){current=current with{LastSequence=sequence,LastHash=h,LastMonotonicMs=monotonic};}
        else {if(current is not null)gaps.Add(current);current=new(scope,Guid.NewGuid(),sessionId,sequence,sequence,previous,h,monotonic,now.ToUniversalTime(),"retention_expired");}}
        catch(Exception e)when(e is System.Security.Cryptography.CryptographicException or ContractException or JsonException or InvalidOperationException or FormatException){if(current is not null)gaps.Add(current);current=null;}}
        if(current is not null)gaps.Add(current);
        // New gaps start unprepared, with the encrypted bare gap as payload.
        foreach(var gap in gaps)Run("INSERT INTO retention_gaps(id,first_sequence,payload) VALUES($id,$first,$payload)",tx,("$id",gap.GapId.ToString()),("$first",gap.FirstSequence),("$payload",GapEncrypt(gap.GapId.ToString(),JsonSerializer.SerializeToUtf8Bytes(gap,PolicyVerifier.JsonOptions))));}
    /// <summary>
    /// Returns the oldest unacknowledged gap, signing and storing it on first call. Later calls
    /// return the stored signed copy, so the same signature is resent until acknowledged.
    /// </summary>
    public SignedRetentionGap? PrepareGap(string keyId,ECDsa sourceKey){using var tx=db.BeginTransaction();string id;byte[] bytes;bool prepared;using(var c=Command("SELECT id,payload,prepared FROM retention_gaps WHERE receipt IS NULL ORDER BY first_sequence,id LIMIT 1",tx)){using var r=c.ExecuteReader();if(!r.Read())return null;id=r.GetString(0);bytes=(byte[])r[1];prepared=r.GetInt64(2)==1;}if(prepared)return JsonSerializer.Deserialize<SignedRetentionGap>(GapDecrypt(id,bytes),PolicyVerifier.JsonOptions);var gap=DecodeGap(id,bytes,false);var ecdsa=SignedRetentionGap.Sign(gap,keyId,sourceKey);Run("UPDATE retention_gaps SET prepared=1,payload=$payload WHERE id=$id",tx,("$id",id),("$payload",GapEncrypt(id,JsonSerializer.SerializeToUtf8Bytes(ecdsa,PolicyVerifier.JsonOptions))));tx.Commit();return ecdsa;}
    public long UnreportedExpiredCount=>ExpiredCount-long.Parse(Scalar("SELECT value FROM meta WHERE name='reported_expired_count'")as string??"0");
    /// <summary>
    /// A receipt must be durable, name this gap, and split its event count exactly: for a 3-event
    /// gap, 2 known and 1 missing passes, 2 and 2 fails.
    /// </summary>
    public void AcknowledgeGap(SignedRetentionGap submitted,GapReceipt receipt){
        var gap=submitted.Gap;gap.Validate(scope);
        if(!receipt.Durable||receipt.GapId!=gap.GapId||receipt.ReceiptId==Guid.Empty||receipt.KnownCount<0||receipt.MissingCount<0||receipt.KnownCount>gap.Count()||receipt.MissingCount!=gap.Count()-receipt.KnownCount)throw new ContractException("gap_receipt");
        using var tx=db.BeginTransaction();
        // The stored signed gap must match the submitted one byte for byte. A repeated
        // acknowledgement with the identical receipt returns without counting twice; a different
        // receipt throws.
        using(var c=Command("SELECT payload,receipt FROM retention_gaps WHERE id=$id AND prepared=1",tx,("$id",gap.GapId.ToString()))){using var r=c.ExecuteReader();if(!r.Read()||!GapDecrypt(gap.GapId.ToString(),(byte[])r[0]).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(submitted,PolicyVerifier.JsonOptions)))throw new ContractException("gap_receipt");if(!r.IsDBNull(1)){if(r.GetString(1)!=JsonSerializer.Serialize(receipt,PolicyVerifier.JsonOptions))throw new ContractException("gap_receipt");return;}}
        // Recording the receipt removes the gap from ReadGaps and adds its size to
        // reported_expired_count, which unblocks rotation and migration once it equals
        // expired_count.
        Run("UPDATE retention_gaps SET receipt=$receipt WHERE id=$id",tx,("$id",gap.GapId.ToString()),("$receipt",JsonSerializer.Serialize(receipt,PolicyVerifier.JsonOptions)));Run("INSERT INTO meta VALUES('reported_expired_count',$count) ON CONFLICT(name) DO UPDATE SET value=CAST(value AS INTEGER)+$count",tx,("$count",gap.Count()));
        tx.Commit();
    }
    /// <summary>
    /// A missing file counts as 0 bytes; the VFS extra bytes and shared-memory reserve are passed
    /// through with the budget.
    /// </summary>
    public QueueStorageUsage StorageUsage => new(Size(storagePath), Size(storagePath + "-wal"), Size(storagePath + "-shm"), Size(storagePath + "-journal"),
        storageBudget.MaxBytes, storageBudget.RecoveryReserveBytes, QueueQuotaVfs.ExtraBytes(storagePath), QueueQuotaVfs.ShmReserve(storageBudget));
    private static long Size(string path) {
        try { return new FileInfo(path).Length; }
        catch (FileNotFoundException) { return 0; }
    }
    public long QuotaStopCount => long.Parse(Scalar("SELECT value FROM meta WHERE name='quota_stops'") as string ?? "0");
    public bool QuotaStopped => Scalar("SELECT value FROM meta WHERE name='quota_active'") as string == "1";
    /// <summary>
    /// The page cap is the budget minus the recovery and shared-memory reserves, divided by the
    /// page size and rounded down: 1,048,576 usable bytes with 4,096-byte pages gives 256 pages.
    /// </summary>
    private void ConfigureStorage() {
        var pageSize = (long)Scalar("PRAGMA page_size")!;
        Run("PRAGMA max_page_count=" + ((storageBudget.MaxBytes - storageBudget.RecoveryReserveBytes - QueueQuotaVfs.ShmReserve(storageBudget)) / pageSize).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // journal_size_limit=0 lets SQLite shrink the WAL and journal files after use instead of
        // keeping them at their peak size.
        Run("PRAGMA journal_size_limit=0; PRAGMA temp_store=MEMORY;");
    }
    /// <summary>
    /// Tries a truncating checkpoint only once budgeted usage reaches half the maximum; a busy or
    /// locked result is ignored, and the previous busy timeout is restored.
    /// </summary>
    private void ReclaimWalIfNeeded() {
        if (StorageUsage.BudgetedBytes < storageBudget.MaxBytes / 2) return;
        var timeout = (long)Scalar("PRAGMA busy_timeout")!;
        try {
            // Reclamation is opportunistic: another connection's committed read mark must not block a
            // new encrypted event.
            Run("PRAGMA busy_timeout=0;");
            using var cmd = Command("PRAGMA wal_checkpoint(TRUNCATE)", null); using var r = cmd.ExecuteReader();
            while (r.Read()) { }
        } catch (SqliteException e) when (e.SqliteErrorCode is 5 or 6) { }
        finally { Run("PRAGMA busy_timeout=" + timeout.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
    }
    private sealed record StreamHead(long Sequence, string Hash, long Monotonic);
    private sealed record ExpiredRow(string Id,string Session,long Expires,byte[]? Payload);

    /// <summary>
    /// The logical sum covers the queue, the pending batch and every gap row, acknowledged ones
    /// too. The physical check reserves twice the new payload plus 64 KiB: a 1,000-byte payload
    /// needs 67,536 bytes of headroom below the budget minus the recovery reserve.
    /// </summary>
    private void RequireCaptureSpace(int encryptedBytes, SqliteTransaction tx) {
        var queued = (long)Scalar("SELECT (SELECT COALESCE(SUM(length(payload)),0) FROM queue)+(SELECT COALESCE(SUM(length(payload)),0) FROM pending)+(SELECT COALESCE(SUM(length(payload)),0) FROM retention_gaps)", tx)!;
        // WAL and rollback-journal peaks are reserved too.
        if (queued + encryptedBytes > quota ||
            StorageUsage.BudgetedBytes + 2L * encryptedBytes + 65_536L > storageBudget.MaxBytes - storageBudget.RecoveryReserveBytes)
            throw new ContractException("quota_blocked");
    }
    /// <summary>
    /// quota_stops counts only changes from running to stopped; repeated refusals while
    /// quota_active is 1 add nothing until a successful write clears it.
    /// </summary>
    private void RecordQuotaStop() {
        // A quota event is a client-health signal; if that signal cannot be recorded,
        // do not let raw ENOSPC escape as an unclassified fault.
        try {
            using var tx = db.BeginTransaction();
            if (Scalar("SELECT value FROM meta WHERE name='quota_active'", tx) as string != "1") {
                Run("INSERT INTO meta VALUES('quota_stops','1') ON CONFLICT(name) DO UPDATE SET value=CAST(value AS INTEGER)+1", tx);
                Run("INSERT OR REPLACE INTO meta VALUES('quota_active','1')", tx);
            }
            tx.Commit();
        } catch (Microsoft.Data.Sqlite.SqliteException) {
            throw new ContractException("quota_stop_unrecorded");
        } catch (System.IO.IOException) {
            throw new ContractException("quota_stop_unrecorded");
        }
    }
}
