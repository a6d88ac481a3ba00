/*
 * Keeps a one-table SQLite file of capture-resume receipts, one row per update id, each holding a
 * JSON receipt bound to a pause marker and a profile version. InitializeNew or
 * RecoverEmptyReservation create the schema, Prepare inserts a receipt in the Prepared status, and
 * Verify moves it to Verified; Read and ReadCleanupHistory only read. Every path goes through
 * LocalPath and Open, and every transaction except creation checks the exact schema with Shape
 * before touching rows. Write methods call a caller-supplied callback after their changes and
 * before committing, so a callback that throws leaves the transaction uncommitted.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace CylaVan.Installer;

internal static class CaptureResumeAuditStore
{
    /// <summary>
    /// The two status values a stored receipt may carry; Validate rejects any other, and Verify
    /// only moves a receipt from Prepared to Verified.
    /// </summary>
    internal const string Prepared = "RESUME_PREPARED_CAPTURE_BLOCKED";
    internal const string Verified = "RESUME_VERIFIED_CAPTURE_NOT_STARTED";
    /// <summary>
    /// Strict deserialization: required constructor parameters must be present, nullable
    /// annotations are enforced, and unknown JSON properties cause a failure instead of being
    /// ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// The only schema Shape accepts; the stored table SQL must equal this text without its
    /// trailing semicolon, and the primary key and UNIQUE constraint produce the two automatic
    /// indexes Shape counts.
    /// </summary>
    private const string Ddl = "CREATE TABLE resumed(update_id TEXT PRIMARY KEY,action_id TEXT NOT NULL UNIQUE,receipt_json TEXT NOT NULL);";
    /// <summary>
    /// Throws InvalidDataException with the code as its message when the condition is false; the
    /// attribute lets the compiler treat the condition as true afterwards.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool ok, string code) { if (!ok) { throw new InvalidDataException(code); } }
    /// <summary>
    /// Lowercase hex SHA-256 of the pause marker's encoded bytes, stored in each receipt so a
    /// changed pause no longer matches.
    /// </summary>
    private static string Pin(CompletedUpdatePause pause) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(PauseMarkerStore.Encode(pause)));
    private static void Validate(CaptureResumeAudit value)
    {
        Require(value is not null && value.Pause is not null && value.Current is not null, "resume_audit_state");
        ProfileVersionStore.Validate(value.Current);
        // Called only for any exception it raises on an invalid pause; the returned bytes are
        // discarded.
        PauseMarkerStore.Encode(value.Pause);
        // The receipt must describe the same scope and package as its profile version, and its
        // default serialized form may be at most 16384 bytes, the same bound Existing and
        // ReadCleanupHistory put on the stored column.
        Require(value.Protocol == "cylavan.capture-resume-audit.v1" && value.ActionId != Guid.Empty && value.Status is Prepared or Verified && value.CaptureStart == "NONE" && value.PauseSha256 == Pin(value.Pause) && value.Pause.Scope == value.Current.Scope && value.Pause.PackageSha256 == value.Current.PackageSha256 && JsonSerializer.SerializeToUtf8Bytes(value).Length <= 16 * 1024, "resume_audit_state");
    }
    private static void LocalPath(string path)
    {
        // The path must be absolute and already normalized, so a relative path or one with
        // segments such as .. that GetFullPath would rewrite is rejected.
        Require(Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path, "resume_audit_path");
        // Walks from the containing directory up to the root; every ancestor must exist and none
        // may be a reparse point such as a symbolic link or junction.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(path)!); d is not null; d = d.Parent)
        {
            Require(d.Exists && (d.Attributes & FileAttributes.ReparsePoint) == 0, "resume_audit_reparse");
        }
    }
    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        LocalPath(path);
        // Open never creates the database: the file must already exist and be a plain file rather
        // than a directory or reparse point.
        Require(File.Exists(path), "resume_audit_missing");
        Require((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "resume_audit_reparse");
        // Pooling is off so disposing the connection releases the file, and the busy timeout is
        // one second so a locked database fails quickly.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, DefaultTimeout = 1 }.ToString());
        try
        {
            db.Open();
            using var pragmas = db.CreateCommand();
            // Every connection gets fully synchronous writes, and trusted_schema off restricts
            // which functions schema objects such as triggers and views may call.
            pragmas.CommandText = "PRAGMA synchronous=FULL; PRAGMA trusted_schema=OFF;";
            pragmas.ExecuteNonQuery();
            return db;
        }
        catch
        {
            // The caller never receives the connection on failure, so it is disposed here before
            // rethrowing.
            db.Dispose();
            throw;
        }
    }
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction tx, string sql) => new(sql, db, tx);
    private static void Shape(SqliteConnection db, SqliteTransaction tx)
    {
        // The journal mode must be the default rollback journal, delete; a WAL database is
        // rejected.
        using (var journal = Command(db, tx, "PRAGMA journal_mode;")) { Require((string?)journal.ExecuteScalar() == "delete", "resume_audit_journal_mode"); }
        // Before any schema text is read, the schema must have exactly three entries, with SQL at
        // most 4096 bytes, names at most 256 and types at most 32, so oversized entries fail
        // before being materialized as strings.
        using (var header = Command(db, tx, "SELECT count(*),max(length(CAST(sql AS BLOB))),max(length(CAST(name AS BLOB))),max(length(CAST(type AS BLOB))) FROM sqlite_schema;"))
        using (var reader = header.ExecuteReader()) { Require(reader.Read() && reader.GetInt64(0) == 3 && reader.GetInt64(1) <= 4096 && reader.GetInt64(2) <= 256 && reader.GetInt64(3) <= 32, "resume_audit_schema"); }
        using var command = Command(db, tx, "SELECT type,name,tbl_name,sql FROM sqlite_schema ORDER BY name;");
        using var rows = command.ExecuteReader();
        var tables = 0;
        var indexes = 0;
        while (rows.Read())
        {
            // Every schema object must belong to the resumed table.
            Require(rows.GetString(2) == "resumed", "resume_audit_schema");
            if (rows.GetString(0) == "table")
            {
                Require(rows.GetString(1) == "resumed" && !rows.IsDBNull(3) && rows.GetString(3) == Ddl.TrimEnd(';'), "resume_audit_schema");
                tables++;
            }
            else
            {
                // Index rows must be the two automatic indexes for the primary key and the UNIQUE
                // column, which have no SQL text; a user-created index carries SQL and fails.
                Require(rows.GetString(0) == "index" && rows.GetString(1) is "sqlite_autoindex_resumed_1" or "sqlite_autoindex_resumed_2" && rows.IsDBNull(3), "resume_audit_schema");
                indexes++;
            }
        }
        Require(tables == 1 && indexes == 2, "resume_audit_schema");
    }
    private static CaptureResumeAudit? Existing(SqliteConnection db, SqliteTransaction tx, Guid updateId)
    {
        // This first query reads only types and byte lengths, so a non-text or oversized value
        // fails before the row is read as strings; 36 bytes is the length of a D-formatted Guid.
        using (var shape = Command(db, tx, "SELECT typeof(action_id),length(CAST(action_id AS BLOB)),typeof(receipt_json),length(CAST(receipt_json AS BLOB)) FROM resumed WHERE update_id=$id;"))
        {
            shape.Parameters.AddWithValue("$id", updateId.ToString("D"));
            using var reader = shape.ExecuteReader();
            if (reader.Read()) { Require(reader.GetString(0) == "text" && reader.GetInt64(1) == 36 && reader.GetString(2) == "text" && reader.GetInt64(3) is > 0 and <= 16384 && !reader.Read(), "resume_audit_bound"); }
        }
        using var command = Command(db, tx, "SELECT action_id,receipt_json FROM resumed WHERE update_id=$id;");
        command.Parameters.AddWithValue("$id", updateId.ToString("D"));
        using var rows = command.ExecuteReader();
        // No row for this update id yields null; each caller decides whether that is an error.
        if (!rows.Read()) { return null; }
        var json = rows.GetString(1);
        var value = JsonSerializer.Deserialize<CaptureResumeAudit>(json, Json) ?? throw new InvalidDataException("resume_audit_state");
        Validate(value);
        // The receipt must match its row's action id and update id, and reserializing it must
        // reproduce the stored text exactly, so only the canonical serialization is accepted.
        Require(value.ActionId.ToString("D") == rows.GetString(0) && value.Pause.UpdateId == updateId && JsonSerializer.Serialize(value) == json && !rows.Read(), "resume_audit_state");
        return value;
    }
    /// <summary>
    /// Ties a loaded receipt to the caller's pause and profile version by equality, and to the pin
    /// recomputed from the caller's pause.
    /// </summary>
    private static void Binding(CaptureResumeAudit value, CompletedUpdatePause pause, ProfileVersion current) => Require(value.Pause == pause && value.Current == current && value.PauseSha256 == Pin(pause), "resume_audit_binding");
    internal static void InitializeNew(string path, Action beforeCommit)
    {
        LocalPath(path);
        // CreateNew fails if the file already exists, so initialization never overwrites a store;
        // the empty file is flushed to disk before SQLite opens it.
        using (var create = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { create.Flush(true); }
        // Outside Windows the file is limited to owner read and write.
        if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        using var db = Open(path, SqliteOpenMode.ReadWrite);
        using var tx = db.BeginTransaction(false);
        using (var schema = Command(db, tx, Ddl)) { schema.ExecuteNonQuery(); }
        // If the callback throws, the transaction is rolled back on disposal and the table is not
        // created.
        beforeCommit();
        tx.Commit();
    }
    internal static CaptureResumeAudit Read(string path, CompletedUpdatePause pause, ProfileVersion current)
    {
        using var db = Open(path, SqliteOpenMode.ReadOnly);
        using var tx = db.BeginTransaction(true);
        Shape(db, tx);
        // A missing row is an error here, unlike in Prepare.
        var value = Existing(db, tx, pause.UpdateId) ?? throw new InvalidDataException("resume_audit_missing");
        Binding(value, pause, current);
        return value;
    }
    internal static CaptureResumeAudit[] ReadCleanupHistory(string path)
    {
        using var db = Open(path, SqliteOpenMode.ReadOnly);
        using var tx = db.BeginTransaction(true);
        Shape(db, tx);
        // Caps the whole table at 256 rows and 1 MiB of receipt text before any row is loaded;
        // coalesce makes an empty table sum to 0.
        using (var count = Command(db, tx, "SELECT count(*),coalesce(sum(length(CAST(receipt_json AS BLOB))),0) FROM resumed;"))
        using (var reader = count.ExecuteReader()) { Require(reader.Read() && reader.GetInt64(0) <= 256 && reader.GetInt64(1) <= 1048576, "resume_cleanup_bound"); }
        using var command = Command(db, tx, "SELECT typeof(update_id),length(CAST(update_id AS BLOB)),typeof(action_id),length(CAST(action_id AS BLOB)),typeof(receipt_json),length(CAST(receipt_json AS BLOB)),update_id,action_id,receipt_json FROM resumed ORDER BY update_id;");
        using var rows = command.ExecuteReader();
        var history = new List<CaptureResumeAudit>();
        // A copy of the strict options with nesting limited to 16 levels.
        var json = new JsonSerializerOptions(Json) { MaxDepth = 16 };
        while (rows.Read())
        {
            // Checks each row's types and byte lengths before reading its strings: both ids must
            // be 36 bytes and the receipt between 1 and 16384 bytes.
            Require(rows.GetString(0) == "text" && rows.GetInt64(1) == 36 && rows.GetString(2) == "text" && rows.GetInt64(3) == 36 && rows.GetString(4) == "text" && rows.GetInt64(5) is > 0 and <= 16384, "resume_cleanup_bound");
            var text = rows.GetString(8);
            var value = JsonSerializer.Deserialize<CaptureResumeAudit>(text, json) ?? throw new InvalidDataException("resume_cleanup_row");
            Validate(value);
            Require(value.Pause.UpdateId.ToString("D") == rows.GetString(6) && value.ActionId.ToString("D") == rows.GetString(7) && JsonSerializer.Serialize(value) == text, "resume_cleanup_row");
            history.Add(value);
        }
        return history.ToArray();
    }
    internal static CaptureResumeAudit RecoverEmptyReservation(string path, FileStream reservation, CompletedUpdatePause pause, ProfileVersion current, Action before, Action? after = null)
    {
        // A fresh receipt with a new random action id starts in Prepared and records that no
        // capture was started.
        var value = new CaptureResumeAudit("cylavan.capture-resume-audit.v1", Guid.NewGuid(), pause, current, Pin(pause), Prepared, "NONE");
        Validate(value);
        // The caller must hold an open, readable, zero-length handle on exactly this path, so the
        // file is known to be empty.
        Require(reservation.CanRead && !reservation.SafeFileHandle.IsClosed && reservation.Length == 0 && Path.GetFullPath(reservation.Name) == path, "resume_audit_expected_empty_reservation");
        // The callback runs here before the database is opened, and again just before commit.
        before();
        using var db = Open(path, SqliteOpenMode.ReadWrite);
        using var tx = db.BeginTransaction(false);
        using (var journal = Command(db, tx, "PRAGMA journal_mode;")) { Require((string?)journal.ExecuteScalar() == "delete", "resume_audit_journal_mode"); }
        // Recovery only proceeds on a database with no schema objects at all; a store that already
        // has its table must go through Prepare.
        using (var count = Command(db, tx, "SELECT count(*) FROM sqlite_schema;")) { Require((long?)count.ExecuteScalar() == 0, "resume_audit_expected_empty_schema"); }
        using (var schema = Command(db, tx, Ddl)) { schema.ExecuteNonQuery(); }
        using (var insert = Command(db, tx, "INSERT INTO resumed VALUES($id,$action,$json);"))
        {
            insert.Parameters.AddWithValue("$id", pause.UpdateId.ToString("D"));
            insert.Parameters.AddWithValue("$action", value.ActionId.ToString("D"));
            insert.Parameters.AddWithValue("$json", JsonSerializer.Serialize(value));
            insert.ExecuteNonQuery();
        }
        before();
        tx.Commit();
        // The after callback runs only once the commit has succeeded.
        after?.Invoke();
        return value;
    }
    internal static CaptureResumeAudit Prepare(string path, CompletedUpdatePause pause, ProfileVersion current, Action beforeCommit, Action? afterCommit = null)
    {
        var value = new CaptureResumeAudit("cylavan.capture-resume-audit.v1", Guid.NewGuid(), pause, current, Pin(pause), Prepared, "NONE");
        Validate(value);
        using var db = Open(path, SqliteOpenMode.ReadWrite);
        using var tx = db.BeginTransaction(false);
        Shape(db, tx);
        var existing = Existing(db, tx, pause.UpdateId);
        // An existing receipt for this update id is returned instead of a new one, after
        // confirming it is bound to the same pause and profile; nothing is committed on this path
        // and the newly built value is dropped.
        if (existing is not null) { Binding(existing, pause, current); beforeCommit(); return existing; }
        using (var insert = Command(db, tx, "INSERT INTO resumed VALUES($id,$action,$json);"))
        {
            insert.Parameters.AddWithValue("$id", pause.UpdateId.ToString("D"));
            insert.Parameters.AddWithValue("$action", value.ActionId.ToString("D"));
            insert.Parameters.AddWithValue("$json", JsonSerializer.Serialize(value));
            insert.ExecuteNonQuery();
        }
        beforeCommit();
        tx.Commit();
        afterCommit?.Invoke();
        return value;
    }
    internal static CaptureResumeAudit Verify(string path, CaptureResumeAudit expected, Action beforeCommit, Action? afterCommit = null)
    {
        Validate(expected);
        Require(expected.Status == Prepared, "resume_audit_expected_prepared");
        using var db = Open(path, SqliteOpenMode.ReadWrite);
        using var tx = db.BeginTransaction(false);
        Shape(db, tx);
        var current = Existing(db, tx, expected.Pause.UpdateId) ?? throw new InvalidDataException("resume_audit_missing");
        var verified = expected with { Status = Verified };
        // Repeating a completed verify changes nothing: if the stored receipt already equals the
        // expected one with status Verified, it is returned.
        if (current == verified) { beforeCommit(); return current; }
        // Otherwise the stored receipt must equal the caller's expected Prepared receipt exactly,
        // including its action id.
        Require(current == expected, "resume_audit_stale");
        // The update also matches on the previous JSON text, so exactly one row changes only if
        // the receipt is still the one just read.
        using (var update = Command(db, tx, "UPDATE resumed SET receipt_json=$next WHERE update_id=$id AND receipt_json=$previous;"))
        {
            update.Parameters.AddWithValue("$id", expected.Pause.UpdateId.ToString("D"));
            update.Parameters.AddWithValue("$previous", JsonSerializer.Serialize(expected));
            update.Parameters.AddWithValue("$next", JsonSerializer.Serialize(verified));
            Require(update.ExecuteNonQuery() == 1, "resume_audit_stale");
        }
        beforeCommit();
        tx.Commit();
        afterCommit?.Invoke();
        return verified;
    }
}
