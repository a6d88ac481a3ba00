/*
 * Records a single local "started, not installed" attempt row in a fresh SQLite file and later
 * reads it back for recovery, never granting installation. BeginNew creates the file exclusively,
 * creates the one-row table and inserts the binding JSON with its SHA-256 pin in one transaction,
 * then commits only if the session is still current. InspectRecovery opens the file read-only and
 * checks the journal mode, the exact schema, column types and sizes, and the single row's values.
 * It then checks that the stored JSON hashes to the expected pin and deserializes to a binding
 * with the expected scope.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

/// <summary>Local STARTED-only journal; never carries installation power.</summary>
public static class InstallationAttemptJournal
{
    /// <summary>
    /// The CHECK on singleton limits the table to one row (key 1), and the status CHECK admits only
    /// STARTED_NOT_INSTALLED, so no other state can be stored.
    /// </summary>
    const string Ddl = "CREATE TABLE attempt(singleton INTEGER PRIMARY KEY CHECK(singleton=1), protocol TEXT NOT NULL, binding_sha256 TEXT NOT NULL, binding_json TEXT NOT NULL, status TEXT NOT NULL CHECK(status='STARTED_NOT_INSTALLED'))";
    static void Require(bool ok, string code) { if (!ok) throw new InvalidDataException(code); }
    /// <summary>
    /// The pin is lowercase hex SHA-256 of the System.Text.Json UTF-8 serialization, the same bytes
    /// that JsonSerializer.Serialize stores as text in BeginNew.
    /// </summary>
    public static string BindingPin(InstallationAttemptBinding binding) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(binding)));
    /// <summary>
    /// Splitting on null collapses every whitespace run to one space and trims trailing semicolons,
    /// so "CREATE  TABLE\n attempt(...);" compacts to the same text as Ddl.
    /// </summary>
    static string Compact(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).TrimEnd(';');
    /// <summary>
    /// The path must be absolute and already normalized, its parent must exist, and no ancestor
    /// directory up to the root may be a reparse point.
    /// </summary>
    static void LocalPath(string path) { Require(Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path, "install_attempt_path"); DirectoryInfo parent = new(Path.GetDirectoryName(path)!); Require(parent.Exists, "install_attempt_parent"); for (DirectoryInfo? item = parent; item != null; item = item.Parent) Require((item.Attributes & FileAttributes.ReparsePoint) == 0, "install_attempt_reparse"); }
    /// <summary>
    /// Pooling is off so disposing the connection releases the file, and a one-second timeout
    /// bounds waiting on a locked database.
    /// </summary>
    static SqliteConnection Open(string path, SqliteOpenMode mode) { Require(File.Exists(path), "install_attempt_missing"); Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "install_attempt_reparse"); SqliteConnectionStringBuilder builder = new() { DataSource = path, Mode = mode, Pooling = false, DefaultTimeout = 1 }; SqliteConnection db = new(builder.ToString()); try { db.Open(); return db; } catch { db.Dispose(); throw; } }
    public static InstallationAttemptReceipt BeginNew(string path, PendingInstallationLease session, Action? beforeCommit = null, Action? afterCommit = null)
    {
        // The binding is taken and the path checked before any file is created, so a bad path
        // leaves nothing on disk.
        InstallationAttemptBinding binding = session.DescribeAttempt(); LocalPath(path); string pin = BindingPin(binding); string json = JsonSerializer.Serialize(binding);
        // CreateNew throws if the file already exists, so an earlier attempt file is never
        // overwritten.
        using (FileStream create = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) create.Flush(true);
        // Elsewhere than Windows, only the owning user may read or write the journal.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        using SqliteConnection db = Open(path, SqliteOpenMode.ReadWrite);
        // DELETE journal mode is required later by InspectRecovery, which rejects any other mode.
        using (SqliteCommand mode = db.CreateCommand()) { mode.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL; PRAGMA trusted_schema=OFF;"; mode.ExecuteNonQuery(); }
        using SqliteTransaction tx = db.BeginTransaction(deferred: false);
        // The immediate transaction makes table creation and the row insert commit together or not
        // at all.
        using (SqliteCommand create = db.CreateCommand()) { create.Transaction = tx; create.CommandText = Ddl; create.ExecuteNonQuery(); }
        using (SqliteCommand row = db.CreateCommand()) { row.Transaction = tx; row.CommandText = "INSERT INTO attempt VALUES(1,'cylavan.installation-attempt.v1',$pin,$binding,'STARTED_NOT_INSTALLED');"; row.Parameters.AddWithValue("$pin", pin); row.Parameters.AddWithValue("$binding", json); row.ExecuteNonQuery(); }
        // The session is rechecked after beforeCommit and just before Commit, and if it throws the
        // transaction is disposed uncommitted, so the row is not written.
        beforeCommit?.Invoke(); session.RequireCurrent(); tx.Commit(); afterCommit?.Invoke();
        // The receipt's last field is NOT_GRANTED, so starting an attempt confers no installation
        // power.
        return new("cylavan.installation-attempt.v1", pin, binding, "STARTED_NOT_INSTALLED", "NOT_GRANTED");
    }
    public static InstallationAttemptReceipt InspectRecovery(string path, string expectedBindingPin, SourceScope expectedScope)
    {
        // The expected pin must be exactly 64 lowercase hex characters, the form BindingPin
        // produces.
        expectedScope.Validate(); LocalPath(path); Require(expectedBindingPin.Length == 64 && expectedBindingPin.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'), "install_attempt_pin");
        using SqliteConnection db = Open(path, SqliteOpenMode.ReadOnly);
        // query_only blocks writes on this connection in addition to the read-only open mode.
        using (SqliteCommand pragma = db.CreateCommand()) { pragma.CommandText = "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;"; pragma.ExecuteNonQuery(); }
        using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        SqliteCommand Command(string sql) { SqliteCommand c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return c; }
        using (SqliteCommand j = Command("PRAGMA journal_mode;")) Require((string?)j.ExecuteScalar() == "delete", "install_attempt_journal_mode");
        // Exactly one schema object is allowed with SQL of at most 4096 bytes, and an empty schema
        // yields a NULL max, which fails the IsDBNull check.
        using (SqliteCommand s = Command("SELECT count(*),max(length(CAST(sql AS BLOB))) FROM sqlite_schema;")) using (SqliteDataReader r = s.ExecuteReader()) Require(r.Read() && r.GetInt64(0) == 1 && !r.IsDBNull(1) && r.GetInt64(1) <= 4096, "install_attempt_schema");
        using (SqliteCommand ddl = Command("SELECT type,name,tbl_name,sql FROM sqlite_schema;")) using (SqliteDataReader r = ddl.ExecuteReader()) Require(r.Read() && r.GetString(0) == "table" && r.GetString(1) == "attempt" && r.GetString(2) == "attempt" && Compact(r.GetString(3)) == Compact(Ddl) && !r.Read(), "install_attempt_schema");
        // Exactly one row must exist, with text columns of bounded byte length; the pin must be
        // exactly 64 bytes and the JSON 1 to 16384 bytes.
        using (SqliteCommand shape = Command("SELECT typeof(singleton),typeof(protocol),length(CAST(protocol AS BLOB)),typeof(binding_sha256),length(CAST(binding_sha256 AS BLOB)),typeof(binding_json),length(CAST(binding_json AS BLOB)),typeof(status),length(CAST(status AS BLOB)) FROM attempt;")) using (SqliteDataReader r = shape.ExecuteReader()) Require(r.Read() && r.GetString(0) == "integer" && r.GetString(1) == "text" && r.GetInt64(2) <= 64 && r.GetString(3) == "text" && r.GetInt64(4) == 64 && r.GetString(5) == "text" && r.GetInt64(6) is > 0 and <= 16384 && r.GetString(7) == "text" && r.GetInt64(8) <= 64 && !r.Read(), "install_attempt_bound");
        string bindingJson; using (SqliteCommand read = Command("SELECT singleton,protocol,binding_sha256,binding_json,status FROM attempt;")) using (SqliteDataReader r = read.ExecuteReader()) { Require(r.Read() && r.GetInt64(0) == 1 && r.GetString(1) == "cylavan.installation-attempt.v1" && r.GetString(2) == expectedBindingPin && r.GetString(4) == "STARTED_NOT_INSTALLED", "install_attempt_state"); bindingJson = r.GetString(3); Require(!r.Read(), "install_attempt_state"); }
        // The stored JSON text itself must hash to the pin, before it is parsed.
        Require(Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bindingJson))) == expectedBindingPin, "install_attempt_binding_hash");
        InstallationAttemptBinding binding = JsonSerializer.Deserialize<InstallationAttemptBinding>(bindingJson) ?? throw new InvalidDataException("install_attempt_binding");
        // Re-pinning the deserialized binding must reproduce the pin, so the stored JSON has to be
        // exactly what serialization emits.
        Require(binding.Protocol == "cylavan.installation-attempt-binding.v1" && binding.Scope == expectedScope && BindingPin(binding) == expectedBindingPin, "install_attempt_binding");
        // A found attempt is reported as RECOVERY_REQUIRED_NOT_INSTALLED, still NOT_GRANTED.
        return new("cylavan.installation-attempt.v1", expectedBindingPin, binding, "RECOVERY_REQUIRED_NOT_INSTALLED", "NOT_GRANTED");
    }
}
